namespace GalteRo.App;

/// <summary>Короткое имя переводчика для экранов приложения.</summary>
public static class L
{
    public static string T(string s) => Localizer.Translate(s);

    public static bool English => Localizer.English;
}
