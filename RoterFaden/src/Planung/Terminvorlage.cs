/*
 * Terminvorlage holds a named title and body that contain braced placeholders. Neu, Standard and
 * Kopie each build fresh instances with their own Kennung, and their fixed text is passed through
 * Sprache.T for the interface language. Platzhalter.Einsetzen replaces each placeholder match with
 * a value from the Termin, the optional Faden or the recipient count, and leaves unknown
 * placeholders as written. Unbekannte reports those unknown placeholders so a template can be
 * checked before use.
 */
using System.Text;
using System.Text.RegularExpressions;
using RoterFaden.Gliederung;
using RoterFaden.Sprachen;

namespace RoterFaden.Planung;

/// <summary>Titel und Text eines Termins mit Platzhaltern, die beim Einsetzen gefüllt werden.</summary>
public sealed class Terminvorlage
{
	public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
	public string Name { get; set; } = string.Empty;
	public string Titel { get; set; } = string.Empty;
	public string Text { get; set; } = string.Empty;
	/// <summary>
	/// Among the built-in templates only Einladung sets this, and Kopie leaves it false.
	/// </summary>
	public bool Vorgabe { get; set; }

	public static Terminvorlage Neu() => new()
	{
		Name = Sprache.T("Neue Vorlage"), Titel = "{Training}", Text = Sprache.T("Hallo,\n\n{Training} am {Datum}, {Beginn}–{Ende}.\n\n{Link}\n"),
	};

	/// <summary>Eine eigene Vorlage mit neuer Kennung, nie die Vorgabe.</summary>
	public Terminvorlage Kopie() => new() { Name = Sprache.T("{0} (Kopie)", Name), Titel = Titel, Text = Text };

	public static List<Terminvorlage> Standard() =>
	[
		new()
		{
			Name = Sprache.T("Einladung"), Vorgabe = true, Titel = Sprache.T("Training: {Training}"),
			Text = Sprache.T("Hallo zusammen,\n\nherzliche Einladung zum Training «{Training}» am {Datum} von {Beginn} bis {Ende} ({Dauer}).\n\nDer Ablauf:\n{Gliederung}\n\nZur Teilnahme: {Link}\n\nViele Grüsse"),
		},
		new()
		{
			Name = Sprache.T("Erinnerung"), Titel = Sprache.T("Erinnerung: {Training} am {Datum}"),
			Text = Sprache.T("Hallo zusammen,\n\nzur Erinnerung: «{Training}» beginnt am {Datum} um {Beginn}.\n\n{Link}\n\nBis dann"),
		},
	];

	/// <summary>Die Liste der Vorlagen zeigt den Namen.</summary>
	public override string ToString() => Name;
}

/// <summary>Die Platzhalter der Vorlagen und was an ihre Stelle tritt.</summary>
public static partial class Platzhalter
{
	/// <summary>
	/// Matches an opening brace, at least one character that is neither a brace nor whitespace, and
	/// a closing brace. "{Raum}" matches, but "{zwei Worte}" does not, so ordinary braced text with
	/// spaces is left alone.
	/// </summary>
	[GeneratedRegex(@"\{[^{}\s]+\}")]
	private static partial Regex PlatzhalterRegex();

	public static IReadOnlyList<(string Name, string Erklaerung)> Alle =>
	[
		("{Training}", Sprache.T("Titel des Trainings")),
		("{Datum}", Sprache.T("Tag des Termins")),
		("{Beginn}", Sprache.T("Uhrzeit des Beginns")),
		("{Ende}", Sprache.T("Uhrzeit des Endes")),
		("{Dauer}", Sprache.T("Dauer in Minuten")),
		("{Gliederung}", Sprache.T("Die Punkte des Trainings mit ihren Minuten")),
		("{Anzahl}", Sprache.T("Zahl der Empfänger")),
		("{Link}", Sprache.T("Link zur Besprechung")),
	];

	/// <summary>
	/// Placeholders not handled in the switch come back unchanged. Take a Faden with Notruf at 15
	/// minutes and its sub-point 112 at 5: {Gliederung} becomes "• Notruf (15 Min.)" followed by an
	/// indented "• 112 (5 Min.)". TrimEnd drops the final line break, and without a Faden the
	/// result is empty.
	/// </summary>
	public static string Einsetzen(string text, Termin termin, Faden? faden, int anzahl) =>
		PlatzhalterRegex().Replace(text, m => m.Value switch
		{
			"{Training}" => termin.Training,
			"{Datum}" => Sprache.Zeit(termin.Beginn, "dddd, dd.MM.yyyy", "dddd, MMMM d, yyyy"),
			"{Beginn}" => termin.Beginn.ToString("HH:mm", Sprache.Kultur),
			"{Ende}" => termin.Ende.ToString("HH:mm", Sprache.Kultur),
			"{Dauer}" => Sprache.T("{0} Minuten", termin.DauerMinuten),
			"{Gliederung}" => faden is null ? string.Empty : Gliederung(faden.Punkte, 0, new StringBuilder()).ToString().TrimEnd(),
			"{Anzahl}" => anzahl.ToString(Sprache.Kultur),
			"{Link}" => termin.Link,
			_ => m.Value,
		});

	/// <summary>Die Platzhalter im Text, die es nicht gibt, jeder einmal.</summary>
	public static List<string> Unbekannte(string text) =>
		PlatzhalterRegex().Matches(text).Select(m => m.Value).Where(p => Alle.All(a => a.Name != p)).Distinct().ToList();

	/// <summary>Die geplanten Minuten aller Punkte.</summary>
	public static int Trainingsdauer(Faden faden) => faden.Alle().Sum(p => p.Minuten);

	/// <summary>
	/// Walks the points depth first into one shared StringBuilder. It indents two spaces per level
	/// and adds the minutes only when they are above zero.
	/// </summary>
	private static StringBuilder Gliederung(List<Punkt> punkte, int ebene, StringBuilder text)
	{
		foreach (var p in punkte)
		{
			text.Append(' ', ebene * 2).Append("• ").Append(p.Text);
			if (p.Minuten > 0) text.Append(Sprache.T(" ({0} Min.)", p.Minuten));
			text.AppendLine();
			Gliederung(p.Unterpunkte, ebene + 1, text);
		}
		return text;
	}
}
