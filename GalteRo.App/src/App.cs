using System.Windows;

namespace GalteRo.App;

public sealed class App : Application
{
    /// <summary>The app ends with its main window; the tray icon goes with it.</summary>
    [STAThread]
    public static void Main()
    {
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        XamlI18n.Start();
        app.Run(new MainWindow());
    }
}
