using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Gemeinsame Titelleiste fuer die Anwendungsfenster. Ersetzt die systemeigene Zeile
/// durch eine in der eigenen Oberflaeche gehaltene Leiste (Titel, Symbol, Knoepfe)
/// und regelt die Randlinie eines maximierten Fensters.
/// </summary>
public static class Titelleiste
{
    /// <summary>Attribut, das der Kompositor (Desktop-Fenster-Manager) ausliest –
    /// hier wird damit die Abrundung der Fensterecken abgeschaltet.</summary>
    private const int DwmFensterEcken = 33;
    private const int EckenEckig = 1;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr fenster, int attribut,
                                                    ref int wert, int groesse);

    /// <summary>
    /// Richtet Leiste und Knoepfe eines Fensters ein. Fehlende Teile werden
    /// stillschweigend uebergangen.
    /// </summary>
    public static void Einrichten(Window fenster, TitelleisteTeile teile)
    {
        // Call once per window: every call attaches further click, SourceInitialized and
        // StateChanged handlers, so a second call makes the maximize button toggle twice.
        if (fenster == null || teile == null) return;

        var chrome = WindowChrome.GetWindowChrome(fenster);
        // Only an absolute row height is copied, so Auto or star rows keep the chrome's own
        // caption height.
        if (chrome != null && teile.Titelzeile != null &&
            teile.Titelzeile.Height.IsAbsolute)
            chrome.CaptionHeight = teile.Titelzeile.Height.Value;

        // Knoepfe
        if (teile.Minimieren != null)
            teile.Minimieren.Click += (s, e) => fenster.WindowState = WindowState.Minimized;
        if (teile.Maximieren != null)
            teile.Maximieren.Click += (s, e) => fenster.WindowState =
                fenster.WindowState == WindowState.Maximized ? WindowState.Normal
                                                             : WindowState.Maximized;
        if (teile.Schliessen != null)
            teile.Schliessen.Click += (s, e) => fenster.Close();

        // Sobald das Fensterhandle besteht, Ecken eckig schalten und Symbol geben
        fenster.SourceInitialized += (s, e) =>
        {
            EckenNichtRunden(fenster);
            SymbolSetzen(fenster, teile.Symbol);
        };

        // Bei jeder Zustandsaenderung Knoepfe und Rand neu einrichten
        fenster.StateChanged += (s, e) =>
        {
            KnoepfeAnpassen(fenster, teile);
            MaximierRandSetzen(fenster, teile.Fensterrahmen);
        };

        // StateChanged fires only on a change, so a window that starts maximized needs this first
        // pass to get the right glyph and edge.
        KnoepfeAnpassen(fenster, teile);
        MaximierRandSetzen(fenster, teile.Fensterrahmen);
    }

    /// <summary>
    /// Schaltet die Knoepfe passend zum Zustand und zu ResizeMode.
    /// Im maximierten Zustand erscheint das Zeichen "Wiederherstellen" statt "Maximieren".
    /// </summary>
    public static void KnoepfeAnpassen(Window fenster, TitelleisteTeile teile)
    {
        if (fenster == null || teile == null) return;

        bool maximiert = fenster.WindowState == WindowState.Maximized;
        if (teile.ZeichenMaximieren != null)
            teile.ZeichenMaximieren.Visibility = maximiert ? Visibility.Collapsed
                                                           : Visibility.Visible;
        if (teile.ZeichenWiederherstellen != null)
            teile.ZeichenWiederherstellen.Visibility = maximiert ? Visibility.Visible
                                                                 : Visibility.Collapsed;

        // NoResize hides both buttons, CanMinimize shows only minimize, and OhneMinimieren
        // overrides every mode.
        bool groessenaenderbar = fenster.ResizeMode == ResizeMode.CanResize ||
                                 fenster.ResizeMode == ResizeMode.CanResizeWithGrip;
        bool minimierbar = !teile.OhneMinimieren &&
                           (groessenaenderbar || fenster.ResizeMode == ResizeMode.CanMinimize);
        if (teile.Maximieren != null)
            teile.Maximieren.Visibility = groessenaenderbar ? Visibility.Visible
                                                            : Visibility.Collapsed;
        if (teile.Minimieren != null)
            teile.Minimieren.Visibility = minimierbar ? Visibility.Visible
                                                      : Visibility.Collapsed;
    }

    /// <summary>
    /// Ein maximiertes Fenster ragt um die Systemraender ueber die Arbeitsflaeche hinaus.
    /// Im maximierten Zustand wird der Rahmen deshalb um diese Raender eingerueckt und
    /// ohne Linie gezeichnet, sonst liegt er ohne Abstand mit einer 1-Pixel-Linie an.
    /// </summary>
    public static void MaximierRandSetzen(Window fenster, System.Windows.Controls.Border rahmen)
    {
        if (fenster == null || rahmen == null) return;

        if (fenster.WindowState == WindowState.Maximized)
        {
            // Left, right and bottom share the left inset. For example, a resize border of 4 and a
            // frame of 8 give a margin of 12 on those sides.
            double resizeBorderLinks = SystemParameters.WindowResizeBorderThickness.Left;
            double nonClientLinks = SystemParameters.WindowNonClientFrameThickness.Left;
            double resizeBorderOben = SystemParameters.WindowResizeBorderThickness.Top;
            double nonClientOben = SystemParameters.WindowNonClientFrameThickness.Top;
            double captionHoehe = SystemParameters.CaptionHeight;

            double rand = resizeBorderLinks + nonClientLinks;
            // Subtracting the caption height can go negative, and the Math.Max calls below clamp
            // every side to 0.
            double randOben = resizeBorderOben + nonClientOben - captionHoehe;

            rahmen.Margin = new Thickness(Math.Max(0, rand), Math.Max(0, randOben),
                                          Math.Max(0, rand), Math.Max(0, rand));
            // No line when maximized. The normal state restores a 1-pixel line with no margin.
            rahmen.BorderThickness = new Thickness(0);
        }
        else
        {
            rahmen.Margin = new Thickness(0);
            rahmen.BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// Weist den Kompositor an, die Fensterecken eckig zu zeichnen (Windows 11 rundet sie
    /// sonst ab). Auf aelteren Systemen unwirksam.
    /// </summary>
    public static void EckenNichtRunden(Window fenster)
    {
        try
        {
            // The handle is zero until SourceInitialized, and the call is then skipped.
            IntPtr handle = new WindowInteropHelper(fenster).Handle;
            if (handle == IntPtr.Zero) return;
            int wert = EckenEckig;
            DwmSetWindowAttribute(handle, DwmFensterEcken, ref wert, sizeof(int));
        }
        catch
        {
            // Darstellungssache; ein Fehler hier soll den Start nicht verhindern.
        }
    }

    /// <summary>
    /// Setzt das Symbol links in der Leiste. Geladen wird jeweils die zur Anzeigeskalierung
    /// passende Groesse: bei 100 % die kleine (16 Pixel), bei hoeherer Skalierung die
    /// grosse (32 Pixel). Gelingt das nicht, wird das Fenstersymbol verwendet.
    /// </summary>
    public static void SymbolSetzen(Window fenster, System.Windows.Controls.Image ziel)
    {
        if (ziel == null) return;

        try
        {
            // Without a presentation source the scale stays 1.0, so the 16-pixel icon is loaded.
            double skalierung = 1.0;
            var quelle = PresentationSource.FromVisual(fenster);
            if (quelle?.CompositionTarget != null)
                skalierung = quelle.CompositionTarget.TransformToDevice.M11;

            // Any scale above 100 % picks 32 pixels. For example, 125 % gives M11 = 1.25.
            int gewuenscht = skalierung > 1.0 ? 32 : 16;

            var bild = new BitmapImage();
            bild.BeginInit();
            bild.UriSource = new Uri("pack://application:,,,/Images/Icon.ico");
            bild.DecodePixelWidth = gewuenscht;
            // OnLoad decodes at EndInit, so a missing or unreadable resource throws inside this
            // try and falls back.
            bild.CacheOption = BitmapCacheOption.OnLoad;
            bild.EndInit();

            ziel.Source = bild;
        }
        catch
        {
            try
            {
                // The fallback can throw as well, and the image is then left without a source.
                if (fenster?.Icon != null) ziel.Source = fenster.Icon;
            }
            catch { /* bleibt ohne Symbol */ }
        }
    }
}

/// <summary>
/// Die fuer die Titelleiste benoetigten Teile eines Fensters. Alle Felder duerfen null sein.
/// </summary>
public class TitelleisteTeile
{
    public System.Windows.Controls.Image Symbol { get; set; }
    public System.Windows.Controls.RowDefinition Titelzeile { get; set; }
    public System.Windows.Controls.Button Minimieren { get; set; }
    public System.Windows.Controls.Button Maximieren { get; set; }
    public System.Windows.Shapes.Path ZeichenMaximieren { get; set; }
    public System.Windows.Shapes.Path ZeichenWiederherstellen { get; set; }
    public System.Windows.Controls.Button Schliessen { get; set; }
    public System.Windows.Controls.Border Fensterrahmen { get; set; }

    /// <summary>Blendet den Minimier-Knopf unabhaengig von ResizeMode aus.</summary>
    public bool OhneMinimieren { get; set; }
}
