/*
 * Hosts an in-app chat with several AI models, talking to an HTTP API through the shared client:
 * the left column lists the chats for the selected model, and the right column shows the
 * conversation and a message box. Each async step captures the session stamp, and often the model
 * key or a revision number, before it awaits. Afterwards it drops its result unless Current still
 * matches, so switching account or model discards late replies. ShowAsync must run first to bind
 * the panel to the session, because until then _stamp is empty, Current fails and sending does
 * nothing. SendAsync creates a chat when none is open, posts the message, then reloads the chat
 * list and balance, with _busy and disabled controls blocking other actions meanwhile.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalteRo.App;

/// <summary>
/// AI-ассистент внутри приложения: список чатов и окно переписки. Запросы списываются
/// с баланса модели, выбранной в списке.
/// </summary>
public sealed class AiPanel : Grid
{
    /// <summary>
    /// Key goes to the server as model_key and selects the balance entry, Title is shown in the UI,
    /// and Hint is the tooltip and the text under the selector. Combo items are added in this order
    /// and looked up by SelectedIndex, so the array order is the combo order.
    /// </summary>
    private static readonly (string Key, string Title, string Hint)[] Models =
    [
        ("qwen_35_flash", "Qwen 3.5 Flash", L.T("быстрые ответы на простые вопросы")),
        ("gpt_56_luna", "GPT-5.6 Luna", L.T("тексты, идеи, переводы")),
        ("claude_haiku_55", "Claude 5.5 Haiku", L.T("код, документы, длинные тексты")),
        ("deepseek_v41_flash", "DeepSeek V4.1 Flash", L.T("рассуждения и математика")),
    ];

    /// <summary>
    /// Colours are parsed once, when the type is initialised, through B.
    /// </summary>
    private static readonly Brush Accent = B("#614DE8");
    private static readonly Brush Ink = B("#1F2140");
    private static readonly Brush Muted = B("#7A7891");
    private static readonly Brush Line = B("#E8E6F4");
    private static readonly Brush Soft = B("#EFEDFC");
    private static readonly Brush White = Brushes.White;
    private static readonly Brush Surface = B("#F6F6FC");

    private readonly ApiClient _api;
    private readonly Action<string> _openSite;
    /// <summary>
    /// Zero means no server-side chat is open yet; the next SendAsync creates one and stores its id
    /// here.
    /// </summary>
    private int _chatId;
    /// <summary>
    /// Incremented on every navigation (new chat, model switch, reset, opening a chat).
    /// OpenChatAsync compares its captured value after the await. For example, clicking chat 5 and
    /// then chat 7 moves this from n to n+1 to n+2, so the reply for chat 5 sees n+1 and is
    /// dropped.
    /// </summary>
    private int _revision;
    private AiExtrasWindow? _extras;
    /// <summary>
    /// True for the whole run of SendAsync; new chat, delete and open ignore clicks while it is
    /// set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set by the first ShowAsync for a session, so model changes before that do not start loads.
    /// </summary>
    private bool _loaded;
    // Пользователь/клиентское ID, к которому относятся все запросы и UI. Любое действие после await
    // проверяет его: смена аккаунта отменяет устаревшие ответы, чужие чаты и списки.
    private string _stamp = "";
    /// <summary>
    /// Outlives each AiExtrasWindow, which receives it, but Reset clears it, so nothing carries
    /// over between accounts.
    /// </summary>
    private readonly AiExtrasState _extrasState = new();

    /// <summary>
    /// Parses a hex colour with BrushConverter; the null-forgiving operator relies on the literal
    /// being a valid colour.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    private readonly ComboBox _model = new();
    private readonly ListBox _chats = new();
    private readonly StackPanel _messages = new();
    private readonly ScrollViewer _scroll = new();
    private readonly TextBox _input = new();
    private readonly Button _send = new();
    private readonly TextBlock _balance = new();
    private readonly TextBlock _title = new();

    /// <summary>
    /// Builds the whole visual tree in code: a fixed 270-pixel chat column and a star-sized
    /// conversation column. It ends with ShowEmpty, so the placeholder is visible before any load.
    /// </summary>
    public AiPanel(ApiClient api, Action<string> openSite)
    {
        _api = api;
        _openSite = openSite;
        Background = Surface;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Боковая колонка — список чатов в выбранной модели, как на сайте.
        var left = new DockPanel { Margin = new Thickness(20, 20, 10, 20) };
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "✨ Balance AI", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Ink, Margin = new Thickness(2, 0, 0, 12) });
        foreach (var model in Models)
        {
            _model.Items.Add(new ComboBoxItem { Content = model.Title, ToolTip = model.Hint, Tag = model.Key });
        }
        _model.SelectedIndex = 0;
        _model.Height = 36;
        _model.FontSize = 14;
        _model.VerticalContentAlignment = VerticalAlignment.Center;
        // Bumping the revision makes any chat still loading for the old model discard its reply.
        // Then the open chat is forgotten and the list and balance are reloaded for the new key.
        _model.SelectionChanged += async (_, _) =>
        {
            if (!_loaded) return;
            _revision++;
            _chatId = 0;
            ShowEmpty();
            await LoadChatsAsync();
            await LoadBalanceAsync();
        };
        header.Children.Add(_model);
        var hint = new TextBlock { Foreground = Muted, FontSize = 12, Margin = new Thickness(2, 6, 0, 12), TextWrapping = TextWrapping.Wrap };
        // A second handler only updates the hint; Math.Max maps a SelectedIndex of -1 to the first
        // model.
        _model.SelectionChanged += (_, _) => hint.Text = Models[Math.Max(0, _model.SelectedIndex)].Hint;
        hint.Text = Models[0].Hint;
        header.Children.Add(hint);
        var memory = SecondaryButton(L.T("Память"));
        memory.Click += (_, _) => OpenExtras("memory");
        header.Children.Add(memory);
        var newChat = PrimaryButton(L.T("+ Новый чат"));
        // Contacts no server; clearing _chatId is enough, because the next send creates the chat.
        newChat.Click += (_, _) =>
        {
            if (_busy) return;
            _revision++;
            _chatId = 0;
            // Clearing the selection raises SelectionChanged, but the handler's pattern needs a
            // ListBoxItem, so nothing opens.
            _chats.SelectedItem = null;
            ShowEmpty();
            _input.Focus();
        };
        header.Children.Add(newChat);
        header.Children.Add(new TextBlock { Text = L.T("Чаты"), Foreground = Muted, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 16, 0, 6) });
        // Header docks top and extras bottom; _chats is added last and fills the space between
        // them.
        DockPanel.SetDock(header, Dock.Top);
        left.Children.Add(header);
        var extras = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        extras.Children.Add(new TextBlock { Text = L.T("Картинки, видео и презентации"), Foreground = Muted, FontSize = 12, Margin = new Thickness(2, 0, 0, 6) });
        var site = SecondaryButton(L.T("🎨 Открыть на сайте"));
        site.Click += (_, _) => _openSite("ai");
        extras.Children.Add(site);
        DockPanel.SetDock(extras, Dock.Bottom);
        left.Children.Add(extras);

        _chats.BorderThickness = new Thickness(0);
        _chats.Background = Brushes.Transparent;
        _chats.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ScrollViewer.SetHorizontalScrollBarVisibility(_chats, ScrollBarVisibility.Disabled);
        _chats.SelectionChanged += async (_, _) =>
        {
            // The id check skips the reselection that LoadChatsAsync makes for the open chat after
            // rebuilding the list, so that chat is not fetched again.
            if (_chats.SelectedItem is ListBoxItem item && item.Tag is int id && id != _chatId)
            {
                await OpenChatAsync(id);
            }
        };
        left.Children.Add(_chats);
        Children.Add(left);

        // Окно переписки, как на сайте: заголовок, лента сообщений, поле ввода со стрелкой.
        var right = new Border { Background = White, CornerRadius = new CornerRadius(20), BorderBrush = Line, BorderThickness = new Thickness(1), Margin = new Thickness(10, 20, 20, 20) };
        Grid.SetColumn(right, 1);
        var chat = new DockPanel();
        var bar = new DockPanel { Margin = new Thickness(22, 16, 22, 10) };
        _balance.Foreground = Muted;
        _balance.FontSize = 13;
        _balance.VerticalAlignment = VerticalAlignment.Center;
        var buy = new Button
        {
            Content = L.T("Купить запросы"),
            Style = LinkStyle(),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        buy.Click += (_, _) => OpenExtras("payments");
        DockPanel.SetDock(buy, Dock.Right);
        // Both dock right; buy is added first and so sits at the far edge, the balance sits to its
        // left, and the title fills the rest.
        DockPanel.SetDock(_balance, Dock.Right);
        bar.Children.Add(buy);
        bar.Children.Add(_balance);
        _title.FontSize = 17;
        _title.FontWeight = FontWeights.SemiBold;
        _title.Foreground = Ink;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        bar.Children.Add(_title);
        DockPanel.SetDock(bar, Dock.Top);
        chat.Children.Add(bar);
        // Also lets the separator be docked inline while it is added.
        chat.Children.Add(new Border { Height = 1, Background = Line }.Also(b => DockPanel.SetDock(b, Dock.Top)));

        // Поле ввода со стрелкой «отправить» внутри, и текст под ним — как на сайте.
        var composer = new Border
        {
            Margin = new Thickness(18, 10, 18, 18),
            Background = Surface,
            CornerRadius = new CornerRadius(16),
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 6, 6, 6),
        };
        var row = new DockPanel();
        _send.Content = "➤";
        _send.Width = 44;
        _send.Height = 40;
        _send.FontSize = 16;
        _send.Foreground = White;
        _send.Background = Accent;
        _send.BorderThickness = new Thickness(0);
        _send.Cursor = System.Windows.Input.Cursors.Hand;
        _send.VerticalAlignment = VerticalAlignment.Bottom;
        _send.Template = Rounded(12);
        _send.Click += async (_, _) => await SendAsync();
        DockPanel.SetDock(_send, Dock.Right);
        row.Children.Add(_send);
        _input.AcceptsReturn = true;
        _input.TextWrapping = TextWrapping.Wrap;
        _input.MaxHeight = 160;
        _input.MinHeight = 40;
        _input.BorderThickness = new Thickness(0);
        _input.Background = Brushes.Transparent;
        _input.FontSize = 14.5;
        _input.Foreground = Ink;
        _input.VerticalContentAlignment = VerticalAlignment.Center;
        _input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _input.PreviewKeyDown += async (_, e) =>
        {
            // Enter without Shift sends, and Handled stops the TextBox from inserting a newline.
            // Shift+Enter is left to AcceptsReturn and adds a line.
            if (e.Key == System.Windows.Input.Key.Enter && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                await SendAsync();
            }
        };
        row.Children.Add(_input);
        composer.Child = row;
        // Composer and hint both dock bottom; the hint is added second, so it sits just above the
        // composer, and _scroll, added last, fills the middle.
        DockPanel.SetDock(composer, Dock.Bottom);
        chat.Children.Add(composer);
        chat.Children.Add(new TextBlock { Text = L.T("Enter — отправить, Shift+Enter — новая строка"), Foreground = Muted, FontSize = 11, Margin = new Thickness(24, 0, 0, 0) }.Also(t => DockPanel.SetDock(t, Dock.Bottom)));

        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _messages.Margin = new Thickness(22, 14, 22, 14);
        _scroll.Content = _messages;
        chat.Children.Add(_scroll);
        right.Child = chat;
        Children.Add(right);
        ShowEmpty();
    }

    /// <summary>Открывает клиентское AI-окно: память или пополнение.</summary>
    private void OpenExtras(string section)
    {
        var session = _api.Session;
        // The window opens only for a valid session that is still the one the panel was shown for.
        if (session == null || !session.IsValid || _stamp != _api.Session!.Value) return;
        // Any earlier extras window is closed first, so at most one stays open.
        _extras?.Close();
        _extras = new AiExtrasWindow(_api, ModelKey, section, _extrasState) { Owner = Window.GetWindow(this) };
        _extras.Show();
    }

    /// <summary>
    /// Passes only for a non-empty stamp equal to both the panel's stamp and the live session
    /// value. An empty stamp after Reset therefore fails every pending continuation.
    /// </summary>
    private bool Current(string stamp) => stamp.Length > 0 && _stamp == stamp && _api.Session?.Value == stamp;

    /// <summary>
    /// Falls back to the first model when nothing is selected.
    /// </summary>
    private string ModelKey => Models[Math.Max(0, _model.SelectedIndex)].Key;

    /// <summary>Сбрасываем кэш при входе/выходе аккаунта.</summary>
    public async Task ShowAsync()
    {
        // При смене аккаунта сбрасываем уже загруженную панель.
        if (_stamp != _api.Session?.Value)
        {
            Reset();
            _stamp = _api.Session?.Value ?? "";
        }
        if (_loaded) { await LoadBalanceAsync(); return; }
        _loaded = true;
        await LoadChatsAsync();
        await LoadBalanceAsync();
    }

    /// <summary>
    /// Clearing the stamp invalidates all in-flight work. The controls are re-enabled here because
    /// SendAsync's finally skips that for a stale stamp.
    /// </summary>
    public void Reset()
    {
        _revision++;
        _stamp = "";
        _busy = false;
        _model.IsEnabled = true;
        _input.IsEnabled = true;
        _send.IsEnabled = true;
        _chats.IsEnabled = true;
        _input.Text = "";
        _extras?.Close();
        _extras = null;
        _extrasState.Clear();
        _loaded = false;
        _chatId = 0;
        _chats.Items.Clear();
        ShowEmpty();
        _balance.Text = "";
    }

    private async Task LoadBalanceAsync()
    {
        // Both stamp and model key are captured, so a reply for the previous model is not shown
        // after a switch.
        var stamp = _stamp;
        var key = ModelKey;
        var reply = await _api.RequestJsonAsync("/api/miniapp/me");
        if (!Current(stamp) || key != ModelKey) return;
        var balance = 0;
        // Reads models[key].requests_balance and treats a missing or non-integer value as 0. For
        // example, {"models":{"gpt_56_luna":{"requests_balance":3}}} with Luna selected shows a
        // remaining count of 3.
        if (reply.Body is { } body && body.TryGetProperty("models", out var models)
            && models.ValueKind == JsonValueKind.Object && models.TryGetProperty(ModelKey, out var model)
            && model.TryGetProperty("requests_balance", out var value) && value.TryGetInt32(out var requests))
        {
            balance = requests;
        }
        // A 401 status takes precedence over the count; the orange colour below applies whenever
        // the count is 0, including that case.
        _balance.Text = reply.Status == 401 ? L.T("Войдите в аккаунт") : balance > 0 ? L.T($"Осталось запросов: {balance}") : L.T("Запросов нет");
        _balance.Foreground = balance > 0 ? Muted : B("#C2410C");
    }

    private async Task LoadChatsAsync()
    {
        var stamp = _stamp;
        var key = ModelKey;
        var reply = await _api.RequestJsonAsync("/api/miniapp/chats?model_key=" + key);
        // The list is cleared only after this check, so a stale reply leaves it untouched; a
        // current reply without a chats array leaves it empty.
        if (!Current(stamp) || key != ModelKey) return;
        _chats.Items.Clear();
        if (reply.Body is not { } body || !body.TryGetProperty("chats", out var chats) || chats.ValueKind != JsonValueKind.Array) return;
        foreach (var chat in chats.EnumerateArray())
        {
            var id = chat.GetProperty("id").GetInt32();
            // A missing or null title falls back to the new-chat label.
            var title = chat.TryGetProperty("title", out var value) ? value.GetString() ?? L.T("Новый чат") : L.T("Новый чат");
            _chats.Items.Add(ChatItem(id, title));
        }
        if (_chatId > 0)
        {
            // Reselects the open chat in the rebuilt list, for example a chat that SendAsync has
            // just created.
            _chats.SelectedItem = _chats.Items.OfType<ListBoxItem>().FirstOrDefault(i => (int)i.Tag! == _chatId);
        }
    }

    /// <summary>Строка чата со своим контекстным меню «Удалить чат».</summary>
    private ListBoxItem ChatItem(int id, string title)
    {
        // The chat id is stored in Tag, where the selection handler and the reselection in
        // LoadChatsAsync read it back as an int.
        var item = new ListBoxItem
        {
            Tag = id,
            Padding = new Thickness(12, 9, 8, 9),
            Margin = new Thickness(0, 0, 0, 4),
            Cursor = System.Windows.Input.Cursors.Hand,
            Content = new TextBlock { Text = title, FontSize = 14, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis },
        };
        var menu = new ContextMenu();
        var delete = new MenuItem { Header = L.T("Удалить чат") };
        // The stamp is checked after the modal dialog and again after the request, since the
        // account can change while either is pending.
        delete.Click += async (_, _) =>
        {
            if (_busy) return;
            var stamp = _stamp;
            if (System.Windows.MessageBox.Show(L.T($"Удалить чат «{title}»? Переписку нельзя будет восстановить."), "Balance AI", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            if (!Current(stamp)) return;
            var reply = await _api.RequestJsonAsync($"/api/miniapp/chats/{id}", HttpMethod.Delete);
            if (!Current(stamp)) return;
            if (reply.Status is < 200 or >= 300) { Notice(L.T("Не удалось удалить чат.")); return; }
            // If the open chat was deleted, the panel returns to the empty new-chat state before
            // the list is reloaded.
            if (_chatId == id) { _chatId = 0; ShowEmpty(); }
            await LoadChatsAsync();
        };
        menu.Items.Add(delete);
        item.ContextMenu = menu;
        return item;
    }

    private async Task OpenChatAsync(int id)
    {
        // _chatId is set and the messages cleared before the await, so the panel shows the chosen
        // chat at once. A later navigation then invalidates this reply through the revision.
        if (_busy) return;
        var stamp = _stamp;
        var revision = ++_revision;
        _chatId = id;
        _messages.Children.Clear();
        var reply = await _api.RequestJsonAsync($"/api/miniapp/chats/{id}/messages");
        if (!Current(stamp) || revision != _revision) return;
        if (reply.Body is not { } body) { Bubble(L.T("Не удалось загрузить переписку."), false); return; }
        if (body.TryGetProperty("chat", out var chat) && chat.TryGetProperty("title", out var title))
        {
            _title.Text = title.GetString();
        }
        if (body.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
        {
            foreach (var message in messages.EnumerateArray())
            {
                // ToString keeps non-string content displayable; only role "user" is drawn on the
                // user's side.
                Bubble(message.GetProperty("content").ToString(), message.GetProperty("role").GetString() == "user");
            }
        }
        _scroll.ScrollToEnd();
    }

    /// <summary>
    /// Also resets the title to the new-chat label with the selected model's name.
    /// </summary>
    private void ShowEmpty()
    {
        _messages.Children.Clear();
        _title.Text = L.T("Новый чат · ") + Models[Math.Max(0, _model.SelectedIndex)].Title;
        _messages.Children.Add(new TextBlock
        {
            Text = L.T("Задайте вопрос — ответит ") + Models[Math.Max(0, _model.SelectedIndex)].Title + L.T(".\nКаждое сообщение — один запрос."),
            Foreground = Muted,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 80, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
    }

    /// <summary>
    /// A read-only TextBox is used so message text can be selected and copied. The bubble is
    /// returned so callers can restyle or remove it.
    /// </summary>
    private Border Bubble(string text, bool mine)
    {
        // User bubbles are accent-coloured and right-aligned with an 80-pixel left margin; the
        // others mirror this.
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14.5,
            Foreground = mine ? White : Ink,
        };
        var bubble = new Border
        {
            Child = body,
            Background = mine ? Accent : Soft,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(mine ? 80 : 0, 4, mine ? 0 : 80, 4),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        _messages.Children.Add(bubble);
        return bubble;
    }

    private async Task SendAsync()
    {
        var text = _input.Text.Trim();
        var stamp = _stamp;
        var key = ModelKey;
        // Whitespace-only input, a send already running, or a stale session all return before any
        // state changes.
        if (_busy || text.Length == 0 || !Current(stamp)) return;
        _busy = true;
        _send.IsEnabled = false;
        _input.IsEnabled = false;
        _model.IsEnabled = false;
        _chats.IsEnabled = false;
        Border? waiting = null;
        try
        {
            if (_chatId == 0)
            {
                // An empty JSON object is posted to create a chat for the captured key. The id
                // must be a positive integer inside "chat" before the message is sent.
                var created = await _api.RequestJsonAsync("/api/miniapp/chats?model_key=" + key, HttpMethod.Post, false, new { });
                if (!Current(stamp)) return;
                if (created.Status is < 200 or >= 300 || created.Body is not { } createdResult
                    || !createdResult.TryGetProperty("chat", out var chat)
                    || !chat.TryGetProperty("id", out var idValue)
                    || !idValue.TryGetInt32(out var id)
                    || id <= 0)
                {
                    Notice(L.T("Не удалось подтвердить создание чата. Обновите историю."));
                    return;
                }
                // The new id is kept even if the message request below fails, so a retry posts
                // into the same chat.
                _chatId = id;
                // Removes the empty-state placeholder before the first bubbles appear.
                _messages.Children.Clear();
            }
            waiting = Bubble(L.T("Думаю…"), false);
            waiting.Opacity = 0.6;
            _scroll.ScrollToEnd();
            // The captured key is not reused here; the chat id alone routes the message.
            var reply = await _api.RequestJsonAsync($"/api/miniapp/chats/{_chatId}/message", HttpMethod.Post, false, new { text }, true);
            if (!Current(stamp)) return;
            _messages.Children.Remove(waiting);
            waiting = null;
            if (reply.Status is >= 200 and < 300 && reply.Body is { } body && body.TryGetProperty("answer", out var answer))
            {
                // The user's text is added only after a successful answer, directly before it, and
                // the input is cleared only then.
                Bubble(text, true);
                Bubble(answer.GetString() ?? "", false);
                _input.Text = "";
            }
            else
            {
                // On failure the input keeps the text and the server's error is shown as a notice.
                Notice(Error(reply.Body, L.T("Ответ не получен. Текст сохранён. Обновите историю перед повторной отправкой.")));
            }
            _scroll.ScrollToEnd();
            // The reload makes a newly created chat appear and selects it; the balance is then
            // refreshed because a request was spent.
            await LoadChatsAsync();
            if (Current(stamp)) await LoadBalanceAsync();
        }
        catch (Exception)
        {
            // Any exception, from the requests or from parsing, becomes the same notice, but only
            // while the session is still current.
            if (Current(stamp)) Notice(L.T("Ответ не получен. Текст сохранён. Обновите историю перед повторной отправкой."));
        }
        finally
        {
            // Controls are restored only for the current session; after a switch, Reset has
            // already done so. The waiting bubble is removed here in case an exception skipped the
            // earlier removal.
            if (Current(stamp))
            {
                if (waiting != null) _messages.Children.Remove(waiting);
                _busy = false;
                _send.IsEnabled = true;
                _input.IsEnabled = true;
                _model.IsEnabled = true;
                _chats.IsEnabled = true;
            }
        }
    }

    private void Notice(string text)
    {
        // Notices are drawn as non-user bubbles with a warm background, so they appear in the
        // conversation itself.
        Bubble(text, false).Background = B("#FFF1E6");
    }

    private static string Error(JsonElement? body, string fallback)
    {
        // "no_requests" and "subscription_inactive" point to buying requests, and "unauthorized"
        // asks the user to sign in again. Any other case shows a non-empty "message" from the
        // server, or the fallback.
        var code = body is { } b && b.TryGetProperty("error", out var e) ? e.GetString() : null;
        return code switch
        {
            "no_requests" or "subscription_inactive" => L.T("Запросы закончились. Нажмите «Купить запросы» вверху."),
            "unauthorized" => L.T("Сессия закончилась — войдите в аккаунт заново."),
            _ => body is { } b2 && b2.TryGetProperty("message", out var m) && (m.GetString() ?? "").Length > 0 ? m.GetString()! : fallback,
        };
    }

    /// <summary>
    /// Filled accent button used for the main action in the side column.
    /// </summary>
    private static Button PrimaryButton(string text) => new()
    {
        Content = text,
        Height = 42,
        FontSize = 14.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = White,
        Background = Accent,
        BorderThickness = new Thickness(0),
        Cursor = System.Windows.Input.Cursors.Hand,
        Template = Rounded(12),
    };

    /// <summary>
    /// Softer variant for secondary actions in the side column.
    /// </summary>
    private static Button SecondaryButton(string text) => new()
    {
        Content = text,
        Height = 38,
        FontSize = 13.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Accent,
        Background = Soft,
        BorderThickness = new Thickness(0),
        Cursor = System.Windows.Input.Cursors.Hand,
        Template = Rounded(12),
    };

    /// <summary>
    /// Makes a button look like a text link: accent text over the bare template from Plain.
    /// </summary>
    private static System.Windows.Style LinkStyle()
    {
        var style = new System.Windows.Style(typeof(Button));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Accent));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(Control.TemplateProperty, Plain()));
        return style;
    }

    /// <summary>
    /// Replaces the default chrome with a rounded Border whose Background is bound to the button's
    /// own Background, so setting Background on the button still works. The template has no
    /// triggers, so it has no hover or pressed visuals.
    /// </summary>
    private static ControlTemplate Rounded(double radius)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Only a ContentPresenter, with no border or background, so the button renders as its content
    /// alone.
    /// </summary>
    private static ControlTemplate Plain()
    {
        var template = new ControlTemplate(typeof(Button));
        var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        template.VisualTree = content;
        return template;
    }
}
