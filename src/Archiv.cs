/*
 * Extracts ZIP archives into a working folder, checks the result against a file the manifest
 * expects, and swaps a new tree into an install folder. Entpacken clears the target, extracts the
 * entries on a worker thread with throttled progress, and can then step into a single top folder
 * through InhaltsWurzel. Einsetzen moves the current tree aside under a timestamped name, moves or
 * copies the new tree in, and moves the old one back if that fails. LoescheOrdner is the shared
 * removal routine that Einsetzen, Entpacken and Anweisungen all call; it clears read-only flags
 * and retries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zallavo.ProTools.Setup
{
    public static class Archiv
    {
        /// <summary>
        /// anteilVon and anteilBis map this extraction onto a slice of the overall progress bar.
        /// For example, with 0.2 to 0.6 and half the bytes done, the reported value is 0.2 + 0.5 ×
        /// 0.4 = 0.4.
        /// </summary>
        public static async Task<string> Entpacken(string archivDatei, string zielOrdner, string was,
            IProgress<Meldung>? melder, CancellationToken abbruch, double anteilVon = 0, double anteilBis = 1,
            bool oberordnerAufloesen = true)
        {
            Protokoll.Info($"Entpacken: {archivDatei} -> {zielOrdner}");
            // The target is emptied first, so files left from an earlier extraction cannot mix
            // with this archive's content.
            if (Directory.Exists(zielOrdner)) LoescheOrdner(zielOrdner);
            Directory.CreateDirectory(zielOrdner);

            await Task.Run(() =>
            {
                using var archiv = ZipFile.OpenRead(archivDatei);
                var eintraege = archiv.Entries;
                // Progress is weighted by uncompressed bytes, not by entry count, so one large
                // file moves the bar more than many small ones.
                var gesamt = eintraege.Sum(e => e.Length);
                long fertig = 0;
                var zaehler = 0;
                // The trailing separator keeps a sibling such as "out2" from passing the prefix
                // check for "out".
                var wurzel = Path.GetFullPath(zielOrdner).TrimEnd(Path.DirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
                var lauf = System.Diagnostics.Stopwatch.StartNew();

                foreach (var eintrag in eintraege)
                {
                    // Cancellation is checked before each entry, and files already extracted are
                    // left in place.
                    abbruch.ThrowIfCancellationRequested();
                    zaehler++;

                    // Reine Ordnereinträge brauchen keine Meldung — ohne sie sähe man 900 blitzende Zeilen
                    if (string.IsNullOrEmpty(eintrag.Name)) continue;

                    // GetFullPath resolves ".." segments in the entry name before the containment
                    // check, so "../x" is caught here.
                    var ziel = Path.GetFullPath(Path.Combine(zielOrdner, eintrag.FullName));
                    // Zip-Slip: ein Eintrag darf den Zielordner niemals verlassen
                    if (!ziel.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            $"Das Archiv für {was} enthält einen Eintrag, der aus " +
                            $"dem Zielordner herausführt: {eintrag.FullName}");

                    var oberordner = Path.GetDirectoryName(ziel);
                    if (!string.IsNullOrEmpty(oberordner)) Directory.CreateDirectory(oberordner);
                    // Overwriting lets a repeated entry name in the archive replace the earlier
                    // file instead of throwing.
                    eintrag.ExtractToFile(ziel, overwrite: true);
                    fertig += eintrag.Length;

                    // Die GUI wird nicht bei jeder Datei mit Meldungen geflutet; gedrosselt wird
                    // nach der Zeit, nicht nach der Zahl der Dateien.
                    if (melder != null && lauf.ElapsedMilliseconds >= 120)
                    {
                        lauf.Restart();
                        // If every entry is empty, gesamt is 0 and the share is reported as 0,
                        // which avoids a division by zero.
                        var anteil = gesamt > 0 ? (double)fertig / gesamt : 0;
                        melder.Report(new Meldung($"{was} wird entpackt … ({zaehler} von {eintraege.Count})",
                            anteilVon + anteil * (anteilBis - anteilVon)));
                    }
                }
                // This count includes the directory entries that were skipped above.
                Protokoll.Info($"{eintraege.Count} Einträge entpackt " +
                    $"({Quelle.Groessentext(gesamt)}).");
            }, abbruch).ConfigureAwait(false);

            // Liegt im Archiv ein einziger Oberordner, wird auf Wunsch dessen Inhalt als Wurzel genommen.
            return oberordnerAufloesen ? InhaltsWurzel(zielOrdner) : zielOrdner;
        }

        /// <summary>
        /// Hat ein Ordner nichts außer genau einem Unterordner, wird dieser als die eigentliche
        /// Wurzel aufgefasst. So funktionieren Archive mit und ohne Oberordner gleichermaßen.
        /// </summary>
        private static string InhaltsWurzel(string ordner)
        {
            try
            {
                var dateien = Directory.GetFiles(ordner);
                var ordnerDrin = Directory.GetDirectories(ordner);
                // Only a folder holding exactly one subfolder and no files is unwrapped. For
                // example, an archive of "Paket\..." returns ordner\Paket. Only one level is
                // descended.
                if (dateien.Length == 0 && ordnerDrin.Length == 1)
                {
                    Protokoll.Info("Archiv enthält einen Oberordner " +
                        $"('{Path.GetFileName(ordnerDrin[0])}'), dessen Inhalt wird installiert.");
                    return ordnerDrin[0];
                }
            }
            catch { /* eventuell nicht lesbar, dann das ganze entpackte Archiv nehmen */ }
            return ordner;
        }

        /// <summary>
        /// Prüft, ob der entpackte Ordner die im Manifest genannte Datei enthält. Fehlt sie,
        /// passt das Archiv nicht zum Manifest und der Vorgang wird abgebrochen.
        /// </summary>
        public static void EnthaeltDatei(string ordner, string dateiName, string was)
        {
            // Without an expected file name there is nothing to check, so any archive is accepted.
            if (string.IsNullOrWhiteSpace(dateiName)) return;
            if (File.Exists(Path.Combine(ordner, dateiName))) return;

            string gefunden;
            try
            {
                // Only the first 12 top-level file names are listed, and subfolders are not
                // searched.
                gefunden = string.Join(", ",
                    Directory.GetFiles(ordner).Select(Path.GetFileName).Take(12));
                if (string.IsNullOrEmpty(gefunden)) gefunden = "(nichts)";
            }
            catch { gefunden = "(nicht lesbar)"; }

            throw new InvalidOperationException(
                $"Im Archiv für {was} fehlt '{dateiName}'. Das Archiv passt nicht " +
                "zu den Addin-Angaben im Manifest.\n\nGefunden wurde: " + gefunden);
        }

        /// <summary>
        /// Setzt einen neuen Stand in den Zielordner ein. Scheitert es, wird der bisherige Stand
        /// zurückgeholt.
        /// </summary>
        public static void Einsetzen(string neuerStand, string zielOrdner)
        {
            // The trailing separator is trimmed so that appending ".alt-…" names a sibling of the
            // target, not a child inside it.
            var ziel = Path.GetFullPath(zielOrdner).TrimEnd(Path.DirectorySeparatorChar);

            // Niemals eine Laufwerkswurzel: <c>Path.GetDirectoryName("C:\\")</c> liefert <c>null</c>.
            if (ziel.Length <= 2 || string.IsNullOrEmpty(Path.GetDirectoryName(ziel)))
                throw new InvalidOperationException(
                    $"'{zielOrdner}' ist eine Laufwerkswurzel und kann nicht als Installationsordner dienen.");

            // The backup sits in the same parent folder as the target. The timestamp, down to
            // milliseconds, keeps repeated runs from colliding with an old backup.
            var sicherung = ziel + ".alt-" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            var vorhanden = false;

            // An existing but empty target is not backed up; it is simply deleted a few lines
            // further down.
            if (Directory.Exists(ziel) && !IstLeer(ziel))
            {
                Directory.Move(ziel, sicherung);
                vorhanden = true;
            }

            try
            {
                var oberordner = Path.GetDirectoryName(ziel);
                if (!string.IsNullOrEmpty(oberordner)) Directory.CreateDirectory(oberordner);
                if (Directory.Exists(ziel)) LoescheOrdner(ziel);

                try
                {
                    // Directory.Move throws IOException when source and target are on different
                    // volumes. That case falls back to copying and then deleting the source.
                    Directory.Move(neuerStand, ziel);
                }
                catch (IOException)
                {
                    // Liegen Arbeitsordner und Zielordner auf verschiedenen Laufwerken,
                    // wird kopiert statt verschoben
                    Protokoll.Info("Verschieben nicht möglich, es wird kopiert.");
                    KopiereOrdner(neuerStand, ziel);
                    LoescheOrdner(neuerStand);
                }
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Einsetzen fehlgeschlagen, bisheriger Stand wird zurückgeholt.", ex);
                // When nothing was moved aside there is nothing to restore, but the exception is
                // still rethrown.
                if (vorhanden && Directory.Exists(sicherung))
                {
                    try
                    {
                        if (Directory.Exists(ziel)) LoescheOrdner(ziel);
                        Directory.Move(sicherung, ziel);
                        Protokoll.Info("Bisheriger Stand wiederhergestellt.");
                    }
                    catch (Exception e2)
                    {
                        Protokoll.Fehler("Auch das Zurückholen schlug fehl. " +
                            $"Der bisherige Stand liegt in '{sicherung}'.", e2);
                    }
                }
                // The exception is rethrown even after a successful restore, so the caller always
                // learns that the new tree was not installed.
                throw;
            }

            // The backup is removed only after the new tree is fully in place. If that removal
            // fails, it is only logged.
            if (vorhanden) LoescheOrdner(sicherung);
        }

        private static bool IstLeer(string ordner)
        {
            // A folder that cannot be read counts as not empty, so it is moved aside instead of
            // being deleted.
            try { return !Directory.EnumerateFileSystemEntries(ordner).Any(); }
            catch { return false; }
        }

        /// <summary>
        /// Entfernt einen Ordner samt Inhalt, mit bis zu drei Versuchen.
        /// </summary>
        public static void LoescheOrdner(string ordner)
        {
            if (string.IsNullOrWhiteSpace(ordner) || !Directory.Exists(ordner)) return;

            // Removal makes up to three attempts with 250 ms between them. A final failure is only
            // logged and not thrown, so callers that care check Directory.Exists afterwards, as
            // Anweisungen does.
            for (var versuch = 1; versuch <= 3; versuch++)
            {
                try
                {
                    // Schreibgeschützte Dateien lassen sich nicht löschen, auch nicht mit Admin-Rechten
                    foreach (var datei in Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            var info = new FileInfo(datei);
                            if (info.IsReadOnly) info.IsReadOnly = false;
                        }
                        catch { }
                    }
                    Directory.Delete(ordner, recursive: true);
                    break;
                }
                catch (Exception ex)
                {
                    if (versuch == 3)
                    {
                        Protokoll.Info($"Ordner '{ordner}' konnte nicht entfernt " +
                            $"werden: {ex.Message}");
                        break;
                    }
                    // Virenscanner und offene Explorer-Fenster geben gern kurz nach
                    Thread.Sleep(250);
                }
            }
        }

        private static void KopiereOrdner(string von, string nach)
        {
            // Relative paths are taken against the full source path, so the tree under nach
            // mirrors the source one to one.
            var quelle = Path.GetFullPath(von);
            Directory.CreateDirectory(nach);
            foreach (var ordner in Directory.GetDirectories(quelle, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(nach, Path.GetRelativePath(quelle, ordner)));
            foreach (var datei in Directory.GetFiles(quelle, "*", SearchOption.AllDirectories))
                File.Copy(datei, Path.Combine(nach, Path.GetRelativePath(quelle, datei)), overwrite: true);
        }

        public static int GroesseInKb(string ordner)
        {
            try
            {
                var bytes = Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories)
                    .Sum(d => new FileInfo(d).Length);
                // Bytes are divided down to whole KiB and capped at int.MaxValue. Any error while
                // enumerating gives 0.
                return (int)Math.Min(bytes / 1024, int.MaxValue);
            }
            catch { return 0; }
        }
    }
}
