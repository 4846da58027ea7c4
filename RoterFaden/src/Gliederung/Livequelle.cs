namespace RoterFaden.Gliederung;

/// <summary>
/// Woher das Livebild eines Punktes kommt: ein Fenster, ein Bereich oder ein ganzer Bildschirm.
/// <para>
/// Der Bereich zählt vom Rahmen des Fensters aus, wenn <see cref="AmFenster"/> gilt, sonst vom Bildschirm aus.
/// </para>
/// </summary>
public sealed class Livequelle
{
    /// <summary>"fenster", "bereich" oder "bildschirm".</summary>
    public string Art { get; set; } = "fenster";

    public string Programm { get; set; } = string.Empty;

    public string Titel { get; set; } = string.Empty;

    public bool AmFenster { get; set; }

    /// <summary>Die Nummer des Bildschirms, von links gezählt ab 0.</summary>
    public int Bildschirm { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Breite { get; set; }

    public int Hoehe { get; set; }

    /// <summary>Auf diesem Rechner noch einmal zu wählen.</summary>
    public bool NeuEinrichten { get; set; }

    /// <summary>Dasselbe Programm, und der Titel stimmt, wo einer gewählt ist.</summary>
    public bool Passt(string programm, string titel) =>
        string.Equals(programm, Programm, StringComparison.OrdinalIgnoreCase)
        && (Titel.Length == 0 || string.Equals(titel, Titel, StringComparison.Ordinal));
}
