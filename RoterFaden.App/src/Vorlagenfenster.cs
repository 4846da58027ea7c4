/*
 * Edits working copies of the appointment templates in a window with a list on the left, an editor
 * in the middle and a live preview on the right. The constructor copies the templates into
 * Vorlagen, builds the three panes and wires their events. Waehlen loads a template into the
 * fields while _setzt is raised, so the change handlers do not write those values back. After
 * that, every keystroke in name, title or text goes straight into the selected copy, and title or
 * text edits rerun Vorschau. Hinzufuegen and Loeschen change Vorlagen, refresh the list and select
 * again through Waehlen.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RoterFaden.Gliederung;
using RoterFaden.Planung;
using RoterFaden.Sprachen;
using WpfBrushes = System.Windows.Media.Brushes;

namespace RoterFaden.App;

/// <summary>Die Terminvorlagen bearbeiten.</summary>
public sealed class Vorlagenfenster : Window
{
    /// <summary>
    /// The example appointment sets the preview heading's time, and its Vorlage key picks the
    /// template selected first; Vorschau only hands copies of it to Platzhalter.Einsetzen.
    /// </summary>
    private readonly Termin _beispiel;
    /// <summary>
    /// _faden and _anzahl are only passed on unchanged to Platzhalter.Einsetzen for the preview.
    /// </summary>
    private readonly Faden _faden;
    private readonly int _anzahl;

    private readonly ListBox _liste;
    private readonly TextBox _name;
    private readonly CheckBox _vorgabe;
    private readonly TextBox _titel;
    private readonly TextBox _text;
    private readonly TextBlock _vorschauTitel, _vorschauText, _warnung;
    /// <summary>
    /// The selected template is a reference into Vorlagen, so field edits change that list entry
    /// directly; null disables the editor and blanks the preview.
    /// </summary>
    private Terminvorlage? _gewaehlt;
    /// <summary>
    /// The title or text box that last had focus, where placeholder buttons insert; it starts as
    /// _text, so inserting before any box was focused goes into the text.
    /// </summary>
    private TextBox _zuletzt;
    /// <summary>
    /// True while Waehlen fills the controls, so SelectionChanged and the TextChanged handlers
    /// ignore those changes instead of writing into the template or calling Waehlen again.
    /// </summary>
    private bool _setzt;

    /// <summary>
    /// The working list shown by _liste; the window reads and writes only these copies.
    /// </summary>
    public List<Terminvorlage> Vorlagen { get; }

    public Vorlagenfenster(List<Terminvorlage> vorlagen,
                           Termin beispiel, Faden faden, int anzahl)
    {
        _liste = new ListBox
        {
            Background = WpfBrushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        _name = new TextBox { FontSize = 14, ToolTip = Sprache.T("Name der Vorlage") };
        _vorgabe = new CheckBox
        {
            Content = Sprache.T("Vorgabe"),
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Sprache.T("Neue Termine bekommen diese Vorlage")
        };
        _titel = new TextBox();
        _text = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top
        };
        _vorschauTitel = Uebersetzer.OhneUebersetzung(new TextBlock
            { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        _vorschauText = Uebersetzer.OhneUebersetzung(new TextBlock { TextWrapping = TextWrapping.Wrap });
        _warnung = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var anwendung = Application.Current;
        // Copies each template field by field, so edits, additions and deletions here leave the
        // caller's list and its objects untouched.
        Vorlagen = vorlagen.Select(v => new Terminvorlage { Kennung = v.Kennung, Name = v.Name, Titel = v.Titel, Text = v.Text, Vorgabe = v.Vorgabe }).ToList();
        _beispiel = beispiel; _faden = faden; _anzahl = anzahl;
        _zuletzt = _text;

        Title = Sprache.T("Vorlagen");
        Width = 1180; Height = 700; MinWidth = 900; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)anwendung.FindResource("BgBrush");
        Foreground = (Brush)anwendung.FindResource("TextBrush");
        _vorgabe.Foreground = (Brush)anwendung.FindResource("TextBrush");
        _warnung.Foreground = (Brush)anwendung.FindResource("WarnBrush");

        // Liste links mit NEU, KOPIEREN und LÖSCHEN.
        var liste = new DockPanel { Width = 220, Margin = new Thickness(0, 0, 14, 0) };
        var neu = new Button { Content = Sprache.T("+ Vorlage"), Style = (Style)anwendung.FindResource("Hauptknopf"), Margin = new Thickness(0, 0, 0, 10) };
        neu.Click += (_, _) => Hinzufuegen(Terminvorlage.Neu());
        DockPanel.SetDock(neu, Dock.Top);
        liste.Children.Add(neu);

        var knoepfe = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition());
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition());
        var kopieren = new Button { Content = Sprache.T("Kopieren"), Margin = new Thickness(0, 0, 3, 0) };
        // Copying needs a selection; without one the button does nothing.
        kopieren.Click += (_, _) => { if (_gewaehlt != null) Hinzufuegen(_gewaehlt.Kopie()); };
        var loeschen = new Button { Content = Sprache.T("Löschen"), Margin = new Thickness(3, 0, 0, 0) };
        loeschen.Click += (_, _) => Loeschen();
        Grid.SetColumn(loeschen, 1);
        knoepfe.Children.Add(kopieren); knoepfe.Children.Add(loeschen);
        DockPanel.SetDock(knoepfe, Dock.Bottom);
        liste.Children.Add(knoepfe);
        // The _setzt check stops Waehlen's own SelectedItem assignment from re-entering Waehlen.
        _liste.SelectionChanged += (_, _) => { if (!_setzt && _liste.SelectedItem is Terminvorlage v) Waehlen(v); };
        liste.Children.Add(_liste);

        // Entwurf in der Mitte.
        var entwurf = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
        var namenzeile = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(_vorgabe, Dock.Right);
        namenzeile.Children.Add(_vorgabe);
        namenzeile.Children.Add(_name);
        DockPanel.SetDock(namenzeile, Dock.Top);
        entwurf.Children.Add(namenzeile);
        var titelKopf = Klein(Sprache.T("Titel"));
        DockPanel.SetDock(titelKopf, Dock.Top);
        entwurf.Children.Add(titelKopf);
        _titel.Margin = new Thickness(0, 2, 0, 10);
        DockPanel.SetDock(_titel, Dock.Top);
        entwurf.Children.Add(_titel);
        var platzhalterKnoepfe = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var (name, erklaerung) in Platzhalter.Alle)
        {
            // Focusable = false keeps focus and caret in the last edited box, so Einfuegen still
            // finds _zuletzt and its caret position where the user left them.
            var knopf = new Button { Content = name, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 6), ToolTip = erklaerung, Focusable = false };
            knopf.Click += (_, _) => Einfuegen(name);
            platzhalterKnoepfe.Children.Add(knopf);
        }
        DockPanel.SetDock(platzhalterKnoepfe, Dock.Bottom);
        entwurf.Children.Add(platzhalterKnoepfe);
        var textKopf = Klein(Sprache.T("Text"));
        DockPanel.SetDock(textKopf, Dock.Top);
        entwurf.Children.Add(textKopf);
        _text.Margin = new Thickness(0, 2, 0, 0);
        entwurf.Children.Add(_text);

        // Vorschau rechts.
        var vorschau = new DockPanel { Width = 380 };
        var kopf = Klein(Sprache.T("Vorschau · {0}", Sprache.Zeit(_beispiel.Beginn, "dd.MM.yyyy HH:mm", "MMM d, yyyy HH:mm")));
        DockPanel.SetDock(kopf, Dock.Top);
        vorschau.Children.Add(kopf);
        var blatt = new StackPanel();
        blatt.Children.Add(_vorschauTitel);
        blatt.Children.Add(_vorschauText);
        blatt.Children.Add(_warnung);
        vorschau.Children.Add(new Border
        {
            Background = (Brush)anwendung.FindResource("TileBrush"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
            Margin = new Thickness(0, 2, 0, 0),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = blatt }
        });

        // Jeder Tastendruck aktualisiert die Anzeige sofort.
        _name.TextChanged += (_, _) => { if (!_setzt && _gewaehlt != null) { _gewaehlt.Name = _name.Text; _liste.Items.Refresh(); } };
        _titel.TextChanged += (_, _) => { if (!_setzt && _gewaehlt != null) { _gewaehlt.Titel = _titel.Text; Vorschau(); } };
        _text.TextChanged += (_, _) => { if (!_setzt && _gewaehlt != null) { _gewaehlt.Text = _text.Text; Vorschau(); } };
        _titel.GotFocus += (_, _) => _zuletzt = _titel;
        _text.GotFocus += (_, _) => _zuletzt = _text;
        // Sets the flag on the selected template only when the box is checked and clears it on
        // every other one, so at most one is flagged before VorgabeRichten runs; the box then
        // shows the resulting state, which may differ from the click.
        _vorgabe.Click += (_, _) =>
        {
            if (_gewaehlt == null) return;
            foreach (var v in Vorlagen)
                v.Vorgabe = ReferenceEquals(v, _gewaehlt) && _vorgabe.IsChecked == true;
            Planablage.VorgabeRichten(Vorlagen);
            _vorgabe.IsChecked = _gewaehlt.Vorgabe;
        };

        _liste.ItemsSource = Vorlagen;
        // Starts with the template whose Kennung matches the example's Vorlage, else the first
        // one; an empty list gives null and a disabled editor.
        Waehlen(Vorlagen.FirstOrDefault(v => v.Kennung == beispiel.Vorlage) ?? Vorlagen.FirstOrDefault());

        // The editor is added last, so with the list docked left and the preview right it fills
        // the remaining middle space.
        Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children = { liste, vorschau, entwurf }
        };
        DockPanel.SetDock(liste, Dock.Left);
        DockPanel.SetDock(vorschau, Dock.Right);
    }

    private static TextBlock Klein(string text) =>
        new() { Text = text, Foreground = (Brush)Application.Current.FindResource("MutedBrush"), FontSize = 11 };

    /// <summary>
    /// Loads v into all controls and enables them only when v is not null; Vorschau runs after
    /// _setzt is lowered again.
    /// </summary>
    private void Waehlen(Terminvorlage? v)
    {
        _gewaehlt = v;
        _setzt = true;
        try
        {
            _liste.SelectedItem = v;
            _name.Text = v?.Name ?? string.Empty;
            _titel.Text = v?.Titel ?? string.Empty;
            _text.Text = v?.Text ?? string.Empty;
            _vorgabe.IsChecked = v?.Vorgabe == true;
            foreach (var element in new UIElement[] { _name, _titel, _text, _vorgabe })
                element.IsEnabled = v != null;
        }
        finally { _setzt = false; }
        Vorschau();
    }

    private void Hinzufuegen(Terminvorlage v)
    {
        Vorlagen.Add(v);
        // List<T> raises no change notifications, so the ListBox must be told to redraw after the
        // add.
        _liste.Items.Refresh();
        Waehlen(v);
        // Focusing the name and selecting it lets the user type over the new template's name at
        // once.
        _name.Focus();
        _name.SelectAll();
    }

    private void Loeschen()
    {
        if (_gewaehlt == null) return;
        // The last template cannot be deleted; the warning shares the preview's warning line and
        // is replaced the next time Vorschau runs.
        if (Vorlagen.Count == 1)
        {
            _warnung.Text = Sprache.T("Eine Vorlage muss bleiben.");
            return;
        }
        Vorlagen.Remove(_gewaehlt);
        // VorgabeRichten runs over the reduced list, as it does after a click on the Vorgabe box.
        Planablage.VorgabeRichten(Vorlagen);
        _liste.Items.Refresh();
        // After a deletion the first remaining template becomes selected.
        Waehlen(Vorlagen.FirstOrDefault());
    }

    private void Einfuegen(string platzhalter)
    {
        if (_gewaehlt == null) return;
        var feld = _zuletzt;
        var stelle = feld.CaretIndex;
        // Setting Text fires TextChanged, which stores the new text in the template and refreshes
        // the preview. Example: caret at 5 and a 7-character placeholder put the caret at 12 after
        // the insert.
        feld.Text = feld.Text.Insert(stelle, platzhalter);
        feld.CaretIndex = stelle + platzhalter.Length;
        feld.Focus();
    }

    /// <summary>Wendet die Platzhalter auf unseren Beispieltermin an und prüft auf unbekannte.</summary>
    private void Vorschau()
    {
        if (_gewaehlt == null)
        {
            _vorschauTitel.Text = _vorschauText.Text = _warnung.Text = string.Empty;
            return;
        }
        // A fresh copy per run means the stored example itself is never handed to Einsetzen.
        var beispiel = _beispiel.Kopie();
        _vorschauTitel.Text = Platzhalter.Einsetzen(_gewaehlt.Titel, beispiel, _faden, _anzahl);
        _vorschauText.Text = Platzhalter.Einsetzen(_gewaehlt.Text, beispiel, _faden, _anzahl);
        // Title and text are checked together, joined by a space, so unknown names from either
        // field appear in one warning; an empty result clears any earlier message.
        var unbekannte = Platzhalter.Unbekannte(_gewaehlt.Titel + " " + _gewaehlt.Text);
        _warnung.Text = unbekannte.Count > 0
            ? Sprache.T("⚠ unbekannt: {0}", string.Join(" ", unbekannte))
            : string.Empty;
    }
}
