/*
 * Signs a user in at the licence server and keeps the latest result, so other code can ask which
 * licences that result unlocks. Anmelden posts the name and the password or token as JSON and maps
 * the reply into an AnmeldeErgebnis. Only HTTP and JSON errors become KeinServer; other
 * exceptions, such as cancellation, reach the caller. Merken and Abmelden are the only writers of
 * Letztes and Benutzername, and Freigeschaltet only reads them. GespeicherteAnmeldung separately
 * reads a saved name and token from the shared user file, which a caller can then pass to
 * Anmelden.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Xml.Linq;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Die Anmeldung beim ZallaVo-Lizenzserver und was sie freischaltet.
/// </summary>
public sealed class Anmeldung
{
    /// <summary>Bereich der Benutzerdatei, in dem der ZallaVo AI Render seine Anmeldung ablegt.</summary>
    private const string Bereich = "AiRender";

    public AnmeldeErgebnis Letztes { get; private set; }
    public string Benutzername { get; private set; }
    /// <summary>
    /// Letztes is null before any sign-in and after Abmelden, so both cases give false.
    /// </summary>
    public bool IstAngemeldet => Letztes?.Erfolg == true;

    /// <summary>Fragt den Lizenzserver; ein nicht erreichbarer Server gibt <see cref="AnmeldeStatus.KeinServer"/>.</summary>
    public async Task<AnmeldeErgebnis> Anmelden(string benutzer, string kennwortOderToken, CancellationToken abbruch)
    {
        var ergebnis = new AnmeldeErgebnis();
        // No request is made here, but Merken still records the rejection, so it replaces any
        // earlier result.
        if (string.IsNullOrWhiteSpace(benutzer) || string.IsNullOrEmpty(kennwortOderToken))
        {
            ergebnis.Status = AnmeldeStatus.Abgelehnt;
            ergebnis.Meldung = "Bitte Benutzername und Kennwort angeben.";
            return Merken(benutzer, ergebnis);
        }

        try
        {
            using var antwort = await Quelle.Gemeinsam.PostAsJsonAsync(
                new Uri(new Uri(Konstanten.LizenzServer), "lizenz/anmelden"),
                new { benutzer, kennwort = kennwortOderToken }, abbruch).ConfigureAwait(false);
            antwort.EnsureSuccessStatusCode();
            // A body of JSON null becomes an empty Antwort, so the status falls through to
            // Unbekannt.
            var a = await antwort.Content.ReadFromJsonAsync<Antwort>(abbruch).ConfigureAwait(false) ?? new Antwort();

            // TryParse ignores case and also accepts numbers, so IsDefined is needed. For example,
            // "99" parses but is not defined and ends up as Unbekannt, and a null status does too.
            ergebnis.Status = Enum.TryParse(a.Status, true, out AnmeldeStatus status) && Enum.IsDefined(status)
                ? status : AnmeldeStatus.Unbekannt;
            ergebnis.Meldung = a.Meldung;
            // This separates a reply without a "lizenzen" key from one with an empty list.
            ergebnis.LizenzenBekannt = a.Lizenzen != null;
            // The three sets drop duplicates, while Angefragt is a list that keeps duplicates and
            // server order.
            ergebnis.Lizenzen.UnionWith(a.Lizenzen ?? new());
            ergebnis.AlteLizenzen.UnionWith(a.AlteLizenzen ?? new());
            ergebnis.Pakete.UnionWith(a.Pakete ?? new());
            ergebnis.Angefragt.AddRange(a.Angefragt ?? new());
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            Protokoll.Info("Lizenzserver nicht erreichbar: " + ex.Message);
            ergebnis.Status = AnmeldeStatus.KeinServer;
            ergebnis.Meldung = "Der Lizenzserver ist nicht erreichbar. Bitte Internetverbindung und Proxy prüfen.";
        }
        Protokoll.Info($"Anmeldung als '{benutzer}': {ergebnis.Status}.");
        return Merken(benutzer, ergebnis);
    }

    private AnmeldeErgebnis Merken(string benutzer, AnmeldeErgebnis ergebnis)
    {
        Letztes = ergebnis;
        // The name is kept only on success, so a failed attempt also clears a previous user.
        Benutzername = ergebnis.Erfolg ? benutzer : null;
        return ergebnis;
    }

    public void Abmelden()
    {
        Protokoll.Info($"Abgemeldet: {Benutzername}");
        Letztes = null;
        Benutzername = null;
    }

    /// <summary>
    /// Ob die Lizenz freigeschaltet ist. Einzelmodul-Lizenzen gelten nur für Module; sonst hat die
    /// Paketliste Vorrang, ohne sie gelten die alten Lizenzen.
    /// </summary>
    public bool Freigeschaltet(string lizenz, bool modul)
    {
        if (!IstAngemeldet || string.IsNullOrWhiteSpace(lizenz)) return false;
        // A module is checked against Lizenzen first. If it is not found there, it still falls
        // through to the package check below.
        if (modul && Letztes.Lizenzen.Contains(lizenz)) return true;
        // For example, with no packages and AlteLizenzen {"X"}, "X" is unlocked whatever modul
        // says.
        return (Letztes.Pakete.Count > 0 ? Letztes.Pakete : Letztes.AlteLizenzen).Contains(lizenz);
    }

    /// <summary>Der Benutzername, unter dem ein ZallaVo-Programm zuletzt angemeldet war, sonst "".</summary>
    public static string BekannterBenutzername() => GespeicherteAnmeldung().benutzer ?? "";

    /// <summary>Die gespeicherte Anmeldung des ZallaVo AI Render aus der Benutzerdatei.</summary>
    public static (string benutzer, string token) GespeicherteAnmeldung()
    {
        try
        {
            var datei = Konstanten.BenutzerDatei;
            if (!File.Exists(datei)) return (null, null);
            // FileShare.ReadWrite lets the file be read while another program has it open for
            // writing.
            using var stream = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var b = XDocument.Load(stream).Root?.Element(Bereich);
            // A missing root, section or element yields null for that value instead of throwing.
            return (b?.Element("Benutzer")?.Value.Trim(), b?.Element("Token")?.Value.Trim());
        }
        catch (Exception ex)
        {
            // Any read or XML error yields (null, null), the same as a missing file.
            Protokoll.Info("ZallaVo.user nicht lesbar: " + ex.Message);
            return (null, null);
        }
    }

    /// <summary>
    /// Keys missing from the JSON leave their lists null, which Anmelden maps to empty sets and
    /// LizenzenBekannt false.
    /// </summary>
    private sealed class Antwort
    {
        [JsonPropertyName("status")] public string Status { get; set; }
        [JsonPropertyName("meldung")] public string Meldung { get; set; }
        [JsonPropertyName("lizenzen")] public List<string> Lizenzen { get; set; }
        [JsonPropertyName("alteLizenzen")] public List<string> AlteLizenzen { get; set; }
        [JsonPropertyName("pakete")] public List<string> Pakete { get; set; }
        [JsonPropertyName("angefragt")] public List<string> Angefragt { get; set; }
    }
}
