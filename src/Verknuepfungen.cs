/*
 * Creates and removes .lnk shortcuts in the common Start menu folder ZallaVo and on the common
 * desktop, driving WScript.Shell through late-bound COM. Failures are logged and never thrown.
 * After Entfernen, LeerenOrdnerEntfernen removes the Start menu folder only if nothing else is
 * left in it.
 */
using System.IO;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Windows-Verknüpfungen (.lnk) der Zusatzprogramme im gemeinsamen Startmenü (Ordner ZallaVo)
/// und auf dem gemeinsamen Desktop, angelegt über die Windows-Shell (WScript.Shell).
/// </summary>
public static class Verknuepfungen
{
    private static string StartmenueOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "ZallaVo");

    private static string DesktopOrdner => Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

    /// <summary>Legt die Verknüpfungen an und sagt, ob mindestens eine entstanden ist.</summary>
    public static bool Anlegen(string zielDatei, string name, bool startmenue, bool desktop)
    {
        // Off Windows, or when the ProgID is not registered, the result is null and the method
        // returns false without touching the disk.
        var shellTyp = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null;
        if (shellTyp == null)
        {
            Protokoll.Info($"Verknüpfung '{name}' nicht angelegt: die Windows-Shell fehlt.");
            return false;
        }

        var angelegt = false;
        try
        {
            dynamic shell = Activator.CreateInstance(shellTyp)!;
            // An unwanted location becomes null. The check below also skips an empty path from
            // GetFolderPath.
            foreach (var ordner in new[] { startmenue ? StartmenueOrdner : null, desktop ? DesktopOrdner : null })
            {
                if (string.IsNullOrEmpty(ordner)) continue;
                // This creates the ZallaVo folder on first use and does nothing if it already
                // exists.
                Directory.CreateDirectory(ordner);
                var lnk = shell.CreateShortcut(Path.Combine(ordner, name + ".lnk"));
                lnk.TargetPath = zielDatei;
                lnk.WorkingDirectory = Path.GetDirectoryName(zielDatei);
                lnk.Save();
                // Set per saved shortcut. If the desktop shortcut fails after the Start menu one
                // was saved, the result is still true.
                angelegt = true;
                Protokoll.Info($"Verknüpfung angelegt: {Path.Combine(ordner, name + ".lnk")}");
            }
        }
        catch (Exception ex)
        {
            // An exception ends the loop, so any location after the failing one is not tried.
            Protokoll.Fehler($"Verknüpfung '{name}' nicht angelegt.", ex);
        }
        return angelegt;
    }

    /// <summary>Entfernt die Verknüpfung im Startmenü und auf dem Desktop.</summary>
    public static void Entfernen(string name)
    {
        foreach (var ordner in new[] { StartmenueOrdner, DesktopOrdner })
        {
            // The try sits inside the loop, so a failure in one folder still lets the other be
            // cleaned.
            try
            {
                var datei = Path.Combine(ordner, name + ".lnk");
                if (string.IsNullOrEmpty(ordner) || !File.Exists(datei)) continue;
                File.Delete(datei);
                Protokoll.Info("Verknüpfung entfernt: " + datei);
            }
            catch (Exception ex)
            {
                Protokoll.Info($"Verknüpfung '{name}' nicht entfernt: {ex.Message}");
            }
        }
    }

    /// <summary>Entfernt den ZallaVo-Ordner im Startmenü, sobald er leer ist.</summary>
    public static void LeerenOrdnerEntfernen()
    {
        try
        {
            var ordner = StartmenueOrdner;
            // Directory.Delete without recursion, and only on an empty folder, so other programs'
            // shortcuts in it are kept.
            if (Directory.Exists(ordner) && !Directory.EnumerateFileSystemEntries(ordner).Any())
                Directory.Delete(ordner);
        }
        catch (Exception ex)
        {
            Protokoll.Info("Startmenü-Ordner nicht entfernt: " + ex.Message);
        }
    }
}
