using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RoterFaden.Gliederung;
using RoterFaden.Lizenzierung;
using RoterFaden.Planung;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

/// <summary>Eine Zeile der Gliederung: der Punkt und die Felder, in denen er steht.</summary>
internal sealed record Zeile(Punkt Punkt, Border Rahmen, TextBox Text);

public partial class MainWindow
{
    readonly Fadenablage _ablage;
    readonly Planablage _planablage;
    readonly Lizenz _lizenz;
    List<Faden> _trainings = [];
    List<Empfaengerliste> _listen = [];
    List<Termin> _termine = [];
    List<Terminvorlage> _vorlagen = [];

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        _ablage = new Fadenablage(Fadenablage.Standardordner);
        _planablage = new Planablage(Planablage.Standardordner);
        _lizenz = new Lizenz();
        LizenzEinrichten();
        PaketEinrichten();
        VortragEinrichten();
        UpdateEinrichten();
        TrainingsLaden(null);
    }

    void Melden(string text) => Statuszeile.Text = text;

    void Speichern()
    {
        if (_faden is null) return;
        try { _ablage.Speichern(_faden); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Melden(Sprache.T("Nicht gespeichert: {0}", ex.Message)); }
    }

    /// <summary>Liest die Trainings neu und öffnet das mit dem Titel, sonst das erste.</summary>
    void TrainingsLaden(string? titel)
    {
        _trainings = _ablage.Laden();
        _wirdGesetzt = true;
        TrainingListe.Items.Clear();
        foreach (var faden in _trainings)
            TrainingListe.Items.Add(Uebersetzer.OhneUebersetzung(new ListBoxItem { Content = faden.Titel, Tag = faden }));
        _wirdGesetzt = false;
        TrainingListe.SelectedItem = TrainingListe.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => ((Faden)i.Tag).Titel == titel) ?? TrainingListe.Items.OfType<ListBoxItem>().FirstOrDefault();
        if (_trainings.Count == 0) Oeffnen(null);
        LizenzZeigen();
    }

    void TrainingListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_wirdGesetzt || TrainingListe.SelectedItem is not ListBoxItem { Tag: Faden faden }) return;
        if (FeldTitel.IsKeyboardFocusWithin) TitelUebernehmen();
        Oeffnen(faden);
    }

    void Oeffnen(Faden? faden)
    {
        // A talk on another training starts with a clock that has not run yet.
        if (faden?.Titel != _faden?.Titel) _uhr.Zuruecksetzen();
        _faden = faden;
        _gewaehlt = null;
        _wirdGesetzt = true;
        FeldTitel.Text = faden?.Titel ?? string.Empty;
        FeldTitel.IsEnabled = faden is not null;
        _wirdGesetzt = false;
        Zeigen();
    }

    /// <summary>Der Titel, oder mit angehängter Nummer, wenn es ihn schon gibt.</summary>
    string FreierTitel(string titel)
    {
        var frei = titel;
        for (var n = 2; _trainings.Any(f => string.Equals(f.Titel, frei, StringComparison.CurrentCultureIgnoreCase)); n++)
            frei = $"{titel} ({n})";
        return frei;
    }

    void TrainingNeu_Click(object sender, RoutedEventArgs e)
    {
        if (!NeuesTrainingErlaubt()) return;
        var faden = new Faden { Titel = FreierTitel(Sprache.T("Neues Training")) };
        faden.Hinzufuegen(Sprache.T("Neuer Punkt"), null);
        try { _ablage.Speichern(faden); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Melden(Sprache.T("Nicht gespeichert: {0}", ex.Message)); return; }
        TrainingsLaden(faden.Titel);
        FeldTitel.Focus();
        FeldTitel.SelectAll();
        Melden(Sprache.T("Training angelegt — Titel eintippen."));
    }

    void FeldTitel_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => TitelUebernehmen();

    void FeldTitel_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        TitelUebernehmen();
        e.Handled = true;
    }

    /// <summary>Benennt das offene Training nach dem Titelfeld um, samt Bilderordner und den Terminen, die es nennen.</summary>
    void TitelUebernehmen()
    {
        if (_faden is null || _wirdGesetzt) return;
        var titel = FeldTitel.Text.Trim();
        if (titel == _faden.Titel) return;
        var alt = _faden.Titel;
        var fehler = titel.Length == 0 ? Sprache.T("Ein Training braucht einen Titel.") : null;
        try
        {
            if (fehler is null && (_trainings.Any(f => f != _faden && string.Equals(f.Titel, titel, StringComparison.CurrentCultureIgnoreCase))
                    || !_ablage.Umbenennen(_faden, titel)))
                fehler = Sprache.T("«{0}» gibt es schon.", titel);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { fehler = Sprache.T("Umbenennen nicht möglich: {0}", ex.Message); }
        if (fehler is not null)
        {
            Melden(fehler);
            _wirdGesetzt = true;
            FeldTitel.Text = alt;
            _wirdGesetzt = false;
            return;
        }
        // Only the renamed entry moves to its place; the others stay, so a click on one of them that ended the edit still counts.
        var eintrag = TrainingListe.Items.OfType<ListBoxItem>().First(i => i.Tag == _faden);
        var gewaehlt = TrainingListe.SelectedItem;
        _wirdGesetzt = true;
        TrainingListe.Items.Remove(eintrag);
        eintrag.Content = titel;
        _trainings = _trainings.OrderBy(f => f.Titel, StringComparer.CurrentCultureIgnoreCase).ToList();
        TrainingListe.Items.Insert(_trainings.IndexOf(_faden), eintrag);
        TrainingListe.SelectedItem = gewaehlt;
        _wirdGesetzt = false;
        // Reported first, so a failure to read or save the appointments stays on the status line.
        Melden(Sprache.T("«{0}» heisst jetzt «{1}».", alt, titel));
        PlanLaden();
        var termine = _termine.Where(t => t.Training == alt).ToList();
        foreach (var termin in termine)
        {
            termin.Training = titel;
            Gefuellt(termin);
        }
        if (termine.Count > 0) TermineSpeichern();
    }

    // ━━━ Die Gliederung ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

    static IEnumerable<(Punkt Punkt, int Ebene)> MitEbene(List<Punkt> punkte, int ebene) =>
        punkte.SelectMany(p => MitEbene(p.Unterpunkte, ebene + 1).Prepend((p, ebene)));

    /// <summary>Baut die Zeilen neu: je Punkt ein Eintrag, eingerückt nach seiner Ebene.</summary>
    void Zeigen()
    {
        // The rows are rebuilt, so focus inside them would be lost; it goes back to the chosen row.
        var fokus = PunktListe.IsKeyboardFocusWithin;
        _wirdGesetzt = true;
        PunktListe.Items.Clear();
        foreach (var (punkt, ebene) in _faden is null ? [] : MitEbene(_faden.Punkte, 0))
            PunktListe.Items.Add(ZeileBauen(punkt, ebene));
        _wirdGesetzt = false;
        if (_gewaehlt is not null) Waehlen(_gewaehlt);
        ZettelZeigen();
        if (fokus && _gewaehlt is not null && EintragVon(_gewaehlt)?.Tag is Zeile zeile)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => zeile.Text.Focus());
    }

    ListBoxItem ZeileBauen(Punkt punkt, int ebene)
    {
        var griff = new TextBlock { Text = "⠿", Margin = new Thickness(Einzug * ebene, 0, 6, 0), Cursor = Cursors.SizeAll,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Pinsel("MutedBrush"), ToolTip = Sprache.T("Ziehen zum Verschieben") };
        var text = new TextBox { Text = punkt.Text, IsReadOnly = Vortrag, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Foreground = Pinsel(punkt.Erledigt ? "MutedBrush" : "TextBrush"), FontWeight = ebene == 0 ? FontWeights.SemiBold : FontWeights.Normal };
        if (punkt.Erledigt) text.TextDecorations = TextDecorations.Strikethrough;
        var minuten = new TextBox { Text = punkt.Minuten > 0 ? punkt.Minuten.ToString(Kultur) : string.Empty, Width = 40,
            IsReadOnly = Vortrag, TextAlignment = TextAlignment.Right, ToolTip = Sprache.T("Minuten") };
        var zeile = new DockPanel();
        DockPanel.SetDock(griff, Dock.Left);
        DockPanel.SetDock(minuten, Dock.Right);
        zeile.Children.Add(griff);
        zeile.Children.Add(minuten);
        if (punkt.Live is { } live)
            zeile.Children.Add(Rechts(new TextBlock { Text = live.NeuEinrichten ? "⚠ ◉" : "◉", Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = Pinsel(live.NeuEinrichten ? "WarnBrush" : "MutedBrush"),
                ToolTip = live.NeuEinrichten ? Sprache.T("Livebild neu einrichten") : Sprache.T("Livebild") }));
        if (punkt.Bilder.Count > 0)
            zeile.Children.Add(Rechts(new TextBlock { Text = "▣ " + punkt.Bilder.Count.ToString(Kultur), Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = Pinsel("MutedBrush") }));
        zeile.Children.Add(text);
        var rahmen = new Border { Child = zeile, BorderBrush = Pinsel("RotBrush"), Padding = new Thickness(2) };
        var eintrag = Uebersetzer.OhneUebersetzung(new ListBoxItem { Content = rahmen, Tag = new Zeile(punkt, rahmen, text) });

        text.GotKeyboardFocus += (_, _) => { if (!_wirdGesetzt) eintrag.IsSelected = true; };
        text.TextChanged += (_, _) =>
        {
            if (_wirdGesetzt || Vortrag) return;
            punkt.Text = text.Text;
            Speichern();
        };
        minuten.GotKeyboardFocus += (_, _) => { if (!_wirdGesetzt) eintrag.IsSelected = true; };
        minuten.TextChanged += (_, _) =>
        {
            if (_wirdGesetzt || Vortrag) return;
            punkt.Minuten = int.TryParse(minuten.Text, NumberStyles.Integer, Kultur, out var m) && m > 0 ? m : 0;
            Speichern();
        };
        griff.MouseLeftButtonDown += (_, e) => { _griff = e.GetPosition(this); _zieht = punkt; };
        griff.MouseMove += (_, e) =>
        {
            if (Vortrag || _zieht != punkt || e.LeftButton != MouseButtonState.Pressed) return;
            var weg = e.GetPosition(this) - _griff;
            if (Math.Abs(weg.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(weg.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _zieht = null;
            DragDrop.DoDragDrop(griff, new DataObject(Zugformat, punkt.Kennung), DragDropEffects.Move);
        };
        return eintrag;
    }

    static UIElement Rechts(UIElement element)
    {
        DockPanel.SetDock(element, Dock.Right);
        return element;
    }

    void PunktListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_wirdGesetzt) return;
        _gewaehlt = (PunktListe.SelectedItem as ListBoxItem)?.Tag is Zeile zeile ? zeile.Punkt : null;
        ZettelZeigen();
        if (Vortrag) Vorfuehren(_gewaehlt);
    }

    ListBoxItem? EintragVon(Punkt punkt) =>
        PunktListe.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is Zeile z && z.Punkt == punkt);

    void Waehlen(Punkt punkt)
    {
        _gewaehlt = punkt;
        if (EintragVon(punkt) is not { } eintrag) return;
        PunktListe.SelectedItem = eintrag;
        PunktListe.ScrollIntoView(eintrag);
    }

    /// <summary>Wählt den Punkt und setzt die Schreibmarke in seinen Text, ganz markiert.</summary>
    void ZumSchreiben(Punkt punkt)
    {
        Waehlen(punkt);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (EintragVon(punkt)?.Tag is not Zeile zeile) return;
            zeile.Text.Focus();
            zeile.Text.SelectAll();
        });
    }

    /// <summary>Der nächste Vorfahre vom Typ T, auch von einem Run oder einem anderen nicht sichtbaren Element aus.</summary>
    static T? Vorfahre<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    // ━━━ Ziehen und Ablegen ━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

    /// <summary>Oberes Viertel davor, unteres danach, dazwischen hinein.</summary>
    static Ablegen WohinDamit(DragEventArgs e, Zeile zeile)
    {
        var y = e.GetPosition(zeile.Rahmen).Y;
        var hoehe = Math.Max(zeile.Rahmen.ActualHeight, 1);
        return y < hoehe / 4 ? Ablegen.Davor : y > hoehe * 3 / 4 ? Ablegen.Danach : Ablegen.Hinein;
    }

    /// <summary>Tunnelt vor den Textfeldern der Zeilen, die sonst alles Gezogene für sich nähmen.</summary>
    void PunktListe_DragOver(object sender, DragEventArgs e)
    {
        MarkeWeg();
        var zeile = ZeileAn(e.OriginalSource as DependencyObject);
        var bilder = GezogeneBilder(e) is not null;
        if (!bilder && !e.Data.GetDataPresent(Zugformat)) return;
        var geht = !Vortrag && (bilder ? zeile is not null : Gezogener(e) is not null);
        e.Effects = !geht ? DragDropEffects.None : bilder ? DragDropEffects.Copy : DragDropEffects.Move;
        if (geht && zeile is not null)
        {
            _markiert = zeile.Rahmen;
            _markiert.BorderThickness = bilder ? new Thickness(2) : WohinDamit(e, zeile) switch
            {
                Ablegen.Davor => new Thickness(0, 2, 0, 0),
                Ablegen.Danach => new Thickness(0, 0, 0, 2),
                _ => new Thickness(2),
            };
        }
        e.Handled = true;
    }

    void PunktListe_DragLeave(object sender, DragEventArgs e) => MarkeWeg();

    void MarkeWeg()
    {
        if (_markiert is not null) _markiert.BorderThickness = new Thickness(0);
        _markiert = null;
    }

    /// <summary>Die gezogenen Dateien mit einer Bildendung, sonst null.</summary>
    static string[]? GezogeneBilder(DragEventArgs e) =>
        (e.Data.GetData(DataFormats.FileDrop) as string[])?
            .Where(d => Bildendungen.Contains(Path.GetExtension(d).ToLowerInvariant())).ToArray() is { Length: > 0 } bilder
            ? bilder : null;

    /// <summary>Kopiert die Dateien in den Bilderordner des Trainings und hängt sie an den Punkt.</summary>
    void BildDateiAnhaengen(Punkt punkt, IEnumerable<string> dateien)
    {
        if (_faden is null) return;
        var ordner = _ablage.Bilderordner(_faden.Titel);
        var neu = 0;
        try
        {
            Directory.CreateDirectory(ordner);
            foreach (var datei in dateien)
            {
                var name = FreierBildname(ordner, Path.GetFileName(datei));
                File.Copy(datei, Path.Combine(ordner, name));
                punkt.Bilder.Add(name);
                neu++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Melden(Sprache.T("Bild nicht übernommen: {0}", ex.Message)); }
        if (neu > 0)
            Nachher(punkt, neu == 1 ? Sprache.T("Bild an «{0}» gehängt.", Kurz(punkt)) : Sprache.T("{0} Bilder an «{1}» gehängt.", neu, Kurz(punkt)));
    }

    /// <summary>Ein Name, den es im Ordner noch nicht gibt: «bild.png», sonst «bild 2.png» …</summary>
    static string FreierBildname(string ordner, string name)
    {
        var frei = name;
        for (var n = 2; File.Exists(Path.Combine(ordner, frei)); n++)
            frei = $"{Path.GetFileNameWithoutExtension(name)} {n}{Path.GetExtension(name)}";
        return frei;
    }
}
