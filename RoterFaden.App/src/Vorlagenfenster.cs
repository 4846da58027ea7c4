using System.Linq;
using System.Windows.Media;
using RoterFaden.Gliederung;
using RoterFaden.Planung;
using RoterFaden.Sprachen;
using WpfBrushes = System.Windows.Media.Brushes;

namespace RoterFaden.App;

/// <summary>Die Terminvorlagen bearbeiten.</summary>
public sealed class Vorlagenfenster : System.Windows.Window
{
    private readonly Termin _beispiel;
    private readonly Faden _faden;
    private readonly int _anzahl;

    private readonly System.Windows.Controls.ListBox _liste;
    private readonly System.Windows.Controls.TextBox _name;
    private readonly System.Windows.Controls.CheckBox _vorgabe;
    private readonly System.Windows.Controls.TextBox _titel;
    private readonly System.Windows.Controls.TextBox _text;
    private readonly System.Windows.Controls.TextBlock _vorschauTitel, _vorschauText, _warnung;
    private Terminvorlage? _gewaehlt;
    private System.Windows.Controls.TextBox _zuletzt;
    private bool _setzt;

    public System.Collections.Generic.List<Terminvorlage> Vorlagen { get; }

    public Vorlagenfenster(System.Collections.Generic.List<Terminvorlage> vorlagen,
                           Termin beispiel, Faden faden, int anzahl)
    {
        _liste = new System.Windows.Controls.ListBox
        {
            Background = WpfBrushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0)
        };
        _name = new System.Windows.Controls.TextBox { FontSize = 14, ToolTip = Sprache.T("Name der Vorlage") };
        _vorgabe = new System.Windows.Controls.CheckBox
        {
            Content = Sprache.T("Vorgabe"),
            Margin = new System.Windows.Thickness(12, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = Sprache.T("Neue Termine bekommen diese Vorlage")
        };
        _titel = new System.Windows.Controls.TextBox();
        _text = new System.Windows.Controls.TextBox
        {
            AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, VerticalContentAlignment = System.Windows.VerticalAlignment.Top
        };
        _vorschauTitel = Uebersetzer.OhneUebersetzung(new System.Windows.Controls.TextBlock
            { FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) });
        _vorschauText = Uebersetzer.OhneUebersetzung(new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap });
        _warnung = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        var anwendung = System.Windows.Application.Current;
        // The window edits copies of the passed templates, so changes reach the caller only
        // through Vorlagen and never through the objects it handed in.
        Vorlagen = vorlagen.Select(v => new Terminvorlage { Kennung = v.Kennung, Name = v.Name, Titel = v.Titel, Text = v.Text, Vorgabe = v.Vorgabe }).ToList();
        _beispiel = beispiel; _faden = faden; _anzahl = anzahl;
        // Until title or text has had focus, placeholders go into the text box.
        _zuletzt = _text;

        Title = Sprache.T("Vorlagen");
        Width = 1180; Height = 700; MinWidth = 900; MinHeight = 480;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        Background = (Brush)anwendung.FindResource("BgBrush");
        Foreground = (Brush)anwendung.FindResource("TextBrush");
        _vorgabe.Foreground = (Brush)anwendung.FindResource("TextBrush");
        _warnung.Foreground = (Brush)anwendung.FindResource("WarnBrush");

        // Liste links mit NEU, KOPIEREN und LÖSCHEN.
        var liste = new System.Windows.Controls.DockPanel { Width = 220, Margin = new System.Windows.Thickness(0, 0, 14, 0) };
        var neu = new System.Windows.Controls.Button { Content = Sprache.T("+ Vorlage"), Style = (System.Windows.Style)anwendung.FindResource("Hauptknopf"), Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        neu.Click += (_, _) => Hinzufuegen(Terminvorlage.Neu());
        System.Windows.Controls.DockPanel.SetDock(neu, System.Windows.Controls.Dock.Top);
        liste.Children.Add(neu);

        var knoepfe = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        knoepfe.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        knoepfe.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var kopieren = new System.Windows.Controls.Button { Content = Sprache.T("Kopieren"), Margin = new System.Windows.Thickness(0, 0, 3, 0) };
        kopieren.Click += (_, _) => { if (_gewaehlt != null) Hinzufuegen(_gewaehlt.Kopie()); };
        var loeschen = new System.Windows.Controls.Button { Content = Sprache.T("Löschen"), Margin = new System.Windows.Thickness(3, 0, 0, 0) };
        loeschen.Click += (_, _) => Loeschen();
        System.Windows.Controls.Grid.SetColumn(loeschen, 1);
        knoepfe.Children.Add(kopieren); knoepfe.Children.Add(loeschen);
        System.Windows.Controls.DockPanel.SetDock(knoepfe, System.Windows.Controls.Dock.Bottom);
        liste.Children.Add(knoepfe);
        _liste.SelectionChanged += (_, _) => { if (!_setzt && _liste.SelectedItem is Terminvorlage v) Waehlen(v); };
        liste.Children.Add(_liste);

        // Entwurf in der Mitte.
        var entwurf = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 14, 0) };
        var namenzeile = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        System.Windows.Controls.DockPanel.SetDock(_vorgabe, System.Windows.Controls.Dock.Right);
        namenzeile.Children.Add(_vorgabe);
        namenzeile.Children.Add(_name);
        System.Windows.Controls.DockPanel.SetDock(namenzeile, System.Windows.Controls.Dock.Top);
        entwurf.Children.Add(namenzeile);
        var titelKopf = Klein(Sprache.T("Titel"));
        System.Windows.Controls.DockPanel.SetDock(titelKopf, System.Windows.Controls.Dock.Top);
        entwurf.Children.Add(titelKopf);
        _titel.Margin = new System.Windows.Thickness(0, 2, 0, 10);
        System.Windows.Controls.DockPanel.SetDock(_titel, System.Windows.Controls.Dock.Top);
        entwurf.Children.Add(_titel);
        var platzhalterKnoepfe = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        foreach (var (name, erklaerung) in Platzhalter.Alle)
        {
            // A button that can't take focus leaves focus and caret in the last edited box, so
            // Einfuegen inserts where the user was typing.
            var knopf = new System.Windows.Controls.Button { Content = name, Padding = new System.Windows.Thickness(8, 2, 8, 2), Margin = new System.Windows.Thickness(0, 0, 6, 6), ToolTip = erklaerung, Focusable = false };
            knopf.Click += (_, _) => Einfuegen(name);
            platzhalterKnoepfe.Children.Add(knopf);
        }
        System.Windows.Controls.DockPanel.SetDock(platzhalterKnoepfe, System.Windows.Controls.Dock.Bottom);
        entwurf.Children.Add(platzhalterKnoepfe);
        var textKopf = Klein(Sprache.T("Text"));
        System.Windows.Controls.DockPanel.SetDock(textKopf, System.Windows.Controls.Dock.Top);
        entwurf.Children.Add(textKopf);
        _text.Margin = new System.Windows.Thickness(0, 2, 0, 0);
        entwurf.Children.Add(_text);

        // Vorschau rechts.
        var vorschau = new System.Windows.Controls.DockPanel { Width = 380 };
        var kopf = Klein(Sprache.T("Vorschau · {0}", Sprache.Zeit(_beispiel.Beginn, "dd.MM.yyyy HH:mm", "MMM d, yyyy HH:mm")));
        System.Windows.Controls.DockPanel.SetDock(kopf, System.Windows.Controls.Dock.Top);
        vorschau.Children.Add(kopf);
        var blatt = new System.Windows.Controls.StackPanel();
        blatt.Children.Add(_vorschauTitel);
        blatt.Children.Add(_vorschauText);
        blatt.Children.Add(_warnung);
        vorschau.Children.Add(new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)anwendung.FindResource("TileBrush"),
            CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(12),
            Margin = new System.Windows.Thickness(0, 2, 0, 0),
            Child = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = blatt }
        });

        // Jeder Tastendruck aktualisiert die Anzeige sofort.
        _name.TextChanged += (_, _) => { if (!_setzt && _gewaehlt != null) { _gewaehlt.Name = _name.Text; _liste.Items.Refresh(); } };
        // Title and text edits go straight into the selected template and rebuild the preview on
        // each keystroke.
        _titel.TextChanged += (_, _) => { if (!_setzt && _gewaehlt != null) { _gewaehlt.Titel = _titel.Text; Vorschau(); } };
        _text.TextChanged += (_, _) => { if (!_setzt && _gewaehlt != null) { _gewaehlt.Text = _text.Text; Vorschau(); } };
        // The last focused box is the insertion target, and it stays so when focus moves
        // elsewhere.
        _titel.GotFocus += (_, _) => _zuletzt = _titel;
        _text.GotFocus += (_, _) => _zuletzt = _text;
        _vorgabe.Click += (_, _) =>
        {
            if (_gewaehlt == null) return;
            foreach (var v in Vorlagen)
                v.Vorgabe = ReferenceEquals(v, _gewaehlt) && _vorgabe.IsChecked == true;
            // VorgabeRichten may change the flags again, so the checkbox is set from the result
            // rather than from the click.
            Planablage.VorgabeRichten(Vorlagen);
            _vorgabe.IsChecked = _gewaehlt.Vorgabe;
        };

        _liste.ItemsSource = Vorlagen;
        // Opens on the template the sample appointment uses, otherwise on the first one. With an
        // empty list nothing is selected and the edit fields are disabled.
        Waehlen(Vorlagen.FirstOrDefault(v => v.Kennung == beispiel.Vorlage) ?? Vorlagen.FirstOrDefault());

        // A DockPanel gives its last child the remaining space. So entwurf comes last and fills
        // the middle between the fixed-width list and preview.
        Content = new System.Windows.Controls.DockPanel
        {
            Margin = new System.Windows.Thickness(16),
            Children = { liste, vorschau, entwurf }
        };
        System.Windows.Controls.DockPanel.SetDock(liste, System.Windows.Controls.Dock.Left);
        System.Windows.Controls.DockPanel.SetDock(vorschau, System.Windows.Controls.Dock.Right);
    }

    private static System.Windows.Controls.TextBlock Klein(string text) =>
        new() { Text = text, Foreground = (Brush)System.Windows.Application.Current.FindResource("MutedBrush"), FontSize = 11 };

    private void Waehlen(Terminvorlage? v)
    {
        _gewaehlt = v;
        // Writing the fields below fires TextChanged and SelectionChanged, and this flag makes
        // those handlers skip. Without it, setting SelectedItem would call Waehlen again, and each
        // field change would write back and rebuild the preview separately.
        _setzt = true;
        try
        {
            _liste.SelectedItem = v;
            _name.Text = v?.Name ?? string.Empty;
            _titel.Text = v?.Titel ?? string.Empty;
            _text.Text = v?.Text ?? string.Empty;
            _vorgabe.IsChecked = v?.Vorgabe == true;
            foreach (System.Windows.UIElement element in new System.Windows.UIElement[] { _name, _titel, _text, _vorgabe })
                element.IsEnabled = v != null;
        }
        finally { _setzt = false; }
        // The preview is built once after all fields are filled, outside the guarded block.
        Vorschau();
    }

    private void Hinzufuegen(Terminvorlage v)
    {
        Vorlagen.Add(v);
        // A plain List raises no change events, so the ListBox has to be told to reload.
        _liste.Items.Refresh();
        Waehlen(v);
        // The name is focused and selected so the user can type over it at once.
        _name.Focus();
        _name.SelectAll();
    }

    private void Loeschen()
    {
        if (_gewaehlt == null) return;
        // At least one template always remains. The warning is overwritten the next time the
        // preview is built.
        if (Vorlagen.Count == 1)
        {
            _warnung.Text = Sprache.T("Eine Vorlage muss bleiben.");
            return;
        }
        Vorlagen.Remove(_gewaehlt);
        // Removing the template that had Vorgabe set can leave none marked, so the flags are
        // adjusted after the removal.
        Planablage.VorgabeRichten(Vorlagen);
        _liste.Items.Refresh();
        // After a deletion the first remaining template is selected.
        Waehlen(Vorlagen.FirstOrDefault());
    }

    private void Einfuegen(string platzhalter)
    {
        if (_gewaehlt == null) return;
        var feld = _zuletzt;
        // Inserts at the caret and moves the caret past the insert. For example, caret 5 and a
        // 3-character placeholder give caret 8.
        var stelle = feld.CaretIndex;
        feld.Text = feld.Text.Insert(stelle, platzhalter);
        feld.CaretIndex = stelle + platzhalter.Length;
        feld.Focus();
    }

    /// <summary>Wendet die Platzhalter auf unseren Beispieltermin an und prüft auf unbekannte.</summary>
    private void Vorschau()
    {
        if (_gewaehlt == null)
        {
            // With no selection the preview and any warning are cleared.
            _vorschauTitel.Text = _vorschauText.Text = _warnung.Text = string.Empty;
            return;
        }
        // Placeholders are filled in on a copy, so the sample held by the window stays as it was
        // passed in.
        var beispiel = _beispiel.Kopie();
        _vorschauTitel.Text = Platzhalter.Einsetzen(_gewaehlt.Titel, beispiel, _faden, _anzahl);
        _vorschauText.Text = Platzhalter.Einsetzen(_gewaehlt.Text, beispiel, _faden, _anzahl);
        // Title and text are joined with a space, so a placeholder cannot seem to span the end of
        // the title and the start of the text.
        var unbekannte = Platzhalter.Unbekannte(_gewaehlt.Titel + " " + _gewaehlt.Text);
        _warnung.Text = unbekannte.Count > 0
            ? Sprache.T("⚠ unbekannt: {0}", string.Join(" ", unbekannte))
            : string.Empty;
    }
}
