/*
 * Shows tray balloon notices for subscriptions ending within three days and for a new app version.
 * Each notice is shown once: what was sent is recorded in a storage text file. Check and
 * UpdateAvailable both go through Show, which keeps one icon and one click action for all notices.
 * The icon is the tray's own when one exists, otherwise a private one made on first use; Dispose
 * hides and releases it.
 */
using System.Diagnostics;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// Уведомления: подписка заканчивается и вышла новая версия.
/// Показываются всплывающим сообщением значка в трее.
/// Каждое событие — одно уведомление: после отправки запоминается.
/// </summary>
public static class ExpiryNotice
{
    static System.Windows.Forms.NotifyIcon? _icon;
    static Action? _onClick;

    /// <summary>У какой подписки заканчивается срок</summary>
    public static void Check(IEnumerable<VpnSubscription> subscriptions)
    {
        try
        {
            // Sent keys are kept between runs as newline-separated lines; a missing file gives an
            // empty set.
            var sent = new HashSet<string>((AppStorage.ReadText("expiry-sent.txt") ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries));
            var now = DateTimeOffset.UtcNow;
            foreach (var s in subscriptions)
            {
                if (s.ExpiresAt is not > 0)
                    continue;
                // срок приходит то в секундах, то в миллисекундах с сайта — перепутать нельзя
                var raw = s.ExpiresAt.Value;
                var until = raw > 100_000_000_000 ? DateTimeOffset.FromUnixTimeMilliseconds(raw) : DateTimeOffset.FromUnixTimeSeconds(raw);
                var left = until - now;
                // The key includes the raw expiry, so renewing a subscription changes the key and
                // allows a fresh notice for the new term.
                var key = $"{s.Id}:{raw}";
                if (left <= TimeSpan.Zero || left > TimeSpan.FromDays(3) || sent.Contains(key))
                    continue;
                // Rounding example: 2.6 days left gives 3, while 0.3 days rounds to 0 and is
                // raised to 1, so the text never says zero days.
                var days = Math.Max(1, (int)Math.Round(left.TotalDays));
                var when = until.LocalDateTime.ToString("d MMMM, HH:mm",
                    new System.Globalization.CultureInfo("ru-RU"));
                Show(L.T("Подписка «" + s.Title + "» скоро закончится"),
                    L.T($"Осталось {days} {(days == 1 ? "день" : "дня")} — до {when}. Нажмите, чтобы продлить в боте."),
                    () => Process.Start(new ProcessStartInfo("https://t.me/examplevpnbot?start=renew") { UseShellExecute = true }));
                sent.Add(key);
                // The file is saved after every notice, so a failure later in the loop does not
                // repeat notices already shown.
                AppStorage.WriteText("expiry-sent.txt", string.Join('\n', sent));
                AppLog.Write($"expiry notice for subscription {s.Id}");
            }
        }
        catch (Exception e)
        {
            AppLog.Write("expiry notice failed: " + e.GetType().Name);
        }
    }

    public static void UpdateAvailable(string version, Action onClick)
    {
        try
        {
            // Only the last notified version is stored, so any different version string, even an
            // older one, triggers a new notice.
            if (AppStorage.ReadText("update-notice.txt") == version) return;
            AppStorage.WriteText("update-notice.txt", version);
            Show(L.T("Доступна новая версия SampleVPN " + version), L.T("Приложение обновится само. Нажмите, чтобы открыть его."), onClick);
            AppLog.Write("update notice " + version);
        }
        catch (Exception e) { AppLog.Write("update notice failed: " + e.GetType().Name); }
    }

    static void Show(string title, string text, Action onClick)
    {
        // Each call replaces the shared action, so clicking any balloon runs the handler of the
        // most recent notice.
        _onClick = onClick;
        // Значок и его обработчик создаются только здесь — создавать на каждое уведомление
        // ресурс рос бы без остановки
        if (_icon == null && Tray.Icon is { } trayIcon)
        {
            _icon = trayIcon;
            _icon.BalloonTipClicked += (_, _) => { try { _onClick?.Invoke(); } catch { } };
        }
        // With no tray icon available, a separate visible icon is created once and reused by later
        // notices.
        if (_icon == null)
        {
            _icon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? System.Drawing.SystemIcons.Information,
                Text = "SampleVPN",
                Visible = true
            };
            _icon.BalloonTipClicked += (_, _) => { try { _onClick?.Invoke(); } catch { } };
        }
        _icon.ShowBalloonTip(15000, title, text, System.Windows.Forms.ToolTipIcon.Warning);
    }

    public static void Dispose()
    {
        if (_icon == null)
            return;
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
    }
}
