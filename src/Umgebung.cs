/*
 * Reports facts about the running setup and the machine. Most members catch their own exceptions
 * and return a fallback such as "", "unbekannt", false or 0 instead of throwing.
 */
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Reflection;

namespace Zallavo.ProTools.Setup;

/// <summary>Angaben zum laufenden Setup und zum Rechner.</summary>
public static class Umgebung
{
    /// <summary>Vollständiger Pfad der laufenden Programmdatei.</summary>
    public static string EigenerPfad
    {
        get
        {
            try
            {
                var pfad = Environment.ProcessPath;
                // ProcessPath is tried first because Assembly.Location can be empty for
                // single-file apps.
                if (!string.IsNullOrEmpty(pfad)) return pfad!;
            }
            catch { /* fällt auf Assembly aus */ }

            try { return Assembly.GetEntryAssembly()?.Location ?? ""; }
            catch { return ""; }
        }
    }

    /// <summary>InformationalVersion des Setups, sonst die Assembly-Version.</summary>
    public static string EigeneVersion()
    {
        try
        {
            var assembly = Assembly.GetEntryAssembly();
            var info = assembly?.GetCustomAttribute<
                AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // The InformationalVersion may carry a "+commit" suffix, which
            // Selbstaktualisierung.Lesen cuts off before comparing.
            if (!string.IsNullOrWhiteSpace(info)) return info;

            return assembly?.GetName().Version?.ToString() ?? "unbekannt";
        }
        catch { return "unbekannt"; }
    }

    public static bool LaeuftAlsAdministrator()
    {
        try
        {
            using var identitaet = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identitaet).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>Legt den Ordner bei Bedarf an und prüft mit einer Probedatei, ob er beschreibbar ist.</summary>
    public static bool IstBeschreibbar(string ordner)
    {
        if (string.IsNullOrWhiteSpace(ordner)) return false;
        try
        {
            // Creating the folder is a side effect that remains even when the probe fails.
            Directory.CreateDirectory(ordner);
            var probe = Path.Combine(ordner, ".zallavo-schreibprobe.tmp");
            File.WriteAllText(probe, "x");
            // The probe is deleted again, so a successful check leaves only the folder behind.
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    public static int LaufendeRevits()
    {
        // The process name is matched without ".exe", so this counts every running Revit
        // regardless of year.
        try { return Process.GetProcessesByName("Revit").Length; }
        catch { return 0; }
    }

    /// <summary>Ob eine Windows-Desktop-Runtime der angegebenen Hauptversion vorhanden ist.</summary>
    public static bool RuntimeVorhanden(int hauptversion)
    {
        // A non-positive major version means no runtime is required, so the check passes.
        if (hauptversion <= 0) return true;

        foreach (var wurzel in RuntimeWurzeln())
        {
            var desktop = Path.Combine(wurzel, "shared", "Microsoft.WindowsDesktop.App");
            if (!Directory.Exists(desktop)) continue;
            try
            {
                foreach (var ordner in Directory.GetDirectories(desktop))
                {
                    var name = Path.GetFileName(ordner);
                    var punkt = name.IndexOf('.');
                    // A folder named "8.0.11" yields major version 8 from the text before the
                    // first dot; names without a dot are ignored.
                    if (punkt > 0 && int.TryParse(name[..punkt], out var haupt) && haupt == hauptversion)
                        return true;
                }
            }
            catch (Exception ex)
            {
                Protokoll.Info("Runtime-Ordner '" + desktop + "' nicht lesbar: " + ex.Message);
            }
        }
        return false;
    }

    private static string[] RuntimeWurzeln()
    {
        string? dotnetRoot = null;
        try { dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT"); }
        catch { }

        // ProgramW6432 is preferred so that a 32-bit process still looks in the 64-bit Program
        // Files folder.
        var programme = Environment.GetEnvironmentVariable("ProgramW6432")
                     ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // DOTNET_ROOT comes first, followed by Program Files\dotnet; blank entries and
        // case-insensitive duplicates are removed.
        return new[] { dotnetRoot, Path.Combine(programme ?? @"C:\Program Files", "dotnet") }
            .Where(w => !string.IsNullOrWhiteSpace(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
    }
}
