namespace RoterFaden.Sprachen;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Die Texte des Programms: deutsch geschrieben, englisch aus der mitgelieferten Tabelle, wo die
/// Oberfläche des Systems nicht deutsch ist.
/// </summary>
public static class Sprache
{
    private static readonly Lazy<Dictionary<string, string>> Englisch = new(() =>
    {
        using var strom = typeof(Sprache).Assembly.GetManifestResourceStream("RoterFaden.Sprachen.englisch.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(strom)!;
    });

    /// <summary>Die Sprache der Oberfläche, deutsch oder englisch; Zahlen und Zeiten werden in ihr gelesen
    /// und geschrieben.</summary>
    public static CultureInfo Kultur =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is "de" or "en"
            ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo("en-US");

    public static bool Deutsch => Kultur.TwoLetterISOLanguageName == "de";

    /// <summary>Der Text in der Sprache der Oberfläche; mit Werten in <see cref="Kultur"/> formatiert.</summary>
    public static string T(string text, params object?[] werte)
    {
        var uebersetzt = Deutsch ? text : Englisch.Value.GetValueOrDefault(text, text);
        return werte.Length == 0 ? uebersetzt : string.Format(Kultur, uebersetzt, werte);
    }

    public static string Zeit(DateTime zeit, string deutsch, string englisch) =>
        zeit.ToString(Deutsch ? deutsch : englisch, Kultur);
}
