/*
 * Handles drops on the point list of the main window. While Vortrag is off, image files dropped on
 * a row are attached to that row's point. Otherwise, a point dragged from the list itself is moved
 * before, into or after the row it lands on, or to the very bottom if dropped outside any row.
 * After a successful move, Nachher saves, redraws, reselects the point and reports it. A small
 * ICommand wrapper runs an Action and is always executable.
 */
using Microsoft.Win32;
using RoterFaden.Gliederung;
using RoterFaden.Planung;
using RoterFaden.Sprachen;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RoterFaden.App;

public partial class MainWindow : Window
{
    // Dateiendungen, die als Bild gelten.
    private static readonly string[] Bildendungen =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    private void PunktListe_Drop(object sender, DragEventArgs e)
    {
        // Marking the drop handled keeps enclosing elements from processing it again.
        e.Handled = true;
        MarkeWeg();

        // Gezogene Bilddateien gehören zum Punkt, auf den man sie legt.
        if (!Vortrag && GezogeneBilder(e) is { } dateien
            && ZeileAn(e.OriginalSource as DependencyObject) is { } bildPunkt)
        {
            BildDateiAnhaengen(bildPunkt.Punkt, dateien);
            return;
        }

        // Ein Punkt aus der Liste selbst: umsortieren.
        if (_faden is not null && Gezogener(e) is { } ziel)
        {
            // Wohin? Nicht über einer Zeile abgelegt ganz nach unten, sonst dorthin,
            // wohin der Zeiger auf der Zeile deutet.
            if (ZeileAn(e.OriginalSource as DependencyObject) is not { } nah)
            {
                // If the point cannot go to the bottom, nothing is saved and no message is shown.
                if (_faden.NachGanzUnten(ziel))
                    Nachher(ziel, Sprache.T("«{0}» steht jetzt ganz unten.", Kurz(ziel)));
                return;
            }

            var wohin = WohinDamit(e, nah);
            if (!_faden.Verschieben(ziel, nah.Punkt, wohin))
            {
                // The generic message appears only when the target is allowed but the move still
                // failed. Otherwise the level limit or self-nesting is the cause.
                Melden(_faden.DarfDorthin(ziel, nah.Punkt, wohin)
                    ? Sprache.T("Der Punkt liess sich nicht verschieben.")
                    : Sprache.T("Dorthin geht es nicht — mehr als {0} Ebenen gibt es nicht, und ein Punkt kann nicht in seinen eigenen Unterpunkt.", Faden.Ebenen));
                return;
            }

            var gelegt = wohin == Ablegen.Davor ? Sprache.T("«{0}» vor «{1}» gesetzt.", Kurz(ziel), Kurz(nah.Punkt))
                       : wohin == Ablegen.Hinein ? Sprache.T("«{0}» in «{1}» gesetzt.", Kurz(ziel), Kurz(nah.Punkt))
                       : Sprache.T("«{0}» hinter «{1}» gesetzt.", Kurz(ziel), Kurz(nah.Punkt));
            Nachher(ziel, gelegt);
        }
    }

    private void Nachher(Punkt punkt, string meldung)
    {
        Speichern();
        Zeigen();
        Waehlen(punkt);
        Melden(meldung);
    }

    /// <summary>
    /// Texts of up to 30 characters stay unchanged. A 45-character text becomes its first 29
    /// characters plus "…", which is 30 in total.
    /// </summary>
    private static string Kurz(Punkt p) =>
        p.Text.Length <= 30 ? p.Text : p.Text[..29] + "…";

    /// <summary>
    /// This is null when the drag data is not a string, no _faden exists, or the lookup finds
    /// nothing.
    /// </summary>
    private Punkt? Gezogener(DragEventArgs e) => e.Data.GetData(Zugformat) is string bezeichner
        ? _faden?.Finden(bezeichner) : null;

    // Die Zeile, zu der ein Element der Liste gehört.
    private static Zeile? ZeileAn(DependencyObject? quelle)
        => quelle is null ? null : Vorfahre<ListBoxItem>(quelle)?.Tag as Zeile;
}

// Ein Befehl, der eine Aktion ausführt.
internal sealed class Tastenbefehl(Action tun) : ICommand
{
    /// <summary>
    /// The accessors are empty because CanExecute never changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => tun();
}
