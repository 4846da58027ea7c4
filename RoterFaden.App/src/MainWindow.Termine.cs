/*
 * Builds the appointment part of the plan view: the left pane lists appointments with buttons to
 * create, copy and delete, and the right pane shows the form for the selected one. Each action
 * follows the same order: change _termine and _termin, save with TermineSpeichern, then rebuild
 * the list with TermineZeigen, which ends by rebuilding the form. Title and text come from a
 * template unless the appointment is flagged VonHand. While the form is being built, _planSetzt is
 * set, and the list's selection handler returns early.
 */
using System.Windows;
using System.Windows.Controls;
using RoterFaden.Gliederung;
using RoterFaden.Planung;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

public partial class MainWindow
{
    // ========= Termine =================================

    private void TermineZeigen()
    {
        var jetzt = DateTime.Now;
        // Past appointments are dropped unless _vergangene is set, and the rest are sorted by
        // start time.
        var liste = _termine.Where(t => _vergangene || !t.Vorbei(jetzt)).OrderBy(t => t.Beginn).ToList();
        // A selection that is still visible is kept. Otherwise the first upcoming appointment is
        // chosen, then the first listed one, and null if the list is empty.
        if (_termin is null || !liste.Contains(_termin))
            _termin = liste.FirstOrDefault(t => !t.Vorbei(jetzt)) ?? liste.FirstOrDefault();

        var dock = new DockPanel();
        var neu = Knopf(Sprache.T("+ Termin"), (_, _) => TerminNeu(), true,
            Sprache.T("Neuer Termin für das zuletzt gewählte Training"));
        neu.HorizontalAlignment = HorizontalAlignment.Stretch;
        DockPanel.SetDock(neu, Dock.Top);
        dock.Children.Add(neu);

        var unten = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var vergangene = new CheckBox { Content = Sprache.T("Vergangene"), IsChecked = _vergangene, Focusable = false,
            Margin = new Thickness(0, 0, 0, 8), Foreground = Pinsel("TextBrush") };
        // Toggling the box rebuilds the whole pane, so the selection is checked again against the
        // new filter.
        vergangene.Click += (_, _) => { _vergangene = vergangene.IsChecked == true; TermineZeigen(); };
        unten.Children.Add(vergangene);
        unten.Children.Add(Zwei(
            Knopf(Sprache.T("Kopieren"), (_, _) => TerminKopieren(), false,
                Sprache.T("Derselbe Termin eine Woche später")),
            Knopf(Sprache.T("Löschen"), (_, _) => TerminLoeschen(), false, null)));
        DockPanel.SetDock(unten, Dock.Bottom);
        dock.Children.Add(unten);

        var termine = new ListBox { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 10, 0, 0) };
        foreach (var t in liste)
        {
            var zeile = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            zeile.Children.Add(new TextBlock { Text = Sprache.Zeit(t.Beginn, "ddd dd.MM. HH:mm", "ddd MMM d, HH:mm"),
                FontWeight = FontWeights.SemiBold, Foreground = t.Vorbei(jetzt) ? Pinsel("MutedBrush") : Pinsel("TextBrush") });
            zeile.Children.Add(new TextBlock { Text = t.Training.Length > 0 ? t.Training : t.Titel,
                Style = (Style)FindResource("Klein"), TextTrimming = TextTrimming.CharacterEllipsis });
            var item = Uebersetzer.OhneUebersetzung(new ListBoxItem { Content = zeile, Tag = t });
            termine.Items.Add(item);
            // The selection is set before the SelectionChanged handler is attached, so it opens no
            // form here. The match is by object identity.
            if (ReferenceEquals(t, _termin)) termine.SelectedItem = item;
        }
        termine.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes while TerminFormular is building the form.
            if (_planSetzt) return;
            if (termine.SelectedItem is not ListBoxItem { Tag: Termin t }) return;
            _termin = t;
            TerminFormular();
        };
        dock.Children.Add(termine);

        PlanLinks.Content = dock;
        // Called directly because the selection made above fired no handler.
        TerminFormular();
    }

    private void TerminNeu()
    {
        var training = _faden ?? _trainings.FirstOrDefault();
        var vorlage = _vorlagen.FirstOrDefault(v => v.Vorgabe) ?? _vorlagen.FirstOrDefault();
        // Starts a week from today at 09:00. The duration comes from the training when it is above
        // zero, otherwise it is 60 minutes: a training duration of 90 gives 90, and 0 gives 60.
        var t = new Termin { Training = training?.Titel ?? "", Beginn = DateTime.Today.AddDays(7).AddHours(9),
            DauerMinuten = training is not null && Platzhalter.Trainingsdauer(training) is > 0 and var dauer ? dauer : 60,
            Vorlage = vorlage?.Kennung ?? "" };
        AusVorlage(t);
        _termine.Add(t); _termin = t;
        TermineSpeichern();
        TermineZeigen();
        Melden(Sprache.T("Neuer Termin — Datum, Empfänger und Text prüfen, dann «In Teams öffnen»."));
    }

    private void TerminKopieren()
    {
        if (_termin is null) return;
        var neu = _termin.Kopie();
        neu.Beginn = _termin.Beginn.AddDays(7);
        // Hand-edited text is copied unchanged. Otherwise it is filled again from the template,
        // with the new Beginn already set.
        if (!neu.VonHand) AusVorlage(neu);
        _termine.Add(neu); _termin = neu;
        TermineSpeichern();
        TermineZeigen();
        Melden(Sprache.T("Kopiert auf {0}.", Sprache.Zeit(neu.Beginn, "dddd dd.MM.yyyy", "dddd, MMMM d, yyyy")));
    }

    private void TerminLoeschen()
    {
        if (_termin is null) return;
        // Only Yes deletes. No, or closing the dialog, leaves the list untouched.
        if (MessageBox.Show(this,
                Sprache.T("Termin «{0}» am {1} löschen?\n\nIn Teams bleibt alles, wie es ist.",
                    _termin.Titel, Sprache.Zeit(_termin.Beginn, "dd.MM.yyyy", "MMM d, yyyy")),
                Sprache.T("Termin löschen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _termine.Remove(_termin); _termin = null;
        TermineSpeichern();
        TermineZeigen();
    }

    private void AusVorlage(Termin t)
    {
        // The template is chosen in this order: the matching Kennung, then the default one, then
        // the first one. With no templates, Titel and Text stay as they are.
        var vorlage = _vorlagen.FirstOrDefault(v => v.Kennung == t.Vorlage)
            ?? _vorlagen.FirstOrDefault(v => v.Vorgabe) ?? _vorlagen.FirstOrDefault();
        if (vorlage is null) return;
        var faden = FadenVon(t);
        // The recipient count, resolved from _listen, is passed into placeholder substitution.
        var anzahl = t.Empfaenger(_listen).Count;
        t.Titel = Platzhalter.Einsetzen(vorlage.Titel, t, faden, anzahl).Trim();
        t.Text = Platzhalter.Einsetzen(vorlage.Text, t, faden, anzahl);
        // Marks the text as generated, so later changes fill it again.
        t.VonHand = false;
    }

    /// <summary>
    /// Matches by title, so the first match wins when titles repeat, and the result is null when no
    /// training has that title.
    /// </summary>
    private Faden? FadenVon(Termin t) => _trainings.FirstOrDefault(f => f.Titel == t.Training);

    private void TerminGeaendert(bool formularNeu = false)
    {
        if (_termin is null) return;
        if (!_termin.VonHand) AusVorlage(_termin);      // Titel und Text aus der Vorlage — von Hand geändert, bleiben sie
        TermineSpeichern();
        if (formularNeu) TermineZeigen();  // die Liste neu — Datum oder Training ändern sie
        else TerminFormular();
    }

    private void TermineSpeichern()
    {
        // A failed save is only reported, and the in-memory list keeps the change.
        try { _planablage.TermineSpeichern(_termine); }
        catch (Exception ex) { Melden(Sprache.T("Termine nicht gespeichert: {0}", ex.Message)); }
    }

    // Rechts das Formular für den gewählten Termin.
    private void TerminFormular()
    {
        _planSetzt = true;
        // The finally block clears the flag even if building the form throws.
        try { PlanRechts.Content = _termin is null ? Leer(Sprache.T("Noch kein Termin — links «+ Termin».")) : TerminFormularBauen(_termin); }
        finally { _planSetzt = false; }
    }
}
