// Stand-in for the ZallaVo update and licence server, used by the tests and the example script.
// It always refuses sign-ins and sends no mail.
// Usage: ZallaVo-Server --ordner <dir> --daten <dir> --https <port> --http <port>

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

string Argument(string name)
{
    int i = Array.IndexOf(args, name);
    if (i < 0 || i + 1 >= args.Length)
        throw new ArgumentException($"Missing argument {name} <value>");
    return args[i + 1];
}

string ordner = Path.GetFullPath(Argument("--ordner"));
string daten = Path.GetFullPath(Argument("--daten"));
int httpsPort = int.Parse(Argument("--https"));
int httpPort = int.Parse(Argument("--http"));
string anfragen = Path.Combine(daten, "anfragen");
Directory.CreateDirectory(ordner);
Directory.CreateDirectory(anfragen);

// Self-signed certificate for 127.0.0.1; the public part goes to <daten>/zertifikat.pem.
using var rsa = RSA.Create(2048);
var anforderung = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var namen = new SubjectAlternativeNameBuilder();
namen.AddIpAddress(IPAddress.Loopback);
namen.AddDnsName("localhost");
anforderung.CertificateExtensions.Add(namen.Build());
anforderung.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
anforderung.CertificateExtensions.Add(new X509KeyUsageExtension(
    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
anforderung.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // server authentication
using var erzeugt = anforderung.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(Path.Combine(daten, "zertifikat.pem"), erzeugt.ExportCertificatePem() + "\n");
// Round trip through PKCS#12 so Kestrel gets a usable private key on Linux.
var zertifikat = X509CertificateLoader.LoadPkcs12(erzeugt.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(zertifikat));
    kestrel.Listen(IPAddress.Loopback, httpPort);
});
var app = builder.Build();

// Licence server: sign-ins are always refused.
app.MapPost("/lizenz/anmelden", () => Results.Json(new
{
    status = "Abgelehnt",
    meldung = "Benutzername oder Kennwort sind nicht bekannt.",
}));

// Licence server: requests are recorded as <daten>/anfragen/<id>.json; no mail is sent.
var sperre = new object();
app.MapPost("/lizenz/anfrage", async (HttpRequest anfrage) =>
{
    using var puffer = new MemoryStream();
    await anfrage.Body.CopyToAsync(puffer);
    byte[] inhalt = puffer.ToArray();
    try
    {
        using var dokument = JsonDocument.Parse(inhalt);
        if (dokument.RootElement.ValueKind != JsonValueKind.Object)
            return Results.Json(new { fehler = "Die Anfrage muss ein JSON-Objekt sein." }, statusCode: 400);
    }
    catch (JsonException e)
    {
        return Results.Json(new { fehler = "Ungültiges JSON: " + e.Message }, statusCode: 400);
    }
    int id;
    lock (sperre)
    {
        id = Directory.GetFiles(anfragen).Length + 1;
        File.WriteAllBytes(Path.Combine(anfragen, $"{id}.json"), inhalt); // body unchanged
    }
    return Results.Json(new { id, mailVersandt = false });
});

// Update server: every GET serves the files of --ordner.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(ordner),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});

app.Lifetime.ApplicationStarted.Register(() =>
{
    Console.Out.WriteLine("bereit");
    Console.Out.Flush();
});
app.Run();
