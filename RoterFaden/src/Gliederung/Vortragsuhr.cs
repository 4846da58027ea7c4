namespace RoterFaden.Gliederung;

/// <summary>
/// Die Uhr des Vortrags und das, was sie misst.
/// <para>
/// Angehalten friert die Zeit ein und rechnet nichts mit, bis man sie wieder laufen lässt. Zurückgesetzt
/// fängt die Uhr beim ersten <c>Weiter</c> neu zu zählen an.
/// </para>
/// </summary>
public sealed class Vortragsuhr
{
    private readonly Func<DateTime> _jetzt;
    /// <summary>
    /// Null while stopped; while running, the moment of the last start.
    /// </summary>
    private DateTime? _seit;
    private TimeSpan _angesammelt;

    public Vortragsuhr(Func<DateTime>? jetzt = null) => _jetzt = jetzt ?? (() => DateTime.Now);

    /// <summary>
    /// Read again on each call, so the value grows while the clock runs.
    /// </summary>
    public TimeSpan Gelaufen => _angesammelt + (_seit is { } seit ? _jetzt() - seit : TimeSpan.Zero);

    public bool Laeuft => _seit is not null;

    public void Starten()
    {
        // A second start does nothing, so a running interval is never restarted and lost.
        if (_seit is null) _seit = _jetzt();
    }

    public void Anhalten()
    {
        if (_seit is not { } seit) return;
        // The current interval is added to the stored total before the clock stops, so the time
        // survives the pause.
        _angesammelt += _jetzt() - seit;
        _seit = null;
    }

    /// <summary>Startet die Uhr beim ersten Weiter; lief sie schon oder hat sie schon gezählt, bleibt alles, wie es ist.</summary>
    public bool BeimErstenWeiter()
    {
        // Only a fresh or reset clock starts here; a paused clock with time on it stays paused.
        if (Laeuft || Gelaufen > TimeSpan.Zero) return false;
        Starten();
        return true;
    }

    /// <summary>Von vorn messen.</summary>
    public void Zuruecksetzen()
    {
        _seit = null;
        _angesammelt = TimeSpan.Zero;
    }

    /// <summary>Gelaufen, was der Plan für das Erledigte vorsah, und was er noch vorsieht.</summary>
    public Zeitstand Stand(Faden faden) =>
        new(Gelaufen,
            TimeSpan.FromMinutes(faden.Alle().Where(p => p.Erledigt).Sum(p => p.Minuten)),
            TimeSpan.FromMinutes(faden.MinutenOffen()));
}
