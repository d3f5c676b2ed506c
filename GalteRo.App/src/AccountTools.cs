/*
 * Builds and shows a modal dialog for four account actions: resending the email confirmation,
 * requesting a password-reset code, saving a new password with that code, and linking Telegram to
 * the signed-in account. Each button hands its work to the local Show wrapper, which calls Run.
 * Run owns the single shared `operation` token source, disables the action buttons while a request
 * is in flight, and turns failures into status text. Server replies go through EnsureOk, which
 * throws an AccountFailure carrying a localized message from Error for anything but 200. A
 * confirmed Telegram link hands the new session to the caller's `adopt` callback.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalteRo.App;

internal static class AccountTools
{
    /// <summary>
    /// Blocks until the dialog closes because it ends in ShowDialog. `adopt` is called only after a
    /// completed Telegram link poll.
    /// </summary>
    public static void Show(
        ApiClient api,
        Window owner,
        string savedEmail,
        Action<SessionStore.Session> adopt
    )
    {
        var window = new Window
        {
            Title = L.T("Почта и Telegram — DraneNia"),
            Width = 470,
            Height = 640,
            MinWidth = 380,
            MinHeight = 480,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        window.Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Label(
            L.T(
                "Подтверждение почты и восстановление пароля без перехода на сайт."
            )
        );
        Label(L.T("Электронная почта"));
        // The prefilled address is checked only when an action runs, through the local Email
        // function.
        var email = new TextBox { Text = savedEmail, Height = 32 };
        panel.Children.Add(email);
        Label(L.T("Пароль при регистрации — для повторного письма"));
        var password = new PasswordBox { Height = 32 };
        panel.Children.Add(password);
        var resend = new Button
        {
            Content = L.T("Повторить письмо подтверждения"),
            Margin = new Thickness(0, 10, 0, 0),
            MinHeight = 34,
        };
        panel.Children.Add(resend);
        var forgot = new Button
        {
            Content = L.T("Отправить код восстановления"),
            Margin = new Thickness(0, 10, 0, 0),
            MinHeight = 34,
        };
        panel.Children.Add(forgot);
        Label(L.T("Код из письма (8 цифр, действует 20 минут)"));
        // MaxLength only limits typing; the reset handler still requires exactly eight digits.
        var code = new TextBox { Height = 32, MaxLength = 8 };
        panel.Children.Add(code);
        Label(L.T("Новый пароль (не менее 10 символов)"));
        var next = new PasswordBox { Height = 32 };
        panel.Children.Add(next);
        Label(L.T("Повторите новый пароль"));
        var confirm = new PasswordBox { Height = 32 };
        panel.Children.Add(confirm);
        var reset = new Button
        {
            Content = L.T("Сохранить новый пароль"),
            Margin = new Thickness(0, 10, 0, 0),
            MinHeight = 34,
        };
        panel.Children.Add(reset);
        // Hidden when there is no session or its IsValid is not true, since linking needs a
        // signed-in account.
        var link = new Button
        {
            Content = L.T("Привязать Telegram к этому аккаунту"),
            Margin = new Thickness(0, 16, 0, 0),
            MinHeight = 34,
            Visibility = api.Session?.IsValid == true ? Visibility.Visible : Visibility.Collapsed,
        };
        panel.Children.Add(link);
        Label(
            L.T(
                "Владелец Telegram подтверждает привязку в боте. " +
                "Если оба профиля содержат данные, поддержка проверит объединение; подписки не удаляются."
            )
        );
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = Brushes.DarkSlateBlue,
        };
        panel.Children.Add(status);
        // Shown only while a request runs; SetBusy toggles it.
        var cancel = new Button
        {
            Content = L.T("Отменить запрос"),
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        panel.Children.Add(cancel);

        // Token source of the request in flight, or null when idle. The Cancel button and closing
        // the window both cancel through it, so nothing happens when no request is running. Only
        // one request can run at a time, because SetBusy disables every action button.
        CancellationTokenSource? operation = null;
        // Appends a wrapped caption in call order, so the order of Label calls above sets where
        // each caption appears.
        void Label(string text)
        {
            panel.Children.Add(
                new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(0, 10, 0, 4),
                    TextWrapping = TextWrapping.Wrap,
                }
            );
        }
        // Closing cancels any pending request and empties the three password boxes so their
        // contents do not outlive the dialog.
        window.Closed += (_, _) =>
        {
            operation?.Cancel();
            password.Clear();
            next.Clear();
            confirm.Clear();
        };
        cancel.Click += (_, _) => operation?.Cancel();

        void SetBusy(bool busy)
        {
            resend.IsEnabled = forgot.IsEnabled = reset.IsEnabled = link.IsEnabled = !busy;
            cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
        // Creates a fresh token source for each action and awaits it. Cancellation and timeouts
        // show a retry hint. Only HttpRequestException, InvalidOperationException and
        // JsonException get the generic failure text. An address rejected by Email also lands here
        // as InvalidOperationException. The finally block disposes and clears the source, then
        // re-enables the buttons, whatever the outcome.
        async Task Run(Func<CancellationToken, Task> action)
        {
            operation = new();
            SetBusy(true);
            status.Text = L.T("Выполняем запрос…");
            try
            {
                await action(operation.Token);
            }
            catch (OperationCanceledException)
            {
                status.Text = L.T("Запрос отменён или истёк. Можно повторить.");
            }
            catch (Exception ex)
                when (
                    ex is HttpRequestException or InvalidOperationException or JsonException
                )
            {
                status.Text = L.T(
                    "Не удалось выполнить запрос. Проверьте соединение и повторите."
                );
            }
            finally
            {
                operation.Dispose();
                operation = null;
                SetBusy(false);
            }
        }
        string Email()
        {
            var value = email.Text.Trim();
            if (!value.Contains('@') || value.Length > 254)
                throw new InvalidOperationException("email");
            return value;
        }
        // AccountFailure is not in Run's exception filter, so it is caught here. Its message is
        // already localized and is shown as it is.
        async Task Show(Func<CancellationToken, Task> action)
        {
            await Run(async token =>
            {
                try
                {
                    await action(token);
                }
                catch (AccountFailure ex)
                {
                    status.Text = ex.Message;
                }
            });
        }

        // Sends the address with the registration password. The password box is cleared only after
        // EnsureOk accepts the reply.
        resend.Click += async (_, _) =>
            await Show(async token =>
            {
                EnsureOk(
                    await api.AccountActionAsync(
                        "api/account/verify/resend",
                        new()
                        {
                            ["email"] = Email(),
                            ["password"] = password.Password,
                        },
                        token
                    )
                );
                password.Clear();
                status.Text = L.T(
                    "Если адрес ещё не подтверждён и пароль верный, новое письмо отправлено. Проверьте папку «Спам»."
                );
            });
        // Sends only the address. The status text is the same whether or not the address exists.
        forgot.Click += async (_, _) =>
            await Show(async token =>
            {
                EnsureOk(
                    await api.AccountActionAsync(
                        "api/account/password/forgot",
                        new() { ["email"] = Email() },
                        token
                    )
                );
                status.Text = L.T(
                    "Если почта зарегистрирована и подтверждена, код отправлен. Введите его ниже и задайте новый пароль."
                );
            });
        reset.Click += async (_, _) =>
            await Show(async token =>
            {
                // Checks the fields locally before any request. "1234567" (seven digits), a
                // nine-character password, or a password that differs from its repeat all show the
                // hint and return without calling the server.
                if (
                    !System.Text.RegularExpressions.Regex.IsMatch(
                        code.Text,
                        "^[0-9]{8}$"
                    ) || next.Password.Length < 10 || next.Password != confirm.Password
                )
                {
                    status.Text = L.T(
                        "Введите 8 цифр из письма и два одинаковых пароля не короче 10 символов."
                    );
                    return;
                }
                // Email() is evaluated here, so a malformed address fails before the request is
                // sent.
                var body = new Dictionary<string, string>
                {
                    ["email"] = Email(),
                    ["code"] = code.Text,
                    ["password"] = next.Password,
                };
                EnsureOk(
                    await api.AccountActionAsync(
                        "api/account/password/reset",
                        body,
                        token
                    )
                );
                // The code and both new-password boxes are cleared only after the server accepts
                // the reset.
                next.Clear();
                confirm.Clear();
                code.Clear();
                status.Text = L.T(
                    "Пароль изменён. Войдите с новым паролем на каждом устройстве."
                );
            });
        // Starts a link request, which succeeds with 201 rather than 200, shows a short
        // verification code, opens Telegram, then polls until the server confirms, fails, or the
        // attempts run out.
        link.Click += async (_, _) =>
            await Show(async token =>
            {
                var start = await api.AccountActionAsync(
                    "api/account/telegram/link/start",
                    new(),
                    token
                );
                if (start.Status != 201)
                    throw new AccountFailure(Error(start.Error));
                // A reply without a body is treated as malformed, which Run reports with the
                // generic failure text.
                var body = start.Body ?? throw new InvalidOperationException();
                var id = body.GetProperty("request_id").GetString() ?? "";
                var secret = body.GetProperty("poll_secret").GetString() ?? "";
                var code = body.GetProperty("verification_code").GetString() ?? "";
                // Validates the reply shape before using it. The id must be 32 characters from
                // letters, digits, '_' and '-'. The code must be 4 characters from uppercase
                // letters and the digits 2–9. The secret must be 32 to 128 characters long. Any
                // mismatch aborts the flow.
                if (
                    !System.Text.RegularExpressions.Regex.IsMatch(
                        id,
                        "^[A-Za-z0-9_-]{32}$"
                    ) ||
                    !System.Text.RegularExpressions.Regex.IsMatch(
                        code,
                        "^[A-Z2-9]{4}$"
                    ) ||
                    secret.Length is < 32 or > 128
                )
                    throw new InvalidOperationException();
                // The user compares this code with the one Telegram shows before confirming.
                status.Text =
                    L.T("Код проверки: ") + code + L.T(
                        ". Сверьте его в Telegram и подтвердите вход для привязки."
                    );
                // Shell execution lets the system open the Telegram deep link with the request id
                // appended.
                Process.Start(
                    new ProcessStartInfo(
                        "https://t.me/example_login_bot?start=bvlogin_" + id
                    )
                    { UseShellExecute = true }
                );
                // Up to 100 polls, each preceded by a 3-second delay. That is at least 300 seconds
                // in total, plus request time, before giving up.
                for (var i = 0; i < 100; i++)
                {
                    await Task.Delay(3000, token);
                    var poll = await api.AccountActionAsync(
                        "api/account/telegram/link/poll",
                        new()
                        {
                            ["request_id"] = id,
                            ["poll_secret"] = secret,
                        },
                        token
                    );
                    // A non-pending reply is either success (200) or a failure, which EnsureOk turns
                    // into an AccountFailure carrying the localized server error.
                    if (poll.Status is not (202 or 503))
                    {
                        EnsureOk(poll);
                        // If the user cancelled while the last poll was returning, the session is
                        // not adopted.
                        token.ThrowIfCancellationRequested();
                        // A 200 reply without a session is treated as malformed.
                        if (poll.Session is null)
                            throw new InvalidOperationException();
                        adopt(poll.Session);
                        status.Text = L.T(
                            "Telegram привязан. Доступны оба способа входа. На остальных устройствах войдите заново."
                        );
                        return;
                    }
                }
                // Reached only when all 100 polls returned 202 or 503.
                status.Text = L.T("Время подтверждения истекло. Начните привязку заново.");
            });

        window.ShowDialog();
    }

    /// <summary>
    /// Maps server error codes to localized messages. Both email-delivery codes share one message,
    /// and any unknown code, including an empty one, gets the generic rejection text.
    /// </summary>
    private static string Error(string error) =>
        error switch
        {
            "invalid_reset" => L.T("Код неверный, использован или истёк. Запросите новое письмо."),
            "too_many_attempts" => L.T("Слишком много попыток. Повторите позже."),
            "email_delivery_failed" or "smtp_not_configured" => L.T(
                "Письмо не удалось отправить. Повторите позже."
            ),
            "account_merge_review_required" => L.T(
                "В почтовом профиле уже есть данные. Для объединения с Telegram без потери подписок обратитесь в поддержку. Ничего не изменено."
            ),
            "telegram_already_linked" => L.T(
                "Этот Telegram уже привязан к другой почте. Ничего не изменено."
            ),
            "account_already_linked" => L.T(
                "К аккаунту уже привязан другой Telegram."
            ),
            "login_required" => L.T(
                "Войдите по почте. Если вы вошли через Telegram, сначала добавьте почту в личном кабинете."
            ),
            "account_busy" => L.T(
                "Дождитесь завершения текущих запросов и повторите привязку."
            ),
            _ => L.T("Сервер не принял запрос. Проверьте данные и повторите."),
        };

    /// <summary>
    /// Private so that only Show catches it. Its message is always a localized string from Error.
    /// </summary>
    private sealed class AccountFailure(string message) : Exception(message);

    /// <summary>
    /// Only status 200 counts as success. The Telegram start call checks for 201 itself instead of
    /// using this method.
    /// </summary>
    internal static void EnsureOk(ApiClient.AccountReply reply)
    {
        if (reply.Status != 200)
            throw new AccountFailure(Error(reply.Error));
    }
}

/// <summary>
/// Holds two string-keyed dictionaries. The fields are readonly, so the dictionary references never
/// change, but their contents can be changed by any caller.
/// </summary>
public sealed class AiExtrasState
{
    public readonly Dictionary<string, string> Drafts = [];
    public readonly Dictionary<string, (int Id, string Status, string Details)> Payments =
        [];

    /// <summary>
    /// Empties both dictionaries together so neither keeps entries after the other is reset.
    /// </summary>
    public void Clear()
    {
        Drafts.Clear();
        Payments.Clear();
    }
}
