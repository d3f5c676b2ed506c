/*
 * Builds a WPF account panel with five sections: subscriptions and payments, protection, traffic,
 * support tickets and sign-in sessions, each filled from JSON API replies. ShowAsync binds the
 * panel to the current session value and resets it when that value changes; Load then clears the
 * body and sends control to one section renderer chosen by _section. Every request goes through
 * Call, which checks the session stamp before and after awaiting and turns failed replies into
 * ChatRequestException. Run wraps every button action, drops clicks while one is busy and shows
 * errors in _note. Payment flows confirm a price, post an order, check the echoed amount and id,
 * then open an https link.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalteRo.Core;

namespace GalteRo.App;

public sealed class AccountPanel : DockPanel
{
    private readonly MainViewModel _model;
    private readonly StackPanel _body = new();
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 8) };
    private readonly WrapPanel _nav = new();
    /// <summary>
    /// Key of the selected section; any value Load does not recognise falls to the Account
    /// renderer.
    /// </summary>
    private string _section = "account";
    /// <summary>
    /// Session value captured by ShowAsync; while it is empty Guard always throws, so no request
    /// can be made.
    /// </summary>
    private string _stamp = "";
    /// <summary>
    /// Set only by Run; a click that arrives while another action is running is ignored, not
    /// queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Bumped by Load and Reset; renderers compare their captured copy after each await and stop
    /// drawing if a newer load or reset happened.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Zero means the support section shows the ticket list; otherwise it is the open ticket's id.
    /// </summary>
    private long _supportTicket;
    /// <summary>
    /// Zero means the newest page of messages; a positive value is the cursor taken from the
    /// reply's next_before.
    /// </summary>
    private long _supportBefore;
    /// <summary>
    /// Support drafts survive section switches and reloads because the inputs write back on every
    /// change; only Reset clears them.
    /// </summary>
    private string _supportReply = "";
    private string _supportName = "";
    private string _supportEmail = "";
    private string _supportSubject = "";
    private string _supportText = "";
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(98, 77, 232));

    private static string T(JsonElement j, string key, string fallback = "") => NativeChatClient.Text(j, key, fallback);
    private static long N(JsonElement j, string key) => NativeChatClient.Number(j, key);
    private static JsonElement[] R(JsonElement j, string key) => NativeChatClient.Rows(j, key);
    /// <summary>
    /// Counts a field as set when the flag helper says so or its number is positive, so both true
    /// and 1 turn a feature on.
    /// </summary>
    private static bool F(JsonElement j, string key) => NativeChatClient.Flag(j, key) || N(j, key) > 0;
    /// <summary>
    /// Routing clicks through Run means an exception in any action ends up as text in _note instead
    /// of escaping the handler.
    /// </summary>
    private Button Button(string text, Func<Task> action)
    {
        var b = new Button { Content = text, Margin = new Thickness(3), Padding = new Thickness(12, 8, 12, 8) };
        b.Click += async (_, _) => await Run(action);
        return b;
    }

    public AccountPanel(MainViewModel model)
    {
        _model = model;
        Background = new SolidColorBrush(Color.FromRgb(246, 246, 252));
        Margin = new Thickness(18);
        var head = new StackPanel();
        head.Children.Add(new TextBlock { Text = L.T("Кабинет"), FontSize = 25, FontWeight = FontWeights.Bold, Margin = new Thickness(4, 0, 4, 10) });
        head.Children.Add(_nav); head.Children.Add(_note);
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);
        Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Navigation();
    }

    /// <summary>
    /// Rebuilt on every section change so the accent highlight follows _section.
    /// </summary>
    private void Navigation()
    {
        _nav.Children.Clear();
        foreach (var (id, title) in new[] { ("account", L.T("Подписки и покупки")), ("protect", L.T("Защита")), ("traffic", L.T("Трафик")), ("support", L.T("Поддержка")), ("sessions", L.T("Входы")) })
        {
            // The section is switched and the bar redrawn before loading, so the highlight moves
            // even if the request then fails.
            var b = Button(title, async () => { _section = id; Navigation(); await Load(); });
            if (_section == id) { b.Background = Accent; b.Foreground = Brushes.White; }
            _nav.Children.Add(b);
        }
        _nav.Children.Add(Button(L.T("Обновить"), Load));
    }

    private async Task Run(Func<Task> action)
    {
        // The busy flag is cleared in finally, so a failed action never leaves the panel locked.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex) { _note.Text = ex is ChatRequestException ? ex.Message : L.T("Запрос не выполнен. Текст сохранён; перед повторной оплатой проверьте список платежей."); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Bumping _revision makes any renderer still awaiting discard its result. Clearing _busy lets
    /// the new session act while an old action is pending; that action then fails its own Guard.
    /// </summary>
    public void Reset()
    {
        _revision++; _stamp = ""; _busy = false;
        _body.Children.Clear(); _note.Text = "";
        _supportText = _supportEmail = _supportSubject = _supportName = ""; _supportTicket = 0; _supportBefore = 0; _supportReply = "";
    }

    public async Task ShowAsync(string? section = null)
    {
        var session = _model.Api.Session?.Value ?? "";
        // A different session value, for example after signing in to another account, wipes
        // drafts, the open ticket and the body before anything is drawn.
        if (session != _stamp) { Reset(); _stamp = session; }
        if (section != null) _section = section;
        Navigation();
        // Goes through Run, so if an action is already busy this load is skipped.
        await Run(Load);
    }

    private void Guard()
    {
        if (string.IsNullOrEmpty(_stamp) || _model.Api.Session?.Value != _stamp)
            throw new ChatRequestException(401, L.T("Аккаунт изменился. Войдите заново."));
    }

    /// <summary>
    /// Every request in the panel uses this, so all of them share the session checks and the
    /// mapping of errors to messages.
    /// </summary>
    private async Task<JsonElement> Call(string path, string method = "GET", object? body = null)
    {
        Guard();
        // The stamp is captured so a reply that arrives after the session changed is rejected
        // rather than drawn for the wrong account.
        var stamp = _stamp;
        var reply = await _model.Api.RequestJsonAsync(path, new HttpMethod(method), false, body, false);
        Guard();
        if (_stamp != stamp || _model.Api.Session?.Value != stamp) throw new ChatRequestException(401, L.T("Аккаунт изменился."));
        // Failure means a status outside 200–299, no body, or an "ok" field reading False. The
        // message is chosen in order: 401 asks to sign in again, error pending_payment_exists says
        // a payment already waits, and anything else is generic.
        if (reply.Status is < 200 or >= 300 || reply.Body is not { } j || T(j, "ok") == "False")
            throw new ChatRequestException(reply.Status, reply.Status == 401 ? L.T("Войдите в аккаунт ещё раз.") : reply.Body is { } e && T(e, "error") == "pending_payment_exists" ? L.T("Уже есть заявка на оплату. Обновите список платежей; повторно оплачивать не нужно.") : L.T("Сервис не выполнил запрос. Проверьте статус перед повторной отправкой."));
        return j;
    }

    /// <summary>
    /// The card is appended to _body at once, so cards appear in the order they are created.
    /// </summary>
    private StackPanel Card(string title)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var border = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(16), Margin = new Thickness(0, 0, 0, 14), Child = panel };
        _body.Children.Add(border);
        return panel;
    }

    private void Line(Panel parent, string text)
        => parent.Children.Add(new TextBlock { Text = text, Margin = new Thickness(3, 6, 3, 6), TextWrapping = TextWrapping.Wrap });

    private async Task Load()
    {
        Guard();
        // The revision is taken before the body is cleared, so an older renderer finishing later
        // sees a mismatch and draws nothing.
        var rev = ++_revision;
        _body.Children.Clear();
        switch (_section)
        {
            case "protect": await Protection(rev); break;
            case "traffic": await Traffic(rev); break;
            case "support": await Support(rev); break;
            case "sessions": await Sessions(rev); break;
            default: await Account(rev); break;
        }
    }

    private async Task Account(int rev)
    {
        var j = await Call("/api/miniapp/vpn/v2/overview");
        // Stale replies are dropped here, after the await and before any card is added.
        if (rev != _revision) return;
        var buy = Card(L.T("Подписки DraneNia"));
        buy.Children.Add(Button(L.T("Купить VPN"), () => { _model.Page = 1; return Task.CompletedTask; }));
        foreach (var s in R(j, "subscriptions"))
        {
            var id = N(s, "id");
            var card = Card(T(s, "title", T(s, "email", L.T("VPN-подписка"))));
            Line(card, F(s, "active") ? L.T("Подписка активна") : L.T("Подписка неактивна"));
            // Reads the camelCase key first and falls back to snake_case when it is zero or
            // absent.
            var expires = N(s, "expiresAt"); if (expires == 0) expires = N(s, "expires_at");
            // Values above 100000000000 are treated as milliseconds: 1700000000000 becomes
            // 1700000000 seconds. Zero shows the no-expiry line.
            Line(card, expires > 0 ? L.T("До ") + DateTimeOffset.FromUnixTimeSeconds(expires > 100000000000 ? expires / 1000 : expires).LocalDateTime.ToString("d MMM yyyy") : L.T("Без ограничения срока"));
            // The id is captured per row; if the model has no matching subscription, only the page
            // changes.
            card.Children.Add(Button(L.T("Перейти к VPN"), () => { var match = _model.Subscriptions.FirstOrDefault(x => x.Id == id); if (match != null) _model.SelectedSubscription = match; _model.Page = 0; return Task.CompletedTask; }));
            // Renewal is offered only for subscriptions not flagged shared.
            if (!F(s, "shared"))
            {
                var terms = new ComboBox { Margin = new Thickness(4) };
                foreach (var days in new[] { 30, 90, 180, 365 }) terms.Items.Add(new ComboBoxItem { Content = days + L.T(" дней"), Tag = days });
                terms.SelectedIndex = 0;
                card.Children.Add(terms);
                // The combo's Tag is read when the button is clicked, so the term selected at that
                // moment is used.
                card.Children.Add(Button(L.T("Рассчитать продление"), () => Renew(id, (int)((ComboBoxItem)terms.SelectedItem).Tag)));
            }
        }
        var pay = Card(L.T("Платежи"));
        foreach (var p in R(j, "payments")) Line(pay, $"№{N(p, "id")} · {N(p, "amount")} ₽ · {T(p, "tariff")} · {T(p, "status") switch { "approved" => L.T("Оплачено"), "pending" => L.T("Ожидает оплаты"), "processing" => L.T("Обрабатывается"), "rejected" => L.T("Отклонено"), _ => L.T("Уточняется") }}");
    }

    private async Task Renew(long sid, int days)
    {
        // Captured before the quote and the dialog so a session change while the box is open is
        // caught before ordering.
        var stamp = _stamp;
        var q = await Call($"/api/miniapp/vpn/v5/subscriptions/{sid}/quote?kind=extend&days={days}");
        var quote = q.GetProperty("quote"); var amount = N(quote, "price");
        // The quote must have a positive price and echo the same subscription id and days;
        // otherwise nothing is ordered.
        if (amount <= 0 || N(quote, "subscription_id") != sid || N(quote, "days") != days) throw new ChatRequestException(502, L.T("Не удалось подтвердить стоимость."));
        if (MessageBox.Show(T(quote, "label") + L.T($"\nК оплате: {amount} ₽. Открыть оплату?"), L.T("Продление VPN"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Guard(); if (_stamp != stamp) throw new ChatRequestException(401, L.T("Аккаунт изменился."));
        // The confirmed amount is sent with the order, and the reply must echo it exactly.
        var o = await Call($"/api/miniapp/vpn/v5/subscriptions/{sid}/order?kind=extend", "POST", new { days, amount });
        if (N(o, "payment_id") <= 0 || N(o, "amount") != amount) throw new ChatRequestException(502, L.T("Заявку нужно проверить. Не оплачивайте повторно; обновите платежи."));
        // If the link is rejected, OpenPayment throws and the error text shows instead of the
        // success note.
        OpenPayment(T(o, "pay_url")); _note.Text = L.T("Заявка создана. После оплаты обновите список подписок.");
    }

    private void OpenPayment(string raw)
    {
        Guard();
        // Only absolute https links with no user-info part are opened; anything else throws while
        // the order stays on record.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo != "")
            throw new ChatRequestException(502, L.T("Заявка сохранена, но ссылка оплаты пока недоступна. Проверьте платежи перед повторной оплатой."));
        CloudPanel.OpenExternal(uri.AbsoluteUri);
    }

    private async Task Protection(int rev)
    {
        var j = await Call("/api/miniapp/protect"); if (rev != _revision) return;
        // GetProperty throws when prices is missing; Run then shows its generic failure message.
        var prices = j.GetProperty("prices");
        foreach (var s in R(j, "subscriptions"))
        {
            var card = Card(T(s, "xui_email"));
            // Security outranks bought when choosing the status line.
            Line(card, F(s, "security") ? L.T("Безопасность") : F(s, "bought") ? L.T("Без рекламы") : L.T("Защита не подключена"));
            // Toggling posts the row id and reloads so the button label reflects the new state.
            if (F(s, "bought")) card.Children.Add(Button(F(s, "enabled") ? L.T("Приостановить защиту") : L.T("Включить защиту"), async () => { await Call("/api/miniapp/protect/toggle", "POST", new { id = N(s, "id") }); await Load(); }));
            else card.Children.Add(Button(L.T($"Без рекламы · {N(prices, "adblock")} ₽"), () => BuyProtection(s, "a", N(prices, "adblock"))));
            if (!F(s, "security"))
            {
                // An owner of the first tier pays the upgrade price, others the full security
                // price.
                var amount = N(prices, F(s, "bought") ? "upgrade" : "security");
                card.Children.Add(Button(L.T($"Безопасность · {amount} ₽"), () => BuyProtection(s, "s", amount)));
            }
        }
    }

    private async Task BuyProtection(JsonElement s, string kind, long amount)
    {
        var stamp = _stamp;
        // A price of zero or less stops before any dialog or request.
        if (amount <= 0) throw new ChatRequestException(400, L.T("Тариф недоступен."));
        if (MessageBox.Show(L.T($"Открыть оплату защиты: {amount} ₽?"), L.T("Защита VPN"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        Guard(); if (_stamp != stamp) throw new ChatRequestException(401, L.T("Аккаунт изменился."));
        var r = await Call("/api/miniapp/protect/buy", "POST", new { id = N(s, "id"), kind });
        // The price the user confirmed must equal the amount in the reply, and a payment id must
        // be present.
        if (N(r, "amount") != amount || N(r, "payment_id") <= 0) throw new ChatRequestException(502, L.T("Стоимость нужно уточнить. Проверьте платежи."));
        OpenPayment(T(r, "url"));
    }

    private async Task Traffic(int rev)
    {
        var j = await Call("/api/miniapp/traffic"); if (rev != _revision) return;
        foreach (var s in R(j, "subscriptions"))
        {
            var card = Card(T(s, "email"));
            Line(card, L.T("Сегодня: ") + Size(N(s, "today")) + L.T(" · Неделя: ") + Size(N(s, "week")) + L.T(" · Месяц: ") + Size(N(s, "month")));
            foreach (var d in R(s, "days")) Line(card, T(d, "day") + " · " + Size(N(d, "bytes")));
        }
    }

    private async Task Sessions(int rev)
    {
        var j = await Call("/api/account/sessions"); if (rev != _revision) return;
        // The two calls run one after the other, and each is checked against the revision.
        var events = await Call("/api/account/security-events"); if (rev != _revision) return;
        // Only events that are neither seen nor for the current sign-in get a card.
        foreach (var e in R(events, "events").Where(x => !F(x, "seen") && !F(x, "current")))
        {
            var card = Card(L.T("Новый вход · ") + T(e, "device")); Line(card, T(e, "ip"));
            var eid = T(e, "id");
            // An acknowledge button appears only for ids of exactly 32 lowercase hex characters;
            // other events are shown without one.
            if (System.Text.RegularExpressions.Regex.IsMatch(eid, "^[0-9a-f]{32}$"))
                card.Children.Add(Button(L.T("Понятно"), async () => { await Call("/api/account/security-events/read", "POST", new { id = eid }); await _model.CheckSecurityAsync(); await Load(); }));
        }
        foreach (var s in R(j, "sessions"))
        {
            var card = Card(T(s, "device")); if (F(s, "current")) Line(card, L.T("Это устройство"));
            var last = N(s, "last_used"); if (last > 0) Line(card, L.T("Последняя активность: ") + DateTimeOffset.FromUnixTimeSeconds(last).LocalDateTime.ToString("g"));
            Line(card, T(s, "ip"));
            if (!F(s, "current"))
            {
                var id = T(s, "id");
                // Only ids of exactly 16 lowercase hex characters get an end-session button.
                if (System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9a-f]{16}$"))
                    card.Children.Add(Button(L.T("Завершить сеанс"), async () => { var stamp = _stamp; if (MessageBox.Show(L.T("Завершить вход на этом устройстве?"), "DraneNia", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; Guard(); if (_stamp != stamp) return; await Call("/api/account/sessions/end", "POST", new { id }); await Load(); _note.Text = L.T("Сеанс завершён."); }));
            }
        }
    }

    private static string Size(long bytes)
    {
        double v = bytes; string[] u = { L.T("Б"), L.T("КБ"), L.T("МБ"), L.T("ГБ"), L.T("ТБ") }; int unit = 0;
        // Divides by 1024 until below 1024 or at terabytes: 1536 gives 1.5 KB, and 2^50 stays at
        // 1024 TB. Negative values stay in bytes.
        while (v >= 1024 && unit < u.Length - 1) { v /= 1024; unit++; }
        return v.ToString("0.##") + " " + u[unit];
    }

    private TextBox Input(Panel parent, string hint, string value, int max, Action<string> changed, bool multi = false)
    {
        Line(parent, hint);
        var box = new TextBox { Text = value, MaxLength = max, AcceptsReturn = multi, MinHeight = multi ? 120 : 32, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(8), Margin = new Thickness(3) };
        // Every keystroke is written back through the callback, which is how drafts survive
        // reloads.
        box.TextChanged += (_, _) => changed(box.Text); parent.Children.Add(box); return box;
    }

    private async Task Support(int rev)
    {
        // List mode: shows the tickets, then the new-ticket form.
        if (_supportTicket == 0)
        {
            var list = await Call("/api/miniapp/support/tickets"); if (rev != _revision) return;
            var view = Card(L.T("Мои обращения"));
            // Opening a ticket resets the cursor and reply draft so the thread starts at the
            // newest page.
            foreach (var t in R(list, "tickets")) { var ticket = t; view.Children.Add(Button($"№{N(ticket, "id")} · {T(ticket, "subject")} · {T(ticket, "status") switch { "answered" => L.T("Есть ответ"), "closed" => L.T("Закрыто"), _ => L.T("В работе") }}", async () => { _supportTicket = N(ticket, "id"); _supportBefore = 0; _supportReply = ""; await Load(); })); }
            SupportForm(); return;
        }
        // For ticket 42 with no cursor the path is /tickets/42; with cursor 17 it gets ?before=17.
        var url = "/api/miniapp/support/tickets/" + _supportTicket + (_supportBefore > 0 ? "?before=" + _supportBefore : "");
        var j = await Call(url); if (rev != _revision) return;
        var subject = j.TryGetProperty("ticket", out var ticketObj) ? T(ticketObj, "subject") : "";
        var thread = Card($"№{_supportTicket} · {subject}"); thread.Children.Add(Button(L.T("Все обращения"), async () => { _supportTicket = 0; _supportBefore = 0; _supportReply = ""; await Load(); }));
        if (_supportBefore > 0) thread.Children.Add(Button(L.T("Последние сообщения"), async () => { _supportBefore = 0; await Load(); }));
        // A positive next_before in the reply becomes the cursor behind the older-messages button.
        var next = N(j, "next_before"); if (next > 0) thread.Children.Add(Button(L.T("Предыдущие сообщения"), async () => { _supportBefore = next; await Load(); }));
        // Messages with direction out are labelled as support and all others as the user;
        // attachments are only counted.
        foreach (var m in R(j, "messages")) { var row = Card(T(m, "direction") == "out" ? L.T("Поддержка") : L.T("Вы")); Line(row, T(m, "body")); var files = R(m, "files"); if (files.Length > 0) Line(row, L.T("Вложений: ") + files.Length); }
        var reply = Card(L.T("Ответить")); Input(reply, L.T("Сообщение"), _supportReply, 8000, x => _supportReply = x, true);
        // The reply is trimmed and must not be empty. After sending, the draft is cleared and the
        // cursor reset so the newest messages show.
        reply.Children.Add(Button(L.T("Отправить сообщение"), async () => { var t = _supportReply.Trim(); if (t.Length == 0) throw new ChatRequestException(400, L.T("Введите сообщение.")); await Call($"/api/miniapp/support/tickets/{_supportTicket}/reply", "POST", new { body = t }); _supportReply = ""; _supportBefore = 0; await Load(); _note.Text = L.T("Сообщение отправлено."); }));
    }
    private void SupportForm()
    {
        var card = Card(L.T("Написать в поддержку"));
        Input(card, L.T("Имя"), _supportName, 80, x => _supportName = x);
        Input(card, L.T("Почта для ответа — необязательно"), _supportEmail, 254, x => _supportEmail = x);
        Input(card, L.T("Тема"), _supportSubject, 120, x => _supportSubject = x);
        Input(card, L.T("Что случилось?"), _supportText, 8000, x => _supportText = x, true);
        // The text must be at least five characters after trimming, and the reply must carry a
        // positive ticket number. Only the text is cleared; name, email and subject stay for the
        // next ticket.
        card.Children.Add(Button(L.T("Отправить обращение"), async () => { var text = _supportText.Trim(); if (text.Length < 5) throw new ChatRequestException(400, L.T("Опишите проблему хотя бы в пяти символах.")); var r = await Call("/api/miniapp/support/ticket", "POST", new { name = _supportName, email = _supportEmail, subject = _supportSubject, text }); if (N(r, "ticket") <= 0) throw new ChatRequestException(502, L.T("Создание обращения не подтверждено. Проверьте ответ в боте перед повторной отправкой.")); _supportText = ""; _note.Text = L.T($"Обращение №{N(r, "ticket")} отправлено. Ответ придёт в Telegram или на указанную почту."); await Load(); }));
    }
}
