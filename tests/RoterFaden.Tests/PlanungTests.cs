/*
 * Tests how Adressleser reads addresses from pasted mail headers and tab-separated lines, and how
 * an Empfaengerliste removes duplicates. Also covers checking single addresses, filling
 * placeholders, storing plans through Planablage and building the clipboard text. Beispiel
 * supplies one Termin of 90 minutes and a Faden with a 15-minute point that holds a 5-minute
 * sub-point. Tests that format dates set the UI culture to German first.
 */
using System.Globalization;
using RoterFaden.Gliederung;
using RoterFaden.Planung;

namespace RoterFaden.Tests;

public class PlanungTests
{
    [Fact]
    public void Adressen_aus_Mailkopf_lesen_und_ohne_Doppelte_aufnehmen()
    {
        var ergebnis = Adressleser.Lesen("""
            Von: Chef <chef@firma.de>
            An: "Muster, Hans" <hans.muster@firma.de>; Erika Mustermann <erika@firma.de>; Kaputt <kein@adresse>; Nur Name
            Betreff: AW: WG: Schulung Mai
            """);
        // Only the An line yields recipients. The quoted reversed name is turned round, an address
        // whose domain has no dot goes to Ungueltig, a bare name goes to OhneAdresse, and the
        // reply and forward prefixes are removed from the subject.
        Assert.Equal(["Hans Muster", "Erika Mustermann"], ergebnis.Gefunden.Select(e => e.Name));
        Assert.Equal(["Kaputt <kein@adresse>"], ergebnis.Ungueltig);
        Assert.Equal(["Nur Name"], ergebnis.OhneAdresse);
        Assert.Equal("Schulung Mai", ergebnis.Betreff);

        var outlook = Adressleser.Lesen("An: Muster, Hans <hans.muster@firma.de>; 'Meier, Eva' <eva.meier@firma.de>, Max <max@firma.de>, a@x.de, b@y.de");
        // Here the comma inside an unquoted reversed name does not split it, single quotes work
        // like double ones, and bare addresses get empty names.
        Assert.Equal(["Hans Muster", "Eva Meier", "Max", "", ""], outlook.Gefunden.Select(e => e.Name));
        Assert.Empty(outlook.OhneAdresse);

        var liste = new Empfaengerliste { Name = "Team" };
        Assert.Equal(2, liste.Aufnehmen(ergebnis.Gefunden));
        // The tab line yields a name, an address without mailto: and a company. The upper-case
        // second line repeats an address already in the list, so only one recipient is new.
        Assert.Equal(1, liste.Aufnehmen(Adressleser.Lesen("Max Moritz\t<mailto:max@firma.de>\tFirma AG\nHANS.MUSTER@firma.de").Gefunden));
        Assert.Equal(["hans.muster@firma.de", "erika@firma.de", "max@firma.de"], liste.Eintraege.Select(e => e.Mail));
        Assert.Equal("Firma AG", liste.Eintraege[2].Firma);
    }

    [Theory]
    [InlineData("a.b@firma.de", true)]
    [InlineData("a@firma", false)]
    [InlineData("a..b@firma.de", false)]
    [InlineData("a b@firma.de", false)]
    [InlineData("@firma.de", false)]
    public void Gueltige_Adressen(string mail, bool gueltig) => Assert.Equal(gueltig, Mailadresse.Gueltig(mail));

    private static (Termin Termin, Faden Faden) Beispiel()
    {
        var faden = new Faden { Titel = "Erste Hilfe" };
        var a = faden.Hinzufuegen("Notruf", null);
        a.Minuten = 15;
        faden.UnterpunktHinzufuegen("112", a)!.Minuten = 5;
        return (new Termin { Training = "Erste Hilfe", Beginn = new DateTime(2026, 12, 14, 9, 0, 0), DauerMinuten = 90,
            Link = "https://treffen/1", Titel = "Erste Hilfe", Text = "Bitte pünktlich." }, faden);
    }

    [Fact]
    public void Platzhalter_einsetzen_und_unbekannte_finden()
    {
        CultureInfo.CurrentUICulture = new("de-DE");
        var (termin, faden) = Beispiel();
        // Sums every level: 15 + 5 = 20, not the 90 minutes of the Termin.
        Assert.Equal(20, Platzhalter.Trainingsdauer(faden));
        // The end is Beginn plus 90 minutes, so 09:00 to 10:30. Line endings are normalised
        // because the outline is built with AppendLine.
        Assert.Equal("Erste Hilfe am Montag, 14.12.2026 von 09:00 bis 10:30 (90 Minuten) für 3: https://treffen/1\n• Notruf (15 Min.)\n  • 112 (5 Min.)",
            Platzhalter.Einsetzen("{Training} am {Datum} von {Beginn} bis {Ende} ({Dauer}) für {Anzahl}: {Link}\n{Gliederung}", termin, faden, 3)
                .ReplaceLineEndings("\n"));
        Assert.Equal(["{Raum}"], Platzhalter.Unbekannte("{Training} in {Raum} {Raum}"));
        Assert.Empty(Terminvorlage.Standard().SelectMany(v => Platzhalter.Unbekannte(v.Titel + v.Text)));
    }

    [Fact]
    public void Termine_Listen_und_Vorlagen_ablegen()
    {
        using var ordner = new Ordner();
        var ablage = new Planablage(ordner.Pfad);
        var liste = new Empfaengerliste { Name = "Team", Eintraege = [new() { Name = "Erika", Mail = "erika@firma.de" }] };
        ablage.ListenSpeichern([liste]);
        var (termin, _) = Beispiel();
        // One known and one unknown list Kennung, plus single addresses, one of which repeats a
        // list member in a different case.
        termin.Listen = [liste.Kennung, "geloescht"];
        termin.Einzeladressen = "max@firma.de, erika@FIRMA.de";
        var spaeter = termin.Kopie();
        spaeter.Beginn = termin.Beginn.AddDays(7);
        ablage.TermineSpeichern([spaeter, termin]);

        var listen = ablage.ListenLaden();
        var geladen = ablage.TermineLaden();
        // Saved later-first, but loaded back in order of Beginn.
        Assert.Equal([termin.Beginn, spaeter.Beginn], geladen.Select(t => t.Beginn));
        // Recipients come from the list first and then from the single addresses, each address
        // once, with the unknown list ignored.
        Assert.Equal(["erika@firma.de", "max@firma.de"], geladen[0].Empfaenger(listen).Select(e => e.Mail));

        var vorlagen = ablage.VorlagenLaden();
        Assert.Single(vorlagen, v => v.Vorgabe);
        foreach (var v in vorlagen) v.Vorgabe = true;
        vorlagen.Add(vorlagen[0].Kopie());
        ablage.VorlagenSpeichern(vorlagen);
        // Loaded back, only the first template still carries Vorgabe.
        Assert.Equal([true, false, false], ablage.VorlagenLaden().Select(v => v.Vorgabe));

        File.WriteAllText(Path.Combine(ordner.Pfad, "termine.json"), "[{kaputt");
        // An unreadable file gives an empty list and is kept under the .defekt name.
        Assert.Empty(ablage.TermineLaden());
        Assert.True(File.Exists(Path.Combine(ordner.Pfad, "termine.json.defekt")));
    }

    [Fact]
    public void Text_fuer_die_Zwischenablage()
    {
        CultureInfo.CurrentUICulture = new("de-DE");
        var (termin, _) = Beispiel();
        var empfaenger = new List<Empfaenger> { new() { Mail = "a@firma.de" }, new() { Mail = "b@firma.de" } };
        // The text is the title, a short weekday line with start and end, the body, and then the
        // addresses joined by semicolons.
        Assert.Equal("Erste Hilfe\nMo 14.12.2026, 09:00–10:30\n\nBitte pünktlich.\n\na@firma.de; b@firma.de",
            Terminkopie.Alles(termin, empfaenger).ReplaceLineEndings("\n"));
    }
}
