/*
 * Binds the manifest's installer entry to its JSON keys; Selbstaktualisierung compares Version,
 * requires an https Url, and passes Groesse and Sha256 to the download and checksum steps.
 */
using System.Text.Json.Serialization;

namespace Zallavo.ProTools.Setup;

/// <summary>Eintrag des Versionsmanifests für das Setup-Programm selbst.</summary>
public sealed class InstallerEintrag
{
    [JsonPropertyName("version")]
    public string Version { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; }

    [JsonPropertyName("groesse")]
    public long Groesse { get; set; }
}
