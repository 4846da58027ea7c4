using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RoterFaden.Gliederung;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

/// <summary>Der Punkt, der gerade gezeigt wird, und was für sein Livebild aufgenommen wird.</summary>
public sealed class Praesentation
{
    public Punkt? Punkt { get; set; }

    /// <summary>Das zuletzt gefundene Fenster: es gewinnt, solange es passt.</summary>
    nint _zuletzt;

    byte[] _puffer = [];

    /// <summary>Nimmt das Livebild des gezeigten Punktes auf; null, wenn er keines hat oder die Quelle fehlt.</summary>
    public BitmapSource? Aufnehmen()
    {
        if (Punkt?.Live is not { NeuEinrichten: false } live || Rahmen(live) is not { Leer: false } r) return null;
        if (!Bildschirm.Aufnehmen(r, ref _puffer)) return null;
        Zwischenablagebild.UnbenutztenAlphaReparieren(_puffer);
        return BitmapSource.Create(r.Breite, r.Hoehe, 96, 96, PixelFormats.Bgra32, null, _puffer, r.Breite * 4);
    }

    Bildschirm.Rechteck? Rahmen(Livequelle live)
    {
        if (live.Art == "bildschirm" || live.Art == "bereich" && !live.AmFenster)
        {
            var schirme = Bildschirm.Bildschirme();
            if (live.Bildschirm < 0 || live.Bildschirm >= schirme.Count) return null;
            var schirm = schirme[live.Bildschirm];
            return live.Art == "bildschirm" ? schirm : Bereich(live, schirm);
        }
        if (Bildschirm.Finden(live, _zuletzt) is not { } fenster) return null;
        _zuletzt = fenster.Kennung;
        return live.Art == "fenster" ? Bildschirm.Ausschnitt(fenster) : Bereich(live, Bildschirm.Rahmen(fenster.Kennung));
    }

    static Bildschirm.Rechteck Bereich(Livequelle live, Bildschirm.Rechteck von) =>
        new(von.Links + live.X, von.Oben + live.Y, von.Links + live.X + live.Breite, von.Oben + live.Y + live.Hoehe);
}

/// <summary>Das Fenster für das Publikum: auf dem zweiten Bildschirm, wo es einen gibt.</summary>
public sealed class Praesentationsfenster : Window
{
    readonly TextBlock _text = Uebersetzer.OhneUebersetzung(new TextBlock
    {
        FontSize = 40, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(48, 36, 48, 24),
    });
    readonly Image _bild = new() { Stretch = Stretch.Uniform, Margin = new Thickness(48, 0, 48, 36) };

    public Praesentationsfenster(Window haupt)
    {
        Title = Sprache.T("Präsentation");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (Brush)Application.Current.FindResource("BgBrush");
        _text.Foreground = (Brush)Application.Current.FindResource("TextBrush");
        var flaeche = new DockPanel();
        DockPanel.SetDock(_text, Dock.Top);
        flaeche.Children.Add(_text);
        flaeche.Children.Add(_bild);
        Content = flaeche;

        // With one screen it stays a window beside the main one; with more it fills the first other screen.
        var schirme = Bildschirm.Bildschirme();
        var mitte = haupt.PointToScreen(new Point(haupt.ActualWidth / 2, haupt.ActualHeight / 2));
        if (schirme.FirstOrDefault(s => !s.Enthaelt((int)mitte.X, (int)mitte.Y)) is not { Leer: false } ziel)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            Width = 960; Height = 540;
            return;
        }
        // Screens come in device pixels; the window is placed in device-independent units.
        var umrechnen = PresentationSource.FromVisual(haupt)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
        var oben = umrechnen.Transform(new Point(ziel.Links, ziel.Oben));
        var unten = umrechnen.Transform(new Point(ziel.Rechts, ziel.Unten));
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = oben.X; Top = oben.Y; Width = unten.X - oben.X; Height = unten.Y - oben.Y;
        Loaded += (_, _) => WindowState = WindowState.Maximized;
    }

    /// <summary>Der Text des Punktes und sein erstes Bild; das Livebild kommt mit jedem Takt.</summary>
    public void Zeigen(string text, string? bild)
    {
        _text.Text = text;
        _bild.Source = null;
        if (bild is not null) _bild.Source = Laden(bild);
    }

    /// <summary>Ein Bild von der Platte, ohne die Datei offen zu halten; null, wenn es fehlt oder unlesbar ist.</summary>
    internal static BitmapImage? Laden(string datei, int breite = 0)
    {
        if (!File.Exists(datei)) return null;
        try
        {
            var bild = new BitmapImage();
            bild.BeginInit();
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.DecodePixelWidth = breite;
            bild.UriSource = new Uri(datei);
            bild.EndInit();
            return bild;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException) { return null; }
    }

    public void Livebild(BitmapSource bild) => _bild.Source = bild;
}

/// <summary>Die kleine Leiste des Vortragenden: der Punkt, Weiter, Pause, Zurücksetzen und die Uhr.</summary>
public sealed class Steuerflaeche : Window
{
    public TextBlock Punkt { get; } = Uebersetzer.OhneUebersetzung(new TextBlock
        { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 360, VerticalAlignment = VerticalAlignment.Center });
    public Button Weiter { get; } = new() { Content = Sprache.T("Weiter ▶"), Margin = new Thickness(10, 0, 0, 0) };
    public System.Windows.Controls.Primitives.ToggleButton Pause { get; } = new() { Content = Sprache.T("Pause"), Margin = new Thickness(6, 0, 0, 0) };
    public Button Zuruecksetzen { get; } = new() { Content = Sprache.T("Uhr zurück"), Margin = new Thickness(6, 0, 0, 0) };
    public TextBlock Satz { get; } = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    public Steuerflaeche()
    {
        Title = Sprache.T("Steuerung");
        Topmost = true;
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Background = (Brush)Application.Current.FindResource("TileBrush");
        Foreground = Punkt.Foreground = (Brush)Application.Current.FindResource("TextBrush");
        Weiter.Style = (Style)Application.Current.FindResource("Hauptknopf");
        Satz.Foreground = (Brush)Application.Current.FindResource("MutedBrush");
        Content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10),
            Children = { Punkt, Weiter, Pause, Zuruecksetzen, Satz } };
    }
}
