namespace RoterFaden.Gliederung;

using System.Text.Json;

/// <summary>
/// Die Trainings auf der Platte: je Training eine JSON-Datei und ein Ordner für seine Bilder.
/// </summary>
public sealed class Fadenablage(string ordner)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Ordner { get; } = ordner;

    public static string Standardordner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoterFaden", "Trainings");

    private string Datei(string titel) => Path.Combine(Ordner, Name(titel) + ".json");

    public string Bilderordner(string titel) => Path.Combine(Ordner, "Bilder", Name(titel));

    /// <summary>Was Dateinamen nicht erlauben, wird zum Bindestrich.</summary>
    private static string Name(string titel) =>
        string.Concat(titel.Select(z => Path.GetInvalidFileNameChars().Contains(z) ? '-' : z)).Trim(' ', '.') is { Length: > 0 } name
            ? name : "-";

    /// <summary>Alle Trainings nach Titel; unlesbare Dateien bleiben liegen und fehlen in der Liste.</summary>
    public List<Faden> Laden()
    {
        if (!Directory.Exists(Ordner)) return [];
        var alle = new List<Faden>();
        foreach (var datei in Directory.EnumerateFiles(Ordner, "*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<Faden>(File.ReadAllText(datei)) is { } faden) alle.Add(faden);
            }
            catch (JsonException) { }
        }
        return alle.OrderBy(f => f.Titel, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public void Speichern(Faden faden)
    {
        Directory.CreateDirectory(Ordner);
        var datei = Datei(faden.Titel);
        // Written beside the file first, so a failed write leaves the last state intact.
        File.WriteAllText(datei + ".neu", JsonSerializer.Serialize(faden, Json));
        File.Move(datei + ".neu", datei, overwrite: true);
    }

    /// <summary>Benennt das Training samt Bilderordner um; false, wenn der Titel schon vergeben ist.</summary>
    public bool Umbenennen(Faden faden, string neuerTitel)
    {
        var alt = faden.Titel;
        // Only the case changing names the same files on Windows.
        var anders = !string.Equals(Name(alt), Name(neuerTitel), StringComparison.OrdinalIgnoreCase);
        if (anders && (File.Exists(Datei(neuerTitel)) || Directory.Exists(Bilderordner(neuerTitel)))) return false;
        if (anders && Directory.Exists(Bilderordner(alt))) Directory.Move(Bilderordner(alt), Bilderordner(neuerTitel));
        faden.Titel = neuerTitel;
        Speichern(faden);
        if (anders) File.Delete(Datei(alt));
        return true;
    }
}
