/*
 * Runs the talk mode of the main window. Turning it on locks outline editing, saves, then opens
 * the presentation window and the control bar, and starts _takt, whose ticks refresh the clock
 * text and the live image. Weiter ticks off the shown point and moves the selection to the next
 * open one. The file also builds the live image source menu, shows the selected point's notes and
 * pictures, stores the font level and column ratio in Zettelansicht.Standarddatei, and pastes
 * clipboard pictures as PNG files. The flags _zettelWirdGesetzt and _steuerWirdGesetzt mark
 * changes made by code, so the controls' handlers ignore them.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RoterFaden.Gliederung;
using RoterFaden.Sprachen;
using Uhr = RoterFaden.Gliederung.Vortragsuhr;

namespace RoterFaden.App;

public partial class MainWindow
{
    readonly Uhr _uhr = new();
    /// <summary>
    /// Read once when the window is created; each later change replaces the record with a copy made
    /// by `with` and writes it back to the same file.
    /// </summary>
    Zettelansicht _zettel = Zettelansicht.Lesen(Zettelansicht.Standarddatei);

    /// <summary>Im Vortrag ist die Gliederung gesperrt; Präsentation und Steuerleiste sind offen.</summary>
    bool Vortrag => VortragKnopf?.IsChecked == true;

    void VortragEinrichten()
    {
        _takt.Tick += (_, _) => Takt();
        foreach (var (stufe, name) in Zettelansicht.Stufen)
            SchriftWahl.Items.Add(new ComboBoxItem { Content = Sprache.T(name), Tag = stufe });
        // Setting the selection from code raises SelectionChanged; without the flag that handler
        // would rewrite the settings file during setup.
        _zettelWirdGesetzt = true;
        // A stored font level that matches no entry falls back to the first entry.
        SchriftWahl.SelectedItem = SchriftWahl.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == _zettel.Schrift)
            ?? SchriftWahl.Items[0];
        _zettelWirdGesetzt = false;
        AnteilSetzen();
        Closing += (_, _) => VortragKnopf.IsChecked = false;
    }

    void Vortrag_Changed(object sender, RoutedEventArgs e)
    {
        // A talk needs a loaded training, so the toggle is reset and the reason is reported.
        if (Vortrag && _faden is null) { VortragKnopf.IsChecked = false; Melden(Sprache.T("Erst ein Training wählen.")); return; }
        // A title still being edited is taken over before the field turns read-only.
        if (Vortrag && FeldTitel.IsKeyboardFocusWithin) TitelUebernehmen();
        FeldTitel.IsReadOnly = Vortrag;
        PunktKnoepfe.IsEnabled = !Vortrag;
        TrainingListe.IsEnabled = TrainingNeuKnopf.IsEnabled = ImportierenKnopf.IsEnabled = !Vortrag;
        // With the focus in the outline, Zeigen puts it on the chosen row, where Space ticks.
        if (Vortrag) PunktListe.Focus();
        // Rebuilt before the talk windows exist, so reselecting the chosen row shows nothing yet.
        Zeigen();
        if (Vortrag)
        {
            Speichern();
            _praes = new Praesentation();
            _praesFenster = new Praesentationsfenster(this);
            _praesFenster.Show();
            _steuer = new Steuerflaeche { Owner = this };
            _steuer.Weiter.Click += (_, _) => Weiter();
            // Takt sets Pause.IsChecked to mirror the clock; the flag stops that mirroring from
            // stopping or starting the clock again.
            _steuer.Pause.Checked += (_, _) => { if (!_steuerWirdGesetzt) _uhr.Anhalten(); };
            _steuer.Pause.Unchecked += (_, _) => { if (!_steuerWirdGesetzt) _uhr.Starten(); };
            _steuer.Zuruecksetzen.Click += (_, _) => _uhr.Zuruecksetzen();
            _steuer.Closed += (_, _) =>
            {
                // When the talk is ended from the main window, _steuer is already null here, so
                // only closing the bar itself resets the toggle.
                if (_steuer is null) return;
                _steuer = null;
                VortragKnopf.IsChecked = false;
            };
            _steuer.Show();
            // The talk opens on the training's title; the first Weiter starts the clock and shows the first open point.
            Vorfuehren(null);
            _takt.Start();
            Melden(Sprache.T("Vortrag — Leertaste hakt den Punkt ab und geht weiter."));
        }
        else
        {
            _takt.Stop();
            _uhr.Anhalten();
            // The fields are cleared before the windows close, so the control bar's Closed handler
            // sees _steuer as null and leaves the toggle alone.
            var (fenster, steuer) = (_praesFenster, _steuer);
            (_praes, _praesFenster, _steuer) = (null, null, null);
            fenster?.Close();
            steuer?.Close();
            Melden(Sprache.T("Vortrag beendet."));
        }
    }

    /// <summary>Zeigt den Punkt im Präsentationsfenster und in der Steuerleiste.</summary>
    void Vorfuehren(Punkt? punkt)
    {
        // Outside a talk there is no presentation, so nothing is shown.
        if (_praes is null || _faden is null) return;
        _praes.Punkt = punkt;
        _steuer!.Punkt.Text = punkt?.Text ?? _faden.Titel;
        // Only the point's first picture is shown, taken from the training's picture folder.
        var bild = punkt?.Bilder.FirstOrDefault() is { } name ? Path.Combine(_ablage.Bilderordner(_faden.Titel), name) : null;
        _praesFenster!.Zeigen(punkt?.Text ?? _faden.Titel, bild);
    }

    /// <summary>Hakt den gezeigten Punkt ab und zeigt den nächsten offenen; das erste Weiter startet die Uhr.</summary>
    void Weiter()
    {
        if (_faden is null || _praes is null) return;
        _uhr.BeimErstenWeiter();
        if (_praes.Punkt is { } gezeigt) _faden.Abhaken(gezeigt, true);
        var naechster = _faden.Naechster();
        // Chosen before the rebuild, so Zeigen selects it and the selection shows it once.
        if (naechster is not null) _gewaehlt = naechster;
        Speichern();
        Zeigen();
        // With no open point left, the talk returns to the training's title.
        if (naechster is null) Vorfuehren(null);
    }

    void Takt()
    {
        if (_steuer is null || _faden is null) return;
        _steuerWirdGesetzt = true;
        _steuer.Satz.Text = _uhr.Stand(_faden).Satz();
        // The button shows Pause only after the clock has run and then stopped; before the first
        // Weiter, Gelaufen is zero and it stays unchecked.
        _steuer.Pause.IsChecked = !_uhr.Laeuft && _uhr.Gelaufen > TimeSpan.Zero;
        _steuerWirdGesetzt = false;
        // A new live image is captured on every tick while the shown point has a source.
        if (_praes?.Aufnehmen() is { } live) _praesFenster?.Livebild(live);
    }

    // ━━━ Livebilder ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

    void Livebild_Click(object sender, RoutedEventArgs e)
    {
        // The menu sets the live image of the selected point, so a selection is required.
        if (_gewaehlt is not { } punkt) { Melden(Sprache.T("Erst einen Punkt anklicken.")); return; }
        var menue = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = PlacementMode.Bottom };
        foreach (var f in Bildschirm.Hauptfenster())
            menue.Items.Add(Wahl(Uebersetzer.OhneUebersetzung(new MenuItem { Header = $"{f.Programm} — {f.Titel}" }), punkt,
                () => new Livequelle { Art = "fenster", Programm = f.Programm, Titel = f.Titel }));
        menue.Items.Add(new Separator());
        var schirme = Bildschirm.Bildschirme();
        for (var i = 0; i < schirme.Count; i++)
        {
            // A copy of the index is taken because a for loop shares one variable across
            // iterations; without it every entry would capture schirme.Count.
            var nummer = i;
            menue.Items.Add(Wahl(new MenuItem { Header = Sprache.T("Bildschirm {0} ({1} × {2})", i + 1, schirme[i].Breite, schirme[i].Hoehe) }, punkt,
                () => new Livequelle { Art = "bildschirm", Bildschirm = nummer }));
        }
        menue.Items.Add(Wahl(new MenuItem { Header = Sprache.T("Bereich aufziehen…") }, punkt, BereichWaehlen));
        menue.Items.Add(new Separator());
        var keines = new MenuItem { Header = Sprache.T("Kein Livebild") };
        keines.Click += (_, _) => { punkt.Live = null; Nachher(punkt, Sprache.T("«{0}» ohne Livebild.", Kurz(punkt))); };
        menue.Items.Add(keines);
        menue.IsOpen = true;
    }

    MenuItem Wahl(MenuItem eintrag, Punkt punkt, Func<Livequelle?> quelle)
    {
        eintrag.Click += (_, _) =>
        {
            // A null source, such as a cancelled area selection, leaves the point's live image
            // unchanged.
            if (quelle() is not { } live) return;
            punkt.Live = live;
            Nachher(punkt, Sprache.T("Livebild für «{0}» eingerichtet.", Kurz(punkt)));
        };
        return eintrag;
    }

    /// <summary>Ein Bereich über einem Fenster zählt von dessen Rahmen aus, sonst vom Bildschirm aus.</summary>
    static Livequelle? BereichWaehlen()
    {
        var wahl = new Bereichswahl();
        wahl.ShowDialog();
        if (wahl.Bereich is not { } r) return null;
        // An area inside a window's frame is stored relative to that frame, so it follows the
        // window when it moves; for example, a frame at (100, 50) and an area starting at (130,
        // 80) give X = 30 and Y = 30.
        if (Bildschirm.FensterUnter(r) is { } f && Bildschirm.Rahmen(f.Kennung) is var rahmen && rahmen.Enthaelt(r))
            return new Livequelle { Art = "bereich", AmFenster = true, Programm = f.Programm, Titel = f.Titel,
                X = r.Links - rahmen.Links, Y = r.Oben - rahmen.Oben, Breite = r.Breite, Hoehe = r.Hoehe };
        // Otherwise the area is stored relative to the screen it was drawn on.
        var schirm = Bildschirm.Bildschirme()[wahl.SchirmNummer];
        return new Livequelle { Art = "bereich", Bildschirm = wahl.SchirmNummer,
            X = r.Links - schirm.Links, Y = r.Oben - schirm.Oben, Breite = r.Breite, Hoehe = r.Hoehe };
    }

    // ━━━ Zettel und Bilder ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

    void ZettelZeigen()
    {
        // The flag stops FeldZettel_TextChanged from writing the text back and saving while the
        // field is filled from the point.
        _zettelWirdGesetzt = true;
        FeldZettel.Text = _gewaehlt?.Zettel ?? string.Empty;
        FeldZettel.IsEnabled = _gewaehlt is not null;
        // The font size depends on both the chosen level and whether a talk is running.
        FeldZettel.FontSize = Zettelansicht.Schriftgroesse(_zettel.Schrift, Vortrag);
        _zettelWirdGesetzt = false;
        BilderListe.Children.Clear();
        if (_faden is null || _gewaehlt is null) return;
        foreach (var name in _gewaehlt.Bilder)
        {
            var datei = Path.Combine(_ablage.Bilderordner(_faden.Titel), name);
            // Thumbnails are decoded at a width of 400; a missing file and an unreadable file get
            // different placeholders.
            if (Praesentationsfenster.Laden(datei, 400) is not { } bild)
            {
                BilderListe.Children.Add(Leer(File.Exists(datei) ? Sprache.T("Unlesbar: {0}", name) : Sprache.T("Fehlt: {0}", name)));
                continue;
            }
            BilderListe.Children.Add(new Image { Source = bild, Margin = new Thickness(0, 6, 0, 0), ToolTip = name, Stretch = Stretch.Uniform });
        }
    }

    void FeldZettel_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_zettelWirdGesetzt || _gewaehlt is null) return;
        _gewaehlt.Zettel = FeldZettel.Text;
        Speichern();
    }

    void SchriftWahl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Code-driven changes and entries without a string tag are ignored.
        if (_zettelWirdGesetzt || SchriftWahl.SelectedItem is not ComboBoxItem { Tag: string stufe }) return;
        _zettel = _zettel with { Schrift = stufe };
        _zettel.Schreiben(Zettelansicht.Standarddatei);
        ZettelZeigen();
    }

    void Teiler_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        var ganz = SpalteFaden.ActualWidth + SpalteZettel.ActualWidth;
        // Before the columns have been measured the total is zero, and dividing by it would give
        // an unusable ratio.
        if (ganz <= 0) return;
        // The ratio is the notes column's share of the total; for example, 600 and 400 pixels give
        // 0.4, which then passes through Stutzen before it is stored.
        _zettel = _zettel with { Anteil = Zettelansicht.Stutzen(SpalteZettel.ActualWidth / ganz) };
        _zettel.Schreiben(Zettelansicht.Standarddatei);
        AnteilSetzen();
    }

    void AnteilSetzen()
    {
        // Star widths split the grid: a ratio of 0.4 gives 0.6* to the outline and 0.4* to the
        // notes.
        SpalteFaden.Width = new GridLength(1 - _zettel.Anteil, GridUnitType.Star);
        SpalteZettel.Width = new GridLength(_zettel.Anteil, GridUnitType.Star);
    }

    /// <summary>Ein Bild ohne Text in der Zwischenablage kommt als PNG an den gewählten Punkt.</summary>
    bool BildAusZwischenablage()
    {
        // Returning false leaves the paste to the caller, for example when the clipboard also
        // holds text; true means the picture was handled, even if it failed.
        if (_faden is null || _gewaehlt is not { } punkt || Clipboard.ContainsText() || !Clipboard.ContainsImage()
            || Clipboard.GetDataObject() is not { } daten) return false;
        // A "PNG" entry is used as it is, but only if its bytes pass the PNG check.
        byte[]? png = daten.GetData("PNG") is MemoryStream roh && roh.ToArray() is var bytes && Zwischenablagebild.IstPng(bytes) ? bytes : null;
        // Otherwise a DIB is turned into BGRA pixels and encoded as PNG.
        if (png is null && daten.GetData(DataFormats.Dib) is MemoryStream dib && Zwischenablagebild.AusDib(dib.ToArray()) is { } pixel)
        {
            var kodierer = new PngBitmapEncoder();
            // Bgra32 takes four bytes per pixel, so an 800-pixel-wide picture has a stride of
            // 3200.
            kodierer.Frames.Add(BitmapFrame.Create(BitmapSource.Create(pixel.Breite, pixel.Hoehe, 96, 96, PixelFormats.Bgra32, null, pixel.Bgra, pixel.Breite * 4)));
            using var strom = new MemoryStream();
            kodierer.Save(strom);
            png = strom.ToArray();
        }
        if (png is null) { Melden(Sprache.T("Dieses Bild aus der Zwischenablage lässt sich nicht lesen.")); return true; }
        try
        {
            var ordner = _ablage.Bilderordner(_faden.Titel);
            Directory.CreateDirectory(ordner);
            var name = FreierBildname(ordner, Sprache.T("Zwischenablage") + ".png");
            File.WriteAllBytes(Path.Combine(ordner, name), png);
            punkt.Bilder.Add(name);
            Nachher(punkt, Sprache.T("Bild aus der Zwischenablage an «{0}» gehängt.", Kurz(punkt)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Melden(Sprache.T("Bild nicht übernommen: {0}", ex.Message)); }
        // Write errors are reported in the message line, and the paste still counts as handled.
        return true;
    }
}
