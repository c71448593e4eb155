/*
 * Fetches the version manifest and downloads files through one shared, lazily created HttpClient,
 * then checks files by SHA-256. ManifestLaden accepts only an absolute https address, adds a
 * cache-busting query parameter, parses the JSON and rejects a manifest whose Beanstandung returns
 * text. DateiLaden streams the response into a ".teil" file and reports throttled progress through
 * MeldeFortschritt, mapped into a caller-given share of the overall range. It checks the received
 * length and only then renames the file to its target name. PruefsummeSicherstellen compares the
 * hash from Pruefsumme with the manifest value, and Groessentext formats byte counts for progress
 * and log text.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Liest das Versionsmanifest und lädt Module, Zusatzprogramme und Aktualisierungen vom
/// Aktualisierungsserver.
///
/// Es wird ein einziger, langlebiger HttpClient geteilt.
/// </summary>
public static class Quelle
{
    /// <summary>
    /// Lazy builds the client on the first access to Klient.Value or Gemeinsam, so the handler,
    /// proxy credentials and default headers are set once and shared by every request in the
    /// process.
    /// </summary>
    private static readonly Lazy<HttpClient> Klient = new(() =>
    {
        var handler = new HttpClientHandler
        {
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy,
            DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                      | System.Net.DecompressionMethods.Deflate,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10
        };
        // The timeout applies to every request made through this shared client.
        var h = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(45)
        };
        h.DefaultRequestHeaders.UserAgent.ParseAdd($"ZallaVo-ProTools-Setup/{Umgebung.EigeneVersion()}");
        // No-cache and no-store go out with every request; ManifestLaden additionally varies the
        // address with a timestamp.
        h.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        return h;
    });

    internal static HttpClient Gemeinsam => Klient.Value;

    /// <summary>Lädt und prüft das Versionsmanifest.</summary>
    public static async Task<VersionsManifest> ManifestLaden(string url, CancellationToken abbruch)
    {
        Protokoll.Info($"Versionsmanifest wird geladen: {url}");

        // Both checks run before any network access. A relative address, or one using plain http,
        // throws InvalidOperationException.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new InvalidOperationException($"Die Adresse des Versionsmanifests ist unbrauchbar: {url}");
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Das Versionsmanifest muss über https bereitstehen (angegeben: {uri.Scheme}).");

        string json;
        try
        {
            // Ein zusätzlicher Zeitstempel in der Adresse umgeht zwischengespeicherte
            // Fassungen des Manifests.
            var adresse = new UriBuilder(uri);
            // For "?a=1", Query returns "?a=1", which becomes "a=1&_=<ticks>". With no query, the
            // result is just "_=<ticks>", because no separator is added.
            var anhang = string.IsNullOrEmpty(adresse.Query) ? string.Empty : "&";
            adresse.Query = adresse.Query?.TrimStart('?') + anhang + "_=" + DateTime.UtcNow.Ticks;

            json = await Klient.Value.GetStringAsync(adresse.Uri, abbruch).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(
                "Der Aktualisierungsserver ist nicht erreichbar. Bitte Internetverbindung "
                + "und Proxy-Einstellungen prüfen.\n\n"
                + $"Adresse: {url}\nMeldung: {ex.Message}", ex);
        }

        // Beanstandung returns null for an acceptable manifest; otherwise its text becomes the
        // exception message.
        var m = VersionsManifest.AusJson(json);
        var beanstandung = m.Beanstandung();
        if (beanstandung != null) throw new InvalidOperationException(beanstandung);

        Protokoll.Info($"Manifest gelesen: Version {m.Version}, {m.Module.Count} Module, "
                       + $"{m.ZusatzProgramme.Count} Zusatzprogramme.");
        return m;
    }

    /// <summary>
    /// Lädt eine Datei Schluck für Schluck. Der Anteil des Fortschritts wird mit
    /// <paramref name="anteilVon"/> und <paramref name="anteilBis"/> in den Gesamtweg der
    /// Einrichtung eingepasst.
    /// </summary>
    public static async Task DateiLaden(string url, string zielDatei, long erwarteteGroesse,
                                        string beschreibung, IProgress<Meldung>? melder,
                                        CancellationToken abbruch,
                                        double anteilVon = 0.0, double anteilBis = 1.0)
    {
        Protokoll.Info($"Download: {url} -> {zielDatei}");

        var verzeichnis = Path.GetDirectoryName(zielDatei);
        if (!string.IsNullOrEmpty(verzeichnis)) Directory.CreateDirectory(verzeichnis);

        // Es wird zuerst in eine Teildatei geladen und erst nach vollständigem Empfang in
        // ihren Namen umbenannt. Eine abgebrochene Übertragung hinterlässt so niemals eine
        // scheinbar fertige Datei unter dem Zielnamen.
        var teilDatei = zielDatei + ".teil";
        // The existing target file is deleted before the request, so a failed download leaves no
        // file under the target name rather than an older copy.
        if (File.Exists(teilDatei)) File.Delete(teilDatei);
        if (File.Exists(zielDatei)) File.Delete(zielDatei);

        var uhr = Stopwatch.StartNew();

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
        // 81920-byte chunks instead of being buffered whole in memory.
        using (var antwort = await Klient.Value
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, abbruch)
            .ConfigureAwait(false))
        {
            if (!antwort.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Der Server hat die Datei nicht geliefert "
                    + $"({(int)antwort.StatusCode} {antwort.ReasonPhrase}).\n\nAdresse: {url}");

            // The server's Content-Length takes precedence over erwarteteGroesse. If the resulting
            // size is zero or negative, progress reports carry no share and the length check below
            // is skipped.
            var gesamt = antwort.Content.Headers.ContentLength ?? erwarteteGroesse;

            await using var quelle = await antwort.Content.ReadAsStreamAsync(abbruch).ConfigureAwait(false);
            await using var ziel = new FileStream(teilDatei, FileMode.Create, FileAccess.Write,
                                                  FileShare.None, 81920, useAsync: true);

            var puffer = new byte[81920];
            long geladen = 0;
            var letzteMeldung = Stopwatch.StartNew();

            int gelesen;
            while ((gelesen = await quelle.ReadAsync(puffer, 0, puffer.Length, abbruch).ConfigureAwait(false)) > 0)
            {
                await ziel.WriteAsync(puffer, 0, gelesen, abbruch).ConfigureAwait(false);
                geladen += gelesen;

                // During the loop, progress is reported at most about every 120 ms. The call after
                // the loop always reports the final count.
                if (letzteMeldung.ElapsedMilliseconds >= 120)
                {
                    letzteMeldung.Restart();
                    MeldeFortschritt(melder, beschreibung, geladen, gesamt, uhr, anteilVon, anteilBis);
                }
            }

            MeldeFortschritt(melder, beschreibung, geladen, gesamt, uhr, anteilVon, anteilBis);

            // This catches a stream that ends early without an error. For example, expecting 50 MB
            // but reading 30 MB throws IOException, which leaves the ".teil" file behind and the
            // target name unused.
            if (gesamt > 0 && geladen != gesamt)
                throw new IOException(
                    $"Die Übertragung wurde abgebrochen: {Groessentext(geladen)} von "
                    + $"{Groessentext(gesamt)} empfangen.");

            Protokoll.Info($"Download abgeschlossen: {Groessentext(geladen)} "
                           + $"in {uhr.Elapsed.TotalSeconds:F1} s");
        }

        // The rename runs after the using block, so both streams are disposed and the file handle
        // is released first.
        File.Move(teilDatei, zielDatei);
    }

    private static void MeldeFortschritt(IProgress<Meldung>? melder, string beschreibung,
                                         long geladen, long gesamt, Stopwatch uhr,
                                         double anteilVon, double anteilBis)
    {
        if (melder == null) return;

        // Elapsed time is floored at 1 ms so that a report right after the start does not divide
        // by zero.
        var sekunden = Math.Max(uhr.Elapsed.TotalSeconds, 0.001);
        var geschwindigkeit = geladen / sekunden;

        var text = gesamt > 0
            ? $"{beschreibung} … {Groessentext(geladen)} von {Groessentext(gesamt)} "
              + $"({Groessentext((long)geschwindigkeit)}/s)"
            : $"{beschreibung} … {Groessentext(geladen)} "
              + $"({Groessentext((long)geschwindigkeit)}/s)";

        double? anteil = null;
        if (gesamt > 0)
        {
            var lokal = (double)geladen / gesamt;
            // Example: with anteilVon 0.2 and anteilBis 0.6, 25 of 100 MB loaded gives 0.2 + 0.25
            // * 0.4 = 0.3 of the overall progress.
            anteil = anteilVon + lokal * (anteilBis - anteilVon);
        }

        melder.Report(new Meldung(text, anteil, false));
    }

    /// <summary>Berechnet die SHA-256-Prüfsumme einer Datei als Kleinbuchstaben.</summary>
    public static async Task<string> Pruefsumme(string datei, CancellationToken abbruch)
    {
        // The hash is fed one block at a time, so large files are never read into memory whole;
        // TransformFinalBlock with empty input completes it.
        using var sha = SHA256.Create();
        await using var strom = new FileStream(datei, FileMode.Open, FileAccess.Read,
                                               FileShare.Read, 81920, useAsync: true);

        var puffer = new byte[81920];
        int gelesen;
        while ((gelesen = await strom.ReadAsync(puffer, 0, puffer.Length, abbruch).ConfigureAwait(false)) > 0)
            sha.TransformBlock(puffer, 0, gelesen, null, 0);
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

        // Two lowercase hex digits per byte give a 64-character string, the same form that
        // PruefsummeSicherstellen normalizes the manifest value to.
        var sb = new StringBuilder(sha.Hash!.Length * 2);
        foreach (var b in sha.Hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Vergleicht die Prüfsumme einer heruntergeladenen Datei mit der Angabe des Servers.
    /// Ist im Manifest keine Prüfsumme angegeben, wird nur ins Protokoll geschrieben.
    /// </summary>
    public static async Task PruefsummeSicherstellen(string datei, string erwartet,
                                                     string was, CancellationToken abbruch)
    {
        var berechnet = await Pruefsumme(datei, abbruch).ConfigureAwait(false);

        // An empty or whitespace-only expected value does not fail. The computed hash is only
        // logged, so it can be copied into the manifest.
        if (string.IsNullOrWhiteSpace(erwartet))
        {
            Protokoll.Info($"Keine Prüfsumme im Manifest für {was}. Tatsächlich: sha256 {berechnet}");
            return;
        }

        // The manifest value is trimmed, stripped of hyphens and lowercased, so "AB-CD…" compares
        // ordinally equal to "abcd…".
        var soll = erwartet.Trim().Replace("-", "").ToLowerInvariant();
        if (string.Equals(berechnet, soll, StringComparison.Ordinal))
        {
            Protokoll.Info($"Prüfsumme von {was} stimmt.");
            return;
        }

        Protokoll.Fehler($"Prüfsumme von {was} falsch. Erwartet {soll}, berechnet {berechnet}");
        throw new InvalidOperationException(
            $"Die heruntergeladene Datei für {was} stimmt nicht mit der Angabe des Servers überein.\n\n"
            + "Meist ist ein abgebrochener Download die Ursache. Bitte erneut versuchen; "
            + "wiederholt sich der Fehler, bitte info@zallavo.com verständigen.");
    }

    /// <summary>Größe in lesbarer Form.</summary>
    public static string Groessentext(long bytes)
    {
        // Negative sizes are shown as a dash.
        if (bytes < 0) return "–";
        if (bytes < 1024) return $"{bytes} B";
        string[] stufen = { "KB", "MB", "GB", "TB" };
        double wert = bytes / 1024.0;
        int stufe = 0;
        // Example: 1572864 bytes becomes 1536 KB, then 1.5 MB. The loop stops at TB, so even
        // larger values stay in TB.
        while (wert >= 1024 && stufe < stufen.Length - 1) { wert /= 1024; stufe++; }
        return $"{wert:0.#} {stufen[stufe]}";
    }
}
