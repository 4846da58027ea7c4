using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RoterFaden.Sprachen;

namespace RoterFaden.Aktualisieren;

/// <summary>Eine neuere Fassung, wie sie die Versionsdatei beschreibt.</summary>
public sealed record Neuerung(string Version, string Seite, string Setup, string Pruefsumme)
{
    /// Ohne Setup-Anschrift oder Prüfsumme bleibt nur der Verweis auf die Seite.
    public bool SelbstAktualisierbar =>
        !string.IsNullOrWhiteSpace(Setup) && !string.IsNullOrWhiteSpace(Pruefsumme);
}

/// <summary>
/// Vergleicht die mitgegebene Versionsdatei mit der laufenden Fassung. Geladen wird aus <c>setup</c>, und stimmt
/// die Prüfsumme der geladenen Datei nicht mit der veröffentlichten überein, wird das Setup nicht
/// ausgeführt.
/// </summary>
public static class Aktualisierung
{
    /// <summary>Wer die Datei nicht rechtzeitig liefert, soll nicht warten – die Probe ist ein Nebenweg
    /// zur Arbeit, nicht deren eigener Preis. Sechs Sekunden genügen auch bei träger Verbindung.</summary>
    public static TimeSpan Wartezeit { get; set; } = TimeSpan.FromSeconds(6);

    private sealed record Versionsdatei(string Version, string Url, string Setup, string Sha256);

    /// <summary>Sucht nach einer neueren Fassung. <c>null</c>, wenn es keine gibt oder wenn die Datei nicht
    /// lesbar ist.</summary>
    public static async Task<Neuerung?> PruefenAsync(
        string versionUrl, string seite, string aktuelleVersion,
        CancellationToken token = default)
    {
        // Any failure, including cancellation and timeout, becomes null, so a failed check reads
        // the same as no update.
        try
        {
            using var http = new HttpClient { Timeout = Wartezeit };
            var json = await http.GetStringAsync(versionUrl, token).ConfigureAwait(false);
            var neuerung = Auswerten(json, seite);
            return neuerung is not null && IstNeuer(aktuelleVersion, neuerung.Version) ? neuerung : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Eine Versionsdatei lesen. Fehlt <c>url</c>, zählt die mitgegebene Seite.
    /// <c>null</c>, wenn die Datei keine Version nennt oder kein JSON ist.</summary>
    public static Neuerung? Auswerten(string json, string seite)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // A leading BOM or zero-width space is trimmed first; otherwise the deserializer
            // rejects the text.
            var f = JsonSerializer.Deserialize<Versionsdatei>(json.TrimStart('\uFEFF', '\u200B'),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (f?.Version is not { Length: > 0 })
                return null;
            // A setup address that is not absolute https becomes null, so SelbstAktualisierbar
            // turns false and only the page link stays usable.
            return new Neuerung(f.Version, f.Url ?? seite, Sicher(f.Setup)!, f.Sha256);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// False whenever either version cannot be parsed, so an unreadable version never counts as
    /// newer.
    /// </summary>
    public static bool IstNeuer(string aktuell, string neu)
        => Version.TryParse(Saeubern(aktuell), out var a)
           && Version.TryParse(Saeubern(neu), out var b)
           && b > a;

    /// <summary>Lädt das Setup in den Temp-Ordner. Stimmt die Prüfsumme nicht, wird die Datei
    /// gelöscht und ein Fehler gemeldet.</summary>
    public static async Task<string> HolenAsync(
        Neuerung neuerung, IProgress<double>? fortschritt = null, CancellationToken token = default)
    {
        if (!neuerung.SelbstAktualisierbar)
            throw new InvalidOperationException(Sprache.T("Zu dieser Fassung gibt es keinen geprüften Download."));
        var ziel = Path.Combine(Path.GetTempPath(),
            Path.GetFileNameWithoutExtension(new Uri(neuerung.Setup).LocalPath) + "-" + neuerung.Version + ".exe");

        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
        using (var antwort = await http.GetAsync(neuerung.Setup, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            antwort.EnsureSuccessStatusCode();
            // With no Content-Length the progress reports -1 instead of a fraction.
            var gesamt = antwort.Content.Headers.ContentLength ?? -1;

            using var quelle = await antwort.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var datei = File.Create(ziel);
            var puffer = new byte[81920];
            long geladen = 0;
            int gelesen;
            while ((gelesen = await quelle.ReadAsync(puffer, token).ConfigureAwait(false)) > 0)
            {
                await datei.WriteAsync(puffer.AsMemory(0, gelesen), token).ConfigureAwait(false);
                geladen += gelesen;
                fortschritt?.Report(gesamt > 0 ? (double)geladen / gesamt : -1);
            }
        }

        // The hash is checked only after the using block has closed the file, so the data is
        // flushed and the file can be read.
        if (!PruefsummeStimmt(ziel, neuerung.Pruefsumme))
        {
            // If deletion fails the mismatched file stays in Temp, but the exception still stops
            // it from being returned.
            try { File.Delete(ziel); } catch (IOException) { /* mag noch gesperrt sein */ }
            throw new InvalidOperationException(Sprache.T("Die geladene Datei stimmt nicht mit der veröffentlichten Prüfsumme überein."));
        }
        fortschritt?.Report(1);
        return ziel;
    }

    public static bool PruefsummeStimmt(string datei, string erwartet)
    {
        // An empty expected checksum never matches, so a missing hash cannot let a file through.
        if (string.IsNullOrWhiteSpace(erwartet))
            return false;
        using var strom = File.OpenRead(datei);
        // The hex comparison ignores case, since Convert.ToHexString gives uppercase while
        // published hashes may be lowercase.
        return string.Equals(Convert.ToHexString(SHA256.HashData(strom)), erwartet.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Das geladene Setup läuft still und startet das Vorhaben danach von sich aus neu.</summary>
    public static void Einspielen(string setupPfad)
    {
        if (!File.Exists(setupPfad))
            throw new FileNotFoundException(Sprache.T("Setup nicht gefunden."), setupPfad);
        Process.Start(new ProcessStartInfo(setupPfad,
            "/SILENT /NOCANCEL /SP- /NEUSTART=1") { UseShellExecute = true });
    }

    /// <summary>Die Anschrift kommt von aussen; geöffnet wird sie nur, wenn sie eine
    /// absolute https-Anschrift ist.</summary>
    public static void SeiteOeffnen(string seite)
    {
        var sicher = Sicher(seite);
        if (sicher is null)
            return;
        Process.Start(new ProcessStartInfo(sicher) { UseShellExecute = true });
    }

    private static string? Sicher(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return null;
        return url;
    }

    private static string Saeubern(string version)
    {
        // "1.2.0-rc1": der Zusatz ist für den Vergleich nicht lesbar und fällt weg.
        var strich = version.IndexOfAny(['-', '+']);
        // A dash or plus at index 0 is kept, so such a string fails Version.TryParse.
        return strich > 0 ? version[..strich] : version;
    }
}
