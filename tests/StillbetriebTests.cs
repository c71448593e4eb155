/*
 * Runs whole silent installs and uninstalls through Rechner against the shared test server, then
 * checks files, the uninstall entry and log lines. Each test starts from a new Rechner; tests that
 * change the manifest store an edited copy of the example under a name of their own. Exit codes
 * are compared with Ergebnis values.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Zallavo.ProTools.Setup.Tests;

[Collection("Server")]
public class StillbetriebTests
{
    private readonly Server _server;

    public StillbetriebTests(Server server) => _server = server;

    private string Manifest => "/manifest=" + _server.Https + "/version.json";

    /// <summary>
    /// The registry appears as folders under r.Registry; the last part matches
    /// Konstanten.DeinstallSchluessel(2026).
    /// </summary>
    private static string Uninstall(Rechner r) => Path.Combine(r.Registry, "LocalMachine", "SOFTWARE", "Microsoft",
        "Windows", "CurrentVersion", "Uninstall", "ZallaVo.ProTools.2026");

    /// <summary>
    /// The same place as Konstanten.AddinOrdnerAlleBenutzer(2026), taken under r.ProgramData.
    /// </summary>
    private static string Addin(Rechner r) =>
        Path.Combine(r.ProgramData, "Autodesk", "Revit", "Addins", "2026", "ZallaVo.ProTools.addin");

    [Fact]
    public void Stille_Installation_liefert_Grundsystem_freie_Module_und_Eintrag()
    {
        var r = new Rechner();

        Assert.Equal(0, r.Starten(_server, "/silent", Manifest));

        Assert.True(File.Exists(Path.Combine(r.Ziel, "2026", "Program", "ZallaVo.ProTools.Loader.dll")));
        Assert.Contains(Path.Combine(r.Ziel, "2026", "Program", "ZallaVo.ProTools.Loader.dll"), File.ReadAllText(Addin(r)));
        Assert.True(File.Exists(Path.Combine(r.Ziel, "2026", "Modul", "Planwerkzeug", "Planwerkzeug.dll")));
        // KiWerkzeug needs a licence and the server refuses every sign-in, so it stays out.
        Assert.False(Directory.Exists(Path.Combine(r.Ziel, "2026", "Modul", "KiWerkzeug")));
        Assert.True(File.Exists(Path.Combine(Orte.Lauf, "Support", "Kurzanleitung.txt")));
        Assert.True(File.Exists(Path.Combine(r.Ziel, "ProTools-Setup.exe")));
        // The stored uninstall command is expected to repeat the installed years and to run
        // silently.
        Assert.Contains("/uninstall /jahre=2026 /silent", File.ReadAllText(Path.Combine(Uninstall(r), "werte.json")));
        Assert.Contains("Verknüpfung 'Kurzanleitung' nicht angelegt", r.Protokoll);
    }

    [Fact]
    public void Stille_Deinstallation_entfernt_alles_und_danach_ist_nichts_installiert()
    {
        var r = new Rechner();
        Assert.Equal(0, r.Starten(_server, "/silent", Manifest));

        Assert.Equal(0, r.Starten(_server, "/uninstall", "/silent"));

        Assert.False(Directory.Exists(r.Ziel));
        Assert.False(Directory.Exists(Uninstall(r)));
        Assert.False(File.Exists(Addin(r)));
        // A third run finds nothing to remove and reports NichtInstalliert rather than success.
        Assert.Equal((int)Ergebnis.NichtInstalliert, r.Starten(_server, "/uninstall", "/silent"));
    }

    [Fact]
    public void Schalter_waehlen_Module_und_lassen_Zusatz_und_Anweisung_wirken()
    {
        var r = new Rechner();
        var alt = Path.Combine(r.Ziel, "2026", "Modul", "Altwerkzeug");
        // A module folder present before the run; the test expects the manifest's instructions to
        // remove it.
        Directory.CreateDirectory(alt);
        var manifest = _server.Beispielmanifest();
        // Points the extra program into the test folder, so its absence afterwards shows
        // /keinzusatz skipped it.
        manifest["zusatzprogramme"]![0]!["ziel"] = Path.Combine(r.Ordner, "Support");
        var url = _server.ManifestAblegen("schalter.json", manifest);

        Assert.Equal(0, r.Starten(_server, "/silent", "/manifest=" + url, "/module=KiWerkzeug", "/keinzusatz"));

        Assert.True(File.Exists(Path.Combine(r.Ziel, "2026", "Program", "ZallaVo.ProTools.Loader.dll")));
        Assert.False(Directory.Exists(Path.Combine(r.Ziel, "2026", "Modul", "Planwerkzeug")));
        Assert.False(Directory.Exists(Path.Combine(r.Ordner, "Support")));
        Assert.False(Directory.Exists(alt));
        // /module=KiWerkzeug chooses only the licensed module, which is skipped without sign-in,
        // so only the loader is installed.
        Assert.Contains("'KiWerkzeug' übersprungen: Anmeldung nötig", r.Protokoll);
    }

    [Fact]
    public void Falsche_Pruefsumme_gibt_5_und_der_Rest_ist_installiert()
    {
        var r = new Rechner();
        var manifest = _server.Beispielmanifest();
        // Only the first module's checksum changes; the test expects the other parts installed and
        // a partial result.
        manifest["module"]![0]!["pakete"]!["2026"]!["sha256"] = new string('0', 64);
        var url = _server.ManifestAblegen("pruefsumme.json", manifest);

        Assert.Equal((int)Ergebnis.TeilweiseErfolg, r.Starten(_server, "/silent", "/manifest=" + url));

        Assert.True(File.Exists(Path.Combine(r.Ziel, "2026", "Program", "ZallaVo.ProTools.Loader.dll")));
        Assert.False(Directory.Exists(Path.Combine(r.Ziel, "2026", "Modul", "Planwerkzeug")));
        Assert.True(Directory.Exists(Uninstall(r)));
    }

    [Fact]
    public void Manifest_ueber_http_gibt_1()
    {
        var r = new Rechner();

        // The manifest is fetched over plain http here; the run must stop before anything lands in
        // Ziel.
        Assert.Equal((int)Ergebnis.Fehler, r.Starten(_server, "/silent", "/manifest=" + _server.Http + "version.json"));

        Assert.Contains("muss über https bereitstehen", r.Protokoll);
        Assert.False(Directory.Exists(r.Ziel));
    }

    [Fact]
    public void Neuerer_Installer_wird_geladen_geprueft_und_ohne_Start_geht_es_weiter()
    {
        var r = new Rechner();
        var installer = Path.Combine(_server.Katalog, "ProTools-Setup-neu.exe");
        File.WriteAllText(installer, "neue Fassung");
        var manifest = _server.Beispielmanifest();
        // An installer entry with a far higher version whose sha256 is the lowercase hex hash of
        // the file just written, so the check should pass.
        manifest["installer"] = new JsonObject
        {
            ["version"] = "2099.0.0",
            ["url"] = _server.Https + "/ProTools-Setup-neu.exe",
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer)))
        };
        var url = _server.ManifestAblegen("aktualisierung.json", manifest);

        Assert.Equal(0, r.Starten(_server, "/silent", "/manifest=" + url));

        // The downloaded installer is expected under a folder named after its version; the run
        // then carries on with the running program.
        Assert.Equal("neue Fassung", File.ReadAllText(
            Path.Combine(r.Temp, "ZallaVo-Setup-Aktualisierung", "2099.0.0", "ProTools-Setup.exe")));
        Assert.Contains("Prüfsumme von den Installer stimmt.", r.Protokoll);
        Assert.Contains("es geht mit der laufenden Fassung weiter", r.Protokoll);
        Assert.True(File.Exists(Path.Combine(r.Ziel, "2026", "Program", "ZallaVo.ProTools.Loader.dll")));
    }
}
