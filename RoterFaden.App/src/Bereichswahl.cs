using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

/// <summary>Eine halbdurchsichtige Fläche über dem Bildschirm unter dem Mauszeiger, auf der man einen
/// Bereich aufzieht. <see cref="Bereich"/> ist danach in Schirmkoordinaten, oder null bei Escape.</summary>
public sealed class Bereichswahl : Window
{
    readonly Bildschirm.Rechteck _schirm;
    readonly Canvas _flaeche = new() { Background = new SolidColorBrush(Color.FromArgb(0x60, 0, 0, 0)) };
    readonly Rectangle _rahmen = new() { Stroke = Brushes.Red, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0, 0)) };
    Point? _anfang;

    public Bildschirm.Rechteck? Bereich { get; private set; }

    public int SchirmNummer { get; }

    public Bereichswahl()
    {
        var (x, y) = Bildschirm.Zeiger();
        var schirme = Bildschirm.Bildschirme();
        SchirmNummer = Math.Max(0, schirme.FindIndex(s => s.Enthaelt(x, y)));
        _schirm = schirme[SchirmNummer];
        Title = Sprache.T("Bereich aufziehen");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        WindowStartupLocation = WindowStartupLocation.Manual;
        _flaeche.Children.Add(new TextBlock { Text = Sprache.T("Bereich mit der Maus aufziehen — Escape bricht ab."),
            Foreground = Brushes.White, FontSize = 18, Margin = new Thickness(24) });
        _flaeche.Children.Add(_rahmen);
        Content = _flaeche;
        SourceInitialized += (_, _) =>
        {
            var umrechnen = PresentationSource.FromVisual(this)!.CompositionTarget.TransformFromDevice;
            var oben = umrechnen.Transform(new Point(_schirm.Links, _schirm.Oben));
            var unten = umrechnen.Transform(new Point(_schirm.Rechts, _schirm.Unten));
            Left = oben.X; Top = oben.Y; Width = unten.X - oben.X; Height = unten.Y - oben.Y;
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        MouseLeftButtonDown += (_, e) => { _anfang = e.GetPosition(_flaeche); CaptureMouse(); };
        MouseMove += (_, e) =>
        {
            if (_anfang is not { } a) return;
            var r = new Rect(a, e.GetPosition(_flaeche));
            Canvas.SetLeft(_rahmen, r.X); Canvas.SetTop(_rahmen, r.Y);
            _rahmen.Width = r.Width; _rahmen.Height = r.Height;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_anfang is not { } a) return;
            ReleaseMouseCapture();
            var zuGeraet = PresentationSource.FromVisual(this)!.CompositionTarget.TransformToDevice;
            var p1 = zuGeraet.Transform(a);
            var p2 = zuGeraet.Transform(e.GetPosition(_flaeche));
            var bereich = new Bildschirm.Rechteck(_schirm.Links + (int)Math.Min(p1.X, p2.X), _schirm.Oben + (int)Math.Min(p1.Y, p2.Y),
                _schirm.Links + (int)Math.Max(p1.X, p2.X), _schirm.Oben + (int)Math.Max(p1.Y, p2.Y));
            Bereich = bereich.Leer ? null : bereich;
            Close();
        };
    }
}
