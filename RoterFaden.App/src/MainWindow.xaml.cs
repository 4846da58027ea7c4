/*
 * Handles the training editor, presentation mode, licence limits, import and export of training
 * packages, and switching to the planning view. The point list is edited through buttons and keys.
 * Each change is made on _faden at the selected point _gewaehlt and then runs Speichern, then
 * Zeigen, then a selection or a status message through Melden. In presentation mode, editing is
 * blocked and Space ticks off points. A package can arrive through a file dialog, drag and drop, a
 * path passed at start, or a WM_COPYDATA message from another process. All of these end in
 * PaketEinspielen, which checks the licence limit before anything is stored. The window-message
 * hook can only be attached once SourceInitialized has supplied a window handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Interop;

using System.Windows.Threading;
using RoterFaden.Aktualisieren;
using RoterFaden.Gliederung;
using RoterFaden.Lizenzierung;
using RoterFaden.Planung;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

/// <summary>Das Hauptfenster: links die Trainings bzw. die Planung, rechts der Faden mit
/// Ablauf und Zettel.  Zwei Betriebsarten teilen sich diese Ansicht: Bearbeiten und Vortrag.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set before the first read in PlanLaden, so lists, appointments and templates are read at
    /// most once, even when that read fails.
    /// </summary>
    bool _planGeladen;
    bool _planSetzt;                                // Programm setzt Fenster/Feld — keine Rückwirkung
    Termin? _termin;                                // geöffneter Termin
    Empfaengerliste? _liste;                        // geöffnete Liste
    bool _vergangene;
    Praesentation? _praes;
    Praesentationsfenster? _praesFenster;
    Steuerflaeche? _steuer;
    bool _steuerWirdGesetzt;                        // Programm setzt Fenster/Feld — keine Rückwirkung

    /// <summary>Adresse des letzten Standes (JSON).</summary>
    public const string VersionUrl = "https://updates.example/roterfaden/version.json";
    /// <summary>Die Produktseite.</summary>
    public const string Produktseite = "https://updates.example/roterfaden/";
    Neuerung? _netzUpdate;
    bool _updateLaeuft;

    DispatcherTimer _takt = new()
    {
        Interval = TimeSpan.FromMilliseconds(100),
    };

    Faden? _faden;                      // das geöffnete Training
    /// <summary>
    /// The point every edit command works on; it is cleared after a deletion and moves to the next
    /// open point when one is ticked off during a presentation.
    /// </summary>
    Punkt? _gewaehlt;
    bool _wirdGesetzt;
    const double Einzug = 20;
    bool _zettelWirdGesetzt;
    Point _griff;
    Punkt? _zieht;
    Border? _markiert;
    const string Zugformat = "RoterFaden.Punkt";

    /// <summary>
    /// Each access creates a new command that runs the same handler as the button, with the window
    /// as sender.
    /// </summary>
    public ICommand NeuerPunktBefehl => new Tastenbefehl(() => PunktNeu_Click(this, new RoutedEventArgs()));
    public ICommand SpeichernBefehl => new Tastenbefehl(() => { Speichern(); Melden(Sprache.T("Gesichert.")); });

    void PunktNeu_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing in presentation mode or with no training open; the new point is placed
        // relative to _gewaehlt, which may be null.
        if (_faden is null || Vortrag) return;
        var punkt = _faden.Hinzufuegen(Sprache.T("Neuer Punkt"), _gewaehlt);
        Speichern(); Zeigen(); ZumSchreiben(punkt);
        Melden(Sprache.T("Punkt angelegt — Text eintippen, Tab rückt ein."));
    }

    void UnterpunktNeu_Click(object sender, RoutedEventArgs e)
    {
        if (_faden is null) return;
        if (_gewaehlt is null) { Melden(Sprache.T("Erst einen Punkt anklicken, unter den der neue soll.")); return; }
        // Returns null when the new point would go deeper than Faden.Ebenen levels; in that case
        // nothing is saved.
        var punkt = _faden.UnterpunktHinzufuegen(Sprache.T("Neuer Unterpunkt"), _gewaehlt);
        if (punkt is null) { Melden(Sprache.T("Tiefer als {0} Ebenen geht es nicht — was hier noch hinein soll, gehört wahrscheinlich auf eine eigene Ebene weiter oben.", Faden.Ebenen)); return; }
        Speichern(); Zeigen(); ZumSchreiben(punkt);
        Melden(Sprache.T("Unterpunkt angelegt."));
    }

    void PunktLoeschen_Click(object sender, RoutedEventArgs e)
    {
        if (_faden is null || _gewaehlt is null) { Melden(Sprache.T("Erst einen Punkt anklicken.")); return; }
        // Counts all descendants, not only direct children: a point with two children and one
        // grandchild asks about 3. With no descendants it deletes without asking.
        int viele = _gewaehlt.Nachfahren.Count();
        if (viele > 0 && MessageBox.Show(Sprache.T("«{0}» hat {1} Unterpunkte. Alle löschen?",
                _gewaehlt.Text, viele), "Roter Faden", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        // The text is taken before removal so the message can still name the point.
        string gewesen = _gewaehlt.Text;
        _faden.Entfernen(_gewaehlt);
        // The removed point is no longer in the tree, so the selection is cleared before
        // redrawing.
        _gewaehlt = null;
        Speichern(); Zeigen(); Melden(Sprache.T("«{0}» gelöscht.", gewesen));
    }

    /// <summary>
    /// All four move handlers go through Ordnen. The first text has a {0} that Ordnen fills with
    /// the shortened point text; the second is shown unchanged, and here it already has the level
    /// limit filled in.
    /// </summary>
    void Einruecken_Click(object sender, RoutedEventArgs e) => Ordnen(p => _faden!.Einruecken(p),
        Sprache.T("«{0}» eingerückt."),
        Sprache.T("Der erste Punkt einer Ebene kann nicht einrücken — es fehlt der Punkt darüber, unter den er gehörte. Und tiefer als {0} Ebenen geht es nicht.", Faden.Ebenen));

    void Ausruecken_Click(object sender, RoutedEventArgs e) => Ordnen(p => _faden!.Ausruecken(p),
        Sprache.T("«{0}» ausgerückt."),
        Sprache.T("Weiter nach links geht es nicht — der Punkt steht schon auf der obersten Ebene."));

    void Hoeher_Click(object sender, RoutedEventArgs e) => Ordnen(p => _faden!.Hoeher(p),
        Sprache.T("«{0}» nach oben."),
        Sprache.T("Der Punkt steht schon ganz oben in seiner Ebene."));

    void Tiefer_Click(object sender, RoutedEventArgs e) => Ordnen(p => _faden!.Tiefer(p),
        Sprache.T("«{0}» nach unten."),
        Sprache.T("Der Punkt steht schon ganz unten in seiner Ebene."));

    /// <summary>Führt eine Bewegung am gewählten Punkt aus und meldet, ob sie gelang.</summary>
    void Ordnen(Func<Punkt, bool> tun, string gelungen, string warumNicht)
    {
        // This check runs before tun, which is what the _faden! in the move lambdas relies on.
        if (_faden is null || _gewaehlt is null) { Melden(Sprache.T("Erst einen Punkt anklicken.")); return; }
        var punkt = _gewaehlt;
        // A false result means the move was impossible; only the reason is shown and nothing is
        // saved.
        if (!tun(punkt)) { Melden(warumNicht); return; }
        Nachher(punkt, string.Format(gelungen, Kurz(punkt)));
    }


    /// <summary>Tasten im Ablaufbaum.</summary>
    void PunktListe_KeyDown(object sender, KeyEventArgs e)
    {
        if (_faden is null) return;

        // In presentation mode only Space is handled; every other key falls through to the list.
        if (Vortrag)
        {
            // Leertaste: Punkt abhaken oder wieder öffnen; nach dem Abhaken geht es zum nächsten Punkt.
            if (e.Key == Key.Space && _gewaehlt is not null)
            {
                _faden.Abhaken(_gewaehlt, !_gewaehlt.Erledigt);
                // Ticking off moves to Naechster(), or stays put if it returns null; reopening a
                // point keeps it selected.
                Punkt naechster = _gewaehlt.Erledigt ? (_faden.Naechster() ?? _gewaehlt) : _gewaehlt;
                // Waehlen comes after Zeigen because the redraw rebuilds the list, and the
                // selection has to be applied to the new items.
                _gewaehlt = naechster; Speichern(); Zeigen(); Waehlen(naechster);
                e.Handled = true;
            }
            return;
        }

        bool strg = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool umschalt = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // Keys pressed with Alt arrive as Key.System with the real key in SystemKey, so the switch
        // tests the real key.
        switch (e.Key == Key.System ? e.SystemKey : e.Key)
        {
            // Einrücken / Ausrücken: Tab bzw. Umschalt+Tab
            case Key.Tab:
                // Tab is always marked handled, even when the indent fails, so focus stays in the
                // list.
                if (umschalt) { Ausruecken_Click(this, new RoutedEventArgs()); e.Handled = true; }
                else          { Einruecken_Click(this, new RoutedEventArgs()); e.Handled = true; }
                break;

            // Alt+↑/↓ verschiebt den Punkt einen Platz.
            case Key.Up when alt:   Hoeher_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            case Key.Down when alt: Tiefer_Click(this, new RoutedEventArgs()); e.Handled = true; break;

            // Eingabe neuer Punkt   /   Strg+Entf Punkt löschen
            case Key.Enter when !strg: PunktNeu_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            case Key.Delete when strg: PunktLoeschen_Click(this, new RoutedEventArgs()); e.Handled = true; break;
            // Strg+V mit einem Bild ohne Text: an den gewählten Punkt.
            case Key.V when strg && BildAusZwischenablage(): e.Handled = true; break;
        }
    }


    /// <summary>Der Lizenzknopf zeigt den Stand und folgt jeder Änderung der Lizenz.</summary>
    void LizenzEinrichten()
    {
        // Runs LizenzZeigen on the window's dispatcher whenever the licence reports a change, then
        // shows the current state once right away.
        _lizenz.Geaendert += () => Dispatcher.InvokeAsync(LizenzZeigen);
        LizenzZeigen();
    }

    void LizenzZeigen()
    {
        if (LizenzKnopf is null) return;                 // früher Aufruf aus dem Fensteraufbau
        // The button text is built from the licence and the current number of trainings.
        LizenzKnopf.Content = _lizenz.Kurzstand(_trainings.Count);
        // With a valid licence the tooltip shows its status text; without one it shows the price
        // note.
        LizenzKnopf.ToolTip = _lizenz.Gueltig ? _lizenz.Standtext : Sprache.T("{0} Mit Lizenz beliebig viele Trainings.", Lizenz.Preistext);
    }

    /// <summary>Ohne Lizenz ist die Zahl der Trainings begrenzt; an der Grenze öffnet sich das Lizenzfenster.</summary>
    bool NeuesTrainingErlaubt()
    {
        if (_lizenz.DarfNeues(_trainings.Count)) return true;
        // Die Grenzmeldung nennt den Preis.
        Melden(Sprache.T("Ohne Lizenz gehen {0} Trainings — für weitere braucht es die Lizenz ({1})", Lizenz.OhneLizenz, Lizenz.Preistext));
        // The modal dialog names the training that would come next: with 3 trainings it speaks of
        // a 4th.
        new Lizenzfenster(_lizenz, _trainings.Count,
                Sprache.T("Für ein {0}. Training braucht es die Lizenz.", _trainings.Count + 1))
            { Owner = this }.ShowDialog();
        // Checked again after the dialog closes, so a licence entered there allows the import or
        // new training at once.
        return _lizenz.DarfNeues(_trainings.Count);
    }

    void Lizenz_Click(object sender, RoutedEventArgs e)
        => new Lizenzfenster(_lizenz, _trainings.Count) { Owner = this }.ShowDialog();

    // ━━━ Weitergeben — Pakete ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

    /// <summary>Hängt das Fenster nach seinem Aufbau in die Nachrichten des Betriebssystems ein —
    /// vorher gibt es noch kein Handle — und spielt beim Laden ein beim Start übergebenes Paket ein.</summary>
    void PaketEinrichten()
    {
        SourceInitialized += (_, _) =>
        {
            // A hook can only be attached once the window has a handle, which is why this waits
            // for SourceInitialized.
            if (PresentationSource.FromVisual(this) is HwndSource quelle) quelle.AddHook(Nachricht);
        };
        // A package given at program start is imported only once the window has loaded and its
        // controls exist.
        Loaded += (_, _) => { if (App.StartPaket is { } vorgemerkt) PaketEinspielen(vorgemerkt); };
    }

    /// <summary>Nimmt den Pfad eines Pakets an, der mit einer Nachricht herüberkommt; alle anderen
    /// Nachrichten bleiben unberührt.</summary>
    nint Nachricht(nint fenster, int nachricht, nint w, nint l, ref bool erledigt)
    {
        // WM_COPYDATA is the Windows message for handing data from one process to another.
        const int WmCopyData = 0x004A;
        // Any other message, or a payload that yields no path, returns zero and leaves erledigt
        // false, so WPF handles it as usual.
        if (nachricht != WmCopyData || Weitergabe.Lesen(l) is not { } pfad) return nint.Zero;
        erledigt = true;
        // Nicht innerhalb der Nachricht einspielen, sondern danach.
        Dispatcher.BeginInvoke(() => PaketEinspielen(pfad));
        // A non-zero return tells the sender the path was accepted.
        return 1;
    }

    void TrainingExportieren_Click(object sender, RoutedEventArgs e)
    {
        if (_faden is null) return;
        // A title still being typed is taken over first, so the package carries it.
        if (FeldTitel.IsKeyboardFocusWithin) TitelUebernehmen();
        Speichern();                                    // der aktuelle Stand geht mit
        var dialog = new SaveFileDialog
        {
            Title = Sprache.T("Training exportieren"),
            FileName = Dateiname(_faden.Titel) + Trainingspaket.Endung,
            Filter = Sprache.T("Roter-Faden-Training (*{0})|*{0}", Trainingspaket.Endung),
            DefaultExt = Trainingspaket.Endung,
        };
        // ShowDialog returns a nullable bool; both cancel and null end the export.
        if (dialog.ShowDialog(this) is not true) return;
        try
        {
            // The report gives the number of images written and the names of images missing from
            // disk.
            var bericht = Trainingspaket.Schreiben(_faden, _ablage.Bilderordner(_faden.Titel), dialog.FileName);
            // Live images are counted from the training itself, not from the report.
            int livebilder = _faden.Alle().Count(p => p.Live is not null);
            // For example, 3 images, 1 live image and none missing give "Exportiert: name — 3
            // Bilder, 1 Livebild."
            Melden(Sprache.T("Exportiert: {0} — {1}", Path.GetFileName(dialog.FileName),
                       bericht.Bilder == 1 ? Sprache.T("1 Bild") : Sprache.T("{0} Bilder", bericht.Bilder))
                   + (livebilder > 0 ? (livebilder == 1 ? Sprache.T(", 1 Livebild") : Sprache.T(", {0} Livebilder", livebilder)) : "")
                   + (bericht.Fehlend.Count > 0
                        ? Sprache.T(". ⚠ {0} Bild(er) fehlten auf der Platte: {1}", bericht.Fehlend.Count, string.Join(", ", bericht.Fehlend))
                        : "."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Melden(Sprache.T("Export nicht möglich: {0}", ex.Message)); }
    }

    /// <summary>Ersetzt, was Windows im Dateinamen nicht erlaubt, durch einen Bindestrich.</summary>
    static string Dateiname(string titel)
    {
        // Each character not allowed in a file name becomes a hyphen, then spaces and dots are
        // trimmed from both ends: "Q3: Plan." becomes "Q3- Plan".
        string s = new string(titel.Select(z => Path.GetInvalidFileNameChars().Contains(z) ? '-' : z).ToArray()).Trim(' ', '.');
        // A title with nothing left after trimming falls back to the translated word for training.
        return s.Length > 0 ? s : Sprache.T("Training");
    }

    void TrainingImportieren_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Sprache.T("Training importieren"),
            Filter = Sprache.T("Roter-Faden-Training (*{0})|*{0}", Trainingspaket.Endung),
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) is not true) return;
        // Each file is imported on its own; PaketEinspielen catches its own read errors, so one
        // bad file does not stop the rest.
        foreach (string datei in dialog.FileNames) PaketEinspielen(datei);
    }

    void TrainingListe_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears only when at least one dropped file ends in the package
        // extension, ignoring case.
        e.Effects = Pakete(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void TrainingListe_Drop(object sender, DragEventArgs e)
    {
        // Dropped files with any other extension are ignored without a message.
        foreach (string datei in Pakete(e)) PaketEinspielen(datei);
        e.Handled = true;
    }

    /// <summary>
    /// If the data is not a file drop, the cast gives null and the result is an empty list.
    /// </summary>
    static List<string> Pakete(DragEventArgs e)
        => (e.Data.GetData(DataFormats.FileDrop) as string[])?
               .Where(d => d.EndsWith(Trainingspaket.Endung, StringComparison.OrdinalIgnoreCase)).ToList() ?? [];

    public void PaketEinspielen(string datei)
    {
        // Imports are refused during a presentation, with the file named in the message.
        if (Vortrag) { Melden(Sprache.T("«{0}» ist nicht eingespielt — erst den Vortrag beenden.", Path.GetFileName(datei))); return; }
        try
        {
            if (FeldTitel.IsKeyboardFocusWithin) TitelUebernehmen();    // der Titel wird gerade getippt
            // The package is read before the licence check, so a damaged file reports its error
            // without opening the licence dialog.
            var paket = Trainingspaket.Lesen(datei);
            if (!NeuesTrainingErlaubt()) return;
            // The trimmed package title, or a fallback when it is blank, goes through FreierTitel
            // before it becomes the stored name.
            string titel = FreierTitel(paket.Faden.Titel.Trim().Length > 0 ? paket.Faden.Titel.Trim() : Sprache.T("Importiertes Training"));
            var bericht = Trainingspaket.Einspielen(paket, _ablage, titel);
            // The training list is reloaded with the new title.
            TrainingsLaden(titel);
            Melden(Sprache.T("«{0}» importiert — {1} Punkte, {2}", titel,
                       bericht.Faden.Alle().Count(),
                       bericht.Bilder == 1 ? Sprache.T("1 Bild") : Sprache.T("{0} Bilder", bericht.Bilder))
                   + (bericht.LiveNeu.Count > 0
                        ? Sprache.T(". ⚠ Livebild neu einrichten: {0}", string.Join(", ", bericht.LiveNeu.Select(p => Sprache.T("«{0}»", Kurz(p)))))
                        : string.Empty)
                   + (bericht.Fehlend.Count > 0 ? Sprache.T(". ⚠ {0} Bild(er) fehlten im Paket", bericht.Fehlend.Count) : string.Empty) + ".");
        }
        catch (InvalidDataException fehl) { Melden(Sprache.T("«{0}»: {1}", Path.GetFileName(datei), fehl.Message)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Melden(Sprache.T("«{0}» liess sich nicht importieren: {1}", Path.GetFileName(datei), ex.Message)); }
    }

    // ━━━ Planung: Empfängerlisten, Termine ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

    static CultureInfo Kultur => Sprache.Kultur;

    /// <summary>
    /// Loaded only on the first switch to planning, not at window start.
    /// </summary>
    void PlanLaden()
    {
        if (_planGeladen) return;
        _planGeladen = true;
        try
        {
            // If one of these reads throws, the ones after it are skipped and their fields keep
            // their earlier values; the error only appears as a status message.
            _listen = _planablage.ListenLaden();
            _termine = _planablage.TermineLaden();
            _vorlagen = _planablage.VorlagenLaden();
        }
        catch (Exception fehl) { Melden(Sprache.T("Termine/Empfänger liessen sich nicht lesen: {0}", fehl.Message)); }
    }

    /// <summary>Der Umschalter entscheidet die sichtbare Seite: Trainings und Faden,
    /// oder die Planung links und rechts.</summary>
    void Bereich_Changed(object sender, RoutedEventArgs e)
    {
        if (PlanRechts is null || FadenFlaeche is null) return;     // früher Aufruf
        bool training = BereichTrainings.IsChecked == true;
        // Leaving the training view commits a title still being typed.
        if (!training && FeldTitel.IsKeyboardFocusWithin) TitelUebernehmen();
        TrainingListe.Visibility = training ? Visibility.Visible : Visibility.Collapsed;
        TrainingKnoepfe.Visibility = training ? Visibility.Visible : Visibility.Collapsed;
        FadenFlaeche.Visibility = training ? Visibility.Visible : Visibility.Collapsed;
        PlanLinks.Visibility = training ? Visibility.Collapsed : Visibility.Visible;
        PlanRechts.Visibility = training ? Visibility.Collapsed : Visibility.Visible;
        // The training view needs nothing more; planning loads its data and then shows either
        // appointments or recipient lists, depending on the second toggle.
        if (training) return;
        PlanLaden();
        if (BereichTermine.IsChecked == true) TermineZeigen(); else ListenZeigen();
    }
}
