/*
 * Drives the talk clock with a fake time source and checks the time-status sentences. It also
 * covers saving and loading the note view settings. The rest checks turning clipboard DIB data
 * into top-down BGRA, repairing unused alpha and detecting PNG.
 */
using System.Globalization;
using RoterFaden.Gliederung;

namespace RoterFaden.Tests;

public class VortragTests
{
    [Fact]
    public void Uhr_laeuft_haelt_an_und_startet_beim_ersten_Weiter()
    {
        CultureInfo.CurrentUICulture = new("de-DE");
        var jetzt = new DateTime(2026, 1, 1, 9, 0, 0);
        // The clock reads the time through this lambda, so reassigning `jetzt` moves time forward
        // without waiting.
        var uhr = new Vortragsuhr(() => jetzt);
        var faden = new Faden();
        var a = faden.Hinzufuegen("A", null);
        a.Minuten = 10;
        faden.Hinzufuegen("B", a).Minuten = 20;

        // A fresh clock is expected to return true here.
        Assert.True(uhr.BeimErstenWeiter());
        jetzt = jetzt.AddMinutes(5);
        faden.Abhaken(a, true);
        // After 5 minutes, A's 10 planned minutes are ticked off, which puts the talk 5:00 ahead.
        // B's 20 minutes are still to go.
        Assert.Equal("05:00 unterwegs · 05:00 vor dem Plan · noch 20:00 vorgesehen", uhr.Stand(faden).Satz());

        uhr.Anhalten();
        jetzt = jetzt.AddMinutes(30);
        // After a pause it returns false and the clock stays stopped. `Gelaufen` stays at 5
        // minutes, so the 30 paused minutes are not counted.
        Assert.False(uhr.BeimErstenWeiter());
        Assert.Equal(TimeSpan.FromMinutes(5), uhr.Gelaufen);
        uhr.Starten();
        jetzt = jetzt.AddMinutes(20);
        // 5 + 20 = 25 minutes elapsed against 10 planned gives 15:00 behind.
        Assert.Equal("25:00 unterwegs · 15:00 hinter dem Plan · noch 20:00 vorgesehen", uhr.Stand(faden).Satz());

        uhr.Zuruecksetzen();
        Assert.Equal(TimeSpan.Zero, uhr.Gelaufen);
        Assert.False(uhr.Laeuft);
        Assert.True(uhr.BeimErstenWeiter());
    }

    [Fact]
    public void Satz_ohne_Planzeiten_und_im_Plan()
    {
        CultureInfo.CurrentUICulture = new("de-DE");
        // With no plan times, only the elapsed time appears, and 75 minutes shows hours as
        // 1:15:00. In the second case, 10:30 against 10 planned minutes still counts as on plan,
        // and a zero remaining time is left out.
        Assert.Equal("1:15:00 unterwegs", new Zeitstand(TimeSpan.FromMinutes(75), TimeSpan.Zero, TimeSpan.Zero).Satz());
        Assert.Equal("10:30 unterwegs · im Plan",
            new Zeitstand(TimeSpan.FromSeconds(630), TimeSpan.FromMinutes(10), TimeSpan.Zero).Satz());
    }

    [Fact]
    public void Zettelansicht_wird_geschrieben_und_beim_Laden_begrenzt()
    {
        using var ordner = new Ordner();
        var datei = Path.Combine(ordner.Pfad, "neu", "zettel.json");
        Assert.Equal(new Zettelansicht(), Zettelansicht.Lesen(datei));

        // The write succeeds even though the `neu` folder does not exist yet.
        new Zettelansicht(0.5, Zettelansicht.Gross).Schreiben(datei);
        Assert.Equal(new Zettelansicht(0.5, "gross"), Zettelansicht.Lesen(datei));

        new Zettelansicht(0.9, Zettelansicht.Mittel).Schreiben(datei);
        // A saved fraction of 0.9 is read back capped at 0.75.
        Assert.Equal(0.75, Zettelansicht.Lesen(datei).Anteil);
        // Unreadable JSON falls back to the default view instead of throwing.
        File.WriteAllText(datei, "{kaputt");
        Assert.Equal(new Zettelansicht(), Zettelansicht.Lesen(datei));
        Assert.Equal(19, Zettelansicht.Schriftgroesse(Zettelansicht.Mittel, vortrag: true));
        // An unknown size name still yields a font size, 13 outside talk mode.
        Assert.Equal(13, Zettelansicht.Schriftgroesse("unbekannt", vortrag: false));
    }

    [Fact]
    public void Dib_wird_zu_BGRA_von_oben_nach_unten()
    {
        // 2 x 2, 24 bits, bottom-up: the first stored row is the bottom one; rows are padded to 8 bytes.
        var dib = new byte[40 + 16];
        // Header fields: size 40 at offset 0, width at 4, positive height at 8, bit count at 14.
        BitConverter.GetBytes(40).CopyTo(dib, 0);
        BitConverter.GetBytes(2).CopyTo(dib, 4);
        BitConverter.GetBytes(2).CopyTo(dib, 8);
        BitConverter.GetBytes((short)24).CopyTo(dib, 14);
        // Two pixels of three bytes make 6 bytes, which are padded to 8.
        byte[] unten = [1, 2, 3, 4, 5, 6, 0, 0], oben = [7, 8, 9, 10, 11, 12, 0, 0];
        unten.CopyTo(dib, 40);
        oben.CopyTo(dib, 48);

        var bild = Zwischenablagebild.AusDib(dib)!;
        Assert.Equal((2, 2), (bild.Breite, bild.Hoehe));
        // Rows come out top first, each pixel keeps its three bytes and gains alpha 255, and the
        // padding is dropped.
        Assert.Equal([7, 8, 9, 255, 10, 11, 12, 255, 1, 2, 3, 255, 4, 5, 6, 255], bild.Bgra);

        // 50 bytes hold only 10 of the 16 pixel bytes, so the data is rejected.
        Assert.Null(Zwischenablagebild.AusDib(dib[..50]));
        BitConverter.GetBytes((short)16).CopyTo(dib, 14);
        Assert.Null(Zwischenablagebild.AusDib(dib));
    }

    [Fact]
    public void Unbenutztes_Alpha_und_PNG()
    {
        byte[] durchsichtig = [1, 2, 3, 0, 4, 5, 6, 0];
        // Alpha that is zero everywhere counts as unused and becomes 255.
        Assert.True(Zwischenablagebild.UnbenutztenAlphaReparieren(durchsichtig));
        Assert.Equal([1, 2, 3, 255, 4, 5, 6, 255], durchsichtig);
        byte[] halb = [1, 2, 3, 0, 4, 5, 6, 128];
        // One nonzero alpha leaves the whole buffer unchanged.
        Assert.False(Zwischenablagebild.UnbenutztenAlphaReparieren(halb));
        Assert.Equal(0, halb[3]);

        Assert.True(Zwischenablagebild.IstPng([137, 80, 78, 71, 13, 10, 26, 10, 0]));
        Assert.False(Zwischenablagebild.IstPng([0x42, 0x4D, 0, 0, 0, 0, 0, 0, 0]));
    }
}
