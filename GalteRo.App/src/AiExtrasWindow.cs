/*
 * Shows one of two per-model pages inside a single scrolling StackPanel: the memory list (add,
 * toggle, edit, delete) when the section is "memory", and subscription and top-up offers with
 * payment tracking for any other value. Each button sends its work through Run, which ignores
 * clicks while busy and shows errors in the shared note. Every HTTP call goes through Call, which
 * checks the window and session before and after the request. Memory drafts and the last payment
 * for each model are kept in the passed-in AiExtrasState, not in the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace GalteRo.App;

public sealed class AiExtrasWindow : Window
{
    private readonly ApiClient _api;
    /// <summary>
    /// _stamp is the session value captured at construction. If there was no session it is empty,
    /// and Guard then rejects every call.
    /// </summary>
    private readonly string _stamp, _model, _section;
    private readonly AiExtrasState _state;
    private readonly StackPanel _body = new() { Margin = new Thickness(22) };
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) };
    private bool _busy, _closed; private string Q => "?model_key=" + _model;
    /// <summary>
    /// JsonElement.ToString turns JSON true and false into "True" and "False", which is why callers
    /// compare against those strings.
    /// </summary>
    private static string T(JsonElement j, string key, string fallback = "") => j.TryGetProperty(key, out var v) ? v.ToString() : fallback;
    /// <summary>
    /// Returns 0 when the key is missing or not an Int32. Callers treat 0 as an invalid id or
    /// amount.
    /// </summary>
    private static int N(JsonElement j, string key) => j.TryGetProperty(key, out var v) && v.TryGetInt32(out var n) ? n : 0;
    private static IEnumerable<JsonElement> Rows(JsonElement j, string key) => j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    public AiExtrasWindow(ApiClient api, string model, string section, AiExtrasState state)
    {
        _api = api; _model = model; _section = section; _state = state; _stamp = api.Session?.Value ?? "";
        Title = section == "memory" ? L.T("Память Balance AI") : L.T("Запросы и подписка");
        Width = 640; Height = 680; MinWidth = 440; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(246, 246, 252));
        Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; Base();
        // The first load runs through Run, so its failure appears in the note and does not escape
        // the event handler.
        Closed += (_, _) => _closed = true; Loaded += async (_, _) => await Run(Load);
    }
    /// <summary>
    /// A closed window, a missing starting session, or a session changed since construction all
    /// abort the operation with a message.
    /// </summary>
    private void Guard() { if (_closed || _stamp.Length == 0 || _api.Session?.Value != _stamp) throw new InvalidOperationException(L.T("Аккаунт изменился. Откройте раздел заново.")); }
    private async System.Threading.Tasks.Task<JsonElement> Call(string path, string method = "GET", object? body = null)
    {
        Guard(); var r = await _api.RequestJsonAsync(path, new HttpMethod(method), false, body, false);
        // Guard runs again after the await, so a response that arrives after the window closes or
        // the account switches is thrown away. Only a literal JSON false in "ok" fails; a missing
        // "ok" passes.
        Guard(); if (r.Status is < 200 or >= 300 || r.Body is not { } j || T(j, "ok", "") == "False") throw new InvalidOperationException(L.T("Запрос не выполнен. Обновите данные перед повторной отправкой.")); return j;
    }
    private async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task> action)
    {
        // Nested reloads such as await Memories() inside an action call the loader directly, so
        // this flag does not block them.
        if (_busy) return; _busy = true;
        // Later, the error message is written only if the window is still open and on the same
        // session.
        try { Guard(); _note.Text = L.T("Загружаю…"); await action(); }
        catch (Exception ex) { if (!_closed && _api.Session?.Value == _stamp) _note.Text = ex.Message; }
        finally { _busy = false; }
    }
    private Button Action(string text, Func<System.Threading.Tasks.Task> work)
    {
        var b = new Button { Content = text, Margin = new Thickness(3, 5, 3, 5), Padding = new Thickness(12, 8, 12, 8) };
        b.Click += async (_, _) => await Run(work); return b;
    }
    private void Line(string text, int size = 15) => _body.Children.Add(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(3, 8, 3, 8) });
    private void Base()
    {
        // Clearing the note here wipes the "loading" text. Any message meant to survive a reload
        // has to be set after the page is rebuilt.
        _body.Children.Clear(); Line(Title, 23); _body.Children.Add(_note); _note.Text = ""; _body.Children.Add(Action(L.T("Обновить"), Load));
    }
    private async System.Threading.Tasks.Task Load()
    { if (_section == "memory") await Memories(); else await Offers(); }
    private async System.Threading.Tasks.Task Memories()
    {
        var data = await Call("/api/miniapp/memories" + Q);
        // The unsent draft is restored per model from the shared state and saved again on every
        // keystroke.
        Base(); Line(L.T("Сведения, которые модель учитывает в новых диалогах.")); var input = new TextBox { Text = _state.Drafts.GetValueOrDefault(_model) ?? "", MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 85, Padding = new Thickness(8) };
        input.TextChanged += (_, _) => _state.Drafts[_model] = input.Text; _body.Children.Add(input);
        _body.Children.Add(Action(L.T("Добавить"), async () => {
            string text = input.Text.Trim(); if (text.Length == 0) throw new InvalidOperationException(L.T("Введите текст."));
            // The draft is cleared only after a successful POST, so a failed send keeps the text.
            await Call("/api/miniapp/memories" + Q, "POST", new { content = text }); _state.Drafts[_model] = ""; await Memories();
        }));
        // Rows without a positive id are skipped. Only JSON true counts as enabled.
        foreach (var item in Rows(data, "memories")) { int id = N(item, "id"); if (id <= 0) continue; var path = "/api/miniapp/memories/" + id + Q; string text = T(item, "content"); bool enabled = T(item, "enabled") == "True";
            Line(text); var row = new WrapPanel(); _body.Children.Add(row);
            // enabled is captured when the page is rendered, so the PATCH sends the opposite of
            // what was displayed.
            row.Children.Add(Action(enabled ? L.T("Не учитывать") : L.T("Учитывать"), async () => { await Call(path, "PATCH", new { enabled = !enabled }); await Memories(); }));
            row.Children.Add(Action(L.T("Изменить"), async () => {
                var edit = new TextBox { Text = text, MaxLength = 1000, MinHeight = 100, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
                var panel = new DockPanel(); var save = new Button { Content = L.T("Сохранить"), Margin = new Thickness(12), Padding = new Thickness(14, 8, 14, 8) }; DockPanel.SetDock(save, Dock.Bottom); panel.Children.Add(save); panel.Children.Add(edit);
                var dialog = new Window { Owner = this, Title = L.T("Изменить память"), Width = 480, Height = 260, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                // Blank text does not close the dialog. Closing it any other way returns a result
                // that is not true, and nothing is sent.
                save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(edit.Text)) dialog.DialogResult = true; };
                // The session is checked again after the modal dialog, because it may have changed
                // while the dialog was open.
                if (dialog.ShowDialog() != true) return; Guard(); await Call(path, "PATCH", new { content = edit.Text.Trim() }); await Memories();
            }));
            row.Children.Add(Action(L.T("Удалить"), async () => { if (MessageBox.Show(this, L.T("Удалить эту запись памяти?"), "Balance AI", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return; Guard(); await Call(path, "DELETE"); await Memories(); }));
        }
    }
    private async System.Threading.Tasks.Task Offers()
    {
        var subscription = await Call("/api/miniapp/ai/payment-info/subscription" + Q);
        var topup = await Call("/api/miniapp/ai/payment-info/topup" + Q);
        // Before rendering, the stored payment's status is refreshed. That request is sent without
        // the model query.
        if (_state.Payments.TryGetValue(_model, out var stored))
        {
            var state = await Call("/api/miniapp/ai/payments/" + stored.Id);
            // The id and details are kept and only the status is replaced. Without a "payment"
            // object, the stored entry stays unchanged.
            if (state.TryGetProperty("payment", out var payment)) _state.Payments[_model] = (stored.Id, T(payment, "status"), stored.Details);
        }
        Base();
        foreach (var (kind, info) in new[] { ("subscription", subscription), ("topup", topup) })
        {
            int amount = N(info, "amount"); if (amount <= 0) continue;
            // Offers with a non-positive amount are hidden. The buttons are disabled while this
            // model's stored payment is "pending" or "processing".
            Line(T(info, "title") + $" · {amount} ₽", 18); var b = Action(L.T("Выбрать"), () => Purchase(kind, info, amount)); b.IsEnabled = !(_state.Payments.TryGetValue(_model, out var p) && p.Status is "pending" or "processing"); _body.Children.Add(b);
        }
        // Any status other than the four known ones is shown as still being clarified.
        if (_state.Payments.TryGetValue(_model, out var request)) Line(L.T($"Заявка №{request.Id} · ") + request.Status switch { "pending" => L.T("Ожидает оплаты"), "processing" => L.T("Обрабатывается"), "approved" => L.T("Оплачено"), "rejected" => L.T("Отклонено"), _ => L.T("Уточняется") });
        if (_state.Payments.TryGetValue(_model, out var details)) Line(details.Details);
    }
    private async System.Threading.Tasks.Task Purchase(string kind, JsonElement info, int amount)
    {
        if (MessageBox.Show(this, T(info, "title") + L.T($"\nК оплате: {amount} ₽. Продолжить?"), "Balance AI", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The price is fetched again and compared with the shown amount. For example, if 299 was
        // shown and the server now returns 349, this throws before any payment is created.
        Guard(); var fresh = await Call("/api/miniapp/ai/payment-info/" + kind + Q); if (N(fresh, "amount") != amount) throw new InvalidOperationException(L.T("Стоимость изменилась. Обновите предложение."));
        var data = await Call("/api/miniapp/ai/payments/" + kind + Q, "POST", new { }); int id = N(data, "payment_id"); if (id <= 0) throw new InvalidOperationException(L.T("Создание заявки нужно уточнить. Обновите кабинет перед повторной оплатой."));
        // The payment is recorded as pending, with the details from the freshly fetched offer.
        _state.Payments[_model] = (id, "pending", T(fresh, "payment_details")); string url = T(data, "pay_url");
        // The link opens only when it is an absolute https URI without user info.
        if (url.Length > 0 && Uri.TryCreate(url, UriKind.Absolute, out var target) && target.Scheme == "https" && target.UserInfo.Length == 0) CloudPanel.OpenExternal(target.AbsoluteUri);
        // The note is set after Offers, because Offers calls Base, which clears it.
        await Offers(); _note.Text = L.T($"Заявка №{id} создана. После оплаты обновите статус.");
    }
}
