using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace ERechnung.App.Infrastruktur;

/// <summary>
/// Sorgt dafür, dass das Programm auf Bildschirmen mit wenig Platz zurecht kommt:
/// Beim Laden eines Fensters werden seine Maße und seine Lage an den Arbeitsbereich des
/// Monitors angepasst, auf dem es erscheint. Danach kann man das Fenster frei verändern.
///
/// Ein großes, in der Größe veränderbares Fenster (die Hauptansicht) wird maximiert, wenn
/// der Arbeitsbereich kleiner als ihre Zielgröße ist.
/// </summary>
public static class Bildschirm
{
    /// <summary>Zielgröße der Hauptansicht.</summary>
    private const double HauptBreite = 1500, HauptHoehe = 940;

    private const uint MonitorDefaultToNearest = 2;

    /// <summary>Registriert die Anpassung für alle Fenster; sie läuft beim Laden jedes
    /// Fensters.</summary>
    public static void Einschalten()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)((s, _) =>
        {
            if (s is Window w) Anpassen(w);
        }));
    }

    /// <summary>Passt ein Fenster an den Arbeitsbereich seines Bildschirms an.</summary>
    public static void Anpassen(Window w)
    {
        if (w.WindowState == WindowState.Maximized) return; // maximierte Fenster bleiben unverändert

        var f = Arbeitsbereich(w);
        if (f.IsEmpty) return;

        // Die eigenen Grenzen aller Ansichten dürfen den Bildschirm nicht überragen
        w.MinWidth = Math.Min(w.MinWidth, f.Width);
        w.MinHeight = Math.Min(w.MinHeight, f.Height);

        // Die Hauptansicht wird maximiert, wenn der Arbeitsbereich kleiner als ihre Zielgröße ist.
        var hauptAnsicht = w.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
            && (w == Application.Current.MainWindow || w.Width >= 1350)
            && (f.Width < HauptBreite || f.Height < HauptHoehe);

        // Das Fenster auf den Arbeitsbereich begrenzen und darin halten.
        var breite = Math.Min(Breite(w), f.Width);
        var hoehe = Math.Min(Hoehe(w), f.Height);
        if (breite < Breite(w)) w.Width = breite;
        if (hoehe < Hoehe(w)) w.Height = hoehe;
        var links = double.IsNaN(w.Left) ? f.Left : w.Left;
        var oben = double.IsNaN(w.Top) ? f.Top : w.Top;
        w.Left = Math.Clamp(links, f.Left, Math.Max(f.Left, f.Right - breite));
        w.Top = Math.Clamp(oben, f.Top, Math.Max(f.Top, f.Bottom - hoehe));
        if (hauptAnsicht) w.WindowState = WindowState.Maximized;
    }

    /// <summary>Gesetzte Breite bzw. Höhe, sonst die tatsächliche.</summary>
    private static double Breite(Window w) => double.IsNaN(w.Width) ? w.ActualWidth : w.Width;
    private static double Hoehe(Window w) => double.IsNaN(w.Height) ? w.ActualHeight : w.Height;

    /// <summary>
    /// Arbeitsbereich (ohne Taskleiste) des Monitors, auf dem das Fenster erscheint, in
    /// geräteunabhängigen Einheiten. <c>ERECHNUNG_ARBEITSBEREICH=BreitexHoehe</c> erlaubt
    /// Prüfungen mit anderen Bildschirmgrößen; ohne gültige Rückgabe gilt der Bereich des
    /// Hauptbildschirms.
    /// </summary>
    public static Rect Arbeitsbereich(Window w)
    {
        var versuch = Environment.GetEnvironmentVariable("ERECHNUNG_ARBEITSBEREICH");
        if (versuch != null)
        {
            var maße = versuch.Split('x');
            if (maße.Length == 2 && double.TryParse(maße[0], out var breite) && double.TryParse(maße[1], out var hoehe))
                return new Rect(0, 0, breite, hoehe);
        }

        var fenster = new System.Windows.Interop.WindowInteropHelper(w).Handle;
        if (fenster == nint.Zero) return SystemParameters.WorkArea;

        var monitor = MonitorFromWindow(fenster, MonitorDefaultToNearest);
        var info = new MonitorInfo { Groesse = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == nint.Zero || !GetMonitorInfo(monitor, ref info)) return SystemParameters.WorkArea;

        // Die Pixelmaße in den WPF-Maßstab des Fensters umrechnen (z. B. 150 % Skalierung).
        var dpi = VisualTreeHelper.GetDpi(w);
        var r = info.Arbeit;
        return new Rect(r.Links / dpi.DpiScaleX, r.Oben / dpi.DpiScaleY,
            (r.Rechts - r.Links) / dpi.DpiScaleX, (r.Unten - r.Oben) / dpi.DpiScaleY);
    }

    private struct MonitorInfo
    {
        public int Groesse;
        public Rechteck Monitor;
        public Rechteck Arbeit;
        public uint Flags;
    }

    private struct Rechteck
    {
        public int Links, Oben, Rechts, Unten;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
}
