/*
 * Drei builds A and then B and C as siblings after it, because Hinzufuegen inserts after the point
 * it is given. Bild flattens the tree, in the order Alle returns, into space-separated texts. The
 * tests trace moves, indenting, checking off, the depth limit and subtree protection through that
 * string.
 */
using RoterFaden.Gliederung;

namespace RoterFaden.Tests;

public class FadenTests
{
    private static (Faden Faden, Punkt A, Punkt B, Punkt C) Drei()
    {
        var faden = new Faden { Titel = "T" };
        var a = faden.Hinzufuegen("A", null);
        var c = faden.Hinzufuegen("C", a);
        var b = faden.Hinzufuegen("B", a);
        return (faden, a, b, c);
    }

    private static string Bild(Faden f) => string.Join(" ", f.Alle().Select(p => p.Text));

    [Fact]
    public void Gliederung_bearbeiten()
    {
        var (faden, a, b, c) = Drei();
        Assert.Equal("A B C", Bild(faden));

        Assert.True(faden.Einruecken(b));
        Assert.Same(b, a.Unterpunkte.Single());
        var b1 = faden.UnterpunktHinzufuegen("B1", b)!;
        Assert.Equal("A B B1 C", Bild(faden));

        Assert.True(faden.Ausruecken(b));
        Assert.Equal(["A", "B", "C"], faden.Punkte.Select(p => p.Text));
        Assert.True(faden.Tiefer(b));
        Assert.True(faden.Hoeher(c));
        Assert.Equal("C A B B1", Bild(faden));

        Assert.True(faden.Verschieben(a, b1, Ablegen.Hinein));
        Assert.True(faden.Verschieben(c, b1, Ablegen.Davor));
        Assert.Equal("B C B1 A", Bild(faden));
        // NachGanzUnten moves C out of B to the end of the top level. A second call finds it
        // already there and returns false.
        Assert.True(faden.NachGanzUnten(c));
        Assert.False(faden.NachGanzUnten(c));
        Assert.Equal("B B1 A C", Bild(faden));

        // Removing B also removes B1 and A, so only C remains and A can no longer be found.
        faden.Entfernen(b);
        Assert.Equal("C", Bild(faden));
        Assert.Null(faden.Finden(a.Kennung));
        Assert.Same(c, faden.Finden(c.Kennung));
    }

    [Fact]
    public void Abhaken_und_naechster_offener_Punkt()
    {
        var (faden, a, b, c) = Drei();
        a.Minuten = 5; b.Minuten = 10; c.Minuten = 20;
        faden.Abhaken(a, true);
        Assert.Same(b, faden.Naechster());
        // A is checked off, so the open minutes are those of B and C: 10 + 20 = 30.
        Assert.Equal(30, faden.MinutenOffen());
        faden.Abhaken(b, true);
        faden.Abhaken(c, true);
        Assert.Null(faden.Naechster());
        faden.AllesZurueck();
        Assert.Same(a, faden.Naechster());
    }

    [Fact]
    public void Bewegungen_an_den_Raendern_scheitern()
    {
        var (faden, a, b, c) = Drei();
        Assert.False(faden.Einruecken(a));
        Assert.False(faden.Ausruecken(a));
        Assert.False(faden.Hoeher(a));
        Assert.False(faden.Tiefer(c));
        Assert.Equal("A B C", Bild(faden));
    }

    [Fact]
    public void Nicht_tiefer_als_zehn_Ebenen()
    {
        var faden = new Faden();
        var tiefster = faden.Hinzufuegen("1", null);
        for (var i = 2; i <= Faden.Ebenen; i++) tiefster = faden.UnterpunktHinzufuegen(i.ToString(), tiefster)!;
        Assert.Null(faden.UnterpunktHinzufuegen("11", tiefster));

        var oben = faden.Punkte[0];
        var daneben = faden.Hinzufuegen("X", oben);
        var drunter = faden.UnterpunktHinzufuegen("Y", daneben)!;
        // X carries Y, so putting X beside the deepest point would push Y one level past the
        // limit. Y on its own fits after that point, but not inside it.
        Assert.False(faden.DarfDorthin(daneben, tiefster, Ablegen.Davor));
        Assert.True(faden.DarfDorthin(drunter, tiefster, Ablegen.Danach));
        Assert.False(faden.Verschieben(drunter, tiefster, Ablegen.Hinein));

        var zweiter = faden.Hinzufuegen("Z", daneben);
        faden.UnterpunktHinzufuegen("Z1", zweiter);
        Assert.True(faden.Einruecken(zweiter));
        Assert.Contains(zweiter, daneben.Unterpunkte);
        // A new sibling of the deepest point cannot be indented under it, because that would be
        // one level too deep.
        Assert.False(faden.Einruecken(faden.Hinzufuegen("10b", tiefster)));
    }

    [Fact]
    public void Nie_in_den_eigenen_Unterbaum()
    {
        var (faden, a, b, _) = Drei();
        faden.Einruecken(b);
        var b1 = faden.UnterpunktHinzufuegen("B1", b)!;
        // A may not move into B1 or next to B, since both lie in its own subtree, nor be placed
        // relative to itself.
        Assert.False(faden.DarfDorthin(a, b1, Ablegen.Hinein));
        Assert.False(faden.Verschieben(a, b, Ablegen.Danach));
        Assert.False(faden.Verschieben(a, a, Ablegen.Davor));
        Assert.Equal("A B B1 C", Bild(faden));
    }
}
