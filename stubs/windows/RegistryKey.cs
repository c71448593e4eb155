// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey) in the net10.0 build for Linux:
// keys are directories under $ZALLAVO_REGISTRY (default: <temp>/zallavo-registry), one per hive
// (e.g. LocalMachine), and each key's values live in a "werte.json" file in its directory.
// The registry view is ignored. Names are matched case-insensitively, as on Windows.

using System.Text.Json.Nodes;

namespace Microsoft.Win32;

public enum RegistryHive { LocalMachine, CurrentUser }

public enum RegistryView { Default, Registry64, Registry32 }

public enum RegistryValueKind { String, DWord }

public sealed class RegistryKey : IDisposable
{
    private const string WerteDatei = "werte.json";
    private static readonly JsonNodeOptions OhneGrossKlein = new() { PropertyNameCaseInsensitive = true };

    private readonly string _ordner;
    private readonly bool _schreibbar;

    private RegistryKey(string ordner, bool schreibbar)
    {
        _ordner = ordner;
        _schreibbar = schreibbar;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var wurzel = Environment.GetEnvironmentVariable("ZALLAVO_REGISTRY");
        if (string.IsNullOrEmpty(wurzel))
            wurzel = Path.Combine(Path.GetTempPath(), "zallavo-registry");
        var ordner = Path.Combine(wurzel, hive.ToString());
        Directory.CreateDirectory(ordner);
        return new RegistryKey(ordner, true);
    }

    public RegistryKey? CreateSubKey(string subkey, bool writable)
    {
        PruefeSchreibbar();
        var ordner = Aufloesen(subkey, anlegen: true)!;
        return new RegistryKey(ordner, writable);
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var ordner = Aufloesen(name, anlegen: false);
        return ordner == null ? null : new RegistryKey(ordner, writable);
    }

    public string[] GetSubKeyNames() =>
        Directory.GetDirectories(_ordner).Select(d => Path.GetFileName(d)!).ToArray();

    public object? GetValue(string name)
    {
        if (LiesWerte()[name ?? ""] is not JsonObject eintrag) return null;
        var wert = eintrag["value"];
        return eintrag["kind"]?.GetValue<string>() switch
        {
            nameof(RegistryValueKind.DWord) => wert?.GetValue<int>(),
            _ => wert?.GetValue<string>()
        };
    }

    /// <summary>
    /// Only int becomes DWord here; anything else, including byte[] and string[], is stored as its
    /// ToString text, unlike Windows, which stores those as binary and multi-string values.
    /// </summary>
    public void SetValue(string name, object value) =>
        SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);

    public void SetValue(string name, object value, RegistryValueKind kind)
    {
        ArgumentNullException.ThrowIfNull(value);
        PruefeSchreibbar();
        JsonNode wert = kind switch
        {
            RegistryValueKind.DWord => JsonValue.Create(Convert.ToInt32(value)),
            _ => JsonValue.Create(value.ToString() ?? "")
        };
        var werte = LiesWerte();
        werte[name ?? ""] = new JsonObject { ["kind"] = kind.ToString(), ["value"] = wert };
        File.WriteAllText(Path.Combine(_ordner, WerteDatei), werte.ToJsonString());
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        PruefeSchreibbar();
        if (Teile(subkey).Length == 0)
            throw new ArgumentException("Cannot delete the key itself; a subkey name is required.", nameof(subkey));
        var ordner = Aufloesen(subkey, anlegen: false);
        if (ordner != null)
            Directory.Delete(ordner, recursive: true);
        else if (throwOnMissingSubKey)
            throw new ArgumentException($"The subkey '{subkey}' does not exist.", nameof(subkey));
    }

    // No handles are held; everything is read from and written to disk right away.
    public void Dispose() { }

    private void PruefeSchreibbar()
    {
        if (!_schreibbar) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }

    private static string[] Teile(string pfad)
    {
        var teile = (pfad ?? "").Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Keep every part a single directory name below this key.
        if (teile.Any(t => t is "." or ".." || t.Contains('/')))
            throw new ArgumentException($"Invalid registry key name '{pfad}'.", nameof(pfad));
        return teile;
    }

    // Walks the subkey path part by part, matching existing directories without regard to case.
    // Returns null when a part is missing and anlegen is false.
    private string? Aufloesen(string pfad, bool anlegen)
    {
        var ordner = _ordner;
        // No length limit is checked on key names, unlike Windows, which rejects subkey names
        // longer than 255 characters.
        foreach (var teil in Teile(pfad))
        {
            var gefunden = Directory.EnumerateDirectories(ordner)
                .FirstOrDefault(d => string.Equals(Path.GetFileName(d), teil, StringComparison.OrdinalIgnoreCase));
            if (gefunden == null)
            {
                if (!anlegen) return null;
                gefunden = Directory.CreateDirectory(Path.Combine(ordner, teil)).FullName;
            }
            ordner = gefunden;
        }
        return ordner;
    }

    private JsonObject LiesWerte()
    {
        var datei = Path.Combine(_ordner, WerteDatei);
        if (!File.Exists(datei)) return new JsonObject(OhneGrossKlein);
        return JsonNode.Parse(File.ReadAllText(datei), OhneGrossKlein) as JsonObject
               ?? new JsonObject(OhneGrossKlein);
    }
}
