using System.Text.RegularExpressions;

namespace RoterFaden.Planung;

/// <summary>
/// Liest Empfänger aus dem, was in die Teilnehmerzeile eines Termins gehört.
/// </summary>
/// <remarks>
/// Eingabe ist der Inhalt eines Kopfausschnitts aus Outlook oder der Inhalt einer
/// Tabelle aus LibreOffice.
///
/// Erkannt werden in jeder Zeile nebeneinander:
///   • "Name &lt;adresse>", in Anführungszeichen oder ohne,
///   • "Name, Vorname &lt;adresse>",
///   • zwei spaltengeteilte Werte "Name&lt;TAB>Adresse" und umgekehrt,
///   • Kopfzeilen wie "An: …" mit mehreren Adressen, durch Kommata oder Semikolons getrennt.
/// Zeilen ohne Adresse werden nicht angefasst; so bleiben Überschriften und Namenslisten stehen.
///
/// Was nicht gelesen werden kann, bleibt Text und wird im Ergebnis als ungültige
/// Adresse gemeldet; der Rest kommt trotzdem in die Liste.
/// </remarks>
public static partial class Adressleser
{
	private static readonly string[] Empfaengerfelder = ["An", "To", "Cc", "Bcc"];

	[GeneratedRegex(@"^\s*""?(?<name>[^""<]*?)""?\s*<(?<mail>[^>]+)>\s*$")]
	private static partial Regex NameUndMailRegex();

	[GeneratedRegex(@"^\s*(?<feld>Von|From|Gesendet|Sent|Datum|Date|An|To|Cc|Bcc|Betreff|Subject|Anlagen|Attachments|Wichtigkeit|Importance)\s*:\s*(?<wert>.*)$", RegexOptions.IgnoreCase)]
	private static partial Regex KopfzeileRegex();

	public sealed record Ergebnis(List<Empfaenger> Gefunden, List<string> Ungueltig)
	{
		public List<string> OhneAdresse { get; init; } = [];
		public string Betreff { get; init; } = string.Empty;
	}

	public static Ergebnis Lesen(string text)
	{
		// Carriage returns are dropped so that both CRLF and LF input split into the same lines.
		var zeilen = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');

		// Kopfausschnitt, wie Outlook ihn in die Zwischenablage legt: "An: Name <adresse>".
		var kopf = zeilen.Select(z => KopfzeileRegex().Match(z)).Where(m => m.Success).ToList();
		// Header mode is used only if at least one recipient field appears; a snippet with just
		// "Betreff:" or "Von:" falls through to line-by-line reading.
		if (kopf.Any(m => Empfaengerfelder.Contains(m.Groups["feld"].Value, StringComparer.OrdinalIgnoreCase)))
		{
			var gefunden = new List<Empfaenger>();
			var ungueltig = new List<string>();
			foreach (var m in kopf.Where(m => Empfaengerfelder.Contains(m.Groups["feld"].Value, StringComparer.OrdinalIgnoreCase)))
				FolgeLesen(m.Groups["wert"].Value, gefunden, ungueltig);

			// Namen ohne Adresse kommen in keinem Format vor, das sich
			// von einer gewöhnlichen Zeile unterscheiden ließe.
			var ohneAdresse = kopf.SelectMany(m =>
				Empfaengerfelder.Contains(m.Groups["feld"].Value, StringComparer.OrdinalIgnoreCase) ? Stuecke(m.Groups["wert"].Value) : [])
				.Select(s => s.Trim().Trim('\"').Trim()).Where(s => s.Length > 0 && !s.Contains('@')).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();

			var betreff = kopf.FirstOrDefault(m => m.Groups["feld"].Value.Equals("Betreff", StringComparison.OrdinalIgnoreCase)
				|| m.Groups["feld"].Value.Equals("Subject", StringComparison.OrdinalIgnoreCase))?.Groups["wert"].Value.Trim() ?? string.Empty;
			// Strips any chain of reply or forward prefixes, so "AW: WG: Schulung" becomes
			// "Schulung".
			betreff = Regex.Replace(betreff, @"^((AW|WG|RE|FW|FWD|Antwort|Weiterleitung)\s*:\s*)+", string.Empty, RegexOptions.IgnoreCase).Trim();
			return new(Doppelte(gefunden), ungueltig) { OhneAdresse = ohneAdresse, Betreff = betreff };
		}

		var gefundenZeilenweise = new List<Empfaenger>();
		var ungueltigZeilenweise = new List<string>();

		foreach (var roh in zeilen)
		{
			var zeile = roh.Trim();
			if (zeile.Length == 0) continue;

			string[]? spalten = zeile.Contains('\t') ? zeile.Split('\t') : null;
			// A semicolon line is treated as columns only when it holds no angle bracket and at
			// most one address; otherwise it is read as an address sequence.
			if (spalten is null && zeile.Count(c => c == ';') >= 1 && !zeile.Contains('<'))
			{
				var teile = zeile.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
				if (teile.Count(s => s.Contains('@')) <= 1) spalten = teile;
			}

			// Column reading applies only with exactly one address in the row; rows with none or
			// several go to FolgeLesen.
			if (spalten is not null && spalten.Count(s => s.Contains('@')) == 1)
			{
				ZeileAusSpalten(spalten, gefundenZeilenweise, ungueltigZeilenweise);
				continue;
			}

			FolgeLesen(zeile, gefundenZeilenweise, ungueltigZeilenweise);
		}

		return new(Doppelte(gefundenZeilenweise), ungueltigZeilenweise);
	}

	private static void FolgeLesen(string zeile, List<Empfaenger> gefunden, List<string> ungueltig)
	{
		foreach (var stueck in Stuecke(zeile))
		{
			string name;
			string mail;

			// A piece without "Name <adresse>" form is taken whole as the address, with an empty
			// name.
			var m = NameUndMailRegex().Match(stueck);
			if (m.Success)
			{
				name = m.Groups["name"].Value.Trim().Trim('\"', '\'');
				mail = m.Groups["mail"].Value;
			}
			else
			{
				name = string.Empty;
				mail = stueck;
			}

			mail = Mailadresse.Saeubern(mail);
			// Pieces that contain no '@' after cleaning, such as bare names or stray words, are
			// skipped and are not reported as invalid.
			if (!mail.Contains('@')) continue;

			if (Mailadresse.Gueltig(mail))
				gefunden.Add(new Empfaenger { Name = NameOrdnen(name), Mail = mail });
			else
				ungueltig.Add(stueck.Trim());
		}
	}

	private static void ZeileAusSpalten(string[] spalten, List<Empfaenger> gefunden, List<string> ungueltig)
	{
		var ortMail = Array.FindIndex(spalten, s => s.Contains('@'));
		var mail = Mailadresse.Saeubern(spalten[ortMail]);
		if (!Mailadresse.Gueltig(mail))
		{
			ungueltig.Add(spalten[ortMail].Trim());
			return;
		}

		var vor = spalten.Take(ortMail).Select(s => s.Trim().Trim('\"')).Where(s => s.Length > 0).ToList();
		var nach = spalten.Skip(ortMail + 1).Select(s => s.Trim().Trim('\"')).Where(s => s.Length > 0).ToList();

		var name = vor.Count > 0 ? string.Join(" ", vor) : nach.FirstOrDefault() ?? string.Empty;
		var firma = vor.Count > 0 ? nach.FirstOrDefault() ?? string.Empty : nach.Skip(1).FirstOrDefault() ?? string.Empty;

		gefunden.Add(new Empfaenger { Name = NameOrdnen(name), Mail = mail, Firma = firma });
	}

	/// <summary>Zerlegt eine Zeile an Kommata und Semikola, ohne die in Anführungszeichen oder Klammern stehenden
	/// und ohne das Komma in "Name, Vorname &lt;adresse>".</summary>
	private static IEnumerable<string> Stuecke(string zeile)
	{
		var anfang = 0;
		var inAnfuehrung = false;
		var inKlammer = false;

		for (var i = 0; i < zeile.Length; i++)
		{
			var c = zeile[i];

			// Quotes toggle, so an unbalanced quote keeps every later separator in the same piece.
			if (c == '\"') { inAnfuehrung = !inAnfuehrung; continue; }
			if (c == '<') { inKlammer = true; continue; }
			if (c == '>') { inKlammer = false; continue; }

			if ((c == ';' || c == ',') && !inAnfuehrung && !inKlammer)
			{
				// In "Name, Vorname <adresse>" the comma belongs to the name: no address before it, the bracket after it.
				if (c == ',' && !zeile[anfang..i].Contains('@') && zeile[(i + 1)..].Split(';', ',')[0].Contains('<')) continue;
				// Empty pieces between adjacent separators are never returned.
				if (i > anfang) yield return zeile[anfang..i];
				anfang = i + 1;
			}
		}

		if (anfang < zeile.Length) yield return zeile[anfang..];
	}

	/// <summary>"Muster, Hans" ergibt "Hans Muster". Ohne genau ein Komma nach dem Anfang bleibt der Name wie er steht.</summary>
	private static string NameOrdnen(string name)
	{
		name = name.Trim();
		var komma = name.IndexOf(',');
		// Requires a single comma that is not at position 0; "Muster, Hans, Dr." stays unchanged.
		if (komma > 0 && name.IndexOf(',', komma + 1) < 0)
			name = (name[(komma + 1)..].Trim() + " " + name[..komma].Trim()).Trim();
		return name;
	}

	private static List<Empfaenger> Doppelte(List<Empfaenger> liste)
	{
		var sauber = new List<Empfaenger>();
		foreach (var e in liste)
			if (!sauber.Any(r => Mailadresse.Gleich(r.Mail, e.Mail))) sauber.Add(e);
		return sauber;
	}
}
