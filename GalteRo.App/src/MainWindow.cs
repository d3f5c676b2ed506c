/*
 * Builds the whole window in code: a top bar with account buttons, a row of tabs, and the content
 * of the current page. The window owns a MainViewModel and keeps the account, AI, chat and cloud
 * panels for its lifetime. The VPN and Buy pages are rebuilt on each Redraw, which runs whenever
 * the model raises Changed. OnSessionChanged resets the panels, starts or stops chat
 * notifications, and resets cloud sync when the account changes before reloading. Closing the
 * window while connected stops the VPN first.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// Главное окно: вход, панель аккаунта и вкладки VPN, покупка, кабинет, AI, чат, облако.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Marks the selected tab and the connect button.
    /// </summary>
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(98, 77, 232));
    private readonly MainViewModel _model = new();
    private readonly AccountPanel _account;
    private readonly AiPanel _ai;
    private readonly ChatPanel _chat;
    private readonly CloudPanel _cloud;
    private readonly ChatNotify _notify;
    private readonly DockPanel _bar = new() { Margin = new Thickness(18, 12, 18, 0) };
    private readonly WrapPanel _tabs = new() { Margin = new Thickness(15, 6, 15, 0) };
    private readonly ContentControl _page = new();
    /// <summary>
    /// Shared by every button made through Button(), giving each the same padding.
    /// </summary>
    private readonly Style _buttonStyle = new(typeof(Button));
    /// <summary>
    /// The sign-in form, built once and kept so that its fields survive redraws.
    /// </summary>
    private UIElement? _signIn;
    /// <summary>
    /// The email of the account that the cloud sync state belongs to, compared in OnSessionChanged.
    /// </summary>
    private string? _syncAccount;
    /// <summary>
    /// The page that was last loaded; -1 makes the next Redraw load the current tab.
    /// </summary>
    private int _shown = -1;
    /// <summary>
    /// Set once the close handler has started stopping the VPN, so that the second Close goes
    /// through.
    /// </summary>
    private bool _stopping;

    public MainWindow()
    {
        Title = "DraneNia";
        Width = 1100;
        Height = 760;
        MinWidth = 820;
        MinHeight = 560;
        Background = new SolidColorBrush(Color.FromRgb(246, 246, 252));
        _buttonStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 8, 14, 8)));
        _account = new AccountPanel(_model);
        _ai = new AiPanel(_model.Api, OpenSite);
        _chat = new ChatPanel(_model.Api);
        _cloud = new CloudPanel(_model);
        var root = new DockPanel();
        DockPanel.SetDock(_bar, Dock.Top);
        root.Children.Add(_bar);
        DockPanel.SetDock(_tabs, Dock.Top);
        root.Children.Add(_tabs);
        root.Children.Add(_page);
        Content = root;

        // The tray comes first: ChatNotify hooks its balloon clicks.
        Tray.Init(() => _ = _model.ToggleAsync(), ShowWindow);
        _notify = new ChatNotify(_model.Api, () => { ShowWindow(); _model.Page = 4; return Task.CompletedTask; });
        // PushSync runs on the window's dispatcher, whichever thread raises OnStatus.
        CloudSync.Shared.OnStatus += _ => Dispatcher.InvokeAsync(_cloud.PushSync);
        // Sync reads the session through this callback each time it needs it; it gets null when
        // signed out.
        CloudSync.Shared.Init(() => _model.Api.Session is { IsValid: true } session ? session.Value : null);
        // Set before the first OnSessionChanged call, so that the account loaded at startup does
        // not reset its own sync state.
        _syncAccount = _model.Api.Session?.Email;
        _model.Changed += Redraw;
        _model.Api.SessionChanged += OnSessionChanged;
        // Routing update and entry measurement run in the background without being awaited.
        _ = RemoteRouting.UpdateAsync(AppStorage.Root);
        _ = _model.RemeasureAsync();

        // Closing the window ends the app: the VPN is stopped first.
        Closing += async (_, e) =>
        {
            // When disconnected, or on the second pass, the close goes ahead normally.
            if (!_model.IsConnected || _stopping) return;
            _stopping = true;
            // Cancels this close, stops the VPN, then closes again. _stopping lets that second
            // pass through even if the stop failed and IsConnected stayed true.
            e.Cancel = true;
            await _model.ToggleAsync();
            Close();
        };
        Closed += (_, _) =>
        {
            Tray.Dispose();
            ExpiryNotice.Dispose();
            _chat.Dispose();
        };
        // Draws the window for the session loaded at startup and starts its first loads.
        OnSessionChanged();
    }

    /// <summary>
    /// BaseUri ends in "/", so "vpn" gives the base address followed by "vpn".
    /// </summary>
    private static void OpenSite(string section) => CloudPanel.OpenExternal(ApiClient.BaseUri + section);

    private void ShowWindow()
    {
        // Show brings the window back from the tray. A minimized window is restored before
        // Activate brings it forward.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void OnSessionChanged()
    {
        // Every panel is reset on any session change: sign-in, sign-out, or a new session for the
        // same account.
        _account.Reset();
        _ai.Reset();
        _chat.Reset();
        _cloud.Reset();
        if (_model.Api.Session is { IsValid: true } session)
        {
            _notify.Start();
            // The sync state belongs to one account: another account starts afresh.
            if (session.Email != _syncAccount) CloudSync.Shared.Reset();
            _syncAccount = session.Email;
        }
        else _notify.Stop(true);
        // Forces the current tab to load again for the new session.
        _shown = -1;
        // Not awaited; each call raises the model's Changed when it ends, which redraws again.
        _ = _model.RefreshAsync();
        _ = _model.CheckSecurityAsync();
        Redraw();
    }

    private Button Button(string text, Action action)
    {
        var button = new Button { Content = text, Margin = new Thickness(3), Style = _buttonStyle };
        button.Click += (_, _) => action();
        return button;
    }

    private void Redraw()
    {
        // The bar and tabs are rebuilt on every redraw.
        _bar.Children.Clear();
        _tabs.Children.Clear();
        if (_model.Api.Session is not { IsValid: true } session)
        {
            // Built once, so a redraw doesn't wipe what is being typed.
            _page.Content = _signIn ??= SignIn();
            return;
        }

        // Adopt(null) deletes the saved session and raises SessionChanged, which leads back to the
        // sign-in form.
        var signOut = Button(L.T("Выйти"), () => _model.Api.Adopt(null));
        // The dialog gets Adopt, so a session it returns takes effect at once.
        var tools = Button(L.T("Почта и Telegram"), () => AccountTools.Show(_model.Api, this, session.Email, _model.Api.Adopt));
        DockPanel.SetDock(signOut, Dock.Right);
        DockPanel.SetDock(tools, Dock.Right);
        // Right-docked children stack from the right edge in the order they are added: sign-out is
        // rightmost, then tools, then the alert. The email, added last, fills what is left.
        _bar.Children.Add(signOut);
        _bar.Children.Add(tools);
        if (_model.SecurityAlert.Length > 0)
        {
            // The cabinet opens on its sign-ins section; _shown keeps the page switch from loading
            // the default section over it.
            var alert = Button("⚠ " + _model.SecurityAlert, () => { _shown = 2; _ = _account.ShowAsync("sessions"); _model.Page = 2; });
            alert.Foreground = Brushes.DarkRed;
            DockPanel.SetDock(alert, Dock.Right);
            _bar.Children.Add(alert);
        }
        _bar.Children.Add(new TextBlock { Text = session.Email, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        // The order matches the Page indices 0 to 5.
        var titles = new[] { "VPN", L.T("Купить"), L.T("Кабинет"), "AI", L.T("Чат"), L.T("Облако") };
        for (var i = 0; i < titles.Length; i++)
        {
            // A copy made for each loop pass, so that each tab's lambda keeps its own index.
            var page = i;
            var tab = Button(titles[i], () => _model.Page = page);
            if (page == _model.Page) { tab.Background = Accent; tab.Foreground = Brushes.White; }
            _tabs.Children.Add(tab);
        }
        // Page 5 and any index above it show the cloud panel.
        _page.Content = _model.Page switch { 0 => VpnPage(), 1 => BuyPage(), 2 => _account, 3 => _ai, 4 => _chat, _ => _cloud };
        // The same page is already loaded, so redraws caused by Changed do not fetch it again.
        if (_shown == _model.Page) return;
        // Opening a tab loads it.
        _shown = _model.Page;
        switch (_model.Page)
        {
            // The Buy tab also opens the site in the browser each time it becomes the shown page.
            case 1: OpenSite("vpn"); break;
            case 2: _ = _account.ShowAsync(); break;
            case 3: _ = _ai.ShowAsync(); break;
            case 4: _ = _chat.ShowAsync(); break;
            case 5: _ = _cloud.ShowAsync(); break;
        }
    }

    private static TextBlock Label(string text) => new() { Text = text, Foreground = Brushes.Gray, Margin = new Thickness(2, 12, 0, 4) };

    private UIElement VpnPage()
    {
        // While connected, the subscription, mode, selective-mode and service-picker controls are
        // disabled.
        var connected = _model.IsConnected;
        var panel = new StackPanel { Margin = new Thickness(24, 8, 24, 24), MaxWidth = 560 };
        panel.Children.Add(Label(L.T("Подписка")));
        var subscriptions = new ComboBox { Height = 34, ItemsSource = _model.Subscriptions, DisplayMemberPath = nameof(VpnSubscription.Title), SelectedItem = _model.SelectedSubscription, IsEnabled = !connected };
        subscriptions.SelectionChanged += (_, _) =>
        {
            // Acts only on a real new choice, which starts node loading through the model's
            // setter.
            if (subscriptions.SelectedItem is VpnSubscription chosen && chosen != _model.SelectedSubscription) _model.SelectedSubscription = chosen;
        };
        panel.Children.Add(subscriptions);

        panel.Children.Add(Label(L.T("Режим")));
        var modes = new ComboBox { Height = 34, IsEnabled = !connected };
        // Items are added in Enum.GetValues order.
        foreach (var mode in Enum.GetValues<VpnRoutingMode>()) modes.Items.Add(new ComboBoxItem { Content = mode.Title(), Tag = mode });
        // Selecting by (int)Mode takes the enum values to run 0, 1, 2 in that order. The handler
        // is attached after this line, so setting the index here does not trigger it.
        modes.SelectedIndex = (int)_model.Mode;
        modes.SelectionChanged += (_, _) =>
        {
            // The Mode setter writes mode.txt and raises Changed, which redraws the page.
            if (modes.SelectedItem is ComboBoxItem { Tag: VpnRoutingMode mode } && mode != _model.Mode) _model.Mode = mode;
        };
        panel.Children.Add(modes);

        var selective = new CheckBox { Content = L.T("Через VPN — только выбранные сервисы"), IsChecked = SelectiveSettings.Load().On, IsEnabled = !connected, Margin = new Thickness(2, 12, 0, 4) };
        selective.Click += (_, _) =>
        {
            // Saves a copy of the stored settings with only On changed; Redraw then refreshes the
            // summary.
            SelectiveSettings.Save(SelectiveSettings.Load() with { On = selective.IsChecked == true });
            Redraw();
        };
        panel.Children.Add(selective);
        var services = new DockPanel();
        // Pick returns true when the choice changed; only then is the page redrawn.
        var pick = Button(L.T("Выбрать сервисы"), () => { if (SelectiveSettings.Pick(this)) Redraw(); });
        pick.IsEnabled = !connected;
        DockPanel.SetDock(pick, Dock.Right);
        services.Children.Add(pick);
        services.Children.Add(new TextBlock { Text = SelectiveSettings.Summary(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 0, 0) });
        panel.Children.Add(services);

        // Not awaited; ToggleAsync raises Changed as it goes, and the page is rebuilt with the new
        // state.
        var connect = Button(connected ? L.T("Выключить VPN") : L.T("Включить VPN"), () => _ = _model.ToggleAsync());
        connect.Background = Accent;
        connect.Foreground = Brushes.White;
        connect.Height = 44;
        connect.Margin = new Thickness(0, 16, 0, 6);
        panel.Children.Add(connect);
        panel.Children.Add(new TextBlock { Text = _model.Status, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 10) });

        var servers = new StackPanel();
        // The server list is filled from the model's nodes.
        ServerPicker.Fill(servers, _model, _buttonStyle);
        panel.Children.Add(servers);
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private UIElement BuyPage()
    {
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = L.T("Покупка и продление VPN — на сайте."), FontSize = 16, Margin = new Thickness(3, 0, 0, 10) });
        panel.Children.Add(Button(L.T("Открыть сайт"), () => OpenSite("vpn")));
        return panel;
    }

    private UIElement SignIn()
    {
        var panel = new StackPanel { Width = 360, Margin = new Thickness(0, 60, 0, 0) };
        panel.Children.Add(new TextBlock { Text = L.T("Вход в DraneNia"), FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(Label(L.T("Электронная почта")));
        var email = new TextBox { Height = 32 };
        panel.Children.Add(email);
        panel.Children.Add(Label(L.T("Пароль")));
        var password = new PasswordBox { Height = 32 };
        panel.Children.Add(password);
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        // Declared before it is assigned, so that the click lambda can refer to the button.
        Button? enter = null;
        enter = Button(L.T("Войти"), async () =>
        {
            // Disabled for the length of the request and enabled again in finally, whatever the
            // outcome.
            enter!.IsEnabled = false;
            note.Text = L.T("Выполняем запрос…");
            try
            {
                // The relative path is resolved against BaseUri, giving the same address as
                // "/api/account/login".
                var reply = await _model.Api.AccountActionAsync("api/account/login", new() { ["email"] = email.Text.Trim(), ["password"] = password.Password }, CancellationToken.None);
                // Any exception from this check that is not a network, cancellation or JSON error
                // shows its own message in the catch.
                AccountTools.EnsureOk(reply);
                // The password is cleared after any reply that passes the check.
                password.Clear();
                if (reply.Session == null) note.Text = L.T("Сервер не принял запрос. Проверьте данные и повторите.");
                else { note.Text = ""; _model.Api.Adopt(reply.Session); }
            }
            catch (Exception e)
            {
                // Network, timeout and JSON failures share one general message; other errors show
                // their own text.
                note.Text = e is HttpRequestException or OperationCanceledException or JsonException
                    ? L.T("Не удалось выполнить запрос. Проверьте соединение и повторите.") : e.Message;
            }
            finally { enter.IsEnabled = true; }
        });
        // IsDefault makes Enter in either field press this button.
        enter.IsDefault = true;
        enter.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(enter);
        panel.Children.Add(note);
        // Confirmation mail and password recovery need no session.
        panel.Children.Add(Button(L.T("Почта и Telegram"), () => AccountTools.Show(_model.Api, this, email.Text.Trim(), _model.Api.Adopt)));
        return panel;
    }
}
