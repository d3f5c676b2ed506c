/*
 * Keeps the selective-routing choice (an on flag, preset indexes and own domain text) as JSON in
 * selective.json. From it, the code builds the domain list for routing, a one-line summary and a
 * WPF dialog to edit the choice. Each public method calls Load again, so nothing is cached between
 * calls. Pick stores only the checked indexes and the cleaned domain text and keeps On as it was
 * loaded.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GalteRo.Core;

namespace GalteRo.App;

public static class SelectiveSettings
{
    /// <summary>
    /// Presets are indexes into SelectiveServices.Names. Own is free text that lists extra domains.
    /// </summary>
    public sealed record Data(bool On, int[] Presets, string Own);

    public static Data Load()
    {
        try
        {
            var raw = AppStorage.ReadText("selective.json");
            // Arrays or text missing from the JSON become empty values, so later code can read
            // Presets and Own without null checks. Only JSON parse errors fall through to the
            // defaults.
            if (!string.IsNullOrWhiteSpace(raw) && JsonSerializer.Deserialize<Data>(raw) is { } data)
                return data with { Presets = data.Presets ?? [], Own = data.Own ?? "" };
        }
        catch (JsonException) { }
        // The default is off, with presets 0 to 3 checked and no own domains.
        return new(false, [0, 1, 2, 3], "");
    }

    public static void Save(Data d) => AppStorage.WriteText("selective.json", JsonSerializer.Serialize(d));

    /// <summary>Domains when the mode is on; null — normal routing (mode off or nothing chosen).</summary>
    public static List<string>? ForService()
    {
        var d = Load();
        if (!d.On) return null;
        var list = SelectiveServices.Expand(d.Presets, d.Own);
        // Besides its expanded domains, preset index 2 also adds the "tg:" entry.
        if (d.Presets.Contains(2)) list.Add("tg:");
        // An empty list gives null, so routing stays normal even when the mode is on.
        return list.Count > 0 ? list : null;
    }

    /// <summary>One-line summary for the screen.</summary>
    public static string Summary()
    {
        var d = Load();
        // Out-of-range indexes are skipped. For example, with three names, Presets [0, 9] shows
        // only Names[0].
        var names = d.Presets.Where(i => i >= 0 && i < SelectiveServices.Names.Length)
                             .Select(i => SelectiveServices.Names[i]).ToList();
        var own = SelectiveServices.Clean(d.Own).Count;
        var head = names.Count == 0 ? L.T("Сервисы не выбраны") : string.Join(", ", names);
        // The own-site count is added only when cleaning leaves at least one entry.
        return own <= 0 ? head : L.T($"{head} + свои сайты: {own}");
    }

    /// <summary>The dialog: preset checkboxes + own domains. True — saved.</summary>
    public static bool Pick(Window? owner)
    {
        var current = Load();
        var win = new Window
        {
            Title = L.T("Какие сервисы пускать через VPN"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize
        };

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Отметьте сервисы — через VPN пойдут только они, всё остальное напрямую."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var boxes = new List<CheckBox>();
        // There is one checkbox per service name. Its Tag holds the index that is saved back into
        // Presets.
        for (var i = 0; i < SelectiveServices.Names.Length; i++)
        {
            var box = new CheckBox
            {
                Content = SelectiveServices.Names[i],
                IsChecked = current.Presets.Contains(i),
                Margin = new Thickness(0, 3, 0, 3),
                Tag = i
            };
            boxes.Add(box);
            panel.Children.Add(box);
        }
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Свои сайты — по одному в строке или через запятую (поддомены подхватятся сами):"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 6)
        });
        var ownBox = new TextBox
        {
            Text = current.Own,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 70,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        panel.Children.Add(ownBox);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var cancel = new Button { Content = L.T("Отмена"), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var ok = new Button { Content = L.T("Сохранить"), Padding = new Thickness(16, 6, 16, 6), IsDefault = true };
        // Setting DialogResult closes the window with true. Cancel, through IsCancel, closes it
        // with false.
        ok.Click += (_, _) => win.DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        win.Content = panel;

        // Closing the window any way other than Save returns false and leaves the file unchanged.
        if (win.ShowDialog() != true) return false;
        var chosen = boxes.Where(b => b.IsChecked == true).Select(b => (int)b.Tag!).ToArray();
        // The own text is normalized through Clean and stored one entry per line, so the dialog
        // shows the cleaned list next time.
        Save(current with { Presets = chosen, Own = string.Join("\n", SelectiveServices.Clean(ownBox.Text)) });
        return true;
    }
}
