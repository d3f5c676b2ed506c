/*
 * Builds the server picker panel in code. Fill clears the host panel, adds a sort toggle, then
 * sorts model.Nodes into four sections by keywords in their names and draws each non-empty section
 * as a rounded card of rows. Each row is sorted by ping or by cleaned name and shows a label, a
 * coloured ping and a check mark. The sort mode is kept in pick-sort.txt. The sort toggle and the
 * ping button both rebuild the whole panel by calling Fill again rather than updating rows in
 * place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// The server list.
/// </summary>
public static class ServerPicker
{
    /// <summary>
    /// Freezing makes each brush read-only, so the static instances can be shared by every Fill
    /// call.
    /// </summary>
    private static Brush Frozen(string hex) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush; }
    private static readonly Brush Good = Frozen("#2EA05A"), Mid = Frozen("#D6A014"), Bad = Frozen("#D64646"), None = Frozen("#9696A5");
    private static readonly Brush Ink = Frozen("#1F2140"), Muted = Frozen("#7A7891"), Accent = Frozen("#614DE8");
    private static readonly Brush Surface = Frozen("#F6F6FC"), Line = Frozen("#E8E6F4"), Hover = Frozen("#F3F1FE");

    /// <summary>
    /// A negative value means no measurement. For example, 100 gives Good, 101 gives Mid and 251
    /// gives Bad.
    /// </summary>
    public static Brush PingBrush(long ms) => ms < 0 ? None : ms <= 100 ? Good : ms <= 250 ? Mid : Bad;
    public static string PingText(long ms) => ms < 0 ? "—" : ms + L.T(" мс");

    public static string Clean(string name)
    {
        // After the status emojis are removed, only names containing "Выделенное" are rewritten;
        // any other name is returned trimmed. For example, "A Выделенное-2" becomes "A " plus the
        // localized "Выделенное", and "A Выделенноеhysteria" becomes the Hysteria label.
        var a = name.Replace("🟢", "").Replace("🔴", "").Trim();
        var i = a.IndexOf("Выделенное", StringComparison.Ordinal);
        if (i < 0) return a;
        var tail = a[(i + "Выделенное".Length)..];
        var head = a[..i].Trim();
        var prefix = head.Length == 0 ? "" : head + " ";
        if (tail.StartsWith("hyster", StringComparison.OrdinalIgnoreCase)) return prefix + L.T("Выделенное · Hysteria");
        return tail.Length == 0 || tail.StartsWith('-') ? prefix + L.T("Выделенное") : a;
    }

    /// <summary>Нода с пометкой «через Новосибирск» — скрываем.</summary>
    public static bool Hidden(string name) => name.Contains("через Новосибирск", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an index into Groups, with 0 when no keyword matches. The checks run in order, so a
    /// name containing both "выделен" and "как дома" goes to group 1.
    /// </summary>
    private static int GroupOf(string name) { var n = name.ToLowerInvariant(); return n.Contains("выделен") ? 1 : n.Contains("везде на связи") ? 2 : n.Contains("как дома") ? 3 : 0; }

    private static readonly string[] Groups =
    {
        L.T("Основное"), L.T("Выделенное"),
        L.T("Если интернет ограничен"), L.T("Если вы за границей"),
    };

    /// <summary>Заполняет панель. Порядок сортировки хранится в pick-sort.txt, чтобы переживать пересборку.</summary>
    public static void Fill(StackPanel host, MainViewModel model, Style buttonStyle)
    {
        // A missing file, or any content other than "ping", means alphabetical order.
        var byPing = AppStorage.ReadText("pick-sort.txt")?.Trim() == "ping";
        host.Children.Clear();
        // With no nodes the panel stays empty, with no toggle and no ping button.
        if (model.Nodes.Count == 0) return;
        var connected = model.IsConnected;

        var sortToggle = new TextBlock
        {
            Text = byPing ? L.T("По пингу ⇅") : L.T("По алфавиту ⇅"),
            Foreground = Accent, Cursor = Cursors.Hand, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Right,
        };
        sortToggle.MouseLeftButtonUp += (_, _) =>
        {
            // Stores the opposite of this call's mode, then rebuilds so the new order takes
            // effect.
            AppStorage.WriteText("pick-sort.txt", byPing ? "name" : "ping");
            Fill(host, model, buttonStyle);
        };
        host.Children.Add(sortToggle);

        for (var g = 0; g < Groups.Length; g++)
        {
            // GroupOf returns only 0 to 3, so each node falls into exactly one of the four
            // sections.
            var inGroup = model.Nodes.Where(n => GroupOf(n.Name) == g);
            var sorted = (byPing
                ? inGroup.OrderBy(n => { var m = EntryRoute.PingMs(n); return m < 0 ? long.MaxValue : m; })
                : inGroup.OrderBy(n => Clean(n.Name), StringComparer.CurrentCultureIgnoreCase)).ToList();
            // Empty groups get no header and no card.
            if (sorted.Count == 0) continue;

            host.Children.Add(new TextBlock { Text = Groups[g].ToUpperInvariant(), Foreground = Muted, FontSize = 11.5, Margin = new Thickness(4, 8, 0, 5) });
            var card = new StackPanel();
            host.Children.Add(new Border { Background = Surface, CornerRadius = new CornerRadius(12), Child = card });
            foreach (var node in sorted)
            {
                // The separator is added only before the second and later rows, never above the
                // first.
                if (card.Children.Count > 0) card.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(12, 0, 12, 0) });
                var row = new DockPanel { LastChildFill = true };
                // The selected node is found by reference identity, not by name.
                var check = new TextBlock { Text = ReferenceEquals(node, model.SelectedNode) ? "✓" : "", Width = 18, Foreground = Accent, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(check, Dock.Right);
                row.Children.Add(check);
                var ping = EntryRoute.PingMs(node);
                // Nodes with a whitelist bundle show a fixed label, but its colour still comes
                // from the measured ping.
                var pinger = new TextBlock { Text = node.WhitelistBundle.Length > 0 ? L.T("Авто") : PingText(ping), Foreground = PingBrush(ping), FontSize = 13, Margin = new Thickness(8, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(pinger, Dock.Right);
                row.Children.Add(pinger);
                row.Children.Add(new TextBlock { Text = Clean(node.Name), Foreground = node.Name.Contains("🔴") ? Muted : Ink, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                var cell = new Border { Padding = new Thickness(12, 9, 10, 9), Background = Brushes.Transparent, CornerRadius = new CornerRadius(12), Child = row };
                // While connected, rows cannot be clicked, and every row except the selected one
                // is dimmed.
                if (!connected)
                {
                    cell.Cursor = Cursors.Hand;
                    cell.MouseEnter += (_, _) => cell.Background = Hover;
                    cell.MouseLeave += (_, _) => cell.Background = Brushes.Transparent;
                    cell.MouseLeftButtonUp += (_, _) => model.SelectedNode = node;
                }
                else if (!ReferenceEquals(node, model.SelectedNode)) cell.Opacity = 0.55;
                card.Children.Add(cell);
            }
        }

        var test = new Button
        {
            Content = L.T("Проверить пинг"), Margin = new Thickness(0, 10, 0, 0),
            IsEnabled = !connected, Style = buttonStyle,
            ToolTip = connected ? L.T("При включённом VPN пинг не замерить честно: сначала отключите VPN") : null,
        };
        // Lets the tooltip explaining the disabled state appear even though the button is
        // disabled.
        ToolTipService.SetShowOnDisabled(test, true);
        test.Click += async (_, _) =>
        {
            test.IsEnabled = false;
            test.Content = L.T("Проверяю…");
            // Only the exception's type name is logged. Fill runs in either case, replacing this
            // button with one whose state matches the current connection.
            try { await model.RemeasureAsync(); }
            catch (Exception ex) { AppLog.Write(@"picker ping: " + ex.GetType().Name); }
            Fill(host, model, buttonStyle);
        };
        host.Children.Add(test);
    }
}
