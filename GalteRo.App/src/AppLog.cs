namespace GalteRo.App;

/// <summary>Журнал приложения app.log в папке данных.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>Never throws: a log that can't be written must not break the caller.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                AppStorage.Ensure();
                File.AppendAllText(Path.Combine(AppStorage.Root, "app.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
