namespace RoterFaden.Planung;

public sealed class Empfaenger
{
	public string Name { get; set; } = string.Empty;
	public string Mail { get; set; } = string.Empty;
	public string Firma { get; set; } = string.Empty;
}

/// <summary>Eine benannte Liste von Empfängern; jede Adresse steht nur einmal darin.</summary>
public sealed class Empfaengerliste
{
	public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
	public string Name { get; set; } = string.Empty;
	public List<Empfaenger> Eintraege { get; set; } = [];

	/// <summary>Nimmt auf, wessen Adresse noch fehlt, und gibt zurück, wie viele es waren.</summary>
	public int Aufnehmen(IEnumerable<Empfaenger> empfaenger)
	{
		var neu = 0;
		foreach (var e in empfaenger)
		{
			if (Eintraege.Any(d => Mailadresse.Gleich(d.Mail, e.Mail))) continue;
			Eintraege.Add(e);
			neu++;
		}
		return neu;
	}
}
