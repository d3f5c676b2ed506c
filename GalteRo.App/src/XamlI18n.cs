using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace GalteRo.App;

/// <summary>
/// ЛОКАЛИЗАЦИЯ без правки XAML-файлов: обходим ВИЗУАЛЬНОЕ и логическое дерево
/// и переводим. Русские строки в XAML остаются эталоном.
///
/// Окна/страницы могут получать русские литералы из C# (например заголовки),
/// которые не проходят через XAML, поэтому проход повторяется каждые ~700мс,
/// пока перевод включён.
/// </summary>
public static class XamlI18n
{
    public static void Start()
    {
        // Without English selected, nothing is registered, so no translation pass ever runs.
        if (!L.English) return;

        // периодически перепроверяем весь визуальный лес (окна/страницы строятся
        // с C#-заголовками после событий, без события — таймер), ~700мс
        var t = new DispatcherTimer(DispatcherPriority.Background) { Interval = System.TimeSpan.FromMilliseconds(700) };
        // Each tick walks the whole tree of every open window. The work grows with the number of
        // elements.
        t.Tick += (_, _) =>
        {
            foreach (Window w in Application.Current.Windows) Walk(w);
        };
        t.Start();

        // дополнительно — по событиям окна/меню/подсказки (выпадает мгновенно)
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Walk((DependencyObject)s)));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => Walk((DependencyObject)s)));
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.ToolTip),
            System.Windows.Controls.ToolTip.OpenedEvent, new RoutedEventHandler((s, _) => Walk((DependencyObject)s)));
    }

    private static string? T(string s) => L.T(s);

    /// <summary>привязанное свойство НЕ трогаем, иначе затрём привязку.</summary>
    private static void Fix(DependencyObject d, DependencyProperty p)
    {
        // Setting a local value on a bound property would replace the binding. Bound properties
        // are therefore left alone.
        if (BindingOperations.IsDataBound(d, p)) return;
        if (d.GetValue(p) is string cur && cur.Length > 0)
        {
            var t = T(cur);
            // Only a changed result is written back. An unchanged string stays as it is, so the
            // timer doesn't assign the same value again and again.
            if (t != cur) d.SetValue(p, t);
        }
    }

    private static void Walk(DependencyObject d)
    {
        if (d is Window w) Fix(w, Window.TitleProperty);
        else if (d is TextBlock tb)
        {
            // A bound TextBlock is skipped whole, including its Runs, so that bound text never
            // gets a local value.
            if (!BindingOperations.IsDataBound(tb, TextBlock.TextProperty))
            {
                // текст из нескольких Run'ов (как "Для [Windows|iOS|...]") —
                // покомпонентно: каждый Run переводится по своей строке отдельно,
                // иначе весь блок уходил бы как одна строка и не находился словарём
                if (tb.Inlines.Count > 1 || tb.Inlines.FirstInline is not Run)
                {
                    foreach (var run in tb.Inlines.OfType<Run>())
                        Fix(run, Run.TextProperty);
                }
                else Fix(tb, TextBlock.TextProperty);
            }
        }
        else if (d is HeaderedItemsControl hic) Fix(hic, HeaderedItemsControl.HeaderProperty);
        else if (d is HeaderedContentControl hcc) { Fix(hcc, HeaderedContentControl.HeaderProperty); Fix(hcc, ContentControl.ContentProperty); }
        else if (d is ContentControl cc) Fix(cc, ContentControl.ContentProperty);
        if (d is FrameworkElement fe)
        {
            // Only string tooltips are translated here; a ToolTip control gets its own pass when
            // it opens.
            if (fe.ToolTip is string) Fix(fe, FrameworkElement.ToolTipProperty);
            // A context menu isn't part of the visual tree until it opens, so it is walked from
            // its owner.
            if (fe.ContextMenu is ContextMenu cm) Walk(cm);
        }

        // Логическое дерево НЕ заходит в визуальное: текст внутри ControlTemplate
        // иначе оставался бы RU при EN-локали.
        if (d is Visual || d is Visual3D)
        {
            int vc = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < vc; i++) Walk(VisualTreeHelper.GetChild(d, i));
        }
        foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
        {
            // Visual children were already reached through the visual tree above; walking them
            // again here would translate the same element twice per pass. Only non-visual logical
            // children, such as Runs and other content elements, are walked from here.
            if (child is Visual) continue;   // уже обошли как визуал
            Walk(child);
        }
    }
}
