/*
 * Cleans up, checks and compares e-mail addresses, and comparing ignores wrapping and case.
 */
using System.Text.RegularExpressions;

namespace RoterFaden.Planung;

public static partial class Mailadresse
{
	/// <summary>
	/// Exactly one @, a dot after it and a final label of at least two dot-free characters; no
	/// whitespace or listed punctuation anywhere.
	/// </summary>
	[GeneratedRegex(@"^[^@\s""<>(),;:\[\]]+@[^@\s""<>(),;:\[\]]+\.[^@\s""<>(),;:\[\].]{2,}$")]
	private static partial Regex FormRegex();

	/// <summary>Was um eine Adresse herum steht: Leerraum, Klammern, Anführungszeichen, «mailto:».</summary>
	public static string Saeubern(string mail)
	{
		var s = (mail ?? string.Empty).Trim().Trim('<', '>', '"', '\'', '(', ')', '[', ']', ';', ',', ' ', '\t');
		if (s.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) s = s["mailto:".Length..];
		return s.Trim();
	}

	/// <summary>
	/// These checks reject what the pattern lets through: doubled dots, a leading dot, or a dot
	/// beside the @.
	/// </summary>
	public static bool Gueltig(string mail) =>
		FormRegex().IsMatch(mail) && !mail.Contains("..") && !mail.StartsWith('.') && !mail.Contains(".@") && !mail.Contains("@.");

	/// <summary>Adressen unterscheiden sich nicht nach Groß- und Kleinschreibung.</summary>
	public static bool Gleich(string a, string b) =>
		string.Equals(Saeubern(a), Saeubern(b), StringComparison.OrdinalIgnoreCase);
}
