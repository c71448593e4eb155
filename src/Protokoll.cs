/*
 * Appends timestamped lines to a UTF-8 log file without a byte order mark. The file path is chosen
 * on first use and then cached. Pfad tries the working folder and falls back to the temp folder if
 * creating the working folder throws. Beginnen trims an oversized log and writes a header block.
 * Info and Fehler both go through Schreiben, which serializes appends with a lock and swallows
 * every exception.
 */
using System.IO;
using System.Text;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Schreibt Vorgänge und Fehler in ein Textprotokoll.
/// </summary>
public static class Protokoll
{
    private static readonly object Schloss = new();
    /// <summary>
    /// UTF8Encoding(false) keeps a byte order mark from being written when AppendAllText creates a
    /// new file.
    /// </summary>
    private static readonly Encoding OhneBom = new UTF8Encoding(false);
    private static string? _pfad;

    public static string Pfad
    {
        get
        {
            // Once set, the path is never re-evaluated, so a fallback to the temp folder stays in
            // effect for the rest of the process.
            if (_pfad != null) return _pfad;
            try
            {
                Directory.CreateDirectory(Konstanten.ArbeitsOrdner);
                _pfad = Path.Combine(Konstanten.ArbeitsOrdner, "protools-setup.log");
            }
            catch
            {
                _pfad = Path.Combine(Path.GetTempPath(), "zallavo-protools-setup.log");
            }
            return _pfad;
        }
    }

    public static void Beginnen(string modus)
    {
        try
        {
            // Ein altes, übermäßig großes Protokoll wird gelöscht, damit die Datei nicht
            // endlos wächst.
            var f = new FileInfo(Pfad);
            // The limit is 512 * 1024 = 524288 bytes. A larger file is deleted before the header
            // is written, so the next Schreiben starts a fresh file. Errors while checking or
            // deleting are ignored.
            if (f.Exists && f.Length > 512 * 1024) f.Delete();
        }
        catch { }

        Schreiben("");
        Schreiben("======================================================");
        Schreiben($"ZallaVo ProTools – Setup ({modus})");
        Schreiben($"Setup-Version : {Umgebung.EigeneVersion()}");
        Schreiben($"Rechner       : {Environment.MachineName}");
        Schreiben($"Benutzer      : {Environment.UserName}");
        Schreiben($"Windows       : {Environment.OSVersion.VersionString} "
                  + $"({(Environment.Is64BitOperatingSystem ? "64" : "32")} Bit)");
        Schreiben($"Administrator : {(Umgebung.LaeuftAlsAdministrator() ? "ja" : "nein")}");
        Schreiben("======================================================");
    }

    public static void Info(string text) => Schreiben(text);

    public static void Fehler(string text, Exception? ex = null)
    {
        Schreiben($"FEHLER: {text}");
        if (ex == null) return;
        Schreiben($"  {ex.GetType().Name}: {ex.Message}");
        if (ex.InnerException != null) Schreiben($"  innen: {ex.InnerException.Message}");
        // Every line break in the stack trace gets two spaces after it, so the whole trace stays
        // indented under the exception line.
        if (!string.IsNullOrEmpty(ex.StackTrace)) Schreiben($"  {ex.StackTrace.Replace(Environment.NewLine, Environment.NewLine + "  ")}");
    }

    private static void Schreiben(string text)
    {
        try
        {
            lock (Schloss)
            {
                // The lock lets concurrent callers append one complete line at a time, stamped
                // with local time to the millisecond. Pfad is read here, so the first caller
                // resolves the path.
                File.AppendAllText(Pfad,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}",
                    OhneBom);
            }
        }
        catch
        {
            // Das Protokoll darf niemals den Vorgang stören.
        }
    }
}
