using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Findet installierte Revit-Versionen.
///
/// Damit ein Jahr angeboten wird, muss es eine echte Installation geben – ein
/// Eintrag in der Registry allein reicht nicht. Uninstaller lassen ihn oft stehen,
/// sodass ein erkanntes Jahr ohne Ziel einfach nicht mehr installiert wurde. Darum:
/// Für jeden Ordner-Hinweis wird geprüft, ob dort tatsächlich Revit.exe liegt, und
/// jedes Jahr landet höchstens einmal im Ergebnis.
/// </summary>
public static class RevitErkennung
{
    /// <summary>Datei, die in jeder echten Revit-Installation liegt.</summary>
    private const string Beweisdatei = "Revit.exe";

    /// <summary>
    /// Gathers hints from three sources into one table keyed by year, so each year appears at most
    /// once. A year is returned only when one of its folders holds Revit.exe. The result is ordered
    /// by ascending year.
    /// </summary>
    public static List<RevitVersion> Finden()
    {
        // Hints for the same year merge into one Kandidat. Their folders are de-duplicated without
        // regard to case.
        var kandidaten = new Dictionary<int, Kandidat>();

        // This call order sets the folder order that FirstOrDefault walks below, and the order of
        // sources in Quellen, e.g. "Registry+Programmordner".
        AusRegistry(kandidaten);
        AusDeinstallationsliste(kandidaten);
        AusProgrammordner(kandidaten);

        var ergebnis = new List<RevitVersion>();
        var verworfen = new List<string>();

        // Bewusst NICHT nur die unterstützten Jahre: wird Revit 2028 installiert und
        // der Setup kennt es noch nicht, soll er es zeigen – „nicht gefunden“ wäre
        // für den Anwender schlicht falsch.
        foreach (var k in kandidaten.Values.OrderBy(k => k.Jahr))
        {
            // The first folder in collection order that contains Revit.exe wins. Later hints for
            // the same year are ignored.
            var ordner = k.Ordner.FirstOrDefault(EnthaeltRevit);
            if (ordner is null)
            {
                // Logs, e.g., "2024 [Deinstallationsliste, kein Ordner bekannt]" or the list of
                // folders checked, joined by " | ".
                verworfen.Add(
                    $"{k.Jahr} [{k.Quellen}{(k.Ordner.Count == 0 ? ", kein Ordner bekannt]" : ", kein Revit.exe in "
                    + string.Join(" | ", k.Ordner) + "]")}");
                continue;
            }

            ergebnis.Add(new RevitVersion
            {
                Jahr             = k.Jahr,
                Ordner           = ordner,
                Quelle           = k.Quellen,
                Programmversion  = Dateiversion(ordner)
            });
        }

        Protokoll.Info(ergebnis.Count == 0
            ? "Keine Revit-Installation gefunden."
            : "Installierte Revit-Versionen: " + string.Join(", ",
                ergebnis.Select(v => v.Stand + " (" + (v.Programmversion?.ToString() ?? "Version unbekannt") + ")"
                                     + (v.StandAusreichend ? "" : " – unter " + v.Mindeststand)
                                     + " [" + v.Quelle + "]")));

        if (verworfen.Count > 0)
            Protokoll.Info("Spuren ohne Installation (nicht angeboten): "
                           + string.Join(", ", verworfen));

        return ergebnis;
    }

    /// <summary>
    /// Versionsnummer einer Revit-Installation aus ihrer Programmdatei.
    ///
    /// Der Ordnername sagt nur das Jahr ("Revit 2026"); welcher Stand tatsächlich
    /// eingesetzt ist, zeigt erst die Dateiversion von Revit.exe. Ohne lesbare Datei
    /// bleibt die Version unbekannt.
    /// </summary>
    private static Version? Dateiversion(string ordner)
    {
        // Die Programmdatei liegt direkt am Installationsordner oder in einem
        // Unterordner "Program".
        foreach (var kandidat in new[] { Path.Combine(ordner, Beweisdatei),
                                         Path.Combine(ordner, "Program", Beweisdatei) })
        {
            try
            {
                if (!File.Exists(kandidat)) continue;
                var info = FileVersionInfo.GetVersionInfo(kandidat);
                // A major part of 0 means no usable version resource, so the next location is
                // tried.
                if (info.FileMajorPart <= 0) continue;
                return new Version(info.FileMajorPart, info.FileMinorPart,
                                   info.FileBuildPart, info.FilePrivatePart);
            }
            catch
            {
                // Unlesbar zählt als unbekannt, nicht als fehlend: der Ordner
                // enthält Revit trotzdem.
            }
        }
        return null;
    }

    /// <summary>Echte Installationen haben Revit.exe; die Programmdatei liegt aber
    /// (je nach Release) direkt am Ordner oder in einem Unterordner "Program".</summary>
    private static bool EnthaeltRevit(string? ordner)
    {
        // An empty hint is never a match. Exceptions from malformed paths also count as no Revit.
        if (string.IsNullOrWhiteSpace(ordner)) return false;
        try
        {
            return File.Exists(Path.Combine(ordner, Beweisdatei))
                || File.Exists(Path.Combine(ordner, "Program", Beweisdatei));
        }
        catch { return false; }
    }

    /// <summary>Nur die Versionen, für die der Baukasten Module kennt.</summary>
    public static List<RevitVersion> FindenUnterstuetzte()
        => Finden().Where(v => Konstanten.UnterstuetzteJahre.Contains(v.Jahr)).ToList();

    /// <summary>
    /// Distinct years in descending order, each followed by ";": 2026 and 2027 give "2027;2026;".
    /// Null or empty input gives "".
    /// </summary>
    public static string AlsListe(IEnumerable<RevitVersion> versionen)
    {
        var jahre = versionen?.Select(v => v.Jahr).Distinct().OrderByDescending(j => j).ToList();
        return jahre is { Count: > 0 } ? string.Join(";", jahre) + ";" : "";
    }

    private sealed class Kandidat
    {
        public int Jahr { get; set; }
        public string Quellen { get; set; } = "";
        public List<string> Ordner { get; } = new();
    }

    private static void AusRegistry(Dictionary<int, Kandidat> ziel)
    {
        try
        {
            // The 64-bit view is read even when the process runs as 32-bit.
            using var baum = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var revit = baum.OpenSubKey(@"SOFTWARE\Autodesk\Revit");
            if (revit is null) return;

            foreach (var n in revit.GetSubKeyNames())
            {
                // Takes the first 20xx in the key name. Keys without one are skipped.
                var jahr = JahrAus(n);
                if (jahr == 0) continue;
                try
                {
                    using var schluessel = revit.OpenSubKey(n);
                    if (schluessel is null) continue;
                    // The InstallationLocation on the key itself and on each direct subkey all
                    // become folder hints.
                    Merken(ziel, jahr, schluessel.GetValue("InstallationLocation") as string, "Registry");

                    foreach (var teil in schluessel.GetSubKeyNames())
                    {
                        using var sub = schluessel.OpenSubKey(teil);
                        Merken(ziel, jahr, sub?.GetValue("InstallationLocation") as string, "Registry");
                    }
                }
                catch { /* ein kaputter Eintrag darf die Erkennung nicht stören */ }
            }
        }
        catch (Exception ex)
        {
            Protokoll.Info("Revit-Versionen aus der Registry nicht lesbar: " + ex.Message);
        }
    }

    /// <summary>
    /// Die Deinstallationsliste („Add/Remove“) führt Revit als eigene Einträge –
    /// Installationen und Content.
    /// </summary>
    private static void AusDeinstallationsliste(Dictionary<int, Kandidat> ziel)
    {
        try
        {
            using var baum = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var liste = baum.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (liste is null) return;

            foreach (var name in liste.GetSubKeyNames())
            {
                try
                {
                    using var eintrag = liste.OpenSubKey(name);
                    var anzeigename = eintrag?.GetValue("DisplayName") as string;
                    if (string.IsNullOrWhiteSpace(anzeigename)) continue;
                    // Only entries whose display name contains "Revit" (any case) are considered.
                    if (anzeigename.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Inhaltspakete sind keine Revit-Installation
                    if (anzeigename.IndexOf("Content", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // Needs the year close after "Revit": at most 20 non-digits between them, so
                    // "Revit 2026" gives 2026.
                    var jahr = JahrNachRevit(anzeigename);            // „Revit 2026“
                    if (jahr == 0) continue;

                    // InstallLocation fehlt bei manchen Einträgen; DisplayIcon
                    // ("C:\Program Files\Autodesk\Revit 2026\Revit.exe,0") zeigt dann
                    // trotzdem einen Ordner.
                    Merken(ziel, jahr, eintrag.GetValue("InstallLocation") as string,
                           "Deinstallationsliste");
                    // DisplayIcon carries an icon index after a comma. OrdnerAusSymbol removes it
                    // and keeps the folder.
                    var symbol = eintrag.GetValue("DisplayIcon") as string;
                    Merken(ziel, jahr, OrdnerAusSymbol(symbol), "Deinstallationsliste");
                }
                catch { /* einzelne Einträge dürfen die Erkennung nicht stören */ }
            }
        }
        catch (Exception ex)
        {
            Protokoll.Info("Deinstallationsliste nicht lesbar: " + ex.Message);
        }
    }

    /// <summary>Revit direkt unter <c>Autodesk\Revit YYYY</c> auf einer 64-Bit-Installation.</summary>
    private static void AusProgrammordner(Dictionary<int, Kandidat> ziel)
    {
        try
        {
            // ProgramW6432 points to the 64-bit Program Files even from a 32-bit process.
            // Otherwise the special folder is used.
            var roh = Environment.GetEnvironmentVariable("ProgramW6432")
                   ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var basis = Path.Combine(roh ?? @"C:\Program Files", "Autodesk");
            if (!Directory.Exists(basis)) return;

            // "Revit 2026" matches; folder names without 20xx are skipped.
            foreach (var ordner in Directory.GetDirectories(basis, "Revit *"))
            {
                var jahr = JahrAus(Path.GetFileName(ordner));
                if (jahr == 0) continue;
                Merken(ziel, jahr, ordner, "Programmordner");
            }
        }
        catch (Exception ex)
        {
            Protokoll.Info("Revit-Ordner nicht lesbar: " + ex.Message);
        }
    }

    private static void Merken(Dictionary<int, Kandidat> ziel, int jahr, string? ordner, string quelle)
    {
        // The first source to report a year sets Quellen. Each later source is appended once,
        // joined with "+".
        if (!ziel.TryGetValue(jahr, out var k))
        {
            k = new Kandidat { Jahr = jahr, Quellen = quelle };
            ziel[jahr] = k;
        }
        else if (k.Quellen.IndexOf(quelle, StringComparison.Ordinal) < 0)
        {
            k.Quellen += "+" + quelle;
        }

        var saubere = Saeubern(ordner);
        // Auch ohne Ordner als Spur merken: meldet die Deinstallationsliste ein Jahr,
        // in dem der Programmordner keinen Treffer hat, soll die Spur trotzdem sichtbar
        // sein. Sie wird nicht geraten – sie wird gemeldet.
        if (saubere is null) return;
        // Paths differing only in case count as the same folder.
        if (!k.Ordner.Any(o => string.Equals(o, saubere, StringComparison.OrdinalIgnoreCase)))
            k.Ordner.Add(saubere);
    }

    private static string? Saeubern(string? pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad)) return null;
        // Strips surrounding quotes and blanks: "\"C:\\X\\\"" becomes C:\X\ before the separator
        // trim.
        var s = pfad.Trim().Trim('"').Trim();
        if (s.Length == 0) return null;
        // Laufwerkswurzeln wie "C:\" bleiben unberührt.
        if (s.Length > 3) s = s.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return s.Length == 0 ? null : s;
    }

    /// <summary>"C:\Program Files\Autodesk\Revit 2026\Revit.exe,0" → ordnerteil</summary>
    private static string? OrdnerAusSymbol(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return null;
        var s = symbol.Trim().Trim('"').Trim();
        var komma = s.LastIndexOf(',');
        // Cuts only when the part after the last comma is numeric and the comma is past position
        // 1. "...\Revit 2026\Revit.exe,0" becomes "...\Revit 2026\Revit.exe".
        if (komma > 1 && int.TryParse(s[(komma + 1)..].Trim(), out _)) s = s[..komma];
        // Returns the containing folder, here "...\Revit 2026". Malformed paths give null.
        try { return Path.GetDirectoryName(s.Trim().Trim('"')); } catch { return null; }
    }

    private static int JahrNachRevit(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // "Revit 2026" direkt – nicht irgendeine 4-stellige Zahl im Namen.
        var m = Regex.Match(text, @"Revit\D{0,20}?(20\d{2})", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value, out var j) ? j : 0;
    }

    /// <summary>Holt die Jahreszahl (20xx) aus einem Text wie "C:\...\Autodesk\Revit 2026".</summary>
    private static int JahrAus(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Only years 2000–2099 match; the first one in the text is used.
        var m = Regex.Match(text, @"(20\d{2})");
        return m.Success && int.TryParse(m.Groups[1].Value, out var j) ? j : 0;
    }
}
