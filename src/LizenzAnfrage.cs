/*
 * Collects a licence request from the form and serialises it as JSON, together with the machine
 * name and Windows user name. Senden first runs Beanstandung, then adds the Revit list, posts to
 * the licence server and turns the reply into a LizenzAnfrageErgebnis. Missing input, a rejected
 * request and HTTP or JSON failures all come back as Fehler text instead of exceptions. After an
 * accepted request without an Autodesk ID, the server's id is stored through Anfragevormerkung.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Zallavo.ProTools.Setup;

/// <summary>Eine Anfrage nach einer Lizenz, mit den Angaben des Anfragenden und dieses Rechners.</summary>
public sealed class LizenzAnfrage
{
    /// <summary>
    /// Country codes are looked up ignoring case, so "at" and "AT" both give Österreich.
    /// </summary>
    private static readonly Dictionary<string, string> LaenderNachKuerzel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DE"] = "Deutschland", ["AT"] = "Österreich", ["CH"] = "Schweiz", ["IT"] = "Italien",
        ["LI"] = "Liechtenstein", ["LU"] = "Luxemburg", ["FR"] = "Frankreich", ["NL"] = "Niederlande",
        ["BE"] = "Belgien"
    };

    [JsonPropertyName("vorname")] public string Vorname { get; set; }
    [JsonPropertyName("nachname")] public string Nachname { get; set; }
    [JsonPropertyName("firma")] public string Firma { get; set; }
    [JsonPropertyName("email")] public string Email { get; set; }
    [JsonPropertyName("telefon")] public string Telefon { get; set; }
    [JsonPropertyName("anschrift")] public string Anschrift { get; set; }
    [JsonPropertyName("plz")] public string Plz { get; set; }
    [JsonPropertyName("ort")] public string Ort { get; set; }
    [JsonPropertyName("land")] public string Land { get; set; }
    [JsonPropertyName("steuernummer")] public string Steuernummer { get; set; }
    [JsonPropertyName("nachricht")] public string Nachricht { get; set; }
    [JsonPropertyName("autodeskId")] public string AutodeskId { get; set; }

    /// <summary>
    /// The read-only properties are serialised too. Name trims the gap, so with only "Anna" given
    /// it is "Anna", and with neither name it is "".
    /// </summary>
    [JsonPropertyName("name")] public string Name => $"{Vorname} {Nachname}".Trim();
    /// <summary>
    /// This is read when the request is serialised, not when it is created.
    /// </summary>
    [JsonPropertyName("computerId")] public string ComputerId => Environment.MachineName;
    [JsonPropertyName("username")] public string Username => Environment.UserName;

    /// <summary>Die Länder, die das Auswahlfeld anbietet.</summary>
    public static IReadOnlyList<string> Laender => LaenderNachKuerzel.Values.ToList();

    /// <summary>Das Land der Region dieses Rechners, sonst Deutschland.</summary>
    public static string LandVorschlag()
    {
        try
        {
            // Any region without an entry, such as "US", or any exception while reading the region
            // falls back to Deutschland.
            if (LaenderNachKuerzel.TryGetValue(RegionInfo.CurrentRegion.TwoLetterISORegionName, out var land))
                return land;
        }
        catch { }
        return "Deutschland";
    }

    /// <summary>Was der Anfrage fehlt, bevor sie gesendet werden kann – oder null.</summary>
    public string? Beanstandung()
    {
        // The checks run in order, and only the first problem found is reported.
        if (string.IsNullOrWhiteSpace(Vorname) || string.IsNullOrWhiteSpace(Nachname))
            return "Bitte Vor- und Nachnamen angeben.";
        if (string.IsNullOrWhiteSpace(Firma)) return "Bitte die Firma angeben.";
        // A null address gives -1. For example, "@b" fails with at 0 and "a@" fails because the @
        // is last, while "a@b" passes.
        var at = Email?.IndexOf('@') ?? -1;
        if (at <= 0 || at == Email.Length - 1 || Email.Contains(' '))
            return "Bitte eine gültige E-Mail-Adresse angeben – dorthin geht die Antwort.";
        return null;
    }
}

/// <summary>Antwort des Lizenzservers auf eine Lizenzanfrage.</summary>
public sealed class LizenzAnfrageErgebnis
{
    public bool Erfolg { get; set; }
    public bool MailVersandt { get; set; }
    public string Fehler { get; set; }
}

/// <summary>Schickt Lizenzanfragen an den ZallaVo-Lizenzserver.</summary>
public static class LizenzAnfrageSender
{
    public static async Task<LizenzAnfrageErgebnis> Senden(LizenzAnfrage anfrage, IEnumerable<RevitVersion> revits,
                                                           CancellationToken abbruch)
    {
        // Missing or incomplete input returns before any network call.
        var beanstandung = anfrage == null ? "Es gibt keine Anfrage." : anfrage.Beanstandung();
        if (beanstandung != null) return new LizenzAnfrageErgebnis { Fehler = beanstandung };

        // The node uses the JsonPropertyName keys, and the extra "revit" key is added beside them.
        var inhalt = JsonSerializer.SerializeToNode(anfrage)!.AsObject();
        inhalt["revit"] = RevitErkennung.AlsListe(revits);
        try
        {
            using var antwort = await Quelle.Gemeinsam.PostAsJsonAsync(
                new Uri(new Uri(Konstanten.LizenzServer), "lizenz/anfrage"), inhalt, abbruch).ConfigureAwait(false);
            antwort.EnsureSuccessStatusCode();
            var a = await antwort.Content.ReadFromJsonAsync<Antwort>(abbruch).ConfigureAwait(false);
            // A missing "id" deserialises as 0, so a reply without it counts as not accepted, like
            // a null body.
            if (a == null || a.Id <= 0)
                return new LizenzAnfrageErgebnis { Fehler = "Der Lizenzserver hat die Anfrage nicht angenommen." };

            Protokoll.Info($"Lizenzanfrage {a.Id} gesendet.");
            // The request is stored only when it has no Autodesk ID.
            if (string.IsNullOrWhiteSpace(anfrage.AutodeskId)) Anfragevormerkung.Speichern(a.Id, anfrage);
            return new LizenzAnfrageErgebnis { Erfolg = true, MailVersandt = a.MailVersandt };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            Protokoll.Info("Lizenzanfrage nicht gesendet: " + ex.Message);
            return new LizenzAnfrageErgebnis { Fehler = "Der Lizenzserver ist nicht erreichbar: " + ex.Message };
        }
    }

    /// <summary>
    /// A missing "mailVersandt" deserialises as false.
    /// </summary>
    private sealed class Antwort
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("mailVersandt")] public bool MailVersandt { get; set; }
    }
}
