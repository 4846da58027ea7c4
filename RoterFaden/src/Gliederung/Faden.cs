/*
 * Keeps a training as a tree of points nested at most ten levels deep. Each structural change
 * first finds the point by reference through Ort and Suchen. That search returns the list holding
 * the point, its index, its level (1 at the top) and its parent, and the change then edits that
 * list in place. A point that is not found, or a move past the level limit, yields false or null
 * and leaves the tree unchanged. Alle walks the tree with each point before its own subpoints.
 */
namespace RoterFaden.Gliederung;

using System.Text.Json.Serialization;

/// <summary>
/// Ein Training als Gliederung: Punkte mit Unterpunkten, höchstens <see cref="Ebenen"/> tief.
/// </summary>
public sealed class Faden
{
    public const int Ebenen = 10;

    public string Titel { get; set; } = string.Empty;

    public List<Punkt> Punkte { get; set; } = [];

    /// <summary>Alle Punkte in der Reihenfolge der Gliederung.</summary>
    public IEnumerable<Punkt> Alle() => Punkte.SelectMany(p => p.MitNachfahren());

    public void AllesZurueck()
    {
        foreach (var p in Alle()) p.Erledigt = false;
    }

    /// <summary>
    /// Counts every open point at any level, so a parent's own minutes add to those of its open
    /// subpoints.
    /// </summary>
    public int MinutenOffen() => Alle().Where(p => !p.Erledigt).Sum(p => p.Minuten);

    public Punkt? Finden(string kennung) => Alle().FirstOrDefault(p => p.Kennung == kennung);

    public Punkt? Naechster() => Alle().FirstOrDefault(p => !p.Erledigt);

    public void Abhaken(Punkt p, bool erledigt) => p.Erledigt = erledigt;

    /// <summary>Hinter <paramref name="nach"/> auf dessen Ebene, ohne ihn ans Ende.</summary>
    public Punkt Hinzufuegen(string text, Punkt? nach)
    {
        var punkt = new Punkt { Text = text };
        // If nach is not in this outline, the new point goes to the end of the top level instead.
        if (nach is not null && Ort(nach) is { } ort) ort.Liste.Insert(ort.Stelle + 1, punkt);
        else Punkte.Add(punkt);
        return punkt;
    }

    public Punkt? UnterpunktHinzufuegen(string text, Punkt eltern)
    {
        // Null when the parent is not found or already sits on the last level, so nothing is added
        // there.
        if (Ort(eltern) is not { } ort || ort.Ebene >= Ebenen) return null;
        var punkt = new Punkt { Text = text };
        eltern.Unterpunkte.Add(punkt);
        return punkt;
    }

    public void Entfernen(Punkt p)
    {
        if (Ort(p) is { } ort) ort.Liste.RemoveAt(ort.Stelle);
    }

    /// <summary>Unter den Punkt darüber; der erste einer Ebene hat keinen.</summary>
    public bool Einruecken(Punkt p)
    {
        // Example: a point on level 9 with one level of subpoints has depth 2; 9 + 2 = 11 exceeds
        // 10, so it stays where it is.
        if (Ort(p) is not { Stelle: > 0 } ort || ort.Ebene + p.Tiefe() > Ebenen) return false;
        ort.Liste.RemoveAt(ort.Stelle);
        ort.Liste[ort.Stelle - 1].Unterpunkte.Add(p);
        return true;
    }

    /// <summary>Hinter den übergeordneten Punkt.</summary>
    public bool Ausruecken(Punkt p)
    {
        // Only this point moves behind its parent; its later siblings stay under the old parent.
        if (Ort(p) is not { Eltern: { } eltern } ort || Ort(eltern) is not { } oben) return false;
        ort.Liste.RemoveAt(ort.Stelle);
        oben.Liste.Insert(oben.Stelle + 1, p);
        return true;
    }

    public bool Hoeher(Punkt p) => Tauschen(p, -1);

    public bool Tiefer(Punkt p) => Tauschen(p, +1);

    private bool Tauschen(Punkt p, int um)
    {
        if (Ort(p) is not { } ort) return false;
        var neu = ort.Stelle + um;
        // Swaps only within one list, so the first point cannot move up and the last cannot move
        // down.
        if (neu < 0 || neu >= ort.Liste.Count) return false;
        (ort.Liste[ort.Stelle], ort.Liste[neu]) = (ort.Liste[neu], ort.Liste[ort.Stelle]);
        return true;
    }

    /// <summary>Ans Ende der obersten Ebene; false, wenn er dort schon steht.</summary>
    public bool NachGanzUnten(Punkt p)
    {
        // A point nested under the last top-level point is not that point itself, so it is still
        // moved out to the end.
        if (Ort(p) is not { } ort || ReferenceEquals(Punkte.LastOrDefault(), p)) return false;
        ort.Liste.RemoveAt(ort.Stelle);
        Punkte.Add(p);
        return true;
    }

    /// <summary>Nie in den eigenen Unterbaum und nie tiefer als <see cref="Ebenen"/>.</summary>
    public bool DarfDorthin(Punkt ziel, Punkt bezug, Ablegen wohin)
    {
        if (ReferenceEquals(ziel, bezug) || ziel.Nachfahren.Contains(bezug)) return false;
        if (Ort(ziel) is null || Ort(bezug) is not { } ort) return false;
        // Example: a reference on level 9 with Hinein gives level 10, and a target of depth 2
        // would reach 10 + 2 - 1 = 11, so it is refused.
        var ebene = wohin == Ablegen.Hinein ? ort.Ebene + 1 : ort.Ebene;
        return ebene + ziel.Tiefe() - 1 <= Ebenen;
    }

    public bool Verschieben(Punkt ziel, Punkt bezug, Ablegen wohin)
    {
        if (!DarfDorthin(ziel, bezug, wohin)) return false;
        // Removed before bezug is looked up, because taking ziel out of the same list can shift
        // bezug's index by one.
        Entfernen(ziel);
        if (wohin == Ablegen.Hinein)
        {
            bezug.Unterpunkte.Add(ziel);
            return true;
        }
        // Cannot be null here, since DarfDorthin ruled out bezug lying inside ziel's subtree, so
        // removing ziel leaves bezug in the tree.
        var ort = Ort(bezug)!;
        ort.Liste.Insert(wohin == Ablegen.Davor ? ort.Stelle : ort.Stelle + 1, ziel);
        return true;
    }

    private sealed record Fundort(List<Punkt> Liste, int Stelle, int Ebene, Punkt? Eltern);

    private Fundort? Ort(Punkt p) => Suchen(Punkte, p, 1, null);

    private static Fundort? Suchen(List<Punkt> liste, Punkt p, int ebene, Punkt? eltern)
    {
        for (var i = 0; i < liste.Count; i++)
        {
            // Matched by reference, so points with equal values are never confused; the search
            // goes depth-first.
            if (ReferenceEquals(liste[i], p)) return new Fundort(liste, i, ebene, eltern);
            if (Suchen(liste[i].Unterpunkte, p, ebene + 1, liste[i]) is { } tiefer) return tiefer;
        }
        return null;
    }
}

/// <summary>Ein Punkt der Gliederung.</summary>
public sealed class Punkt
{
    /// <summary>
    /// Each new point gets a fresh GUID as 32 hex digits without hyphens, which Finden looks up.
    /// </summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");

    public string Text { get; set; } = string.Empty;

    public int Minuten { get; set; }

    public bool Erledigt { get; set; }

    /// <summary>Die Notiz zum Punkt.</summary>
    public string Zettel { get; set; } = string.Empty;

    /// <summary>Dateinamen im Bilderordner des Trainings.</summary>
    public List<string> Bilder { get; set; } = [];

    public Livequelle? Live { get; set; }

    public List<Punkt> Unterpunkte { get; set; } = [];

    /// <summary>Alle Punkte unter diesem, in der Reihenfolge der Gliederung.</summary>
    [JsonIgnore]
    public IEnumerable<Punkt> Nachfahren => Unterpunkte.SelectMany(p => p.MitNachfahren());

    internal IEnumerable<Punkt> MitNachfahren() => Nachfahren.Prepend(this);

    /// <summary>Wie viele Ebenen der Punkt mit seinen Unterpunkten einnimmt: ohne Unterpunkte eine.</summary>
    internal int Tiefe() => 1 + Unterpunkte.Select(p => p.Tiefe()).DefaultIfEmpty(0).Max();
}
