namespace RoterFaden.Gliederung;

using System.IO;
using System.Text.Json;

/// <summary>
/// Wie viel Platz der Zettel einnimmt — und mit welcher Schrift.
/// <para>
/// Der Anteil liegt zwischen einem Fünftel und drei Vierteln. Die Einstellung steht in <c>zettel.json</c>
/// unter den Anwendungsdaten.
/// </para>
/// </summary>
public sealed record Zettelansicht(double Anteil = Zettelansicht.AnteilVorgabe, string Schrift = Zettelansicht.Klein)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Die wählbaren Stufen: Schlüssel und Anzeigename.</summary>
    public static IReadOnlyList<(string Stufe, string Name)> Stufen { get; } =
    [
        (Klein, "Klein"),
        (Mittel, "Mittel"),
        (Gross, "Gross"),
        (SehrGross, "Sehr gross"),
    ];

    public const string Klein = "klein";

    public const string Mittel = "mittel";

    public const string Gross = "gross";

    public const string SehrGross = "sehrgross";

    /// <summary>Vorgabe für den Anteil.</summary>
    public const double AnteilVorgabe = 0.4;

    public const double AnteilMin = 0.2;

    public const double AnteilMax = 0.75;

    /// <summary>Punkte von einer Stufe zur nächsten.</summary>
    public const double Schritt = 3;

    /// <summary>Grösse in Punkten: kleinste Stufe 13, jede weitere <see cref="Schritt"/> mehr; im Vortrag
    /// eine Stufe grösser.</summary>
    public static double Schriftgroesse(string stufe, bool vortrag)
    {
        // An unknown level falls back to the smallest (index 0) instead of failing.
        var i = Math.Max(0, Stufen.ToList().FindIndex(s => s.Stufe == stufe));
        // Talk mode starts one step higher: "mittel" gives 16 off stage and 19 in the talk.
        return (vortrag ? 16 : 13) + i * Schritt;
    }

    /// <summary>Was eine geladene Datei bringt, in die Grenzen drücken; NaN und Unendlich ergeben die
    /// Vorgabe.</summary>
    public static double Stutzen(double anteil) =>
        double.IsFinite(anteil) ? Math.Clamp(anteil, AnteilMin, AnteilMax) : AnteilVorgabe;

    public static string Standarddatei =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RoterFaden", "zettel.json");

    public static Zettelansicht Lesen(string datei)
    {
        try
        {
            // A missing, unreadable or malformed file yields the defaults; a loaded share is
            // clamped, so 0.9 becomes 0.75 and NaN becomes 0.4.
            if (File.Exists(datei) &&
                JsonSerializer.Deserialize<Zettelansicht>(File.ReadAllText(datei)) is { } ist)
                return ist with { Anteil = Stutzen(ist.Anteil) };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new Zettelansicht();
    }

    /// <summary>Am Bildschirm geändert — und beim nächsten Start wieder da.</summary>
    public void Schreiben(string datei)
    {
        try
        {
            // The application data folder may not exist yet on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            // Write errors are ignored: losing the panel setting must not interrupt the user.
            File.WriteAllText(datei,
                JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
