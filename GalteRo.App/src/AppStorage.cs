/*
 * Stores named text files in a per-user folder under local application data: reads return null for
 * a missing file, and writes create the folder first, then pass UTF-8 bytes to
 * AtomicStateFile.Write.
 */
using System.Text;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// Папка данных приложения пользователя: настройки, кэши, журнал.
/// </summary>
public static class AppStorage
{
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneNia");

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so this is called before every
    /// write.
    /// </summary>
    public static void Ensure() => Directory.CreateDirectory(Root);

    /// <summary>null when the file does not exist.</summary>
    public static string? ReadText(string name)
    {
        var path = Path.Combine(Root, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public static void WriteText(string name, string text)
    {
        Ensure();
        AtomicStateFile.Write(Path.Combine(Root, name), Encoding.UTF8.GetBytes(text));
    }

    public static void Delete(string name) => File.Delete(Path.Combine(Root, name));
}
