using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RoterFaden.Gliederung;
using RoterFaden.Planung;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

public partial class MainWindow
{
    static Button Knopf(string text, RoutedEventHandler klick, bool haupt, string? tooltip)
    {
        // Not focusable, so a click does not first take focus from a field and rebuild the panel under it.
        var knopf = new Button { Content = text, ToolTip = tooltip, Padding = new Thickness(10, 4, 10, 4), Focusable = false };
        if (haupt) knopf.Style = (Style)Application.Current.FindResource("Hauptknopf");
        knopf.Click += klick;
        return knopf;
    }

    static UIElement Zwei(Button a, Button b)
    {
        a.Margin = new Thickness(0, 0, 3, 0);
        b.Margin = new Thickness(3, 0, 0, 0);
        return new UniformGrid { Columns = 2, Children = { a, b } };
    }

    static Brush Pinsel(string name) => (Brush)Application.Current.FindResource(name);

    static TextBlock Leer(string text) =>
        new() { Text = text, Foreground = Pinsel("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    static TextBlock Kopf(string text) => new() { Text = text, Style = (Style)Application.Current.FindResource("Klein"), Margin = new Thickness(0, 10, 0, 2) };

    // ========= Empfängerlisten =================================

    void ListenSpeichern()
    {
        try { _planablage.ListenSpeichern(_listen); }
        catch (Exception ex) { Melden(Sprache.T("Listen nicht gespeichert: {0}", ex.Message)); }
    }

    /// <summary>Links die Listen, rechts die gewählte mit ihren Einträgen und dem Feld zum Einfügen.</summary>
    void ListenZeigen()
    {
        if (_liste is null || !_listen.Contains(_liste)) _liste = _listen.FirstOrDefault();

        var dock = new DockPanel();
        var neu = Knopf(Sprache.T("+ Liste"), (_, _) =>
        {
            _liste = new Empfaengerliste();
            _listen.Add(_liste);
            ListenSpeichern();
            ListenZeigen();
            Melden(Sprache.T("Neue Liste — Adressen rechts einfügen."));
        }, true, null);
        DockPanel.SetDock(neu, Dock.Top);
        dock.Children.Add(neu);
        var loeschen = Knopf(Sprache.T("Löschen"), (_, _) => ListeLoeschen(), false, null);
        loeschen.Margin = new Thickness(0, 10, 0, 0);
        DockPanel.SetDock(loeschen, Dock.Bottom);
        dock.Children.Add(loeschen);

        var listen = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 10, 0, 0) };
        foreach (var l in _listen)
        {
            var zeile = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            zeile.Children.Add(new TextBlock { Text = l.Name.Length > 0 ? l.Name : Sprache.T("(ohne Namen)"), FontWeight = FontWeights.SemiBold, Foreground = Pinsel("TextBrush") });
            zeile.Children.Add(new TextBlock { Text = Sprache.T("{0} Einträge", l.Eintraege.Count), Style = (Style)FindResource("Klein") });
            var item = Uebersetzer.OhneUebersetzung(new ListBoxItem { Content = zeile, Tag = l });
            listen.Items.Add(item);
            if (ReferenceEquals(l, _liste)) listen.SelectedItem = item;
        }
        listen.SelectionChanged += (_, _) =>
        {
            if (listen.SelectedItem is not ListBoxItem { Tag: Empfaengerliste l } || ReferenceEquals(l, _liste)) return;
            _liste = l;
            ListenZeigen();
        };
        dock.Children.Add(listen);
        PlanLinks.Content = dock;
        PlanRechts.Content = _liste is null ? Leer(Sprache.T("Noch keine Liste — links «+ Liste».")) : ListeBauen(_liste);
    }

    void ListeLoeschen()
    {
        if (_liste is null) return;
        if (MessageBox.Show(this, Sprache.T("Liste «{0}» mit {1} Einträgen löschen?", _liste.Name, _liste.Eintraege.Count),
                Sprache.T("Liste löschen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _listen.Remove(_liste);
        _liste = null;
        ListenSpeichern();
        ListenZeigen();
    }

    UIElement ListeBauen(Empfaengerliste liste)
    {
        var dock = new DockPanel();
        var name = Uebersetzer.OhneUebersetzung(new TextBox { Text = liste.Name, FontSize = 18, ToolTip = Sprache.T("Name der Liste") });
        name.TextChanged += (_, _) => { liste.Name = name.Text; ListenSpeichern(); };
        name.LostKeyboardFocus += (_, _) => { if (PlanRechts.IsKeyboardFocusWithin is false) ListenZeigen(); };
        DockPanel.SetDock(name, Dock.Top);
        dock.Children.Add(name);

        var einfuegen = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var feld = Uebersetzer.OhneUebersetzung(new TextBox { AcceptsReturn = true, AcceptsTab = true, Height = 110, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, ToolTip = Sprache.T("Adressen aus einer Mail oder einer Tabelle hier einfügen") });
        var aufnehmen = Knopf(Sprache.T("Aufnehmen"), (_, _) => Aufnehmen(liste, feld.Text), true, null);
        aufnehmen.Margin = new Thickness(0, 6, 0, 0);
        aufnehmen.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(aufnehmen, Dock.Bottom);
        einfuegen.Children.Add(aufnehmen);
        einfuegen.Children.Add(feld);
        DockPanel.SetDock(einfuegen, Dock.Bottom);
        dock.Children.Add(einfuegen);

        var eintraege = new StackPanel();
        foreach (var e in liste.Eintraege)
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var weg = Knopf("✕", (_, _) =>
            {
                liste.Eintraege.Remove(e);
                ListenSpeichern();
                ListenZeigen();
                Melden(Sprache.T("«{0}» aus der Liste genommen.", e.Mail));
            }, false, Sprache.T("Aus der Liste nehmen"));
            weg.Padding = new Thickness(6, 0, 6, 0);
            DockPanel.SetDock(weg, Dock.Right);
            zeile.Children.Add(weg);
            zeile.Children.Add(new TextBlock { Text = e.Name, Width = 200, Foreground = Pinsel("TextBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            zeile.Children.Add(new TextBlock { Text = e.Mail, Width = 260, Foreground = Pinsel("TextBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            zeile.Children.Add(new TextBlock { Text = e.Firma, Foreground = Pinsel("MutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            eintraege.Children.Add(zeile);
        }
        if (liste.Eintraege.Count == 0) eintraege.Children.Add(Leer(Sprache.T("Die Liste ist leer — unten Adressen einfügen.")));
        dock.Children.Add(Uebersetzer.OhneUebersetzung(new ScrollViewer { Content = eintraege, Margin = new Thickness(0, 10, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        return dock;
    }

    void Aufnehmen(Empfaengerliste liste, string text)
    {
        var ergebnis = Adressleser.Lesen(text);
        var neu = liste.Aufnehmen(ergebnis.Gefunden);
        if (liste.Name.Length == 0 && ergebnis.Betreff.Length > 0) liste.Name = ergebnis.Betreff;
        ListenSpeichern();
        ListenZeigen();
        Melden(Sprache.T("{0} aufgenommen, {1} schon in der Liste.", neu, ergebnis.Gefunden.Count - neu)
               + (ergebnis.Ungueltig.Count > 0 ? Sprache.T(" ⚠ Ungültig: {0}.", string.Join(", ", ergebnis.Ungueltig)) : string.Empty)
               + (ergebnis.OhneAdresse.Count > 0 ? Sprache.T(" ⚠ Ohne Adresse: {0}.", string.Join(", ", ergebnis.OhneAdresse)) : string.Empty));
    }

    // ========= Termin-Formular =================================

    UIElement TerminFormularBauen(Termin termin)
    {
        var empfaenger = termin.Empfaenger(_listen);
        var blatt = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };

        blatt.Children.Add(Kopf(Sprache.T("Training")));
        var training = Uebersetzer.OhneUebersetzung(new ComboBox { ItemsSource = _trainings.Select(f => f.Titel).ToList(), SelectedItem = termin.Training });
        training.SelectionChanged += (_, _) =>
        {
            if (_planSetzt || training.SelectedItem is not string titel) return;
            termin.Training = titel;
            TerminGeaendert(formularNeu: true);
        };
        blatt.Children.Add(training);

        var zeit = new WrapPanel();
        var datum = new DatePicker { SelectedDate = termin.Beginn.Date, Language = System.Windows.Markup.XmlLanguage.GetLanguage(Kultur.IetfLanguageTag), Width = 160 };
        datum.SelectedDateChanged += (_, _) =>
        {
            if (_planSetzt || datum.SelectedDate is not { } tag) return;
            termin.Beginn = tag.Date + termin.Beginn.TimeOfDay;
            TerminGeaendert(formularNeu: true);
        };
        var beginn = Feld(termin.Beginn.ToString("HH:mm", Kultur), 70, text =>
        {
            if (!TimeSpan.TryParse(text, Kultur, out var uhrzeit) || uhrzeit < TimeSpan.Zero || uhrzeit.TotalDays >= 1) return false;
            termin.Beginn = termin.Beginn.Date + uhrzeit;
            return true;
        }, formularNeu: true);
        var dauer = Feld(termin.DauerMinuten.ToString(Kultur), 60, text =>
        {
            if (!int.TryParse(text, NumberStyles.Integer, Kultur, out var minuten) || minuten <= 0) return false;
            termin.DauerMinuten = minuten;
            return true;
        });
        zeit.Children.Add(Spalte(Sprache.T("Datum"), datum));
        zeit.Children.Add(Spalte(Sprache.T("Beginn"), beginn));
        zeit.Children.Add(Spalte(Sprache.T("Minuten"), dauer));
        blatt.Children.Add(zeit);

        blatt.Children.Add(Kopf(Sprache.T("Empfängerlisten")));
        foreach (var l in _listen)
        {
            var wahl = Uebersetzer.OhneUebersetzung(new CheckBox { Content = $"{l.Name} ({l.Eintraege.Count})", IsChecked = termin.Listen.Contains(l.Kennung),
                Focusable = false, Foreground = Pinsel("TextBrush"), Margin = new Thickness(0, 2, 0, 2) });
            wahl.Click += (_, _) =>
            {
                termin.Listen.Remove(l.Kennung);
                if (wahl.IsChecked == true) termin.Listen.Add(l.Kennung);
                TerminGeaendert();
            };
            blatt.Children.Add(wahl);
        }
        if (_listen.Count == 0) blatt.Children.Add(Leer(Sprache.T("Noch keine Empfängerliste.")));
        blatt.Children.Add(Kopf(Sprache.T("Einzelne Adressen")));
        blatt.Children.Add(Feld(termin.Einzeladressen, double.NaN, text => { termin.Einzeladressen = text; return true; }));
        blatt.Children.Add(new TextBlock { Text = Sprache.T("{0} Empfänger", empfaenger.Count), Foreground = Pinsel("TextBrush"), Margin = new Thickness(0, 4, 0, 0) });

        blatt.Children.Add(Kopf(Sprache.T("Vorlage")));
        var vorlage = new ComboBox { ItemsSource = _vorlagen, SelectedItem = _vorlagen.FirstOrDefault(v => v.Kennung == termin.Vorlage), Width = 240 };
        vorlage.SelectionChanged += (_, _) =>
        {
            if (_planSetzt || vorlage.SelectedItem is not Terminvorlage v) return;
            termin.Vorlage = v.Kennung;
            TerminGeaendert();
        };
        var vorlagen = Knopf(Sprache.T("Vorlagen…"), (_, _) => VorlagenBearbeiten(termin), false, null);
        var nochmal = Knopf(Sprache.T("Aus der Vorlage"), (_, _) => { AusVorlage(termin); TerminGeaendert(); }, false,
            Sprache.T("Titel und Text wieder aus der Vorlage füllen"));
        vorlagen.Margin = nochmal.Margin = new Thickness(6, 0, 0, 0);
        blatt.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { vorlage, vorlagen, nochmal } });

        blatt.Children.Add(Kopf(termin.VonHand ? Sprache.T("Titel (von Hand)") : Sprache.T("Titel")));
        blatt.Children.Add(Feld(termin.Titel, double.NaN, text => { termin.Titel = text; termin.VonHand = true; return true; }));
        blatt.Children.Add(Kopf(termin.VonHand ? Sprache.T("Text (von Hand)") : Sprache.T("Text")));
        var text = Feld(termin.Text, double.NaN, t => { termin.Text = t; termin.VonHand = true; return true; });
        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.MinHeight = 160;
        blatt.Children.Add(text);
        blatt.Children.Add(Kopf(Sprache.T("Link zur Besprechung")));
        blatt.Children.Add(Feld(termin.Link, double.NaN, t => { termin.Link = t.Trim(); return true; }));

        var teams = Knopf(Sprache.T("In Teams öffnen"), (_, _) => InTeamsOeffnen(Gefuellt(termin)), true, null);
        var mail = Knopf(Sprache.T("Per Mail"), (_, _) => PerMail(Gefuellt(termin)), false, null);
        var alles = Knopf(Sprache.T("Alles kopieren"), (_, _) => Kopieren(Terminkopie.Alles(Gefuellt(termin), termin.Empfaenger(_listen))), false,
            Sprache.T("Titel, Zeit, Text und Empfänger in die Zwischenablage"));
        var teilnehmer = Knopf(Sprache.T("Empfänger kopieren"), (_, _) => Kopieren(Terminkopie.Teilnehmer(termin.Empfaenger(_listen))), false, null);
        var knoepfe = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var k in new[] { teams, mail, alles, teilnehmer })
        {
            k.Margin = new Thickness(0, 0, 6, 6);
            knoepfe.Children.Add(k);
        }
        blatt.Children.Add(knoepfe);
        if (termin.InTeamsGeoeffnet is { } inTeams)
            blatt.Children.Add(Leer(Sprache.T("In Teams geöffnet: {0}", Sprache.Zeit(inTeams, "dd.MM.yyyy HH:mm", "MMM d, yyyy HH:mm"))));
        if (termin.PerMailGeoeffnet is { } perMail)
            blatt.Children.Add(Leer(Sprache.T("Als Mail geöffnet: {0}", Sprache.Zeit(perMail, "dd.MM.yyyy HH:mm", "MMM d, yyyy HH:mm"))));

        return new ScrollViewer { Content = blatt, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Ein Feld, das jeden Tastendruck in den Termin schreibt und beim Verlassen <see cref="TerminGeaendert"/> ruft.
    /// Was sich nicht lesen lässt, wird rot umrandet und nicht übernommen.</summary>
    TextBox Feld(string wert, double breite, Func<string, bool> setzen, bool formularNeu = false)
    {
        var feld = Uebersetzer.OhneUebersetzung(new TextBox { Text = wert, Width = breite });
        var geaendert = false;
        feld.TextChanged += (_, _) =>
        {
            if (_planSetzt) return;
            var gelesen = setzen(feld.Text);
            feld.BorderBrush = gelesen ? SystemColors.ControlDarkBrush : Pinsel("WarnBrush");
            geaendert |= gelesen;
        };
        feld.LostKeyboardFocus += (_, _) => { if (geaendert) { geaendert = false; TerminGeaendert(formularNeu); } };
        feld.KeyDown += (_, e) => { if (e.Key == Key.Enter && !feld.AcceptsReturn && geaendert) { geaendert = false; TerminGeaendert(formularNeu); } };
        return feld;
    }

    static StackPanel Spalte(string kopf, UIElement inhalt) =>
        new() { Margin = new Thickness(0, 0, 12, 0), Children = { Kopf(kopf), inhalt } };

    void VorlagenBearbeiten(Termin termin)
    {
        var fenster = new Vorlagenfenster(_vorlagen, termin, FadenVon(termin) ?? new Faden { Titel = termin.Training },
            termin.Empfaenger(_listen).Count) { Owner = this };
        fenster.ShowDialog();
        _vorlagen = fenster.Vorlagen;
        try { _planablage.VorlagenSpeichern(_vorlagen); }
        catch (Exception ex) { Melden(Sprache.T("Vorlagen nicht gespeichert: {0}", ex.Message)); }
        TerminGeaendert();
    }

    /// <summary>Titel und Text, wie die Vorlage sie jetzt füllt; von Hand geschriebene bleiben.</summary>
    Termin Gefuellt(Termin termin)
    {
        if (!termin.VonHand) AusVorlage(termin);
        return termin;
    }

    void InTeamsOeffnen(Termin termin)
    {
        static string Zeit(DateTime t) => Uri.EscapeDataString(new DateTimeOffset(t).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
        var adresse = "https://teams.microsoft.com/l/meeting/new?subject=" + Uri.EscapeDataString(termin.Titel)
            + "&startTime=" + Zeit(termin.Beginn) + "&endTime=" + Zeit(termin.Ende)
            + "&content=" + Uri.EscapeDataString(termin.Text)
            + "&attendees=" + Uri.EscapeDataString(string.Join(",", termin.Empfaenger(_listen).Select(e => e.Mail)));
        if (!Aufrufen(adresse)) return;
        termin.InTeamsGeoeffnet = DateTime.Now;
        TerminGeaendert();
    }

    void PerMail(Termin termin)
    {
        var adresse = "mailto:" + string.Join(";", termin.Empfaenger(_listen).Select(e => Uri.EscapeDataString(e.Mail)))
            + "?subject=" + Uri.EscapeDataString(termin.Titel)
            + "&body=" + Uri.EscapeDataString(Terminkopie.Zeit(termin) + "\r\n\r\n" + termin.Text);
        if (!Aufrufen(adresse)) return;
        termin.PerMailGeoeffnet = DateTime.Now;
        TerminGeaendert();
    }

    bool Aufrufen(string adresse)
    {
        try
        {
            Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Melden(Sprache.T("Liess sich nicht öffnen: {0}", ex.Message));
            return false;
        }
    }

    void Kopieren(string text)
    {
        Clipboard.SetText(text);
        Melden(Sprache.T("In der Zwischenablage."));
    }
}
