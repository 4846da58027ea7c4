/*
 * Checks the license file under the application data folder once when constructed, and again
 * whenever a FileSystemWatcher sees that one file change, appear, vanish or be renamed. Each check
 * updates Stand and Inhaber and then raises Geaendert. Uebernehmen runs the same LicenseFile.Check
 * on a file the user picked, and copies it over the stored one only when it is valid. Without a
 * valid license, DarfNeues limits new trainings to OhneLizenz.
 */
using Licensing;
using RoterFaden.Sprachen;

namespace RoterFaden.Lizenzierung;

/// <summary>
/// Die Lizenz dieses Rechners: eine Datei unter den Anwendungsdaten. Ohne gültige Lizenz gehen
/// <see cref="OhneLizenz"/> Trainings.
/// </summary>
public sealed class Lizenz : IDisposable
{
    public const int OhneLizenz = 2;

    private readonly FileSystemWatcher _waechter;

    public string Datei { get; }

    public LicenseResult Stand { get; private set; }

    public string Inhaber { get; private set; } = string.Empty;

    public bool Gueltig => Stand == LicenseResult.Valid;

    /// <summary>Kommt, wenn sich die Lizenzdatei ändert — auch aus einem anderen Thread.</summary>
    public event Action? Geaendert;

    public Lizenz(string? ordner = null)
    {
        ordner ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoterFaden");
        Directory.CreateDirectory(ordner);
        Datei = Path.Combine(ordner, "lizenz.json");
        Pruefen();
        // The filter is the file name alone, so other files in the folder trigger nothing. Pruefen
        // has already run, so Stand is set even when no file exists yet.
        _waechter = new FileSystemWatcher(ordner, Path.GetFileName(Datei));
        _waechter.Changed += (_, _) => Neu();
        _waechter.Created += (_, _) => Neu();
        _waechter.Deleted += (_, _) => Neu();
        _waechter.Renamed += (_, _) => Neu();
        _waechter.EnableRaisingEvents = true;
    }

    public static string Preistext => Sprache.T("Preis und Kauf auf der Produktseite.");

    public string Standtext => Gueltig
        ? Sprache.T("Lizenziert für {0}.", Inhaber)
        : Sprache.T("Keine Lizenz — {0} Trainings sind frei.", OhneLizenz);

    /// <summary>Was der Lizenzknopf zeigt.</summary>
    public string Kurzstand(int trainings) => Gueltig
        ? Sprache.T("Lizenziert")
        : Sprache.T("Ohne Lizenz: {0} von {1} Trainings", trainings, OhneLizenz);

    /// <summary>
    /// With OhneLizenz at 2, a count of 0 or 1 allows another training and a count of 2 does not.
    /// </summary>
    public bool DarfNeues(int trainings) => Gueltig || trainings < OhneLizenz;

    /// <summary>Prüft eine gewählte Datei; nur eine gültige kommt an ihren Platz.</summary>
    public LicenseResult Uebernehmen(string datei)
    {
        var ergebnis = LicenseFile.Check(datei, out _);
        if (ergebnis != LicenseResult.Valid) return ergebnis;
        // The copy is skipped when the picked file already is the stored one, compared by full
        // path and ignoring case.
        if (!string.Equals(Path.GetFullPath(datei), Path.GetFullPath(Datei), StringComparison.OrdinalIgnoreCase))
            File.Copy(datei, Datei, overwrite: true);
        // Going through Neu takes Stand and Inhaber from the file now in place and notifies
        // listeners. The watcher may report the copy as well.
        Neu();
        return ergebnis;
    }

    private void Pruefen()
    {
        Stand = LicenseFile.Check(Datei, out var inhaber);
        Inhaber = inhaber;
    }

    private void Neu()
    {
        Pruefen();
        Geaendert?.Invoke();
    }

    public void Dispose() => _waechter.Dispose();
}
