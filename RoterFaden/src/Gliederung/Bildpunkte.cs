namespace RoterFaden.Gliederung;

/// <summary>
/// Die Bildpunkte einer Abbildung: Breite, Höhe und die Farbwerte in BGRA-Reihenfolge.
/// </summary>
public sealed record Bildpunkte(int Breite, int Hoehe, byte[] Bgra);
