namespace RoterFaden.Gliederung;

/// <summary>Was ein Export gepackt hat und welche Bilder auf der Platte fehlten.</summary>
public sealed record Exportbericht(int Bilder, List<string> Fehlend);

/// <summary>Was ein Import abgelegt hat: der Faden, die geschriebenen Bilder, die neu einzurichtenden
/// Livebilder und die Bilder, die im Paket fehlten.</summary>
public sealed record Importbericht(Faden Faden, int Bilder, List<Punkt> LiveNeu, List<string> Fehlend);

/// <summary>Ein gelesenes Paket: der Faden und die Bilder nach ihren Namen.</summary>
public sealed record Paketinhalt(Faden Faden, Dictionary<string, byte[]> Bilder);
