/*
 * Ordner gives each test its own fresh temporary directory and deletes it with all its contents on
 * Dispose. The tests run Fadenablage against that directory to check saving, sorted loading and
 * renaming.
 */
using RoterFaden.Gliederung;

namespace RoterFaden.Tests;

public sealed class Ordner : IDisposable
{
    public string Pfad { get; } = Directory.CreateTempSubdirectory("roterfaden-test").FullName;

    public void Dispose() => Directory.Delete(Pfad, recursive: true);
}

public class AblageTests
{
    [Fact]
    public void Speichern_Laden_und_Umbenennen_mit_Bildern()
    {
        using var ordner = new Ordner();
        var ablage = new Fadenablage(ordner.Pfad);
        var faden = new Faden { Titel = "Erste Hilfe" };
        faden.Hinzufuegen("Notruf", null).Minuten = 15;
        ablage.Speichern(faden);
        ablage.Speichern(new Faden { Titel = "Brandschutz" });
        Directory.CreateDirectory(ablage.Bilderordner("Erste Hilfe"));
        File.WriteAllText(Path.Combine(ablage.Bilderordner("Erste Hilfe"), "a.png"), "x");

        Assert.True(ablage.Umbenennen(faden, "Erste Hilfe II"));

        var geladen = ablage.Laden();
        // Laden sorts by title whatever the save order was. The renamed file replaces the old one
        // rather than being added next to it.
        Assert.Equal(["Brandschutz", "Erste Hilfe II"], geladen.Select(f => f.Titel));
        Assert.Equal(15, geladen[1].Punkte.Single().Minuten);
        Assert.True(File.Exists(Path.Combine(ablage.Bilderordner("Erste Hilfe II"), "a.png")));
        Assert.False(Directory.Exists(ablage.Bilderordner("Erste Hilfe")));
    }

    [Fact]
    public void Umbenennen_auf_vergebenen_Titel_scheitert_und_defekte_Dateien_fehlen()
    {
        using var ordner = new Ordner();
        var ablage = new Fadenablage(ordner.Pfad);
        var a = new Faden { Titel = "A" };
        ablage.Speichern(a);
        ablage.Speichern(new Faden { Titel = "B" });
        // Laden skips this unparsable file instead of failing.
        File.WriteAllText(Path.Combine(ordner.Pfad, "kaputt.json"), "{nicht json");

        // The file for B already exists, so the rename is refused before the title or any file
        // changes.
        Assert.False(ablage.Umbenennen(a, "B"));
        Assert.Equal("A", a.Titel);
        Assert.Equal(["A", "B"], ablage.Laden().Select(f => f.Titel));
    }
}
