using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Führt die vom Manifest mitgelieferten Anweisungen aus: Dateien und Ordner früherer
    /// Fassungen entfernen. Ein Pfad außerhalb der erlaubten Orte wird abgelehnt.
    /// </summary>
    public static class Anweisungen
    {
        /// <summary>
        /// Runs the manifest steps meant for the phase given in wann and returns one "display:
        /// path" entry for each file or folder actually removed. A failing path is logged and
        /// skipped, so the remaining paths and steps still run.
        /// </summary>
        public static List<string> Ausfuehren(IEnumerable<Anweisung> anweisungen,
            AnweisungsZeitpunkt wann, Auswahl auswahl, IProgress<Meldung> melder)
        {
            var getan = new List<string>();
            // A null list or null entries are tolerated, and only steps for this phase are kept.
            // When nothing is left, the method returns before logging or reporting anything.
            var fuerDiesenSchritt = (anweisungen ?? Enumerable.Empty<Anweisung>())
                .Where(a => a != null && a.Wann == wann)
                .ToList();
            if (fuerDiesenSchritt.Count == 0) return getan;

            Protokoll.Info($"── Anweisungen ({wann}) ──");
            melder?.Report(new Meldung(
                wann == AnweisungsZeitpunkt.Vorher
                    ? "Frühere Fassungen werden aufgeräumt …" : "Nacharbeiten werden erledigt …"));

            foreach (var anweisung in fuerDiesenSchritt)
            {
                var beanstandung = anweisung.Beanstandung();
                if (beanstandung != null)
                {
                    // Eine beanstandete Anweisung bringt die Installation nicht zum Scheitern.
                    Protokoll.Info("Übergangen: " + beanstandung);
                    continue;
                }

                // Every path returned here has already passed Verdaechtig. A step whose paths were
                // all refused simply does nothing.
                foreach (var pfad in PfadeAufloesen(anweisung, auswahl))
                {
                    try
                    {
                        if (Ausfuehren(anweisung, pfad))
                        {
                            getan.Add(anweisung.Anzeige + ": " + pfad);
                            melder?.Report(Meldung.Detail("Entfernt: " + pfad));
                        }
                    }
                    catch (Exception ex) { Protokoll.Fehler("Anweisung fehlgeschlagen: " + pfad, ex); }
                }
            }
            return getan;
        }

        private static bool Ausfuehren(Anweisung anweisung, string pfad)
        {
            switch (anweisung.Art)
            {
                case AnweisungsArt.DateiLoeschen:
                    // Returning false keeps paths that were not removed out of the result list.
                    if (!File.Exists(pfad)) return false;   // noch nicht da ist kein Fehler
                    // Schreibgeschützte lässt sich sonst nicht entfernen, auch mit Adminrecht nicht.
                    try
                    {
                        var datei = new FileInfo(pfad);
                        if (datei.IsReadOnly) datei.IsReadOnly = false;
                    }
                    catch { }
                    // Clearing the read-only flag is best effort. If it failed, this delete
                    // throws, and the caller logs it per path.
                    File.Delete(pfad);
                    Protokoll.Info("Datei entfernt: " + pfad + BeschreibungAnhang(anweisung));
                    return true;

                case AnweisungsArt.OrdnerLoeschen:
                    if (!Directory.Exists(pfad)) return false;
                    Archiv.LoescheOrdner(pfad);
                    // LoescheOrdner never throws and only logs after its last attempt, so success
                    // is judged by whether the folder is gone.
                    var weg = !Directory.Exists(pfad);
                    Protokoll.Info(weg
                        ? "Ordner entfernt: " + pfad + BeschreibungAnhang(anweisung)
                        : "Ordner ließ sich nicht vollständig entfernen: " + pfad);
                    return weg;

                default:
                    return false;
            }
        }

        private static string BeschreibungAnhang(Anweisung anweisung) =>
            string.IsNullOrWhiteSpace(anweisung.Beschreibung) ? "" : "  (" + anweisung.Beschreibung + ")";

        // ---- Pfade -------------------------------------------------------------

        /// <summary>
        /// Löst die Platzhalter auf und normalisiert den Pfad. Pfade, die nicht in Betracht
        /// kommen, werden abgelehnt und protokolliert.
        /// </summary>
        public static List<string> PfadeAufloesen(Anweisung anweisung, Auswahl auswahl)
        {
            var ergebnis = new List<string>();
            var vorlage = anweisung.Pfad ?? "";

            // Placeholders are replaced in a fixed order: {ziel}, then {jahr}, then the
            // environment variables per profile. The allowed-root check runs only on the fully
            // expanded, normalised path.
            vorlage = Ersetze(vorlage, "{ziel}", auswahl?.Zielordner ?? @"C:\ZallaVo\ProTools");

            var moeglichePfade = new List<string>();
            if (vorlage.IndexOf("{jahr}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Years named by the step itself take precedence over the selected years. For
                // example, "{ziel}\{jahr}\x" with two years becomes two paths.
                var jahre = anweisung.Jahre is { Count: > 0 } ? anweisung.Jahre : (auswahl?.Jahre ?? new List<int>());
                foreach (var jahr in jahre.Distinct())
                    moeglichePfade.Add(Ersetze(vorlage, "{jahr}", jahr.ToString()));
                // A path that needs a year but has none produces no paths at all, rather than a
                // path with an unresolved placeholder.
                if (moeglichePfade.Count == 0)
                    Protokoll.Info($"Anweisung '{anweisung.Anzeige}' nennt {{jahr}}, aber es ist kein Jahr bekannt – übergangen.");
            }
            else moeglichePfade.Add(vorlage);

            foreach (var mit in moeglichePfade)
            {
                foreach (var aufgeloest in UmgebungAufloesen(mit))
                {
                    // The check must see the full path, so that ".." segments are collapsed before
                    // the prefix comparison with the allowed roots.
                    var volls = Normalisieren(aufgeloest);
                    if (volls == null) continue;
                    var warum = Verdaechtig(volls, anweisung.Art, auswahl);
                    if (warum != null)
                    {
                        Protokoll.Fehler("Anweisung ABGELEHNT: " + volls + "\n  " + warum);
                        continue;
                    }
                    // Windows paths ignore case, so duplicates from overlapping years or profiles
                    // are compared that way.
                    if (!ergebnis.Contains(volls, StringComparer.OrdinalIgnoreCase)) ergebnis.Add(volls);
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// Die Platzhalter der Umgebungsvariablen, für jedes Benutzerprofil auf dem Rechner
        /// aufgelöst.
        ///
        /// Nach %APPDATA% zu fragen hieße immer „im eigenen Profil". Am Terminalserver hat aber
        /// jeder Benutzer seinen eigenen Satz Dateien; ein Aufräumen, das nur im eigenen Profil
        /// wirkt, ließe alle anderen unangetastet.
        /// </summary>
        private static IEnumerable<string> UmgebungAufloesen(string pfad)
        {
            // Other variables are still expanded normally from this process's environment. A path
            // with none of these three yields exactly one result.
            var platzhalter = new[] { "%APPDATA%", "%LOCALAPPDATA%", "%USERPROFILE%" };
            if (!platzhalter.Any(v => pfad.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                yield return Environment.ExpandEnvironmentVariables(pfad);
                yield break;
            }

            // If no profile can be found, a path using these placeholders yields nothing.
            foreach (var profil in Benutzerprofile())
            {
                var aufgeloest = Ersetze(pfad, "%APPDATA%", Path.Combine(profil, "AppData", "Roaming"));
                aufgeloest = Ersetze(aufgeloest, "%LOCALAPPDATA%", Path.Combine(profil, "AppData", "Local"));
                aufgeloest = Ersetze(aufgeloest, "%USERPROFILE%", profil);
                yield return Environment.ExpandEnvironmentVariables(aufgeloest);
            }
        }

        /// <summary>
        /// Case-insensitive replace of every occurrence. The search resumes after the inserted
        /// text, so a replacement that contains the pattern cannot loop.
        /// </summary>
        private static string Ersetze(string text, string was, string womit)
        {
            for (var i = text.IndexOf(was, StringComparison.OrdinalIgnoreCase);
                 i >= 0;
                 i = text.IndexOf(was, i + womit.Length, StringComparison.OrdinalIgnoreCase))
            {
                text = text[..i] + womit + text[(i + was.Length)..];
            }
            return text;
        }

        /// <summary>
        /// Die Benutzerprofile dieses Rechners — alle, die es gibt, nicht nur die im Moment
        /// angemeldeten. Profile ohne <c>AppData</c> (Systemkonten) fallen heraus.
        /// </summary>
        public static List<string> Benutzerprofile()
        {
            var profile = new List<string>();
            try
            {
                // The profile root is taken as the parent of the current user's profile, not a
                // fixed folder name.
                var eigenes = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var elternordner = Path.GetDirectoryName(eigenes);
                if (string.IsNullOrEmpty(elternordner) || !Directory.Exists(elternordner))
                    return new List<string> { eigenes };

                // Unter C:\Users liegen auch gemeinsam genutzte Ordner, die zu keinem Benutzer gehören.
                var kein = new[] { "Default", "Default User", "All Users", "Public",
                    "systemprofile", "LocalService", "NetworkService" };
                foreach (var ordner in Directory.GetDirectories(elternordner))
                {
                    var name = Path.GetFileName(ordner);
                    if (kein.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    if (!Directory.Exists(Path.Combine(ordner, "AppData"))) continue;
                    profile.Add(ordner);
                }
                // The current user's own profile is always included, even without AppData.
                if (!profile.Contains(eigenes, StringComparer.OrdinalIgnoreCase)) profile.Add(eigenes);
            }
            catch (Exception ex)
            {
                // The profiles collected before the error are still returned, possibly none.
                Protokoll.Info("Benutzerprofile nicht ermittelbar: " + ex.Message);
            }
            return profile;
        }

        private static string? Normalisieren(string pfad)
        {
            if (string.IsNullOrWhiteSpace(pfad)) return null;
            // The trailing separator is trimmed so the path compares equal to an allowed root that
            // is written without one.
            try { return Path.GetFullPath(pfad.Trim()).TrimEnd(Path.DirectorySeparatorChar); }
            catch (Exception ex)
            {
                Protokoll.Info($"Pfad '{pfad}' ist unbrauchbar: {ex.Message}");
                return null;
            }
        }

        // ---- Plausibilität -----------------------------------------------------

        /// <summary>
        /// Prüft, ob ein Pfad für eine Anweisung überhaupt in Betracht kommt. Liefert den Grund
        /// der Ablehnung oder <c>null</c>.
        /// </summary>
        public static string? Verdaechtig(string pfad, AnweisungsArt art, Auswahl? auswahl)
        {
            // The checks run from cheap text tests to file-system queries. The first failing check
            // gives the reason.
            if (string.IsNullOrWhiteSpace(pfad)) return "Der Pfad ist leer.";

            // Ein nicht aufgelöster Platzhalter darf nicht als Pfad wirksam werden.
            if (pfad.Contains('{') || pfad.Contains('%'))
                return "Der Pfad enthält noch einen nicht aufgelösten Platzhalter.";

            // Anweisungen wirken nur auf genau benannte Dateien und Ordner, nie auf Muster.
            if (pfad.IndexOfAny(new[] { '*', '?' }) >= 0)
                return "Der Pfad enthält Platzhalterzeichen. Anweisungen wirken nur auf genau benannte " +
                    "Dateien und Ordner.";

            // A leading "\\" covers both network shares and the "\\?\" and "\\.\" device forms.
            if (pfad.StartsWith(@"\\", StringComparison.Ordinal))
                return "Netz- und Gerätepfade sind nicht erlaubt.";

            // Ein 8.3-Kurzname verschleiert sein echtes Ziel gegenüber dem Vergleich mit den
            // erlaubten Orten.
            foreach (var segment in pfad.Split(Path.DirectorySeparatorChar))
                if (System.Text.RegularExpressions.Regex.IsMatch(segment, @"~\d"))
                    return $"Der Pfad enthält einen 8.3-Kurznamen ('{segment}'). Bitte den vollen Namen angeben.";

            // Nur feste, lokale Laufwerke.
            string wurzel;
            try { wurzel = Path.GetPathRoot(pfad); }
            catch { return "Der Pfad hat keine erkennbare Wurzel."; }
            if (string.IsNullOrEmpty(wurzel)) return "Der Pfad hat keine Wurzel.";
            try
            {
                var laufwerk = new DriveInfo(wurzel);
                // This rejects removable, network-mapped and optical drives, even when their path
                // would match an allowed root.
                if (laufwerk.DriveType != DriveType.Fixed)
                    return $"'{wurzel}' ist kein festes lokales Laufwerk " +
                        $"({laufwerk.DriveType}).";
            }
            catch (Exception ex)
            {
                return $"Das Laufwerk '{wurzel}' ist nicht prüfbar: {ex.Message}";
            }

            // Anweisungen wirken nur auf Pfade innerhalb der Orte, die dieser Installer selbst belegt.
            var erlaubt = ErlaubteWurzel(pfad, auswahl);
            if (erlaubt == null)
                return "Der Pfad liegt außerhalb der Orte, an denen dieser Installer aufräumen darf.";

            // Nie die erlaubte Wurzel selbst, nur etwas darunter.
            if (string.Equals(pfad, erlaubt, StringComparison.OrdinalIgnoreCase))
                return $"'{erlaubt}' ist eine erlaubte Wurzel und wird selbst nicht entfernt.";

            // Only folders below the matched root are examined, so a link above it does not cause
            // a refusal.
            var verknuepft = VerknuepfungImPfad(pfad, erlaubt);
            if (verknuepft != null)
                return $"'{verknuepft}' ist eine Verzeichnisverknüpfung. Der Pfad zeigt damit " +
                    $"womöglich woandershin, als er aussieht.";

            return null;
        }

        /// <summary>
        /// Der erste erlaubte Ort, der den Pfad enthält oder ihm gleicht.
        /// </summary>
        private static string? ErlaubteWurzel(string pfad, Auswahl? auswahl)
        {
            // Order matters because the first match wins. C:\ZallaVo comes after its subfolders,
            // so a path such as C:\ZallaVo\ProTools matches itself, is refused as a root, and the
            // link walk stops there.
            foreach (var wurzel in ErlaubteWurzeln(auswahl))
            {
                if (string.IsNullOrWhiteSpace(wurzel)) continue;
                string? voll;
                try { voll = Path.GetFullPath(wurzel).TrimEnd(Path.DirectorySeparatorChar); }
                catch { continue; }
                if (string.Equals(pfad, voll, StringComparison.OrdinalIgnoreCase)) return voll;
                // Adding the separator keeps "C:\ZallaVoX" from counting as lying under
                // "C:\ZallaVo".
                if (pfad.StartsWith(voll + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return voll;
            }
            return null;
        }

        /// <summary>
        /// Die Orte, die dieser Installer selbst belegt — alles andere liegt nicht in der Macht
        /// einer Anweisung.
        /// </summary>
        private static IEnumerable<string?> ErlaubteWurzeln(Auswahl? auswahl)
        {
            yield return auswahl?.Zielordner;
            yield return @"C:\ZallaVo\ProTools";
            yield return @"C:\ZallaVo\Support";
            yield return @"C:\ZallaVo";
            yield return @"C:\RevitTools";

            // Revits Zuladeorte
            var programData = Umgebungspfad(Environment.SpecialFolder.CommonApplicationData);
            // GetFolderPath returns an empty string when the folder is not available, so both null
            // and empty are skipped.
            if (!string.IsNullOrEmpty(programData))
            {
                yield return Path.Combine(programData, "Autodesk", "Revit", "Addins");
                yield return Path.Combine(programData, "ZallaVo");
            }
            var programme = Umgebungspfad(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programme))
                yield return Path.Combine(programme, "Autodesk", "Revit", "Addins");

            // The Autodesk and ZallaVo folders in both AppData branches of every profile are
            // allowed, matching how the %APPDATA% placeholders are expanded.
            foreach (var profil in Benutzerprofile())
                foreach (var zweig in new[] { "Roaming", "Local" })
                {
                    yield return Path.Combine(profil, "AppData", zweig, "Autodesk");
                    yield return Path.Combine(profil, "AppData", zweig, "ZallaVo");
                }
        }

        /// <summary>
        /// Die Verzeichnis-Verknüpfung, über die der Pfad in einen fremden Ordner führt.
        ///
        /// Prüft den Pfad selbst und jeden seiner Oberordner unterhalb der Grenze
        /// <paramref name="grenze"/>. Oberhalb der Grenze wäre die Prüfung sinnlos.
        /// </summary>
        private static string? VerknuepfungImPfad(string pfad, string grenze)
        {
            try
            {
                if (IstVerknuepfung(pfad)) return pfad;
                var ordner = new DirectoryInfo(pfad).Parent;
                while (ordner != null)
                {
                    var voll = ordner.FullName.TrimEnd(Path.DirectorySeparatorChar);
                    // This stops at the boundary: the allowed root itself and everything above it
                    // are not examined.
                    if (voll.Length <= grenze.Length) break;
                    if (IstVerknuepfung(voll)) return voll;
                    ordner = ordner.Parent;
                }
            }
            catch (Exception ex)
            {
                Protokoll.Info($"Verknüpfungsprüfung für '{pfad}' nicht möglich: {ex.Message}");
                // Returning the path counts as a link, so a path that cannot be examined is
                // refused.
                return pfad;    // dann lieber nichts tun
            }
            return null;
        }

        private static bool IstVerknuepfung(string pfad)
        {
            try
            {
                // A path that does not exist yet cannot be a link, and a path whose attributes
                // cannot be read is treated as not a link.
                if (!File.Exists(pfad) && !Directory.Exists(pfad)) return false;
                return (File.GetAttributes(pfad) & FileAttributes.ReparsePoint) != 0;
            }
            catch { return false; }
        }

        private static string? Umgebungspfad(Environment.SpecialFolder ordner)
        {
            try { return Environment.GetFolderPath(ordner); }
            catch { return null; }
        }
    }
}
