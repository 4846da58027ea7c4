/*
 * Checks that the German or English wording is chosen from the current UI culture, and that every
 * text literal found in the app's C# `T(` calls and XAML attributes has a key in the
 * `englisch.json` table.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RoterFaden.Sprachen;

namespace RoterFaden.Tests;

public class SpracheTests
{
    [Fact]
    public void Deutsch_oder_englisch_nach_der_Oberflaeche()
    {
        var tag = new DateTime(2026, 12, 14);
        CultureInfo.CurrentUICulture = new("de-CH");
        Assert.Equal("Setup nicht gefunden.", Sprache.T("Setup nicht gefunden."));
        Assert.Equal("Mo 14.12.2026", Sprache.Zeit(tag, "ddd dd.MM.yyyy", "ddd MMM d, yyyy"));

        // The assertions expect a French UI culture to get English text, and the second date
        // pattern with English day and month names, not French ones.
        CultureInfo.CurrentUICulture = new("fr-FR");
        Assert.Equal("Setup not found.", Sprache.T("Setup nicht gefunden."));
        Assert.Equal("12:30 elapsed", Sprache.T("{0} unterwegs", "12:30"));
        Assert.Equal("Mon Dec 14, 2026", Sprache.Zeit(tag, "ddd dd.MM.yyyy", "ddd MMM d, yyyy"));
        // A key missing from the table is expected back unchanged, with its placeholder still in
        // it.
        Assert.Equal("Nicht in der Tabelle {0}", Sprache.T("Nicht in der Tabelle {0}"));
    }

    [Fact]
    public void Jeder_Text_hat_seine_englische_Zeile()
    {
        var wurzel = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(wurzel.FullName, "RoterFaden.slnx"))) wurzel = wurzel.Parent!;
        var tabelle = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(wurzel.FullName, "RoterFaden", "src", "Sprachen", "englisch.json")))!;
        // Yields capture group 1 from each matching file below the root. Paths containing "Tests"
        // or an `obj` build folder are skipped.
        IEnumerable<string> Texte(string muster, string ausdruck) => wurzel.EnumerateFiles(muster, SearchOption.AllDirectories)
            .Where(f => !f.FullName.Contains("Tests") && !f.FullName.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f.FullName), ausdruck).Select(m => m.Groups[1].Value));
        // Takes the first string argument of each `T(` call, allowing escaped quotes.
        // `Regex.Unescape` turns escapes into real characters so they can match the keys. The XAML
        // pattern needs a letter with no `{` before it, which excludes binding markup.
        var fehlen = Texte("*.cs", @"\bT\(\s*""((?:[^""\\]|\\.)*)""").Select(Regex.Unescape)
            .Concat(Texte("*.xaml", @"\b(?:Content|Text|ToolTip|Title|Header)=""([^""{]*\p{L}[^""]*)"""))
            .Where(text => !tabelle.ContainsKey(text)).Distinct().ToList();
        Assert.Empty(fehlen);
    }
}
