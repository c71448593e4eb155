using System.IO;
using System.Diagnostics;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Startet den Setup aus einem Ordner außerhalb des Installationsziels.
///
/// Läuft der Installer aus dem Ordner, den er verändern soll, könnte er ihn nicht
/// frei ersetzen oder löschen. Er kopiert sich deshalb nach <c>%TEMP%</c> und
/// startet die Kopie mit denselben Argumenten.
/// </summary>
public static class Selbststart
{
    /// <summary>
    /// Kopiert den gerade laufenden Setup nach
    /// <c>%TEMP%\ZallaVo-ProTools-Setup-&lt;Zufall&gt;\ProTools-Setup.exe</c> und startet
    /// ihn. Liegt der Installer bereits außerhalb des betroffenen Ordners, kehrt
    /// die Methode ohne Nebeneffekt mit null zurück.
    ///
    /// Gibt den Exit-Code des Kindprozesses zurück. Ohne Start bleibt null.
    /// </summary>
    public static int? NeustartAusTemp(string[] args, bool warten)
    {
        var eigener = Umgebung.EigenerPfad;
        // Without an existing own file nothing can be copied. Null means continue in place.
        if (string.IsNullOrEmpty(eigener) || !File.Exists(eigener)) return null;

        var betroffen = BetroffenerOrdner(eigener);
        if (betroffen is null) return null;             // Installer läuft bereits von außen

        Protokoll.Info(
            $"Der Installer läuft aus '{betroffen}' – dem Ordner, den er verändern soll. " +
            "Er startet sich aus %TEMP% neu.");

        try
        {
            // Eight random hex characters give a fresh folder per start, so parallel copies never
            // share a file.
            var kopie = Path.Combine(Path.GetTempPath(),
                "ZallaVo-ProTools-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(kopie);
            var ziel = Path.Combine(kopie, "ProTools-Setup.exe");
            File.Copy(eigener, ziel, overwrite: true);

            var start = new ProcessStartInfo(ziel)
            {
                UseShellExecute  = true,
                WorkingDirectory = kopie
            };
            // Arguments are passed on unchanged.
            foreach (var a in args ?? Array.Empty<string>()) start.ArgumentList.Add(a);

            var prozess = Process.Start(start);
            Protokoll.Info("Kopie gestartet: " + ziel);
            // A failed start returns 1, the error code, not null, so no in-place run is signalled.
            if (prozess is null) return 1;              // kam nicht zustande → Fehler
            // Without waiting, 0 is returned right after the start.
            if (!warten) { prozess.Dispose(); return 0; }

            prozess.WaitForExit();
            var kindcode = prozess.ExitCode;
            prozess.Dispose();
            Protokoll.Info($"Kopie beendet mit Code {kindcode}.");
            return kindcode;
        }
        catch (Exception ex)
        {
            Protokoll.Fehler(
                "Neustart aus %TEMP% nicht möglich, es wird direkt weitergemacht.", ex);
            return null;
        }
    }

    /// <summary>
    /// Der Ordner, aus dem der Setup läuft und den er gleich verändern würde – oder null,
    /// wenn er außerhalb des installierten Ordners und des Standardordners liegt.
    /// </summary>
    private static string? BetroffenerOrdner(string eigenerPfad)
    {
        // The registered folder is checked before the default folder. The first one containing the
        // setup is returned.
        foreach (var ordner in new[]
        {
            Registrierung.InstallierterOrdner(),
            @"C:\ZallaVo\ProTools"   // auch wenn die Registry fehlt
        }.Where(o => !string.IsNullOrWhiteSpace(o)))
            if (LiegtDarin(eigenerPfad, ordner!)) return ordner;

        return null;
    }

    /// <summary>
    /// Pfadanfang-Test mit Grenzzeichen: ein Ordner wie <c>C:\ZallaVo\ProTools2</c>
    /// gilt nicht als Teil von <c>C:\ZallaVo\ProTools</c>.
    /// Ungültige Eingaben sind keine Treffer.
    /// </summary>
    private static bool LiegtDarin(string pfad, string ordner)
    {
        try
        {
            // The trailing separator is removed and one is appended below, so the folder itself
            // never matches, only paths inside it.
            var o = Path.GetFullPath(ordner).TrimEnd(Path.DirectorySeparatorChar);
            var p = Path.GetFullPath(pfad);
            return p.StartsWith(o + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
