using System.Windows;
using System.Windows.Media;

namespace Zallavo.ProTools.Setup;

/// <summary>Die WPF-Anwendung. Sie hält die Pinsel, die MainWindow und AnmeldeFenster mit FindResource suchen.</summary>
public sealed class App : Application
{
    public App()
    {
        Resources["TextBrush"] = SystemColors.ControlTextBrush;
        Resources["TextLeiseBrush"] = SystemColors.GrayTextBrush;
        Resources["FehlerBrush"] = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
        Resources["ErfolgBrush"] = new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10));
    }
}
