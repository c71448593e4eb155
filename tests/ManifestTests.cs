/*
 * Checks how VersionsManifest reads the example manifest from stubs/beispiel/version.json and what
 * Beanstandung rejects. Each rejection case parses the example into a JsonObject, changes one
 * node, serialises it again and reads the result, so just one defect is present. Further tests
 * cover enum names read by NachName, the version comparison and the file name taken from a
 * download address.
 */
using System.Text.Json.Nodes;

namespace Zallavo.ProTools.Setup.Tests;

public class ManifestTests
{
    private static string Beispiel() =>
        File.ReadAllText(Path.Combine(Orte.Wurzel, "stubs", "beispiel", "version.json"));

    private static string? Beanstandung(Action<JsonObject> aendern)
    {
        var json = JsonNode.Parse(Beispiel())!.AsObject();
        aendern(json);
        return VersionsManifest.AusJson(json.ToJsonString()).Beanstandung();
    }

    [Fact]
    public void Beispielmanifest_wird_gelesen_und_angenommen()
    {
        var m = VersionsManifest.AusJson(Beispiel());

        Assert.Null(m.Beanstandung());
        Assert.Equal("2026.1.0", m.Version);
        Assert.Equal("ZallaVo.ProTools.Loader.dll", m.Loader.Addin.Assembly);
        Assert.Equal(10, m.Loader.PaketFuer(2026)!.Runtime);
        Assert.Equal(new[] { 2026 }, m.Module[0].Jahre);
        Assert.Equal("{ziel}/{jahr}/Modul/{name}", m.Module[0].ZielMuster);
        Assert.False(m.Module[0].BrauchtLizenz);
        Assert.True(m.Module[1].BrauchtLizenz);
        Assert.Equal(ZusatzArt.Datei, m.ZusatzProgramme[0].Art);
        Assert.Equal(AnweisungsZeitpunkt.Vorher, m.Anweisungen[0].Wann);
        Assert.Equal(AnweisungsArt.OrdnerLoeschen, m.Anweisungen[0].Art);
    }

    [Fact]
    public void Beanstandung_nennt_was_Ablauf_braucht()
    {
        // Removing the key leaves Version null, which is the first check in Beanstandung.
        Assert.Contains("keine Version", Beanstandung(j => j.Remove("version")));
        Assert.Contains("keinen Namen", Beanstandung(j => j["module"]![0]!.AsObject().Remove("name")));
        Assert.Contains("keine Adresse", Beanstandung(j => j["module"]![1]!["pakete"]!["2026"]!.AsObject().Remove("url")));
        // An empty string counts as missing, since the address is tested with IsNullOrWhiteSpace.
        Assert.Contains("Grundsystems", Beanstandung(j => j["loader"]!["pakete"]!["2026"]!["url"] = ""));
        Assert.Contains("keinen Namen", Beanstandung(j => j["zusatzprogramme"]![0]!.AsObject().Remove("name")));
        // "msi" matches no ZusatzArt name, so Art is Unbekannt and the message quotes the raw
        // text.
        Assert.Contains("'msi'", Beanstandung(j => j["zusatzprogramme"]![0]!["art"] = "msi"));
        // The parser's JsonException comes out wrapped in an InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => VersionsManifest.AusJson("{ kein json"));
    }

    [Fact]
    public void Anweisung_Beanstandung_je_Mangel()
    {
        Anweisung A(string wann, string art, string pfad) => new() { WannText = wann, ArtText = art, Pfad = pfad };

        // Lower-case "nachher" is accepted because NachName compares names ignoring case.
        Assert.Null(A("nachher", "DateiLoeschen", "{ziel}/alt.txt").Beanstandung());
        Assert.Contains("unbekannte Art", A("Vorher", "Formatieren", "{ziel}/x").Beanstandung());
        Assert.Contains("unbekannten Zeitpunkt", A("Mittendrin", "DateiLoeschen", "{ziel}/x").Beanstandung());
        // NachName matches names only, so a number gives null as well.
        Assert.Contains("unbekannten Zeitpunkt", A("7", "DateiLoeschen", "{ziel}/x").Beanstandung());
        Assert.Contains("keinen Pfad", A("Vorher", "OrdnerLoeschen", " ").Beanstandung());
    }

    [Fact]
    public void PaketFuer_ein_Jahr_ohne_Paket_ist_null()
    {
        var m = VersionsManifest.AusJson(Beispiel());

        Assert.Null(m.Loader.PaketFuer(2027));
        Assert.Null(m.Module[0].PaketFuer(2027));
        var auswahl = new Auswahl { Jahre = { 2026, 2027 }, Module = { m.Module[0] } };
        // The module has no 2027 package; the test expects three steps for this choice.
        Assert.Equal(2 + 1, auswahl.Schritte());
    }

    [Fact]
    public void IstNeuerAls_vergleicht_Versionen()
    {
        var m = new VersionsManifest { Version = "2026.2.0" };

        Assert.True(m.IstNeuerAls("2026.1.5"));
        Assert.False(m.IstNeuerAls("2026.2.0+abc"));
        Assert.False(m.IstNeuerAls("2027.0.0"));
        // When either side cannot be read, the versions are compared as trimmed text ignoring
        // case: "unbekannt" differs and counts as newer, while "beta" against "beta" is equal and
        // does not.
        Assert.True(m.IstNeuerAls("unbekannt"));
        Assert.False(new VersionsManifest { Version = "beta" }.IstNeuerAls("beta"));
    }

    [Fact]
    public void Zusatzprogramm_Art_Datei_und_Ordner()
    {
        Assert.Equal(ZusatzArt.Archiv, new ZusatzProgramm { ArtText = "archiv" }.Art);
        Assert.Equal(ZusatzArt.Installer, new ZusatzProgramm { ArtText = " INSTALLER " }.Art);
        Assert.Equal(ZusatzArt.Unbekannt, new ZusatzProgramm { ArtText = "3" }.Art);
        Assert.Equal(ZusatzArt.Unbekannt, new ZusatzProgramm().Art);

        var z = new ZusatzProgramm { Name = "Viewer", Url = "https://server.example/pfad/Viewer%20Setup.exe?v=2" };
        // AbsolutePath drops the query ?v=2 and UnescapeDataString turns %20 into a space.
        Assert.Equal("Viewer Setup.exe", z.DateiNameOderAusUrl());
        // The path "/" has no file name, so the name Viewer is used.
        Assert.Equal("Viewer", new ZusatzProgramm { Name = "Viewer", Url = "https://server.example/" }.DateiNameOderAusUrl());
        // ZielOrdner is empty, so the fixed support folder is returned.
        Assert.Equal(@"C:\ZallaVo\Support", z.ZielOrdnerOderVorgabe());
    }
}
