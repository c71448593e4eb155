/*
 * Runs the setup without a window and turns the outcome into the process exit code. An uninstall
 * goes straight to Ablauf.Deinstallieren. An install first fetches the manifest and may hand over
 * to a newer setup. It then builds an Auswahl from the detected Revit versions, the requested and
 * mandatory modules and the preselected extra programs, and passes it to Ablauf.Installieren. The
 * async work is waited on synchronously, and Ctrl+C is routed into one shared cancellation token.
 */
using System.Threading;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Der Lauf ohne Oberfläche (<c>/silent</c>). Es gibt keine Anmeldung: Module mit Lizenzbedarf
/// werden übersprungen. Das Ergebnis ist der Exit-Code.
/// </summary>
public static class Stillbetrieb
{
    public static int Ausfuehren(StartArgumente args)
    {
        using var abbruch = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the cancellation runs through the token and
        // ends with the Abgebrochen code.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; abbruch.Cancel(); };
        try
        {
            // When no years were given, null is passed instead of an empty list.
            var code = args.Art == Betriebsart.Deinstallieren
                ? (int)new Ablauf(null).Deinstallieren(abbruch.Token, args.Jahre.Count > 0 ? args.Jahre : null)
                    .GetAwaiter().GetResult()
                : Installieren(args, abbruch.Token).GetAwaiter().GetResult();
            Protokoll.Info($"Ende mit Code {code}.");
            Console.WriteLine($"Ende mit Code {code}. Protokoll: {Protokoll.Pfad}");
            return code;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is not logged; it only yields the Abgebrochen code.
            return (int)Ergebnis.Abgebrochen;
        }
        catch (Exception ex)
        {
            // Any other failure, including the unwritable target folder, is logged and printed to
            // stderr and gives the Fehler code.
            Protokoll.Fehler("Der stille Lauf ist gescheitert.", ex);
            Console.Error.WriteLine(ex.Message);
            return (int)Ergebnis.Fehler;
        }
    }

    private static async Task<int> Installieren(StartArgumente args, CancellationToken abbruch)
    {
        var ablauf = new Ablauf(null);
        var manifest = await ablauf.ManifestHolen(args.ManifestUrl, abbruch).ConfigureAwait(false);
        if (Selbstaktualisierung.IstNeuer(manifest, args))
        {
            // A non-null code means the newer setup took over, and its code becomes this run's
            // exit code; null continues with this setup.
            var code = await Selbstaktualisierung.Uebergeben(manifest, args.Roh, true, null, abbruch).ConfigureAwait(false);
            if (code != null) return code.Value;
        }

        // An existing installation's folder takes precedence over the target given on the command
        // line.
        var auswahl = new Auswahl
        {
            Zielordner = Registrierung.InstallierterOrdner() ?? args.Ziel,
            Startmenue = args.Startmenue,
            Desktop = args.Desktop
        };

        foreach (var version in RevitErkennung.FindenUnterstuetzte())
        {
            var jahr = new JahrEintrag(version, false);
            // With years given, only the listed detected versions count; detected versions that
            // are not chosen are logged with their hint.
            if (args.Jahre.Count > 0 && !args.Jahre.Contains(jahr.Jahr)) continue;
            if (jahr.Gewaehlt) auswahl.Jahre.Add(jahr.Jahr);
            else Protokoll.Info("Übergangen: " + jahr.Hinweis);
        }

        // Empty or "*" means all available modules; mandatory ones are always taken.
        var alle = args.Module.Count == 0 || args.Module.Contains("*");
        foreach (var modul in manifest.Module)
        {
            var eintrag = new ModulEintrag(modul);
            eintrag.Bewerten(null);
            // Example: arguments naming only "a", and a mandatory module "b" that is unavailable,
            // take "a" if available, and log "b" as skipped with its reason.
            var gewuenscht = alle || eintrag.IstPflicht
                             || args.Module.Contains(modul.Name, StringComparer.OrdinalIgnoreCase);
            if (gewuenscht && eintrag.Verfuegbar) auswahl.Module.Add(modul);
            else if (gewuenscht) Protokoll.Info($"'{modul.Name}' übersprungen: {eintrag.Sperrgrund}");
        }

        if (!args.KeinZusatz)
        {
            foreach (var programm in manifest.ZusatzProgramme)
            {
                var eintrag = new ZusatzEintrag(programm);
                eintrag.Bewerten(null);
                if (eintrag.Gewaehlt) auswahl.Zusatz.Add(programm);
            }
        }

        // This is checked after the whole selection is built but before any installation work.
        if (!Umgebung.IstBeschreibbar(auswahl.Zielordner))
            throw new InvalidOperationException($"In den Zielordner '{auswahl.Zielordner}' kann nicht geschrieben werden.");

        return (int)await ablauf.Installieren(auswahl, abbruch).ConfigureAwait(false);
    }
}
