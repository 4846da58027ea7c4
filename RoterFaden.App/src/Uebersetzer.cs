using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RoterFaden.Sprachen;

/// <summary>
/// Bringt die Texte jedes Fensters durch <see cref="Sprache.T"/>, sobald es geladen ist, wo die Oberfläche
/// nicht deutsch ist. Was <see cref="OhneUebersetzung{T}"/> trägt, bleibt samt Inhalt, wie es ist.
/// </summary>
public static class Uebersetzer
{
    private static readonly DependencyProperty UnberuehrtProperty =
        DependencyProperty.RegisterAttached("Unberuehrt", typeof(bool), typeof(Uebersetzer), new PropertyMetadata(false));

    /// <summary>Für Daten der Nutzer: Titel, Namen, Adressen.</summary>
    public static T OhneUebersetzung<T>(T element) where T : DependencyObject
    {
        element.SetValue(UnberuehrtProperty, true);
        return element;
    }

    public static void Einrichten()
    {
        if (Sprache.Deutsch) return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((fenster, _) => Uebersetzen((DependencyObject)fenster)));
    }

    private static void Uebersetzen(DependencyObject element)
    {
        if ((bool)element.GetValue(UnberuehrtProperty)) return;
        switch (element)
        {
            case Window w: w.Title = Sprache.T(w.Title); break;
            // Only text set as a whole; a TextBlock with inlines is reached through its Runs.
            case TextBlock t when t.ReadLocalValue(TextBlock.TextProperty) is string text: t.Text = Sprache.T(text); break;
            case Run r when r.ReadLocalValue(Run.TextProperty) is string text: r.Text = Sprache.T(text); break;
            case HeaderedContentControl h when h.Header is string kopf: h.Header = Sprache.T(kopf); break;
            case ContentControl c when c.Content is string inhalt: c.Content = Sprache.T(inhalt); break;
        }
        if (element is FrameworkElement { ToolTip: string tipp } fe) fe.ToolTip = Sprache.T(tipp);
        foreach (var kind in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToList()) Uebersetzen(kind);
    }
}
