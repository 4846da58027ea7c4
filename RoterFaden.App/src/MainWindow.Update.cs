/*
 * When the window has loaded, a version check runs on a worker thread, given this assembly's
 * version, and the update button appears only if the check returns an offer. Clicking the button
 * either opens the offer's page or downloads the setup with progress messages, saves, starts the
 * setup and shuts the application down. _updateLaeuft blocks a second download while one is
 * running.
 */
using System.Windows;
using RoterFaden.Aktualisieren;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

public partial class MainWindow
{
    /// <summary>Nach dem Laden wird im Hintergrund nach einer neueren Fassung gesucht.</summary>
    void UpdateEinrichten() => Loaded += async (_, _) =>
    {
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        _netzUpdate = await Task.Run(() => Aktualisierung.PruefenAsync(VersionUrl, Produktseite, version));
        if (_netzUpdate is null) return;
        UpdateKnopf.Content = Sprache.T("Neue Fassung {0}", _netzUpdate.Version);
        UpdateKnopf.ToolTip = _netzUpdate.SelbstAktualisierbar ? Sprache.T("Laden und einspielen") : Sprache.T("Zur Seite der neuen Fassung");
        UpdateKnopf.Visibility = Visibility.Visible;
    };

    async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_netzUpdate is not { } neu || _updateLaeuft) return;
        if (!neu.SelbstAktualisierbar)
        {
            Aktualisierung.SeiteOeffnen(neu.Seite);
            return;
        }
        _updateLaeuft = true;
        try
        {
            var setup = await Aktualisierung.HolenAsync(neu, new Progress<double>(anteil => Melden(anteil < 0
                ? Sprache.T("Die neue Fassung wird geladen …")
                : Sprache.T("Die neue Fassung wird geladen … {0:P0}", anteil))));
            // The outline is saved before the setup starts and the application shuts down, so no
            // edits are lost.
            Speichern();
            Aktualisierung.Einspielen(setup);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Melden(Sprache.T("Aktualisierung nicht möglich: {0}", ex.Message));
        }
        finally { _updateLaeuft = false; }
    }
}
