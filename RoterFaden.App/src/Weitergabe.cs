using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RoterFaden.App;

/// <summary>Reicht den Pfad eines Pakets per WM_COPYDATA an das schon laufende Programm.</summary>
public static class Weitergabe
{
    private const int WmCopyData = 0x004A;
    /// <summary>Marks our own messages, so a foreign WM_COPYDATA is never read as a path.</summary>
    private const nint Kennzeichen = 0x5246;

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT
    {
        public nint dwData;
        public int cbData;
        public nint lpData;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint fenster, int nachricht, nint w, ref COPYDATASTRUCT l);

    public static string? Lesen(nint l)
    {
        if (l == nint.Zero) return null;
        var daten = Marshal.PtrToStructure<COPYDATASTRUCT>(l);
        if (daten.dwData != Kennzeichen || daten.lpData == nint.Zero || daten.cbData <= 0) return null;
        return Marshal.PtrToStringUni(daten.lpData, daten.cbData / 2).TrimEnd('\0');
    }

    /// <summary>True, wenn das laufende Programm den Pfad angenommen hat.</summary>
    public static bool Senden(string pfad)
    {
        using var selbst = Process.GetCurrentProcess();
        var fenster = Process.GetProcessesByName(selbst.ProcessName)
            .Where(p => p.Id != selbst.Id).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != nint.Zero);
        if (fenster == nint.Zero) return false;
        var text = Marshal.StringToHGlobalUni(pfad);
        try
        {
            var daten = new COPYDATASTRUCT { dwData = Kennzeichen, cbData = (pfad.Length + 1) * 2, lpData = text };
            return SendMessage(fenster, WmCopyData, nint.Zero, ref daten) != nint.Zero;
        }
        finally { Marshal.FreeHGlobal(text); }
    }
}
