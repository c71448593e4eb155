/*
 * Checks sign-in, licence requests and stored user data against the shared test server, whose
 * sign-in endpoint refuses every login. Sent requests are counted as the files the server writes
 * to <daten>/anfragen. ZALLAVO_LIZENZSERVER is global to the process, so the test that changes it
 * puts the shared address back in finally.
 */
using System.Xml.Linq;

namespace Zallavo.ProTools.Setup.Tests;

[Collection("Server")]
public class AnmeldungTests
{
    private readonly Server _server;

    public AnmeldungTests(Server server) => _server = server;

    private static LizenzAnfrage Anfrage(string email) => new()
    {
        Vorname = "Erika", Nachname = "Muster", Firma = "Muster Planung", Email = email, Land = "Italien"
    };

    /// <summary>
    /// The server names each stored request after the file count plus one, so with 3 files present
    /// the next request becomes 4.json; the tests read that name back as vorher + 1.
    /// </summary>
    private int Anfragen() => Directory.GetFiles(Path.Combine(_server.Daten, "anfragen")).Length;

    [Fact]
    public async Task Anmeldung_wird_abgelehnt_und_das_Lizenzmodul_bleibt_gesperrt()
    {
        var anmeldung = new Anmeldung();

        var ergebnis = await anmeldung.Anmelden("erika@example.com", "geheim", CancellationToken.None);

        Assert.Equal(AnmeldeStatus.Abgelehnt, ergebnis.Status);
        Assert.False(anmeldung.IstAngemeldet);
        // Lizenz is set and Vorgewaehlt is true, so the checks below show that a missing sign-in
        // overrides the preselection.
        var eintrag = new ModulEintrag(new Modul { Name = "KiWerkzeug", Lizenz = "AiTools", Vorgewaehlt = true });
        eintrag.Bewerten(anmeldung);
        Assert.True(eintrag.Gesperrt);
        Assert.False(eintrag.Gewaehlt);
        Assert.Equal("Anmeldung nötig – Lizenz AiTools.", eintrag.Sperrgrund);
    }

    [Fact]
    public async Task Leere_Angaben_fragen_den_Server_nicht()
    {
        var ergebnis = await new Anmeldung().Anmelden(" ", "geheim", CancellationToken.None);

        Assert.Equal(AnmeldeStatus.Abgelehnt, ergebnis.Status);
        Assert.Contains("Benutzername", ergebnis.Meldung);
    }

    [Fact]
    public async Task Ohne_Server_gibt_es_KeinServer()
    {
        try
        {
            // Konstanten.LizenzServer reads this variable on every access, so the new address
            // applies at once; the test expects nothing to answer on the port from
            // Orte.FreierPort.
            Environment.SetEnvironmentVariable("ZALLAVO_LIZENZSERVER", $"http://127.0.0.1:{Orte.FreierPort()}/");
            var anmeldung = new Anmeldung();

            var ergebnis = await anmeldung.Anmelden("erika@example.com", "geheim", CancellationToken.None);

            Assert.Equal(AnmeldeStatus.KeinServer, ergebnis.Status);
            Assert.False(string.IsNullOrWhiteSpace(ergebnis.Meldung));
            Assert.Same(ergebnis, anmeldung.Letztes);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALLAVO_LIZENZSERVER", _server.Http);
        }
    }

    [Fact]
    public async Task Anfrage_ohne_Autodesk_Kennung_wird_gesendet_und_vorgemerkt()
    {
        // A fresh address per run ties the entry found in Anfragevormerkung.Datei to this run
        // alone.
        var email = $"erika.{Guid.NewGuid():N}@example.com";
        var vorher = Anfragen();

        var ergebnis = await LizenzAnfrageSender.Senden(Anfrage(email),
            new[] { new RevitVersion { Jahr = 2026 }, new RevitVersion { Jahr = 2027 } }, CancellationToken.None);

        Assert.True(ergebnis.Erfolg, ergebnis.Fehler);
        Assert.Equal(vorher + 1, Anfragen());
        var gesendet = File.ReadAllText(Path.Combine(_server.Daten, "anfragen", $"{vorher + 1}.json"));
        Assert.Contains(email, gesendet);
        // The years were passed as 2026 and 2027; the sent body is expected to list them
        // descending, each followed by a semicolon.
        Assert.Contains("2027;2026;", gesendet);
        Assert.Contains(XDocument.Load(Anfragevormerkung.Datei).Root!.Elements("Anfrage"),
            a => (string?)a.Attribute("Email") == email && (string?)a.Attribute("Id") == $"{vorher + 1}");
    }

    [Fact]
    public async Task Unvollstaendige_Anfrage_wird_beanstandet_und_nicht_gesendet()
    {
        var vorher = Anfragen();
        var anfrage = Anfrage("keine-adresse");

        var ergebnis = await LizenzAnfrageSender.Senden(anfrage, new List<RevitVersion>(), CancellationToken.None);

        Assert.NotNull(anfrage.Beanstandung());
        Assert.False(ergebnis.Erfolg);
        Assert.Equal(anfrage.Beanstandung(), ergebnis.Fehler);
        // An unchanged file count shows the invalid request never reached the server.
        Assert.Equal(vorher, Anfragen());
        var ohneFirma = Anfrage("erika@example.com");
        ohneFirma.Firma = "";
        Assert.Contains("Firma", ohneFirma.Beanstandung());
    }

    [Fact]
    public void Gespeicherte_Anmeldung_steht_neben_der_gemerkten_Anfrage()
    {
        // XDocument.Save does not create the folder, so the user file's folder must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(Konstanten.BenutzerDatei)!);
        new XDocument(new XElement("User", new XElement("AiRender",
            new XElement("Benutzer", "erika@example.com"), new XElement("Token", "t-123")))).Save(Konstanten.BenutzerDatei);

        // Runs after the AiRender area is written, so the later assertions show that storing the
        // request template leaves those entries readable.
        AnfrageVorlage.Speichern(Anfrage("erika@example.com"));

        Assert.Equal(("erika@example.com", "t-123"), Anmeldung.GespeicherteAnmeldung());
        Assert.Equal("erika@example.com", Anmeldung.BekannterBenutzername());
        Assert.Equal("Muster Planung", AnfrageVorlage.Laden()!.Firma);
    }
}
