using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Das Versionsmanifest des Aktualisierungsservers: was es in welcher Version gibt.
/// JSON names are fixed by the manifest format, as in <see cref="InstallerEintrag"/>.
/// </summary>
public sealed class VersionsManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; }

    [JsonPropertyName("hinweise")]
    public string Hinweise { get; set; }

    [JsonPropertyName("installer")]
    public InstallerEintrag Installer { get; set; }

    [JsonPropertyName("loader")]
    public Loader Loader { get; set; }

    [JsonPropertyName("module")]
    public List<Modul> Module { get; set; } = new();

    [JsonPropertyName("zusatzprogramme")]
    public List<ZusatzProgramm> ZusatzProgramme { get; set; } = new();

    [JsonPropertyName("anweisungen")]
    public List<Anweisung> Anweisungen { get; set; } = new();

    public static VersionsManifest AusJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<VersionsManifest>(json)
                   ?? throw new InvalidOperationException("Das Versionsmanifest ist leer.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Das Versionsmanifest ist nicht lesbar: " + ex.Message, ex);
        }
    }

    /// <summary>Warum das Manifest nicht brauchbar ist – oder null.</summary>
    public string? Beanstandung()
    {
        if (string.IsNullOrWhiteSpace(Version)) return "Das Versionsmanifest nennt keine Version.";
        if (Module == null || ZusatzProgramme == null) return "Das Versionsmanifest hat keine Liste der Module oder Zusatzprogramme.";
        if (Loader != null && (Loader.Pakete == null || Loader.Pakete.Values.Any(p => string.IsNullOrWhiteSpace(p?.ZipUrl))))
            return "Ein Paket des Grundsystems hat keine Adresse.";
        foreach (var m in Module)
        {
            if (string.IsNullOrWhiteSpace(m?.Name)) return "Ein Modul im Versionsmanifest hat keinen Namen.";
            if (m.Pakete == null || m.Pakete.Values.Any(p => string.IsNullOrWhiteSpace(p?.ZipUrl)))
                return $"Ein Paket von '{m.Name}' hat keine Adresse.";
        }
        foreach (var z in ZusatzProgramme)
        {
            if (string.IsNullOrWhiteSpace(z?.Name)) return "Ein Zusatzprogramm im Versionsmanifest hat keinen Namen.";
            if (string.IsNullOrWhiteSpace(z.Url)) return $"'{z.Name}' hat keine Adresse.";
            if (z.Art == ZusatzArt.Unbekannt) return $"'{z.Name}' hat eine unbekannte Art ('{z.ArtText}').";
        }
        return null;
    }

    /// <summary>Ob diese Version neuer ist als die angegebene. Unlesbare Versionen zählen als neuer, wenn sie sich unterscheiden.</summary>
    public bool IstNeuerAls(string? version)
    {
        var diese = Selbstaktualisierung.Lesen(Version);
        var andere = Selbstaktualisierung.Lesen(version);
        if (diese == null || andere == null)
            return !string.Equals(Version?.Trim(), version?.Trim(), StringComparison.OrdinalIgnoreCase);
        return diese > andere;
    }

    /// <summary>Der Wert mit diesem Namen, ohne Rücksicht auf Groß-/Kleinschreibung; Zahlen und Unbekanntes geben null.</summary>
    internal static T? NachName<T>(string? text) where T : struct, Enum =>
        Enum.GetValues<T>().Cast<T?>().FirstOrDefault(w => w.ToString()!.Equals(text?.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>Ein Paket je Revit-Jahr: das Archiv, seine Größe, Prüfsumme und die nötige .NET Desktop Runtime (0 = keine).</summary>
public sealed class Paket
{
    [JsonPropertyName("url")]
    public string ZipUrl { get; set; }

    [JsonPropertyName("groesse")]
    public long Groesse { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; }

    [JsonPropertyName("runtime")]
    public int Runtime { get; set; }
}

/// <summary>Was in der .addin-Datei steht.</summary>
public sealed class AddinAngaben
{
    [JsonPropertyName("assembly")]
    public string Assembly { get; set; }

    [JsonPropertyName("typ")]
    public string Typ { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("klasse")]
    public string VollerKlassenname { get; set; }

    [JsonPropertyName("clientId")]
    public string ClientId { get; set; }

    [JsonPropertyName("vendorId")]
    public string VendorId { get; set; }

    [JsonPropertyName("vendorDescription")]
    public string VendorDescription { get; set; }
}

/// <summary>Das Grundsystem, das Revit lädt und das die Module startet.</summary>
public sealed class Loader
{
    [JsonPropertyName("anzeige")]
    public string Anzeige { get; set; } = "Grundsystem";

    [JsonPropertyName("addin")]
    public AddinAngaben Addin { get; set; }

    [JsonPropertyName("pakete")]
    public Dictionary<int, Paket> Pakete { get; set; } = new();

    public Paket? PaketFuer(int jahr) => Pakete != null && Pakete.TryGetValue(jahr, out var p) ? p : null;
}

/// <summary>Ein Modul mit seinen Paketen je Revit-Jahr.</summary>
public sealed class Modul
{
    private string _anzeige;

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("anzeige")]
    public string Anzeige { get => string.IsNullOrWhiteSpace(_anzeige) ? Name : _anzeige; set => _anzeige = value; }

    [JsonPropertyName("beschreibung")]
    public string BeschreibungText { get; set; }

    [JsonPropertyName("pflicht")]
    public bool Pflicht { get; set; }

    [JsonPropertyName("lizenz")]
    public string Lizenz { get; set; }

    [JsonPropertyName("vorgewaehlt")]
    public bool Vorgewaehlt { get; set; }

    /// <summary>Die ziel-Vorgabe des Manifests; leer = <see cref="Ablauf.ZielMusterVorgabe"/>.</summary>
    [JsonPropertyName("ziel")]
    public string ZielMuster { get; set; }

    [JsonPropertyName("pakete")]
    public Dictionary<int, Paket> Pakete { get; set; } = new();

    public bool BrauchtLizenz => !string.IsNullOrWhiteSpace(Lizenz);

    /// <summary>Die Jahre, für die es ein Paket gibt, aufsteigend.</summary>
    public IEnumerable<int> Jahre => (Pakete?.Keys ?? Enumerable.Empty<int>()).OrderBy(j => j);

    public Paket? PaketFuer(int jahr) => Pakete != null && Pakete.TryGetValue(jahr, out var p) ? p : null;
}

/// <summary>Ein Zusatzprogramm: ein Installer, ein Archiv oder eine einzelne Datei.</summary>
public sealed class ZusatzProgramm
{
    private string _anzeige;

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("anzeige")]
    public string Anzeige { get => string.IsNullOrWhiteSpace(_anzeige) ? Name : _anzeige; set => _anzeige = value; }

    [JsonPropertyName("beschreibung")]
    public string BeschreibungText { get; set; }

    [JsonPropertyName("art")]
    public string ArtText { get; set; }

    public ZusatzArt Art =>
        VersionsManifest.NachName<ZusatzArt>(ArtText) ?? ZusatzArt.Unbekannt;

    [JsonPropertyName("url")]
    public string Url { get; set; }

    [JsonPropertyName("groesse")]
    public long Groesse { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; }

    [JsonPropertyName("ziel")]
    public string ZielOrdner { get; set; }

    [JsonPropertyName("datei")]
    public string DateiName { get; set; }

    /// <summary>Datei im Zielordner (bei einem Archiv), auf die die Verknüpfung zeigt.</summary>
    [JsonPropertyName("verknuepfung")]
    public string Verknuepfung { get; set; }

    [JsonPropertyName("argumente")]
    public string Argumente { get; set; }

    [JsonPropertyName("vorgewaehlt")]
    public bool Vorgewaehlt { get; set; }

    [JsonPropertyName("lizenz")]
    public string Lizenz { get; set; }

    public bool BrauchtLizenz => !string.IsNullOrWhiteSpace(Lizenz);

    /// <summary>Der Zielordner, sonst der Supportordner.</summary>
    public string ZielOrdnerOderVorgabe() =>
        string.IsNullOrWhiteSpace(ZielOrdner) ? @"C:\ZallaVo\Support" : ZielOrdner;

    /// <summary>Der angegebene Dateiname, sonst der letzte Teil der Adresse, sonst der Name.</summary>
    public string DateiNameOderAusUrl()
    {
        if (!string.IsNullOrWhiteSpace(DateiName)) return DateiName;
        var ausUrl = Uri.TryCreate(Url, UriKind.Absolute, out var uri)
            ? Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)) : null;
        return string.IsNullOrWhiteSpace(ausUrl) ? Name : ausUrl;
    }
}

/// <summary>Eine Aufräum-Anweisung des Manifests: eine Datei oder einen Ordner vor oder nach dem Entpacken entfernen.</summary>
public sealed class Anweisung
{
    [JsonPropertyName("wann")]
    public string WannText { get; set; }

    [JsonPropertyName("art")]
    public string ArtText { get; set; }

    [JsonPropertyName("pfad")]
    public string Pfad { get; set; }

    /// <summary>Nur für diese Jahre; leer = die gewählten.</summary>
    [JsonPropertyName("jahre")]
    public List<int> Jahre { get; set; }

    [JsonPropertyName("beschreibung")]
    public string Beschreibung { get; set; }

    /// <summary>Null, wenn der Zeitpunkt unbekannt ist.</summary>
    public AnweisungsZeitpunkt? Wann => VersionsManifest.NachName<AnweisungsZeitpunkt>(WannText);

    public AnweisungsArt Art => VersionsManifest.NachName<AnweisungsArt>(ArtText) ?? AnweisungsArt.Unbekannt;

    /// <summary>Für das Protokoll.</summary>
    public string Anzeige => $"{ArtText} {Pfad}";

    public string? Beanstandung()
    {
        if (Art == AnweisungsArt.Unbekannt) return $"Anweisung '{Anzeige}' hat eine unbekannte Art.";
        if (Wann == null) return $"Anweisung '{Anzeige}' hat einen unbekannten Zeitpunkt ('{WannText}').";
        if (string.IsNullOrWhiteSpace(Pfad)) return $"Anweisung '{ArtText}' nennt keinen Pfad.";
        return null;
    }
}
