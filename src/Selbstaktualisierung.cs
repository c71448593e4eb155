using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Lädt eine neuere Fassung des Setup-Programms selbst.
///
/// Der Vergleich liest dieselbe InformationalVersion wie <see cref="Umgebung.EigeneVersion"/>.
/// Die neue Fassung wird in einen temporären Ordner geladen, ihre Prüfsumme geprüft
/// und mit "/aktualisiert" gestartet, damit sie nicht erneut aktualisiert.
/// </summary>
public static class Selbstaktualisierung
{
    /// <summary>Ob das Manifest einen neueren Installer meldet.</summary>
    public static bool IstNeuer(VersionsManifest manifest, StartArgumente? args)
    {
        // "/aktualisiert" sets NachAktualisierung. A copy started by Uebergeben therefore never
        // updates again.
        if (args is null || args.NachAktualisierung) return false;      // Schleifenschutz
        // Only installation mode updates; uninstall and help run with the current version.
        if (args.Art != Betriebsart.Installieren) return false;

        var eintrag = manifest?.Installer;
        if (eintrag is null || string.IsNullOrWhiteSpace(eintrag.Version)
            || string.IsNullOrWhiteSpace(eintrag.Url)) return false;

        // Only https addresses are followed. Anything else is logged and skipped.
        if (!eintrag.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Protokoll.Info("Installer-Eintrag ohne https übergangen: " + eintrag.Url);
            return false;
        }

        var manifestVersion = Lesen(eintrag.Version);
        var eigene          = Lesen(Umgebung.EigeneVersion());
        // If either version cannot be parsed, no update takes place.
        if (manifestVersion is null || eigene is null) return false;
        // An equal or older manifest version never triggers an update.
        if (manifestVersion <= eigene) return false;

        Protokoll.Info($"Neuere Fassung des Installers verfügbar: {eintrag.Version} "
                       + $"(laufend: {Umgebung.EigeneVersion()}).");
        return true;
    }

    /// <summary>
    /// Lädt den neuen Installer und startet ihn; gibt dessen Exit-Code zurück,
    /// oder null wenn nicht gestartet werden konnte (dann geht es mit der laufenden
    /// Fassung weiter).
    /// </summary>
    public static async Task<int?> Uebergeben(
        VersionsManifest manifest,
        IReadOnlyList<string> args,
        bool warten,
        IProgress<Meldung>? melder,
        CancellationToken abbruch)
    {
        var eintrag = manifest.Installer;
        try
        {
            // One folder per manifest version under %TEMP%. The same version always maps to the
            // same path.
            var verzeichnis = Path.Combine(Path.GetTempPath(), "ZallaVo-Setup-Aktualisierung",
                                           eintrag.Version.Trim());
            var datei = Path.Combine(verzeichnis, "ProTools-Setup.exe");

            await Quelle.DateiLaden(eintrag.Url, datei, eintrag.Groesse,
                "Neue Fassung des Installers wird geladen", melder, abbruch, 0, 1).ConfigureAwait(false);
            // Any failure in download or check ends in the catch below, which returns null.
            await Quelle.PruefsummeSicherstellen(datei, eintrag.Sha256, "den Installer",
                                                 abbruch).ConfigureAwait(false);

            var start = new ProcessStartInfo(datei)
            {
                UseShellExecute  = true,
                WorkingDirectory = verzeichnis
            };
            // Drops any existing "aktualisiert" switch, whatever its prefix, so it is added
            // exactly once.
            foreach (var a in args ?? Array.Empty<string>())
                if (!string.Equals(a?.Trim().TrimStart('/', '-'), "aktualisiert",
                                    StringComparison.OrdinalIgnoreCase))
                    start.ArgumentList.Add(a);
            start.ArgumentList.Add("/aktualisiert");        // kein zweites Mal aktualisieren

            Protokoll.Info("Übergabe an die neue Fassung " + eintrag.Version + ": " + datei);
            using var prozess = Process.Start(start);
            if (prozess is null)
            {
                Protokoll.Info("Die neue Fassung ließ sich nicht starten.");
                return null;
            }
            // Without waiting, 0 is returned right after the start.
            if (!warten) return 0;
            prozess.WaitForExit();
            return prozess.ExitCode;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Protokoll.Fehler("Selbstaktualisierung fehlgeschlagen – es geht mit der laufenden Fassung weiter.", ex);
            return null;
        }
    }

    /// <summary>
    /// Versionszeichenfolgen wie "2026.0.0.1" oder "2026.0.0+abc123" – der Teil hinter
    /// "+" ist Herkunft (Commit), kein Versionsbestandteil.
    /// </summary>
    internal static Version? Lesen(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var sauber = text.Trim();
        // Cuts at the first '+', '-' or space: "2026.0.0+abc123" becomes "2026.0.0". Note that
        // Version ranks "2026.0" below "2026.0.0".
        var plus = sauber.IndexOfAny(['+', '-', ' ']);
        if (plus > 0) sauber = sauber[..plus];
        return Version.TryParse(sauber, out var v) ? v : null;
    }
}
