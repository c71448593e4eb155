/*
 * Turns the command-line switches into settings that start from fixed defaults. Parse walks the
 * arguments once. For each one it strips the prefix, splits it into name and value, and matches
 * the name case-insensitively against a set of aliases. A later switch overwrites an earlier
 * single value, while the year and module lists keep growing. Arguments that cannot be matched are
 * kept unchanged in Unbekannt. Selbstaktualisierung reads Art and NachAktualisierung to decide
 * whether to update itself.
 */
using System.Text;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Auswertung der Startschalter.
///
/// Gedacht ist vor allem der Unattended-Betrieb: die Gruppenrichtlinie startet den
/// Installer pro Rechner. Mit <c>/silent</c> öffnet sich keine Anmeldung – Module
/// mit Lizenzbedarf werden dann übersprungen.
/// </summary>
public sealed class StartArgumente
{
    /// <summary>Zielordner.</summary>
    public string Ziel { get; private set; } = @"C:\ZallaVo\ProTools";

    /// <summary>Adresse des Versionsmanifests.</summary>
    public string ManifestUrl { get; private set; } = "https://downloads.example/ProTools/version.json";

    /// <summary>Leer = alle gefundenen Jahre. Sonst genau diese.</summary>
    public List<int> Jahre { get; } = new();

    /// <summary>Leer oder "*" = alle verfügbaren Module.</summary>
    public List<string> Module { get; } = new();

    /// <summary>
    /// Only ever switched on; no switch turns silent mode off again.
    /// </summary>
    public bool Silent { get; private set; }
    public bool KeinZusatz { get; private set; }
    /// <summary>
    /// Defaults to true, so only /keinstartmenue or /nostartmenu changes it.
    /// </summary>
    public bool Startmenue { get; private set; } = true;
    public bool Desktop { get; private set; }
    /// <summary>
    /// Stays at the default value of Betriebsart unless /uninstall or /help is given; if both
    /// appear, the later one wins.
    /// </summary>
    public Betriebsart Art { get; private set; }

    /// <summary>Die Eingabe der Kommandozeile, unverändert.</summary>
    public IReadOnlyList<string> Roh { get; private set; } = Array.Empty<string>();

    /// <summary>Schalter, mit denen der Setup selbst nichts anfangen kann.</summary>
    public List<string> Unbekannt { get; } = new();

    /// <summary>
    /// Start durch die Setup-Aktualisierung (<c>/aktualisiert</c>).
    /// Schützt davor, dass der aktualisierte Installer erneut aktualisieren will.
    /// </summary>
    public bool NachAktualisierung { get; private set; }

    public static StartArgumente Parse(string[] args)
    {
        var ergebnis = new StartArgumente();
        // A null array yields all defaults with an empty Roh.
        if (args is null) return ergebnis;
        // The copy keeps Roh unaffected if the caller later changes its array.
        ergebnis.Roh = (string[])args.Clone();

        foreach (var rohArg in args)
        {
            // Blank arguments are dropped without being recorded in Unbekannt.
            if (string.IsNullOrWhiteSpace(rohArg)) continue;
            var arg = rohArg.Trim();

            // "--" is tested before "-" so "--silent" becomes "silent" rather than "-silent";
            // arguments with no prefix at all count as unknown.
            if (arg.StartsWith("--")) arg = arg[2..];
            else if (arg.StartsWith("/") || arg.StartsWith("-")) arg = arg[1..];
            else { ergebnis.Unbekannt.Add(rohArg); continue; }

            var name  = arg;
            string? wert = null;
            // The first '=' or ':' splits the argument, so "/ziel:C:\Pfad" gives name "ziel" and
            // value "C:\Pfad". A separator at index 0 (as in "/=x") leaves the whole text as the
            // name, which then falls into default.
            var trenner = arg.IndexOfAny(['=', ':']);
            if (trenner > 0)
            {
                name  = arg[..trenner];
                // Surrounding quotes are removed from the value, but its case is kept.
                wert  = arg[(trenner + 1)..].Trim().Trim('"');
            }

            // Only the name is lowered, so paths and module names pass through unchanged.
            switch (name.ToLowerInvariant())
            {
                case "silent" or "quiet" or "q" or "s":
                    ergebnis.Silent = true;
                    break;

                case "uninstall" or "deinstallieren" or "x":
                    ergebnis.Art = Betriebsart.Deinstallieren;
                    break;

                case "target" or "ziel" or "dir" or "installdir":
                    // An empty value keeps the previous target instead of clearing it.
                    if (!string.IsNullOrWhiteSpace(wert)) ergebnis.Ziel = wert;
                    break;

                case "quelle" or "url" or "manifest":
                    if (!string.IsNullOrWhiteSpace(wert)) ergebnis.ManifestUrl = wert;
                    break;

                case "jahre" or "revit" or "years":
                    // For example, "/jahre=2026,abc;2027" adds 2026 and 2027 and silently drops
                    // "abc"; repeated switches append, and duplicates are kept.
                    Zerlegen(wert, teil =>
                    {
                        if (int.TryParse(teil, out var jahr)) ergebnis.Jahre.Add(jahr);
                    });
                    break;

                case "module" or "modules":
                    Zerlegen(wert, teil => ergebnis.Module.Add(teil));
                    break;

                case "keinzusatz" or "noextras":
                    ergebnis.KeinZusatz = true;
                    break;

                case "keinstartmenue" or "nostartmenu":
                    ergebnis.Startmenue = false;
                    break;

                case "desktop":
                    ergebnis.Desktop = true;
                    break;

                // Selbstaktualisierung appends this switch when it starts the downloaded copy, and
                // IstNeuer then refuses another update.
                case "aktualisiert":
                    ergebnis.NachAktualisierung = true;
                    break;

                case "hilfe" or "help" or "?" or "h":
                    ergebnis.Art = Betriebsart.Hilfe;
                    break;

                default:
                    // The original argument, prefix included, is stored so it can be reported as
                    // typed.
                    ergebnis.Unbekannt.Add(rohArg);
                    break;
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Splits at commas or semicolons, trims each part and skips empty ones; a null or blank value
    /// calls the callback never.
    /// </summary>
    private static void Zerlegen(string? wert, Action<string> je)
    {
        if (string.IsNullOrWhiteSpace(wert)) return;
        foreach (var teil in wert.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var sauber = teil.Trim();
            if (sauber.Length > 0) je(sauber);
        }
    }

    public static string Hilfetext()
    {
        var s = new StringBuilder();
        s.AppendLine("ZallaVo ProTools – Installation");
        s.AppendLine();
        s.AppendLine("ProTools-Setup.exe [Schalter]");
        s.AppendLine();
        s.AppendLine("  /silent                  Ohne Oberfläche. Ergebnis über den Exit-Code:");
        s.AppendLine("                           0 = erfolgreich, 1 = Fehler,");
        s.AppendLine("                           3 = nicht installiert (bei /uninstall),");
        s.AppendLine("                           4 = abgebrochen, 5 = teilweise erfolgreich.");
        s.AppendLine("  /uninstall               Entfernen statt installieren.");
        s.AppendLine("  /ziel=\"C:\\Pfad\"          Installationsordner.");
        s.AppendLine("                           Vorgabe: C:\\ZallaVo\\ProTools");
        s.AppendLine("  /jahre=2026,2027         Nur diese Revit-Jahre.");
        s.AppendLine("                           Ohne Angabe: alle gefundenen.");
        s.AppendLine("  /module=Basic,AiTools    Nur diese Module.");
        s.AppendLine("                           Ohne Angabe: alle verfügbaren.");
        s.AppendLine("  /keinzusatz              Keine Zusatzprogramme.");
        s.AppendLine("  /keinstartmenue          Keine Startmenü-Verknüpfung.");
        s.AppendLine("  /desktop                 Desktop-Verknüpfung anlegen.");
        s.AppendLine("  /manifest=\"https://…\"    Abweichende Adresse des Versionsmanifests.");
        s.AppendLine("  /?                       Diese Hilfe.");
        s.AppendLine();
        s.AppendLine("Im Silent-Modus findet keine Anmeldung statt. Es werden deshalb");
        s.AppendLine("nur Module ohne Lizenzbedarf installiert — genau die, die per");
        s.AppendLine("Gruppenrichtlinie ausgerollt werden sollen.");
        s.AppendLine();
        // The log path is read at the time the text is built.
        s.AppendLine($"Protokoll: {Protokoll.Pfad}");
        return s.ToString();
    }
}
