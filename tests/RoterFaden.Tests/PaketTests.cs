/*
 * Trainingspaket.Schreiben packs a Faden and its images into one file. Lesen turns such a file or
 * stream back into a Paketinhalt, and Einspielen stores it in another Fadenablage under a chosen
 * title. The tests check what is packed and what is reported missing, what is reset on import, and
 * which packages Lesen refuses with InvalidDataException. They also check that image names with
 * path parts are never written.
 */
using System.IO.Compression;
using System.Text;
using RoterFaden.Gliederung;

namespace RoterFaden.Tests;

public class PaketTests
{
    [Fact]
    public void Exportieren_und_unter_freiem_Titel_einspielen()
    {
        using var ordner = new Ordner();
        var ablage = new Fadenablage(Path.Combine(ordner.Pfad, "hier"));
        var faden = new Faden { Titel = "Kurs" };
        var p = faden.Hinzufuegen("Einstieg", null);
        p.Bilder = ["a.png", "fehlt.png"];
        p.Erledigt = true;
        p.Live = new Livequelle { Art = "bildschirm", Bildschirm = 1 };
        faden.Hinzufuegen("Fenster", p).Live = new Livequelle { Art = "fenster", Programm = "notepad" };
        Directory.CreateDirectory(ablage.Bilderordner("Kurs"));
        File.WriteAllBytes(Path.Combine(ablage.Bilderordner("Kurs"), "a.png"), [1, 2, 3]);
        var datei = Path.Combine(ordner.Pfad, "kurs" + Trainingspaket.Endung);

        // a.png is on disk and fehlt.png is not, so one image is packed and one is reported. The
        // exported Faden keeps its Erledigt mark.
        var export = Trainingspaket.Schreiben(faden, ablage.Bilderordner("Kurs"), datei);
        Assert.Equal(1, export.Bilder);
        Assert.Equal(["fehlt.png"], export.Fehlend);
        Assert.True(p.Erledigt);

        var dort = new Fadenablage(Path.Combine(ordner.Pfad, "dort"));
        // Only the screen source of Einstieg is listed to be set up again. The window source that
        // names a program is not listed.
        var import = Trainingspaket.Einspielen(Trainingspaket.Lesen(datei), dort, "Kurs (2)");
        Assert.Equal(1, import.Bilder);
        Assert.Equal(["fehlt.png"], import.Fehlend);
        Assert.Equal("Einstieg", import.LiveNeu.Single().Text);
        Assert.True(import.LiveNeu.Single().Live!.NeuEinrichten);
        var geladen = dort.Laden().Single();
        Assert.Equal("Kurs (2)", geladen.Titel);
        // The imported copy starts unchecked and lists only the images that arrived.
        Assert.False(geladen.Punkte[0].Erledigt);
        Assert.Equal(["a.png"], geladen.Punkte[0].Bilder);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(dort.Bilderordner("Kurs (2)"), "a.png")));
    }

    private static MemoryStream Zip(params (string Name, string Inhalt)[] eintraege)
    {
        var strom = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which finishes writing
        // it. Rewinding lets Lesen read from the start.
        using (var zip = new ZipArchive(strom, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, inhalt) in eintraege)
                using (var s = zip.CreateEntry(name).Open()) s.Write(Encoding.UTF8.GetBytes(inhalt));
        strom.Position = 0;
        return strom;
    }

    [Fact]
    public void Beschaedigte_und_neuere_Pakete_werden_abgelehnt()
    {
        System.Globalization.CultureInfo.CurrentUICulture = new("en-US");
        var keinZip = Assert.Throws<InvalidDataException>(() => Trainingspaket.Lesen(new MemoryStream([1, 2, 3, 4])));
        Assert.Equal("This is not a Roter Faden package.", keinZip.Message);
        // A manifest with Format 2 is refused, and so are a broken training.json and an archive
        // without a training.json.
        Assert.Throws<InvalidDataException>(() => Trainingspaket.Lesen(
            Zip(("paket.json", """{"Format":2,"Programm":"Roter Faden","Titel":"x","Erstellt":"2026-01-01T00:00:00"}"""), ("training.json", "{}"))));
        Assert.Throws<InvalidDataException>(() => Trainingspaket.Lesen(Zip(("training.json", "{kaputt"))));
        Assert.Throws<InvalidDataException>(() => Trainingspaket.Lesen(Zip(("bilder/a.png", "x"))));
    }

    [Fact]
    public void Bildnamen_mit_Pfad_werden_nicht_geschrieben()
    {
        using var ordner = new Ordner();
        var paket = Trainingspaket.Lesen(Zip(
            ("training.json", """{"Titel":"x","Punkte":[{"Text":"p","Bilder":["../boese.png"]}]}"""),
            ("bilder/../boese.png", "x")));
        var bericht = Trainingspaket.Einspielen(paket, new Fadenablage(ordner.Pfad), "x");
        // The name with a parent-folder part is reported as missing, and nothing is written one
        // level above the training's image folder.
        Assert.Equal(["../boese.png"], bericht.Fehlend);
        Assert.False(File.Exists(Path.Combine(ordner.Pfad, "Bilder", "boese.png")));
    }
}
