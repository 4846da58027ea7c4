using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RoterFaden.App;

/// <summary>
/// Alles, was gefilmt wird, ist ein Bildschirmausschnitt.
/// Dieser Baustein findet die Hauptfenster und die Bildschirme, findet die Rahmen
/// der Fenster und liefert die Standbilder dazu.
///
/// Win32 statt WPF: hier wird das Bild selbst aufgenommen.
/// </summary>
public static class Bildschirm
{
    private const int GWL_STYLE = -16;
    private const uint GW_OWNER = 4;
    private const uint WS_CAPTION = 0x00C00000;
    private const uint WS_POPUP = 0x80000000;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const uint SRCCOPY = 0x00CC0020;

    private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
    private delegate bool MonitorEnumProc(IntPtr m, IntPtr dc, ref RECT r, IntPtr l);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc f, IntPtr l);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr h);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr h, uint cmd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowLong(IntPtr h, int index);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr h, StringBuilder s, int max);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr h, out RECT r);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr h, int a, out RECT r, int groesse);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc f, IntPtr l);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr h);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr h, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFO info, uint usage,
        out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr o);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr ziel, int x, int y, int b, int h,
        IntPtr quelle, int qx, int qy, uint rop);

    /// <summary>Ein Rahmen aus Schirmkoordinaten – wir nennen die Felder wie der Schirm.</summary>
    public readonly record struct Rechteck(int Links, int Oben, int Rechts, int Unten)
    {
        public int Breite => Rechts - Links;
        public int Hoehe => Unten - Oben;
        public bool Leer => Breite <= 0 || Hoehe <= 0;

        /// <summary>
        /// An empty side is ignored. This lets a union start from an empty frame without dragging
        /// the result towards the origin.
        /// </summary>
        public Rechteck Mit(Rechteck r) => Leer ? r : r.Leer ? this
            : new Rechteck(Math.Min(Links, r.Links), Math.Min(Oben, r.Oben),
                           Math.Max(Rechts, r.Rechts), Math.Max(Unten, r.Unten));

        /// <summary>
        /// The comparisons are strict, so frames that only touch at an edge do not intersect.
        /// </summary>
        public bool Schneidet(Rechteck r) => !Leer && !r.Leer
            && r.Links < Rechts && r.Rechts > Links && r.Oben < Unten && r.Unten > Oben;

        public Rechteck Weiter(int um) => new(Links - um, Oben - um, Rechts + um, Unten + um);

        public bool Enthaelt(Rechteck r) => !r.Leer && r.Links >= Links && r.Oben >= Oben
            && r.Rechts <= Rechts && r.Unten <= Unten;

        /// <summary>
        /// The test is half-open: a point on the right or bottom edge lies outside. This matches
        /// Breite = Rechts - Links.
        /// </summary>
        public bool Enthaelt(int x, int y) => x >= Links && x < Rechts && y >= Oben && y < Unten;
    }

    /// <summary>Ein sichtbares Hauptfenster eines anderen Programms.</summary>
    public sealed record Fenster(IntPtr Kennung, string Programm, string Titel, uint Prozess);

    /// <summary>Alle Hauptfenster, von oben nach unten.</summary>
    public static List<Fenster> Hauptfenster()
    {
        var eigene = (uint)Environment.ProcessId;
        var liste = new List<Fenster>();
        EnumWindows((h, _) =>
        {
            // Windows that are hidden, minimised or owned by another window are never main
            // windows.
            if (!IsWindowVisible(h) || IsIconic(h) || GetWindow(h, GW_OWNER) != IntPtr.Zero)
                return true;
            // Hauptfenster tragen das Beschriftungsfeld; Fenster ohne Titel und unsere
            // eigenen Fenster zählen nicht.
            if ((GetWindowLong(h, GWL_STYLE) & WS_CAPTION) != WS_CAPTION)
                return true;
            var titel = Titel(h);
            if (titel.Length == 0)
                return true;
            // Our own process is skipped, so the recorder never lists or films its own windows.
            GetWindowThreadProcessId(h, out var prozess);
            if (prozess == eigene)
                return true;
            liste.Add(new Fenster(h, Programmname(prozess), titel, prozess));
            return true;
        }, IntPtr.Zero);
        return liste;
    }

    /// <summary>
    /// Sucht das Fenster zur Quelle. Das zuletzt gewählte Fenster gewinnt, solange es
    /// noch passt; sonst das erste passende, zuletzt das gewählte Fenster desselben Programms.
    /// </summary>
    public static Fenster? Finden(Gliederung.Livequelle quelle, IntPtr zuletzt)
    {
        // The third fallback keeps the last window of the same program even when its title no
        // longer fits the source.
        var alle = Hauptfenster();
        // Das verlangte Fenster gewinnt nach seiner Kennung, das gefundene danach nach
        // seinem Titel: die Reihenfolge der Fenster ändert sich beim Anklicken, die
        // Kennung bleibt.
        return alle.FirstOrDefault(f => f.Kennung == zuletzt && quelle.Passt(f.Programm, f.Titel))
            ?? alle.FirstOrDefault(f => quelle.Passt(f.Programm, f.Titel))
            ?? alle.FirstOrDefault(f => f.Kennung == zuletzt
                && string.Equals(f.Programm, quelle.Programm, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Den Rahmen, der gefilmt wird: der Rahmen des gefundenen Fensters, dazu die Fenster,
    /// die es besitzt, und die Aufklapper desselben Programms, die in seinem Umkreis stehen.
    /// </summary>
    public static Rechteck Ausschnitt(Fenster fenster)
    {
        var rahmen = Rahmen(fenster.Kennung);
        var ganz = rahmen;
        // Only popups and owned windows within 400 pixels of the frame are added. For example, a
        // frame spanning 100 to 900 horizontally accepts parts that reach into -300 to 1300.
        // Popups of the same program further away are ignored.
        var nah = rahmen.Weiter(400);
        EnumWindows((h, _) =>
        {
            // The window's own frame is already the starting value of ganz.
            if (h == fenster.Kennung || !IsWindowVisible(h))
                return true;
            GetWindowThreadProcessId(h, out var prozess);
            if (prozess != fenster.Prozess)
                return true;
            var stil = GetWindowLong(h, GWL_STYLE);
            var besessen = GetWindow(h, GW_OWNER) == fenster.Kennung;
            // A popup counts only if it lacks the full caption. A WS_POPUP window with a title bar
            // is treated as a separate main window and stays out.
            var aufklapper = (stil & WS_POPUP) != 0 && (stil & WS_CAPTION) != WS_CAPTION;
            if (!besessen && !aufklapper)
                return true;
            var teil = Rahmen(h);
            if (teil.Schneidet(nah))
                ganz = ganz.Mit(teil);
            return true;
        }, IntPtr.Zero);
        return ganz;
    }

    /// <summary>Das oberste Hauptfenster, das die Mitte des Rahmens enthält.</summary>
    public static Fenster? FensterUnter(Rechteck r)
    {
        // Integer division rounds towards zero. For example, Links 0 and Rechts 5 give a centre of
        // 2.
        var mx = (r.Links + r.Rechts) / 2;
        var my = (r.Oben + r.Unten) / 2;
        // The list runs top to bottom, so the first hit is the topmost window covering the centre.
        return Hauptfenster().FirstOrDefault(f => Rahmen(f.Kennung).Enthaelt(mx, my));
    }

    /// <summary>Der sichtbare Rahmen eines Fensters, ohne unsichtbaren Schattenrand.</summary>
    public static Rechteck Rahmen(IntPtr h)
    {
        // DwmGetWindowAttribute returns 0 on success. The DWM bounds leave out the invisible
        // resize shadow, so the capture does not show a strip of desktop around the window.
        if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out var r, Marshal.SizeOf<RECT>()) == 0)
            return new Rechteck(r.Left, r.Top, r.Right, r.Bottom);
        // This runs only when DWM gives no answer. If GetWindowRect also fails, the default
        // rectangle is empty, and callers treat it as Leer.
        if (!GetWindowRect(h, out r))
            return default;
        return new Rechteck(r.Left, r.Top, r.Right, r.Bottom);
    }

    private static string Titel(IntPtr h)
    {
        var laenge = GetWindowTextLength(h);
        if (laenge == 0)
            return string.Empty;
        // The extra character gives room for the terminating null that GetWindowText writes.
        var text = new StringBuilder(laenge + 1);
        GetWindowText(h, text, text.Capacity);
        return text.ToString();
    }

    private static string Programmname(uint pid)
    {
        try
        {
            // The process may have exited between enumeration and this call. In that case the name
            // is empty rather than an exception.
            return Process.GetProcessById((int)pid).ProcessName;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>Alle Bildschirme, von links nach rechts, dann von oben nach unten.</summary>
    public static List<Rechteck> Bildschirme()
    {
        var liste = new List<Rechteck>();
        // The callback lambda only needs to live for this synchronous call. It is passed inline
        // for that reason.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr m, IntPtr dc, ref RECT r, IntPtr l) =>
        {
            liste.Add(new Rechteck(r.Left, r.Top, r.Right, r.Bottom));
            return true;
        }, IntPtr.Zero);
        // Monitor enumeration order is not fixed by position, so the list is sorted by left edge,
        // then by top edge.
        return liste.OrderBy(r => r.Links).ThenBy(r => r.Oben).ToList();
    }

    /// <summary>Die Lage des Mauszeigers in Schirmkoordinaten.</summary>
    public static (int X, int Y) Zeiger()
    {
        GetCursorPos(out var p);
        return (p.X, p.Y);
    }

    /// <summary>
    /// Nimmt den Rahmen als 32-Bit-Bild von oben nach unten in den Puffer auf;
    /// der Puffer wird bei anderer Größe neu angelegt.
    /// </summary>
    public static bool Aufnehmen(Rechteck r, ref byte[] puffer)
    {
        if (r.Leer)
            return false;
        // For example, 1920 × 1080 × 4 = 8,294,400 bytes. The buffer is reallocated only when this
        // size changes, so a steady region reuses one array.
        var groesse = r.Breite * r.Hoehe * 4;
        if (puffer.Length != groesse)
            puffer = new byte[groesse];

        var schirm = GetDC(IntPtr.Zero);
        var speicher = CreateCompatibleDC(schirm);
        // A negative height makes the DIB top-down, so row 0 of the buffer is the top screen row.
        // With 32 bits and compression 0 (BI_RGB), each pixel is four bytes: blue, green, red,
        // then an unused byte.
        var info = new BITMAPINFO
        {
            biSize = Marshal.SizeOf<BITMAPINFO>(),
            biWidth = r.Breite,
            biHeight = -r.Hoehe,
            biPlanes = 1,
            biBitCount = 32,
        };
        var bild = CreateDIBSection(speicher, ref info, 0, out var bits, IntPtr.Zero, 0);
        var alt = SelectObject(speicher, bild);
        try
        {
            // On failure the method returns false. The buffer may already be resized, but its
            // contents are not overwritten.
            if (!BitBlt(speicher, 0, 0, r.Breite, r.Hoehe, schirm, r.Links, r.Oben, SRCCOPY))
                return false;
            Marshal.Copy(bits, puffer, 0, groesse);
            return true;
        }
        finally
        {
            // The old bitmap must be selected back before the DIB is deleted, because GDI will not
            // delete an object that is still selected into a DC. The screen DC is released last,
            // after the memory DC that was built from it.
            SelectObject(speicher, alt);
            DeleteObject(bild);
            DeleteDC(speicher);
            ReleaseDC(IntPtr.Zero, schirm);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFO
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
        public int bmiColors;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
