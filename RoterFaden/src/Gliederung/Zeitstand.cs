namespace RoterFaden.Gliederung;

/// <summary>
/// Der Zeitstand eines Vortrags: gelaufen, was der Plan bis hier vorsah, und was er noch vorsieht.
/// <para>
/// Die Zahlen kommen von außen, gemessen wird in <see cref="Vortragsuhr"/>.
/// </para>
/// </summary>
public sealed record Zeitstand(TimeSpan Gelaufen, TimeSpan Geplant, TimeSpan RestGeplant)
{
    /// <summary>Positiv: voraus. Negativ: hinterher.</summary>
    public TimeSpan Abweichung => Geplant - Gelaufen;

    public TimeSpan Voraussichtlich => Gelaufen + RestGeplant;

    /// <summary>
    /// Was die Leiste zeigt. Mit Planzeiten zwei Auskünfte, sonst nur die gelaufene: auf einem Vortrag ohne
    /// Minutenangaben kann nichts «erreicht» werden, und „voraussichtlich = gelaufen" wäre keine.
    /// </summary>
    public string Satz()
    {
        var gelaufen = Kurz(Gelaufen);
        // Without any planned minutes there is nothing to be ahead or behind of, so only the
        // elapsed time is shown.
        if (Geplant == TimeSpan.Zero && RestGeplant == TimeSpan.Zero)
            return Sprachen.Sprache.T("{0} unterwegs", gelaufen);

        // Within one minute either way counts as on plan; 90 seconds ahead shows "01:30 vor dem
        // Plan".
        var lage = Abweichung.TotalMinutes switch
        {
            > 1 => Sprachen.Sprache.T("{0} vor dem Plan", Kurz(Abweichung)),
            < -1 => Sprachen.Sprache.T("{0} hinter dem Plan", Kurz(Abweichung.Negate())),
            _ => Sprachen.Sprache.T("im Plan"),
        };
        return RestGeplant > TimeSpan.Zero
            ? Sprachen.Sprache.T("{0} unterwegs · {1} · noch {2} vorgesehen", gelaufen, lage, Kurz(RestGeplant))
            : Sprachen.Sprache.T("{0} unterwegs · {1}", gelaufen, lage);
    }

    /// <summary>
    /// Hours are shown only from one hour on: 75 minutes gives "1:15:00", 5 minutes 7 seconds gives
    /// "05:07".
    /// </summary>
    public static string Kurz(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes:00}:{t.Seconds:00}";
}
