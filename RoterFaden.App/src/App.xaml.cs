using System.IO;
using System.Threading;
using System.Windows;
using RoterFaden.Sprachen;

namespace RoterFaden.App;

/// <summary>Der Start: ein Fenster je Rechner. Ein zweiter Start reicht sein Paket an das laufende weiter.</summary>
public partial class App : Application
{
    private static Mutex? _einzig;

    /// <summary>Das beim Start übergebene <c>.roterfaden</c>-Paket.</summary>
    public static string? StartPaket { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartPaket = e.Args.FirstOrDefault(a => a.EndsWith(Gliederung.Trainingspaket.Endung, StringComparison.OrdinalIgnoreCase)) is { } paket
            ? Path.GetFullPath(paket) : null;
        _einzig = new Mutex(true, "RoterFaden.Einzig", out var erster);
        if (!erster)
        {
            if (StartPaket is not null) Weitergabe.Senden(StartPaket);
            Shutdown();
            return;
        }
        Uebersetzer.Einrichten();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
