/*
 * Writes, reads and removes per-year uninstall entries under the 64-bit HKLM Uninstall key, so
 * each year can be removed on its own. Eintragen fills one entry with display values, its own
 * values (install root, year, modules, shortcuts) and uninstall commands that call the setup
 * program with that year. The read methods take the years from subkey names that carry the prefix,
 * and fall back to the older single entry when no year entry holds a value. Registry errors are
 * logged rather than thrown, so failures never stop the caller. RevitVersion describes one found
 * installation and derives its update level and whether that level meets a per-year minimum.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Trägt das Programm so in Windows ein, dass es unter „Installierte Apps" in den
/// Einstellungen steht und dort über den normalen Weg entfernt werden kann.
///
/// Es gibt je Jahr einen eigenständigen Eintrag
/// (HKLM\…\Uninstall\ZallaVo.ProTools.&lt;Jahr&gt;), damit jedes Jahr einzeln entfernt werden kann.
/// Ein älterer Sammeleintrag „ZallaVo.ProTools" wird nur noch gelesen und entfernt.
/// </summary>
public static class Registrierung
{
    private const string UninstallPfad = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
    private const string AlterSammeleintrag = UninstallPfad + "\\ZallaVo.ProTools";
    private const string JahresPraefix = "ZallaVo.ProTools.";

    /// <summary>
    /// Each access opens a new base-key handle on the 64-bit view, so entries land in the same
    /// place regardless of process bitness. Callers dispose the handle with using.
    /// </summary>
    private static RegistryKey Wurzel =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public static void Eintragen(int jahr, string installOrdner, string? version, string? module,
                                 string? verknuepfungen = "")
    {
        try
        {
            using (var wurzel = Wurzel)
            using (var schluessel = wurzel.CreateSubKey(Konstanten.DeinstallSchluessel(jahr), true))
            {
                // CreateSubKey can return null. That case is logged and nothing is written.
                if (schluessel == null)
                {
                    Protokoll.Info($"Deinstallations-Eintrag für {jahr} konnte nicht angelegt werden.");
                    return;
                }

                var setup = Path.Combine(installOrdner, "ProTools-Setup.exe");
                schluessel.SetValue("DisplayName", $"ZallaVo ProTools Revit {jahr}");
                schluessel.SetValue("DisplayVersion", version ?? "");
                schluessel.SetValue("Publisher", "ZallaVo GmbH/SRL");
                // InstallLocation points to the year subfolder, while ZallavoWurzel keeps the root
                // folder that InstallierterOrdner reads back.
                schluessel.SetValue("InstallLocation", Path.Combine(installOrdner, jahr.ToString()));
                schluessel.SetValue("DisplayIcon", setup);
                schluessel.SetValue("URLInfoAbout", "https://www.zallavo.com");
                schluessel.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                schluessel.SetValue("ZallavoWurzel", installOrdner ?? "");
                schluessel.SetValue("ZallavoRevitJahr", jahr, RegistryValueKind.DWord);
                schluessel.SetValue("ZallavoModule", module ?? "");
                schluessel.SetValue("ZallavoVerknuepfungen", verknuepfungen ?? "");
                // The commands pass this year only, so removal from the settings touches just this
                // entry; the quiet variant adds /silent.
                schluessel.SetValue("UninstallString", $"\"{setup}\" /uninstall /jahre={jahr}");
                schluessel.SetValue("QuietUninstallString", $"\"{setup}\" /uninstall /jahre={jahr} /silent");

                // EstimatedSize is in KB and is written only when positive. CreateSubKey opens an
                // existing key, so a value from an earlier run then stays in place.
                var groesse = Archiv.GroesseInKb(Path.Combine(installOrdner, jahr.ToString()));
                if (groesse > 0) schluessel.SetValue("EstimatedSize", groesse, RegistryValueKind.DWord);

                schluessel.SetValue("NoModify", 1, RegistryValueKind.DWord);
                schluessel.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            Protokoll.Info($"Deinstallations-Eintrag für Revit {jahr} geschrieben (Version {version}).");
        }
        catch (Exception ex)
        {
            Protokoll.Fehler($"Deinstallations-Eintrag für {jahr} konnte nicht geschrieben werden.", ex);
        }
    }

    public static void AltenSammeleintragEntfernen()
    {
        try
        {
            // The existence check comes first, so a missing old entry returns without logging a
            // removal. The deletion then uses a fresh handle.
            using (var wurzel = Wurzel)
            using (var alt = wurzel.OpenSubKey(AlterSammeleintrag))
            {
                if (alt == null) return;
            }

            using (var wurzel = Wurzel)
            {
                wurzel.DeleteSubKeyTree(AlterSammeleintrag, false);
            }
            Protokoll.Info("Alter Sammeleintrag in 'Installierte Apps' entfernt.");
        }
        catch (Exception ex)
        {
            Protokoll.Info($"Alter Sammeleintrag nicht entfernbar: {ex.Message}");
        }
    }

    public static List<int> InstallierteJahre()
    {
        var jahre = new List<int>();
        try
        {
            using var wurzel = Wurzel;
            using var uninstall = wurzel.OpenSubKey(UninstallPfad, false);
            if (uninstall == null) return jahre;

            foreach (var name in uninstall.GetSubKeyNames())
            {
                // The prefix is matched case-insensitively, and only a numeric remainder counts.
                // The prefix followed by "2024" yields 2024; any other suffix is skipped.
                if (name.StartsWith(JahresPraefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(name.Substring(JahresPraefix.Length), out var jahr))
                    jahre.Add(jahr);
            }
        }
        catch (Exception ex)
        {
            Protokoll.Info($"Installierte Jahre nicht lesbar: {ex.Message}");
        }
        // The years are sorted ascending, so ErsterWert and AlleEntfernen work from the lowest
        // year. A read failure still returns the years found so far.
        jahre.Sort();
        return jahre;
    }

    public static string? InstallierteVersion()
    {
        Version? hoechste = null;
        string? hoechsteText = null;
        string? ersteText = null;

        foreach (var jahr in InstallierteJahre())
        {
            var text = LiesWert(Konstanten.DeinstallSchluessel(jahr), "DisplayVersion");
            if (string.IsNullOrWhiteSpace(text)) continue;

            // Example: "1.4.0" and "1.10.2" parse as versions and 1.10.2 wins. If no text parses,
            // the first non-empty text (lowest year) is returned; if no year has any text, the old
            // entry's value is used.
            ersteText ??= text;
            if (Version.TryParse(text, out var v) && (hoechste == null || v > hoechste))
            {
                hoechste = v;
                hoechsteText = text;
            }
        }

        return hoechsteText ?? ersteText ?? LiesWert(AlterSammeleintrag, "DisplayVersion");
    }

    public static string? InstallierterOrdner() =>
        ErsterWert("ZallavoWurzel") ?? LiesWert(AlterSammeleintrag, "InstallLocation");

    public static string? InstallierteModule(int jahr) =>
        LiesWert(Konstanten.DeinstallSchluessel(jahr), "ZallavoModule");

    public static string? AngelegteVerknuepfungen() => ErsterWert("ZallavoVerknuepfungen");

    /// <summary>
    /// Returns the value from the lowest year that has a non-blank one, otherwise the old entry's
    /// value.
    /// </summary>
    private static string? ErsterWert(string name)
    {
        foreach (var jahr in InstallierteJahre())
        {
            var wert = LiesWert(Konstanten.DeinstallSchluessel(jahr), name);
            if (!string.IsNullOrWhiteSpace(wert)) return wert;
        }
        return LiesWert(AlterSammeleintrag, name);
    }

    private static string? LiesWert(string schluesselPfad, string name)
    {
        try
        {
            using var wurzel = Wurzel;
            using var schluessel = wurzel.OpenSubKey(schluesselPfad, false);
            // Values that are not strings, such as the DWord ZallavoRevitJahr, become null through
            // the as cast. Blank strings are also null; anything else is trimmed.
            var wert = schluessel?.GetValue(name) as string;
            return string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
        }
        catch (Exception ex)
        {
            Protokoll.Info($"Registrierung '{name}' nicht lesbar: {ex.Message}");
            return null;
        }
    }

    public static void Entfernen(int jahr)
    {
        try
        {
            using (var wurzel = Wurzel)
            {
                // Passing false means a missing key raises no error.
                wurzel.DeleteSubKeyTree(Konstanten.DeinstallSchluessel(jahr), false);
            }
            Protokoll.Info($"Deinstallations-Eintrag für Revit {jahr} entfernt.");
        }
        catch (Exception ex)
        {
            Protokoll.Fehler($"Deinstallations-Eintrag für {jahr} konnte nicht entfernt werden.", ex);
        }
    }

    public static void AlleEntfernen()
    {
        // Every year entry is removed first, then the old single entry.
        foreach (var jahr in InstallierteJahre().ToList())
            Entfernen(jahr);
        AltenSammeleintragEntfernen();
    }
}

/// <summary>
/// Eine gefundene Revit-Installation mit Jahr, Ordner und Programmversion.
/// </summary>
public sealed class RevitVersion
{
    public int Jahr { get; set; }
    public string? Ordner { get; set; }
    public string? Quelle { get; set; }
    public Version? Programmversion { get; set; }

    /// <summary>Update-Nummer, die aus der Programmversion abgeleitet wird.</summary>
    public int? Update
    {
        get
        {
            // An update number exists only when Major equals the year minus 2000. Programmversion
            // 24.3 with Jahr 2024 gives 3, while 25.1 with Jahr 2024 gives null.
            if (Programmversion == null || Programmversion.Major != Jahr - 2000) return null;
            return Programmversion.Minor;
        }
    }

    /// <summary>
    /// Anzeigeform: „2024.3" bzw. nur „2024", wenn das Update nicht lesbar ist.
    /// </summary>
    public string Stand => Update is int u ? $"{Jahr}.{u}" : Jahr.ToString();

    /// <summary>Mindeststand für das Jahr, oder null, wenn keiner festgelegt ist.</summary>
    public string? Mindeststand =>
        Konstanten.MindestUpdate.TryGetValue(Jahr, out var min) ? $"{Jahr}.{min}" : null;

    /// <summary>Trifft nur dann nicht zu, wenn ein Mindeststand festgelegt ist und das
    /// gelesene Update darunter liegt.</summary>
    public bool StandAusreichend =>
        !Konstanten.MindestUpdate.TryGetValue(Jahr, out var min) || Update is null || Update >= min;

    public override string ToString() =>
        $"Revit {Jahr}{(string.IsNullOrEmpty(Ordner) ? "" : " (" + Ordner + ")")}";
}
