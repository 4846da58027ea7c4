/*
 * Keeps recipient lists, appointments and templates as indented JSON in one folder, one file per
 * kind. Loading yields null when a file is missing or is not valid JSON, and each public loader
 * then falls back to an empty list or, for templates, to the defaults. Saving writes a temporary
 * file first and swaps it in, keeping the previous content as a backup. An appointment gathers its
 * recipients from the referenced lists plus its individually typed addresses, and Terminkopie
 * turns it into text for a participant line or the clipboard.
 */
using System.IO;
using System.Text.Json;

namespace RoterFaden.Planung;

/// <summary>
/// Die Ablage der geplanten Arbeit: Empfängerlisten, Termine und Vorlagen.
/// </summary>
public sealed class Planablage(string ordner)
{
	private static readonly JsonSerializerOptions Optionen = new() { WriteIndented = true };

	public string Ordner { get; } = ordner;
	public static string Standardordner => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoterFaden");
	private string Datei(string name) => Path.Combine(Ordner, name);

	public List<Empfaengerliste> ListenLaden() => Laden<List<Empfaengerliste>>("empfaenger.json") ?? [];
	public void ListenSpeichern(List<Empfaengerliste> listen) => Speichern("empfaenger.json", listen);

	public List<Termin> TermineLaden() => Laden<List<Termin>>("termine.json") ?? [];
	/// <summary>
	/// Sorted by start before writing, so the file lists appointments in time order whatever order
	/// the caller holds them in.
	/// </summary>
	public void TermineSpeichern(List<Termin> termine) => Speichern("termine.json", termine.OrderBy(t => t.Beginn).ToList());

	public List<Terminvorlage> VorlagenLaden()
	{
		var v = Laden<List<Terminvorlage>>("vorlagen.json");
		// A missing, unreadable or empty file falls back to the standard templates, so this never
		// returns an empty list.
		if (v is null || v.Count == 0) v = Terminvorlage.Standard();
		VorgabeRichten(v);
		return v;
	}

	public void VorlagenSpeichern(List<Terminvorlage> vorlagen)
	{
		VorgabeRichten(vorlagen);
		Speichern("vorlagen.json", vorlagen);
	}

	/// <summary>Genau eine Vorlage ist die Vorgabe, auch wenn mehrere markiert sind.</summary>
	public static void VorgabeRichten(List<Terminvorlage> vorlagen)
	{
		if (vorlagen.Count == 0) return;
		// The first marked template wins; with none marked, the first in the list becomes the
		// default. Example: marks on the second and third leave only the second marked.
		var vorgabe = vorlagen.FirstOrDefault(v => v.Vorgabe) ?? vorlagen[0];
		foreach (var v in vorlagen) v.Vorgabe = ReferenceEquals(v, vorgabe);
	}

	/// <summary>Defekte Dateien werden nicht überschrieben, sondern beiseitegelegt.</summary>
	private T? Laden<T>(string name) where T : class
	{
		var datei = Datei(name);
		if (!File.Exists(datei)) return null;
		try
		{
			return JsonSerializer.Deserialize<T>(File.ReadAllText(datei), Optionen);
		}
		catch (JsonException)
		{
			// The broken file is copied aside and left in place, and an earlier copy is
			// overwritten; the next save replaces the original.
			File.Copy(datei, datei + ".defekt", overwrite: true);
			return null;
		}
	}

	private void Speichern<T>(string name, T wert)
	{
		Directory.CreateDirectory(Ordner);
		var datei = Datei(name);
		var neu = datei + ".neu";
		// Writing to the temporary file first means a failed serialization or write leaves the
		// existing file untouched; the old content then survives as the backup.
		File.WriteAllText(neu, JsonSerializer.Serialize(wert, Optionen));
		if (File.Exists(datei)) File.Replace(neu, datei, datei + ".bak");
		else File.Move(neu, datei);
	}
}

/// <summary>Ein einmaliger Termin.</summary>
public sealed class Termin
{
	public string Kennung { get; set; } = string.Empty;
	/// <summary>Das Training, zu dem der Termin gehört.</summary>
	public string Training { get; set; } = string.Empty;
	public DateTime Beginn { get; set; }
	public int DauerMinuten { get; set; } = 60;
	public List<string> Listen { get; set; } = [];
	public string Einzeladressen { get; set; } = string.Empty;
	public string Vorlage { get; set; } = string.Empty;
	public string Titel { get; set; } = string.Empty;
	public string Text { get; set; } = string.Empty;
	public string Link { get; set; } = string.Empty;
	public bool VonHand { get; set; }
	public DateTime? PerMailGeoeffnet { get; set; }
	public DateTime? InTeamsGeoeffnet { get; set; }

	/// <summary>
	/// The duration is clamped to at least one minute, so with a start of 10:00 and a duration of 0
	/// the end is 10:01.
	/// </summary>
	public DateTime Ende => Beginn.AddMinutes(Math.Max(DauerMinuten, 1));
	/// <summary>
	/// The comparison is strict, so an appointment ending exactly now does not yet count as past.
	/// </summary>
	public bool Vorbei(DateTime jetzt) => Ende < jetzt;

	public List<Empfaenger> Empfaenger(IEnumerable<Empfaengerliste> alleListen)
	{
		var sammel = new Empfaengerliste();
		foreach (var kennung in Listen)
		{
			// List references whose identifier no longer exists are skipped without notice.
			var liste = alleListen.FirstOrDefault(l => l.Kennung == kennung);
			if (liste is not null) sammel.Aufnehmen(liste.Eintraege);
		}
		sammel.Aufnehmen(Adressleser.Lesen(Einzeladressen).Gefunden);
		return sammel.Eintraege;
	}

	/// <summary>
	/// Kennung and both opened timestamps are not carried over, so the copy starts without an
	/// identifier and with no record of being opened.
	/// </summary>
	public Termin Kopie() => new()
	{
		Training = Training, Beginn = Beginn, DauerMinuten = DauerMinuten,
		Listen = [.. Listen], Einzeladressen = Einzeladressen, Vorlage = Vorlage, Titel = Titel, Text = Text, VonHand = VonHand, Link = Link
	};
}

/// <summary>Was aus einem Termin in die Teilnehmerzeile einer neuen Mail oder eines neuen Termins gehört.</summary>
public static class Terminkopie
{
	public static string Teilnehmer(IEnumerable<Empfaenger> empfaenger) => string.Join("; ", empfaenger.Select(e => e.Mail));

	public static string Zeit(Termin t) => $"{RoterFaden.Sprachen.Sprache.Zeit(t.Beginn, "ddd dd.MM.yyyy", "ddd MMM d, yyyy")}, {t.Beginn:HH\\:mm}–{t.Ende:HH\\:mm}";

	/// <summary>
	/// Produces the title, the time, a blank line, the body with trailing whitespace removed,
	/// another blank line, and then the addresses with no final line break.
	/// </summary>
	public static string Alles(Termin t, IEnumerable<Empfaenger> empfaenger) =>
		new System.Text.StringBuilder().AppendLine(t.Titel).AppendLine(Zeit(t)).AppendLine()
			.AppendLine(t.Text.TrimEnd()).AppendLine().Append(Teilnehmer(empfaenger)).ToString();

	internal static System.Globalization.CultureInfo Kultur => RoterFaden.Sprachen.Sprache.Kultur;
}
