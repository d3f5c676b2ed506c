/*
 * Exposes the assembly version as text, with a fallback when no version is set.
 */
namespace GalteRo.App;

public static class AppInfo
{
    /// <summary>Версия сборки приложения.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
