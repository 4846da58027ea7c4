/*
 * Packs a training into a ZIP container and reads it back. Writing serializes a deep copy of the
 * thread, reset with AllesZurueck, together with a header carrying the format number. It then adds
 * each referenced image once, uncompressed, under the images prefix, and reports how many were
 * packed and which were missing. Reading checks the header format, deserializes the training and
 * collects image bytes keyed case-insensitively. Einspielen turns that content into a stored
 * training: it drops references without bytes, flags live sources to be set up anew and saves
 * through the storage.
 */
namespace RoterFaden.Gliederung;

using System.IO.Compression;
using System.Text;
using System.Text.Json;

/// <summary>Ein Training als eine Datei.</summary>
/// <remarks>
/// Ein gewöhnlicher ZIP-Behälter, die Endung <c>.roterfaden</c>: der Faden und die Bilder zu seinen
/// Punkten. Die Bilder werden nicht noch einmal gepackt — sie sind PNG, das lohnt nicht und kostet.
/// </remarks>
public static class Trainingspaket
{
    public const string Endung = ".roterfaden";
    /// <summary>
    /// Lesen rejects a package whose header format is greater than this value, e.g. 2 against 1. A
    /// smaller value, a missing header or an unreadable one passes.
    /// </summary>
    public const int Format = 1;
    private const string Kopfeintrag = "paket.json";
    private const string Trainingseintrag = "training.json";
    private const string Bilderpfad = "bilder/";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private sealed record Kopf(int Format, string Programm, string Titel, DateTime Erstellt);

    /// <summary>Schreibt alles zusammen, was zum Abhalten nötig ist.</summary>
    /// <param name="faden">Der <i>gesamte</i> Faden — im Paket steht er zurückgesetzt.</param>
    /// <param name="bilderordner">Überzählige Bilder fallen dabei weg — sonst liegen
    /// welche in der Datei, für die niemand eine Seite aufruft.</param>
    public static Exportbericht Schreiben(Faden faden, string bilderordner, string datei)
    {
        // Erst neben der Datei, dann umbenennen — so bleibt eine alte Datei heil,
        // wenn das Schreiben scheitert.
        var tmp = datei + ".entsteht";
        Exportbericht bericht;
        using (var strom = File.Create(tmp))
            bericht = Schreiben(faden, bilderordner, strom);

        // Move runs only after the using block has closed the temporary file. If the inner
        // Schreiben throws, the move never happens and the ".entsteht" file stays behind.
        File.Move(tmp, datei, overwrite: true);
        return bericht;
    }

    public static Exportbericht Schreiben(Faden faden, string bilderordner, Stream ziel)
    {
        // The caller's thread is not reset. Only the copy is, while the header still takes its
        // title from the original.
        var kopie = Tiefkopie(faden);
        kopie.AllesZurueck();

        var fehlen = new List<string>();
        var gepackt = 0;

        // leaveOpen keeps the caller's stream open. Disposing the archive, which happens before
        // the return inside the block takes effect, writes the ZIP directory.
        using (var zip = new ZipArchive(ziel, ZipArchiveMode.Create, leaveOpen: true))
        {
            Eintrag(zip, Kopfeintrag, JsonSerializer.Serialize(
                new Kopf(Format, "Roter Faden", faden.Titel, DateTime.Now), Json));
            Eintrag(zip, Trainingseintrag, JsonSerializer.Serialize(kopie, Json));

            // Case-insensitive Distinct packs "A.png" and "a.png" once, and the first spelling
            // wins.
            foreach (var bild in kopie.Alle().SelectMany(p => p.Bilder).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var quelle = Path.Combine(bilderordner, bild);
                // An unusable name or an absent file is reported, never thrown, so one lost image
                // does not stop the export.
                if (!NameTaugt(bild) || !File.Exists(quelle))
                {
                    fehlen.Add(bild);
                    continue;
                }
                zip.CreateEntryFromFile(quelle, Bilderpfad + bild, CompressionLevel.NoCompression);
                gepackt++;
            }
            return new Exportbericht(gepackt, fehlen);
        }
    }

    private static void Eintrag(ZipArchive zip, string name, string inhalt)
    {
        // UTF8Encoding(false) writes the JSON without a byte order mark.
        using var schreiber = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        schreiber.Write(inhalt);
    }

    /// <summary>Unabhängig vom gerade offenen Faden packen.</summary>
    private static Faden Tiefkopie(Faden faden) =>
        JsonSerializer.Deserialize<Faden>(JsonSerializer.Serialize(faden))!;

    public static Paketinhalt Lesen(string datei)
    {
        using var quelle = File.OpenRead(datei);
        return Lesen(quelle);
    }

    public static Paketinhalt Lesen(Stream quelle)
    {
        ZipArchive zip;
        try
        {
            zip = new ZipArchive(quelle, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            // Any archive the ZIP reader cannot open is reported with one localized message
            // instead of the library's own.
            throw new InvalidDataException(Sprachen.Sprache.T("Das ist kein Paket des Roten Fadens."));
        }
        using (zip)
        {
        if (zip.GetEntry(Kopfeintrag) is { } kopfeintrag)
        {
            Kopf? kopf;
            // A header that fails to parse counts as absent, so no format check happens.
            try { kopf = JsonSerializer.Deserialize<Kopf>(Text(kopfeintrag)); }
            catch (JsonException) { kopf = null; }
            if (kopf is not null && kopf.Format > Format)
                throw new InvalidDataException(
                    Sprachen.Sprache.T("Das Paket stammt von einem neueren Roten Faden — erst aktualisieren."));
        }

        if (zip.GetEntry(Trainingseintrag) is not { } eintrag)
            throw new InvalidDataException(Sprachen.Sprache.T("Im Paket steht kein Training."));

        Faden faden;
        try
        {
            // A null result throws InvalidDataException. The JsonException catch below does not
            // swallow it.
            faden = JsonSerializer.Deserialize<Faden>(Text(eintrag))
                ?? throw new InvalidDataException(Sprachen.Sprache.T("Das Training im Paket ist leer."));
        }
        catch (JsonException)
        {
            throw new InvalidDataException(Sprachen.Sprache.T("Das Training im Paket ist beschädigt."));
        }

        var bilder = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var bildeintrag in zip.Entries)
        {
            // Entries with subfolders after the prefix, e.g. "bilder/x/y.png", fail NameTaugt and
            // are skipped. With duplicate names the last entry wins.
            if (!bildeintrag.FullName.StartsWith(Bilderpfad, StringComparison.Ordinal)) continue;
            var name = bildeintrag.FullName[Bilderpfad.Length..];
            if (!NameTaugt(name)) continue;
            using var strom = bildeintrag.Open();
            using var daten = new MemoryStream();
            strom.CopyTo(daten);
            bilder[name] = daten.ToArray();
        }

        return new Paketinhalt(faden, bilder);
        }
    }

    private static string Text(ZipArchiveEntry e)
    {
        using var strom = e.Open();
        // StreamReader honours a byte order mark if present and otherwise reads UTF-8.
        return new StreamReader(strom).ReadToEnd();
    }

    /// <summary>ZIP-Einträge können beliebige Pfade tragen (<c>..\</c>).</summary>
    private static bool NameTaugt(string name) =>
        name.Length > 0
        && name == Path.GetFileName(name)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name is not "." and not "..";

    /// <summary>Ob eine Livequelle nach dem Einspielen neu einzurichten ist.</summary>
    public static bool LiveNeuEinrichten(Livequelle live) =>
        live.Art == "bereich" && !live.AmFenster
        || live.Art == "bildschirm" && live.Bildschirm > 0;

    /// <summary>Legt das Training im Ablageordner ab — unter dem gegebenen Titel.</summary>
    public static Importbericht Einspielen(Paketinhalt paket, Fadenablage ablage, string titel)
    {
        // Working on a copy leaves the package unchanged, so the same content can be imported
        // again under another title.
        var faden = Tiefkopie(paket.Faden);
        faden.Titel = titel;
        faden.AllesZurueck();

        var ordner = ablage.Bilderordner(titel);
        var fehlen = new List<string>();
        // Case-insensitive, like the later RemoveAll check, so a reference spelled "A.PNG"
        // survives when "a.png" was written.
        var geschrieben = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var bild in faden.Alle().SelectMany(p => p.Bilder).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!NameTaugt(bild) || !paket.Bilder.TryGetValue(bild, out var daten))
            {
                fehlen.Add(bild);
                continue;
            }
            // The folder is created only once at least one image is actually written.
            Directory.CreateDirectory(ordner);
            File.WriteAllBytes(Path.Combine(ordner, bild), daten);
            geschrieben.Add(bild);
        }

        // Verweise auf Bilder, die nicht geschrieben wurden, fallen weg.
        foreach (var p in faden.Alle()) p.Bilder.RemoveAll(b => !geschrieben.Contains(b));
        // A point gets NeuEinrichten set and lands in this list when LiveNeuEinrichten holds. For
        // example, Art "bildschirm" with Bildschirm 2 qualifies, while Bildschirm 0 does not.
        var ferne = new List<Punkt>();
        foreach (var p in faden.Alle().Where(p => p.Live is not null))
            if (LiveNeuEinrichten(p.Live!)) { p.Live!.NeuEinrichten = true; ferne.Add(p); }

        // Saving comes last, after images are on disk and dangling references are gone.
        ablage.Speichern(faden);
        return new Importbericht(faden, geschrieben.Count, ferne, fehlen);
    }
}
