/*
 * Drives installing and uninstalling the tools for Revit. ManifestHolen loads the manifest and
 * keeps it in Manifest, and Installieren then reads packages, runtimes and instructions from that
 * property. Installieren checks the selection and admin rights, makes a work folder for the run
 * and ensures the runtimes. It then installs the loader for each year, each module for each year
 * whose loader worked, and the extra programs. It finishes with the instructions, a setup copy and
 * the registry entries, and deletes the work folder on every exit. Each item's failure goes into
 * Gescheitert and each success into Erledigt, so one error does not stop the rest. Deinstallieren
 * decides from the registry and the requested years whether to remove everything or only some
 * years.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Der Ablauf des Installers: die Loader-Pakete, die Module und die Zusatzprogramme werden nacheinander
    /// bezogen, geprüft und eingesetzt.
    ///
    ///   - <see cref="Loader"/>-Pakete kommen pro Revit-Jahr in deren <c>Program</c>-Ordner.
    ///   - Module kommen pro Revit-Jahr in <see cref="ModulOrdner"/> — nach deren <c>ziel</c>-Vorgabe.
    ///   - Zusatzprogramme landen in ihrem eigenen Ordner und bekommen Verknüpfungen.
    /// </summary>
    public sealed class Ablauf
    {
        /// <summary>
        /// Optional progress receiver; every report is sent through ?., so a null receiver only
        /// means no progress is shown.
        /// </summary>
        private readonly IProgress<Meldung> _melder;

        /// <summary>
        /// Wo die Module abgelegt werden, wenn das <see cref="Modul"/> selbst kein Ziel nennt. Platzhalter:
        /// <c>{ziel}</c> Zielordner, <c>{jahr}</c> Revit-Jahr, <c>{name}</c> Modulname — siehe
        /// <see cref="ModulOrdner"/>.
        /// </summary>
        public const string ZielMusterVorgabe = "{ziel}\\{jahr}\\Modul\\{name}";

        /// <summary>
        /// Gescheitert and Erledigt are cleared at the start of each Installieren run and filled
        /// item by item; their counts decide the returned Ergebnis, and Erledigt also takes
        /// whatever the instruction runs return.
        /// </summary>
        public List<string> Gescheitert { get; } = new();
        public List<string> Erledigt { get; } = new();

        /// <summary>
        /// Runtimes, die vorhanden sein müssen und es auch nach dem Nachinstallieren nicht sind.
        /// </summary>
        public HashSet<int> FehlendeRuntimes { get; } = new();

        /// <summary>
        /// Revit-Jahre, deren Grundsystem nicht eingesetzt werden konnte. Für diese Jahre entfallen auch die Module —
        /// ein Modul ohne Grundsystem darin kann nicht starten, nur endlose Fehlermeldungen.
        /// </summary>
        private readonly HashSet<int> _jahreOhneLoader = new();

        /// <summary>
        /// Display names of extra programs whose shortcuts were created in this run; they are
        /// stored ';'-joined in each year's registry entry and split again by StartmenueAufraeumen
        /// during uninstall.
        /// </summary>
        private readonly List<string> _angelegteVerknuepfungen = new();

        public Ablauf(IProgress<Meldung> melder)
        {
            _melder = melder;
        }

        /// <summary>
        /// Stays null until ManifestHolen has run; Installieren reads it through ?., so without a
        /// manifest every year fails with no loader package and therefore no module is installed
        /// either.
        /// </summary>
        public VersionsManifest? Manifest { get; private set; }

        #region Manifest

        /// <summary>
        /// Lädt das Manifest mit den verfügbaren Modulen und merkt es sich für die Installation.
        /// </summary>
        public async Task<VersionsManifest> ManifestHolen(string url, CancellationToken abbruch)
        {
            _melder?.Report(new Meldung("Verfügbare Module werden abgefragt …"));
            // The manifest is stored as well as returned, because Installieren takes its packages,
            // runtimes and instructions from this property, not from a parameter.
            Manifest = await Quelle.ManifestLaden(url, abbruch).ConfigureAwait(false);
            return Manifest;
        }

        #endregion

        #region Installieren

        /// <summary>
        /// Installiert die Auswahl: erst die nötigen .NET Desktop Runtimes, danach je Revit-Jahr das Grundsystem, dann
        /// je Modul und je Jahr das passende Paket, und zum Schluss die Zusatzprogramme.
        /// Fehlgeschlagene Jahre, Module oder Zusatzprogramme werden gesammelt, der Rest läuft trotzdem durch.
        /// </summary>
        public async Task<Ergebnis> Installieren(Auswahl auswahl, CancellationToken abbruch)
        {
            if (auswahl == null)
            {
                throw new ArgumentNullException(nameof(auswahl));
            }

            // A non-null Beanstandung means the selection cannot be used; its text becomes the
            // exception message before anything is touched.
            var beanstandung = auswahl.Beanstandung();
            if (beanstandung != null)
            {
                throw new InvalidOperationException(beanstandung);
            }

            // The admin check comes before the result lists are cleared, so a refused run leaves
            // the results of the previous run in place.
            if (!Umgebung.LaeuftAlsAdministrator())
            {
                throw new InvalidOperationException(
                    "Für die Installation werden Administratorrechte benötigt. Bitte den Installer per Rechtsklick → " +
                    "\"Als Administrator ausführen\" starten.");
            }

            // Results of an earlier run on the same instance are dropped here, so all result
            // collections describe only this run.
            Gescheitert.Clear();
            Erledigt.Clear();
            FehlendeRuntimes.Clear();
            _jahreOhneLoader.Clear();
            _angelegteVerknuepfungen.Clear();

            // Each run gets its own work folder: lauf- plus the first 8 hex digits of a new GUID
            // (format N has no hyphens); downloads and unpacked content go there, and the finally
            // block deletes it.
            var arbeitsOrdner = Path.Combine(Konstanten.ArbeitsOrdner, "lauf-" + Guid.NewGuid().ToString("N")[..8]);
            var schritte = auswahl.Schritte();
            // fertig counts steps passed so far, failed ones included, so progress keeps moving
            // after an error.
            var fertig = 0;

            try
            {
                Directory.CreateDirectory(arbeitsOrdner);

                Protokoll.Info("────────────────────────────────────────");
                Protokoll.Info("Installation nach '" + auswahl.Zielordner + "'");
                Protokoll.Info("  Revit-Jahre : " + auswahl.JahreAlsText());
                Protokoll.Info("  Module      : " + auswahl.ModuleAlsText());
                Protokoll.Info("  Zusatz      : " + string.Join(";", auswahl.Zusatz.Select(z => z.Name)));

                // Runtimes are checked before any package is installed; a runtime that stays
                // missing is only recorded in FehlendeRuntimes and does not stop the run.
                await RuntimesSicherstellen(auswahl, abbruch).ConfigureAwait(false);
                abbruch.ThrowIfCancellationRequested();
                // Manifest instructions for the Vorher point run after the runtime check and
                // before the first loader; their returned names are added to Erledigt.
                Erledigt.AddRange(Anweisungen.Ausfuehren(Manifest?.Anweisungen, AnweisungsZeitpunkt.Vorher, auswahl, _melder));
                abbruch.ThrowIfCancellationRequested();

                // ---- je Jahr das Grundsystem, danach die Module ----
                foreach (var jahr in auswahl.Jahre.OrderBy(j => j))
                {
                    abbruch.ThrowIfCancellationRequested();

                    // A year with no loader package in the manifest is recorded as failed and
                    // added to _jahreOhneLoader, so its modules are skipped later; it still counts
                    // as a step.
                    var paket = Manifest?.Loader?.PaketFuer(jahr);
                    if (paket == null)
                    {
                        Gescheitert.Add($"Grundsystem für Revit {jahr}: kein Paket im Manifest.");
                        Protokoll.Info($"Kein Loader-Paket für Revit {jahr}.");
                        _jahreOhneLoader.Add(jahr);
                        fertig++;
                        continue;
                    }

                    // Each step owns an equal slice of the overall progress: with schritte 4 and
                    // fertig 1, von is 0.25 and bis 0.5, and the install method reports inside
                    // that slice.
                    var von = (double)fertig / schritte;
                    var bis = (double)(fertig + 1) / schritte;
                    try
                    {
                        await LoaderInstallieren(Manifest!.Loader!, paket, jahr, auswahl, arbeitsOrdner, von, bis, abbruch).ConfigureAwait(false);
                        Erledigt.Add($"Grundsystem für Revit {jahr}");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown, not recorded as a failure, so it leaves the
                        // loops and reaches the outer catch that returns Abgebrochen.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Protokoll.Fehler($"Grundsystem für Revit {jahr} fehlgeschlagen.", ex);
                        Gescheitert.Add($"Grundsystem für Revit {jahr}: {ex.Message}");
                        // A loader that failed during install blocks that year's modules just as a
                        // missing package does.
                        _jahreOhneLoader.Add(jahr);
                    }

                    fertig++;
                }

                // Modules are handled one after another, each across all chosen years in ascending
                // order.
                foreach (var modul in auswahl.Module)
                {
                    foreach (var jahr in auswahl.Jahre.OrderBy(j => j))
                    {
                        // A year without a working loader skips the module; the counter moves on
                        // only when the module has a package for that year, the same condition
                        // under which a step is counted further down.
                        if (_jahreOhneLoader.Contains(jahr))
                        {
                            Protokoll.Info($"'{modul.Name}' für Revit {jahr} übersprungen: kein Grundsystem.");
                            if (modul.PaketFuer(jahr) != null)
                            {
                                fertig++;
                            }

                            continue;
                        }

                        abbruch.ThrowIfCancellationRequested();

                        var paket = modul.PaketFuer(jahr);
                        if (paket == null)
                        {
                            // A module with no package for a year is neither failed nor counted,
                            // only logged.
                            Protokoll.Info($"'{modul.Name}' hat kein Paket für Revit {jahr} – übersprungen.");
                            continue;
                        }

                        double von = (double)fertig / schritte;
                        double bis = (double)(fertig + 1) / schritte;

                        try
                        {
                            await ModulInstallieren(modul, paket, jahr, auswahl, arbeitsOrdner, von, bis, abbruch).ConfigureAwait(false);
                            Erledigt.Add($"{modul.Anzeige} für Revit {jahr}");
                        }
                        catch (OperationCanceledException)
                        {
                            // As with the loader, cancellation ends the whole run.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Protokoll.Fehler(
                                $"'{modul.Name}' für Revit {jahr} fehlgeschlagen.", ex);
                            // A failed module is recorded, and the remaining years and modules
                            // still run.
                            Gescheitert.Add($"{modul.Anzeige} für Revit {jahr}: {ex.Message}");
                        }

                        fertig++;
                    }
                }

                // ---- Zusatzprogramme ----
                foreach (var zusatz in auswahl.Zusatz)
                {
                    // Extra programs depend neither on a Revit year nor on the loader, so they run
                    // even if every loader failed.
                    abbruch.ThrowIfCancellationRequested();

                    double von = (double)fertig / schritte;
                    double bis = (double)(fertig + 1) / schritte;

                    try
                    {
                        await ZusatzInstallieren(zusatz, auswahl, arbeitsOrdner, von, bis, abbruch).ConfigureAwait(false);
                        Erledigt.Add(zusatz.Anzeige);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation again ends the whole run.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Protokoll.Fehler("Zusatzprogramm '" + zusatz.Name + "' fehlgeschlagen.", ex);
                        Gescheitert.Add(zusatz.Anzeige + ": " + ex.Message);
                    }

                    fertig++;
                }

                // Instructions for the Nachher point run once all items are through, whether or
                // not some failed.
                Erledigt.AddRange(Anweisungen.Ausfuehren(Manifest?.Anweisungen, AnweisungsZeitpunkt.Nachher, auswahl, _melder));

                _melder?.Report(new Meldung("Installation wird abgeschlossen …", 1.0));

                // The setup copy is placed before the registry entries are written; a failure
                // there is only logged inside SetupKopieAblegen.
                SetupKopieAblegen(auswahl.Zielordner);
                foreach (var jahr in auswahl.Jahre.OrderBy(j => j))
                {
                    // The module list for a year is built from the selection: every chosen module
                    // with a package for that year, joined with ';'. Each year's entry also gets
                    // the same ';'-joined list of shortcuts created in this run.
                    var module = string.Join(";", auswahl.Module.Where(m => m.PaketFuer(jahr) != null).Select(m => m.Name));
                    Registrierung.Eintragen(jahr, auswahl.Zielordner, Manifest?.Version, module, string.Join(";", _angelegteVerknuepfungen));
                }

                // Runs only after the entries for every year have been written.
                Registrierung.AltenSammeleintragEntfernen();

                Protokoll.Info($"Fertig: {Erledigt.Count} erledigt, {Gescheitert.Count} gescheitert.");

                // No failures gives Erfolg; failures with nothing done throws; a mix gives
                // TeilweiseErfolg. For example, 3 done and 1 failed is TeilweiseErfolg.
                if (Gescheitert.Count == 0)
                {
                    _melder?.Report(new Meldung("ZallaVo ProTools wurde installiert.", 1.0));
                    return Ergebnis.Erfolg;
                }

                // Erledigt also holds the names returned by the instruction runs, so those alone
                // keep this from throwing.
                if (Erledigt.Count == 0)
                {
                    throw new InvalidOperationException("Es konnte nichts installiert werden. Einzelheiten stehen im Protokoll.");
                }

                _melder?.Report(new Meldung($"Installiert, aber {Gescheitert.Count} Punkt(e) sind gescheitert.", 1.0));
                return Ergebnis.TeilweiseErfolg;
            }
            catch (OperationCanceledException)
            {
                Protokoll.Info("Vom Benutzer abgebrochen.");
                return Ergebnis.Abgebrochen;
            }
            finally
            {
                // The work folder is removed on every exit path, including exceptions thrown
                // above.
                Archiv.LoescheOrdner(arbeitsOrdner);
            }
        }

        #endregion

        #region Entpacken

        /// <summary>
        /// Installiert das Grundsystem für ein Revit-Jahr in dessen <c>Program</c>-Ordner und trägt es in Revit ein.
        /// </summary>
        private async Task LoaderInstallieren(Loader loader, Paket paket, int jahr, Auswahl auswahl, string arbeitsOrdner, double von, double bis, CancellationToken abbruch)
        {
            var was = $"{loader.Anzeige} (Revit {jahr})";
            Protokoll.Info("── " + was + " ──");

            // The download gets the first 65% of the step's slice and unpacking the rest: for von
            // 0.25 and bis 0.5, obergrenze is 0.25 + 0.25 × 0.65 = 0.4125.
            double obergrenze = von + (bis - von) * 0.65;
            var archiv = Path.Combine(arbeitsOrdner, $"Loader-{jahr}.zip");
            await Quelle.DateiLaden(paket.ZipUrl, archiv, paket.Groesse, was + " wird geladen", _melder, abbruch, von, obergrenze).ConfigureAwait(false);
            // The checksum check runs before unpacking; if it throws, nothing is unpacked or
            // copied.
            await Quelle.PruefsummeSicherstellen(archiv, paket.Sha256, was, abbruch).ConfigureAwait(false);

            var inhalt = Path.Combine(arbeitsOrdner, $"Loader-{jahr}-inhalt");
            var ordner = await Archiv.Entpacken(archiv, inhalt, was, _melder, abbruch, obergrenze, bis, true).ConfigureAwait(false);
            // Download, checksum, unpacking and this check all run before Einsetzen, so an
            // exception in any of them leaves the year's Program folder untouched by this run.
            Archiv.EnthaeltDatei(ordner, loader.Addin?.Assembly, was);

            var loaderOrdner = LoaderOrdner(auswahl.Zielordner, jahr);
            _melder?.Report(Meldung.Detail(was + " wird eingesetzt …"));
            Archiv.Einsetzen(ordner, loaderOrdner);

            // Add-in entries are changed only after Einsetzen returned, so a failed copy leaves
            // the earlier add-in registration as it was.
            AddinDatei.AlteBenutzerAddinsEntfernen(jahr);
            AddinDatei.VeralteteEntfernen(jahr);
            AddinDatei.Schreiben(loader, jahr, loaderOrdner);

            _melder?.Report(new Meldung(was + " ist eingerichtet.", bis));
        }

        /// <summary>
        /// Installiert ein Modul für ein Revit-Jahr in den Ordner, den <see cref="ModulOrdner"/> liefert.
        /// </summary>
        private async Task ModulInstallieren(Modul modul, Paket paket, int jahr, Auswahl auswahl, string arbeitsOrdner, double von, double bis, CancellationToken abbruch)
        {
            var was = $"{modul.Anzeige} (Revit {jahr})";
            Protokoll.Info("── " + was + " ──");

            double obergrenze = von + (bis - von) * 0.65;
            // Archive and content folder names combine module name and year, so several modules
            // and years share one work folder without overwriting each other.
            var archiv = Path.Combine(arbeitsOrdner, $"{modul.Name}-{jahr}.zip");
            await Quelle.DateiLaden(paket.ZipUrl, archiv, paket.Groesse, was + " wird geladen", _melder, abbruch, von, obergrenze).ConfigureAwait(false);
            await Quelle.PruefsummeSicherstellen(archiv, paket.Sha256, was, abbruch).ConfigureAwait(false);

            var inhalt = Path.Combine(arbeitsOrdner, $"{modul.Name}-{jahr}-inhalt");
            // Same order as for the loader (download, checksum, unpack, copy), but without the
            // file check and without add-in entries.
            var ordner = await Archiv.Entpacken(archiv, inhalt, was, _melder, abbruch, obergrenze, bis, false).ConfigureAwait(false);

            // ModulOrdner validates the target before anything is copied; a pattern that leads out
            // of the year folder or onto the Program folder throws here and counts as a failed
            // module.
            var zielordner = ModulOrdner(auswahl.Zielordner, jahr, modul);

            _melder?.Report(Meldung.Detail(was + " wird eingesetzt …"));
            Archiv.Einsetzen(ordner, zielordner);

            _melder?.Report(new Meldung(was + " ist eingerichtet.", bis));
        }
        #endregion

        #region Zusatzprogramme

        /// <summary>
        /// Der <c>Program</c>-Ordner eines Revit-Jahres unterhalb des Zielordners.
        /// </summary>
        public static string LoaderOrdner(string zielordner, int jahr) => Path.Combine(zielordner, jahr.ToString(), "Program");

        /// <summary>
        /// Der Ordner, in dem ein einzelnes Modul landet. Das <see cref="Modul"/> nennt seine Vorgabe selbst
        /// (<see cref="Modul.ZielMuster"/>); fehlt sie, gilt <see cref="ZielMusterVorgabe"/>. Platzhalter:
        /// <c>{ziel}</c>, <c>{jahr}</c>, <c>{name}</c>. Das Ergebnis muss unterhalb des Jahresordners liegen und darf
        /// nicht der Ordner des Grundsystems sein.
        /// </summary>
        public static string ModulOrdner(string zielordner, int jahr, Modul? modul)
        {
            // A module's own pattern wins when it has non-blank text; otherwise ZielMusterVorgabe
            // applies. A null modul is allowed and yields an empty name.
            var muster = string.IsNullOrWhiteSpace(modul?.ZielMuster) ? ZielMusterVorgabe : modul!.ZielMuster.Trim();
            var pfad = Ersetze(muster, "{ziel}", zielordner ?? "");
            pfad = Ersetze(pfad, "{jahr}", jahr.ToString());
            // With the default pattern, zielordner C:\Z, jahr 2024 and name Foo give
            // C:\Z\2024\Modul\Foo.
            pfad = Ersetze(pfad, "{name}", modul?.Name ?? "");

            string jahresOrdner;
            string ordner;
            try
            {
                // Both paths go through GetFullPath so that .. segments are resolved before
                // comparing; trailing separators are cut so the comparisons below see one form. An
                // invalid path throws and is wrapped with the pattern result.
                jahresOrdner = Path.GetFullPath(Path.Combine(zielordner ?? "", jahr.ToString())).TrimEnd(Path.DirectorySeparatorChar);
                ordner = Path.GetFullPath(pfad).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Das Zielmuster von '{modul?.Name}' ergibt keinen brauchbaren " +
                                $"Pfad: {pfad}\n\n{ex.Message}", ex);
            }

            // The separator appended to jahresOrdner makes both the year folder itself and
            // siblings like C:\Z\20245 fail; only real subfolders pass. A pattern like {ziel}\..\x
            // resolves to C:\x and throws.
            if (!ordner.StartsWith(jahresOrdner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Das Zielmuster von '{modul?.Name}' führt aus dem " +
                                $"Installationsordner heraus.\n\nErgebnis: {ordner}\n" +
                                $"Erwartet unterhalb von: {jahresOrdner}");
            }

            var loader = LoaderOrdner(zielordner, jahr).TrimEnd(Path.DirectorySeparatorChar);
            // A pattern such as {ziel}\{jahr}\Program passes the check above but would copy module
            // files over the loader, so it is refused here.
            if (string.Equals(ordner, Path.GetFullPath(loader), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Das Zielmuster von '{modul?.Name}' zeigt auf den Ordner des Grundsystems ({loader}). " +
                                $"Dort würde der Loader ersetzt.");
            }

            return ordner;
        }

        /// <summary>
        /// Replaces every occurrence, ignoring case, so {JAHR} works like {jahr}. The next search
        /// starts after the inserted text, so a replacement that contains the placeholder is not
        /// replaced again. Example: {Name}-{name} with Foo gives Foo-Foo.
        /// </summary>
        private static string Ersetze(string text, string was, string womit)
        {
            // Empty text or an empty placeholder returns the text unchanged; an empty placeholder
            // would otherwise match at every position.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(was))
            {
                return text;
            }

            var stelle = text.IndexOf(was, StringComparison.OrdinalIgnoreCase);
            while (stelle >= 0)
            {
                text = text[..stelle] + womit + text[(stelle + was.Length)..];
                stelle = text.IndexOf(was, stelle + (womit ?? "").Length, StringComparison.OrdinalIgnoreCase);
            }

            return text;
        }

        private async Task ZusatzInstallieren(ZusatzProgramm zusatz, Auswahl auswahl, string arbeitsOrdner, double von, double bis, CancellationToken abbruch)
        {
            Protokoll.Info($"── {zusatz.Anzeige} ({zusatz.Art}) ──");
            // The download takes 80% of the step's slice; the rest is for unpacking or running the
            // installer.
            double mitte = von + (bis - von) * 0.8;

            switch (zusatz.Art)
            {
                case ZusatzArt.Datei:
                {
                    // A plain file is downloaded straight into its destination folder, not the
                    // work folder, so it survives the cleanup at the end of the run.
                    var ablage = zusatz.ZielOrdnerOderVorgabe();
                    Directory.CreateDirectory(ablage);
                    var ziel = Path.Combine(ablage, zusatz.DateiNameOderAusUrl());
                    await Quelle.DateiLaden(zusatz.Url, ziel, zusatz.Groesse, zusatz.Anzeige + " wird geladen", _melder, abbruch, von, mitte).ConfigureAwait(false);
                    await Quelle.PruefsummeSicherstellen(ziel, zusatz.Sha256, zusatz.Anzeige, abbruch).ConfigureAwait(false);
                    Protokoll.Info(zusatz.Anzeige + " liegt in " + ziel + ".");
                    // The shortcut points at the downloaded file itself.
                    VerknuepfungAnlegen(zusatz, auswahl, ziel);
                    _melder?.Report(new Meldung(zusatz.Anzeige + " liegt bereit.", bis));
                    break;
                }

                case ZusatzArt.Archiv:
                {
                    // Archive programs need an explicit target folder; unlike the file case, no
                    // default is taken.
                    var ziel = zusatz.ZielOrdner;
                    if (string.IsNullOrWhiteSpace(ziel))
                    {
                        throw new InvalidOperationException("Für '" + zusatz.Name + "' ist kein Zielordner angegeben.");
                    }

                    var archiv = Path.Combine(arbeitsOrdner, zusatz.Name + ".zip");
                    await Quelle.DateiLaden(zusatz.Url, archiv, zusatz.Groesse, zusatz.Anzeige + " wird geladen", _melder, abbruch, von, mitte).ConfigureAwait(false);
                    await Quelle.PruefsummeSicherstellen(archiv, zusatz.Sha256, zusatz.Anzeige, abbruch).ConfigureAwait(false);

                    var inhalt = Path.Combine(arbeitsOrdner, zusatz.Name + "-inhalt");
                    var ordner = await Archiv.Entpacken(archiv, inhalt, zusatz.Anzeige, _melder, abbruch, mitte, bis, true).ConfigureAwait(false);

                    Archiv.Einsetzen(ordner, ziel);

                    Protokoll.Info(zusatz.Anzeige + " liegt in " + ziel + ".");

                    if (!string.IsNullOrWhiteSpace(zusatz.Verknuepfung))
                    {
                        // The shortcut target is the configured name combined with the folder the
                        // archive was copied into.
                        var verknuepfung = Path.Combine(ziel, zusatz.Verknuepfung);
                        VerknuepfungAnlegen(zusatz, auswahl, verknuepfung);
                    }

                    _melder?.Report(new Meldung(zusatz.Anzeige + " ist eingerichtet.", bis));
                    break;
                }

                case ZusatzArt.Installer:
                {
                    // The installer executable goes into the work folder and is deleted with it
                    // after the run.
                    var installer = Path.Combine(arbeitsOrdner, zusatz.DateiNameOderAusUrl());
                    await Quelle.DateiLaden(zusatz.Url, installer, zusatz.Groesse, zusatz.Anzeige + " wird geladen", _melder, abbruch, von, mitte).ConfigureAwait(false);
                    await Quelle.PruefsummeSicherstellen(installer, zusatz.Sha256, zusatz.Anzeige, abbruch).ConfigureAwait(false);

                    _melder?.Report(new Meldung(zusatz.Anzeige + " wird installiert …", mitte));

                    // Without configured arguments the installer is started with /silent.
                    var argumente = string.IsNullOrWhiteSpace(zusatz.Argumente) ? "/silent" : zusatz.Argumente;

                    var code = await StarteUndWarte(installer, argumente, abbruch).ConfigureAwait(false);
                    // Only the listed exit codes count as success; any other code, including the
                    // -1 that StarteUndWarte returns when the start fails, throws and marks the
                    // program as failed.
                    var erfolgreich = code is 0 or 2 or 3010 or 1641;
                    Protokoll.Info($"{zusatz.Anzeige}: Exit-Code {code} ({(erfolgreich ? "in Ordnung" : "Fehler")}).");

                    if (!erfolgreich)
                    {
                        throw new InvalidOperationException($"Der Installer von {zusatz.Anzeige} endete mit Code {code}.");
                    }

                    _melder?.Report(new Meldung(zusatz.Anzeige + " ist installiert.", bis));
                    break;
                }

                default:
                    // An unknown kind throws, which Installieren records as a failed extra program
                    // instead of stopping the run.
                    throw new InvalidOperationException($"'{zusatz.Name}' hat eine unbekannte Art ('{zusatz.ArtText}').");
            }
        }

        private void VerknuepfungAnlegen(ZusatzProgramm zusatz, Auswahl auswahl, string zielDatei)
        {
            // With neither start menu nor desktop chosen, nothing is created and nothing is
            // recorded for uninstall.
            if (!auswahl.Startmenue && !auswahl.Desktop)
            {
                return;
            }

            // Only shortcuts that Anlegen reports as created are recorded, so only those names end
            // up in the registry list.
            if (Verknuepfungen.Anlegen(zielDatei, zusatz.Anzeige, auswahl.Startmenue, auswahl.Desktop))
            {
                _angelegteVerknuepfungen.Add(zusatz.Anzeige);
            }
        }

        #endregion

        #region Runtimes

        /// <summary>
        /// Prüft die .NET Desktop Runtimes, die die gewählten Pakete verlangen, und installiert fehlende nach.
        /// </summary>
        private async Task RuntimesSicherstellen(Auswahl auswahl, CancellationToken abbruch)
        {
            // A SortedSet keeps each required major version once, in ascending order. A missing
            // package or Runtime 0 means no requirement. Example: the loader for 2024 needs 8, one
            // module needs 8 and another 6, giving {6, 8}.
            var benoetigt = new SortedSet<int>();
            foreach (var jahr in auswahl.Jahre)
            {
                var loaderRuntime = Manifest?.Loader?.PaketFuer(jahr)?.Runtime ?? 0;
                if (loaderRuntime > 0)
                {
                    benoetigt.Add(loaderRuntime);
                }

                foreach (var modul in auswahl.Module)
                {
                    var runtime = modul.PaketFuer(jahr)?.Runtime ?? 0;
                    if (runtime > 0)
                    {
                        benoetigt.Add(runtime);
                    }
                }
            }

            // If nothing is required, no checks are made and nothing is reported.
            if (benoetigt.Count == 0)
            {
                return;
            }

            foreach (var haupt in benoetigt)
            {
                abbruch.ThrowIfCancellationRequested();
                _melder?.Report(new Meldung($"Systemvoraussetzungen werden geprüft (.NET {haupt}) …"));

                if (Umgebung.RuntimeVorhanden(haupt))
                {
                    _melder?.Report(Meldung.Detail($".NET Desktop Runtime {haupt} ist vorhanden."));
                }
                else
                {
                    _melder?.Report(new Meldung($".NET Desktop Runtime {haupt} fehlt und wird nachinstalliert …"));
                    // A failed or unconfirmed reinstall is only noted in FehlendeRuntimes and
                    // logged; the loop goes on with the next version.
                    if (await RuntimeNachinstallieren(haupt, abbruch).ConfigureAwait(false))
                    {
                        _melder?.Report(Meldung.Detail($".NET Desktop Runtime {haupt} wurde installiert."));
                    }
                    else
                    {
                        FehlendeRuntimes.Add(haupt);
                        Protokoll.Info($"WARNUNG: .NET Desktop Runtime {haupt} fehlt weiterhin.");
                    }
                }
            }
        }

        private async Task<bool> RuntimeNachinstallieren(int haupt, CancellationToken abbruch)
        {
            // The URL is built from the major version; the file goes into the shared work root,
            // not the per-run folder, and is deleted again after the installer has run.
            var url = $"https://aka.ms/dotnet/{haupt}.0/windowsdesktop-runtime-win-x64.exe";
            var paket = Path.Combine(Konstanten.ArbeitsOrdner, $"windowsdesktop-runtime-{haupt}-win-x64.exe");

            try
            {
                // A download failure returns false instead of throwing, so the caller records the
                // runtime as missing; only cancellation is passed on. The full range 0 to 1 is
                // handed to this download.
                await Quelle.DateiLaden(url, paket, 0L, $".NET Desktop Runtime {haupt} wird geladen", _melder, abbruch, 0d, 1d).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler($"Runtime {haupt} konnte nicht geladen werden.", ex);
                return false;
            }

            _melder?.Report(new Meldung($".NET Desktop Runtime {haupt} wird installiert …"));
            // Installs quietly and without a restart.
            var code = await StarteUndWarte(paket, "/install /quiet /norestart", abbruch).ConfigureAwait(false);
            // Unlike the extra-program check, exit code 2 is not accepted here.
            var erfolgreich = code is 0 or 3010 or 1641;
            Protokoll.Info($"Runtime {haupt}: Exit-Code {code}.");

            // Deleting the installer is best effort; a failure is swallowed and does not change
            // the result.
            try
            {
                File.Delete(paket);
            }
            catch
            {
                // Die heruntergeladene Datei darf liegen bleiben.
            }

            // True only when the exit code was accepted and the runtime is detected afterwards, so
            // an accepted code without the runtime still counts as missing.
            return erfolgreich && Umgebung.RuntimeVorhanden(haupt);
        }

        #endregion

        #region Deinstallieren

        /// <summary>
        /// Entfernt die Installation ganz oder nur für die angegebenen Revit-Jahre.
        /// </summary>
        public Task<Ergebnis> Deinstallieren(CancellationToken abbruch, IEnumerable<int>? nurJahre = null)
        {
            // Runs on a thread-pool task; if the token is already cancelled when Task.Run is
            // called, the delegate does not start and the task ends cancelled.
            return Task.Run(() =>
            {
                try
                {
                    // The installed folder comes from the registry, with a fixed fallback folder
                    // when none is recorded.
                    var ordner = Registrierung.InstallierterOrdner() ?? @"C:\ZallaVo\ProTools";
                    var eingetragen = Registrierung.InstallierteJahre();
                    // Requested years are de-duplicated and sorted; null or an empty list means no
                    // request.
                    var gewuenscht = (nurJahre ?? Enumerable.Empty<int>()).Distinct().OrderBy(j => j).ToList();
                    // Years to remove are the requested ones, else every registered year, else all
                    // supported years. Example: 2023 and 2024 registered, request 2024 gives jahre
                    // [2024] and bleibend [2023].
                    var jahre = gewuenscht.Count > 0 ? gewuenscht : eingetragen.Count > 0 ? eingetragen : Konstanten.UnterstuetzteJahre.ToList();
                    var bleibend = eingetragen.Where(j => !jahre.Contains(j)).ToList();
                    // && binds tighter than ||: everything goes when no years were requested, or
                    // when years are registered and none stays. Requesting 2024 of 2023 and 2024
                    // is partial; requesting both is complete; requesting 2024 with nothing
                    // registered is partial.
                    var alles = gewuenscht.Count == 0 || eingetragen.Count > 0 && bleibend.Count == 0;

                    // An install counts as present if the folder, a registered year or an
                    // installed version exists; for a year request it is narrowed to years that
                    // have a registry entry or a year folder.
                    var vorhanden = Directory.Exists(ordner) || eingetragen.Count > 0 || Registrierung.InstallierteVersion() != null;
                    if (vorhanden && gewuenscht.Count > 0)
                    {
                        vorhanden = jahre.Any(j => eingetragen.Contains(j) || Directory.Exists(Path.Combine(ordner, j.ToString())));
                    }

                    // When nothing is present, NichtInstalliert is returned before the admin and
                    // Revit checks, so this answer needs no rights.
                    if (!vorhanden)
                    {
                        Protokoll.Info(gewuenscht.Count > 0 ? "Nichts zu entfernen für " + string.Join(", ", jahre) + "." : "Nichts zu entfernen.");
                        _melder?.Report(new Meldung(gewuenscht.Count > 0
                            ? "ZallaVo ProTools ist für Revit " + string.Join(", ", jahre) + " nicht installiert."
                            : "ZallaVo ProTools ist nicht installiert.", 1.0));
                        return Ergebnis.NichtInstalliert;
                    }

                    if (!Umgebung.LaeuftAlsAdministrator())
                    {
                        throw new InvalidOperationException("Für das Entfernen werden Administratorrechte benötigt.");
                    }

                    // A running Revit blocks removal; this check comes before any add-in entry or
                    // file is touched.
                    if (Umgebung.LaufendeRevits() > 0)
                    {
                        throw new InvalidOperationException("Revit läuft noch. Bitte alle Revit-Fenster schließen und erneut versuchen.");
                    }

                    Protokoll.Info(alles
                        ? "Deinstallation: alle Jahre (" + string.Join(", ", jahre) + ")."
                        : $"Deinstallation: nur {string.Join(", ", jahre)} — {string.Join(", ", bleibend)} bleibt bestehen.");

                    _melder?.Report(new Meldung("Addin-Einträge werden entfernt …", 0.2));
                    // Add-in entries are removed for every chosen year before any files are
                    // deleted.
                    foreach (var jahr in jahre)
                    {
                        AddinDatei.EigeneEntfernen(jahr);
                        AddinDatei.AlteBenutzerAddinsEntfernen(jahr);
                    }

                    // Every year's entry holds the same shortcut list, so shortcuts are only
                    // removed when everything goes.
                    if (alles)
                    {
                        _melder?.Report(new Meldung("Verknüpfungen werden entfernt …", 0.5));
                        StartmenueAufraeumen();
                    }

                    _melder?.Report(new Meldung("Programmdateien werden entfernt …", 0.7));
                    foreach (var jahr in jahre)
                    {
                        var jahresOrdner = Path.Combine(ordner, jahr.ToString());
                        if (Directory.Exists(jahresOrdner))
                        {
                            Archiv.LoescheOrdner(jahresOrdner);
                            // Deletion is checked afterwards; a folder that is still there is only
                            // logged, not treated as an error.
                            if (Directory.Exists(jahresOrdner))
                            {
                                Protokoll.Info("Hinweis: '" + jahresOrdner + "' ist noch vorhanden.");
                            }
                        }
                    }

                    // The root folder is removed only for a complete uninstall; on a partial one
                    // the remaining years still live in it.
                    if (alles)
                    {
                        Archiv.LoescheOrdner(ordner);
                        if (Directory.Exists(ordner))
                        {
                            Protokoll.Info("Hinweis: '" + ordner + "' ist noch vorhanden. Vermutlich liegen dort Dateien, die nicht zur Installation gehören.");
                        }
                    }

                    _melder?.Report(new Meldung("Registrierung wird bereinigt …", 0.9));
                    // Registry entries are cleared last: all at once for a complete uninstall,
                    // otherwise one entry for each removed year.
                    if (alles)
                    {
                        Registrierung.AlleEntfernen();
                    }
                    else
                    {
                        foreach (var jahr in jahre)
                        {
                            Registrierung.Entfernen(jahr);
                        }
                    }

                    _melder?.Report(new Meldung(alles
                        ? "ZallaVo ProTools wurde entfernt."
                        : $"ZallaVo ProTools für Revit {string.Join(", ", jahre)} wurde entfernt. " +
                          $"Weiterhin installiert: {string.Join(", ", bleibend)}.", 1.0));
                    Protokoll.Info("Deinstallation abgeschlossen.");
                    return Ergebnis.Erfolg;
                }
                catch (OperationCanceledException)
                {
                    // Only cancellation becomes Abgebrochen; other exceptions, such as missing
                    // rights or a running Revit, fault the returned task.
                    return Ergebnis.Abgebrochen;
                }
            }, abbruch);
        }

        private static void StartmenueAufraeumen()
        {
            // Reads the ';'-separated names that Installieren stored from _angelegteVerknuepfungen
            // and removes each trimmed name; with an empty list only the empty-folder cleanup
            // runs.
            var angelegt = Registrierung.AngelegteVerknuepfungen();
            if (!string.IsNullOrWhiteSpace(angelegt))
            {
                foreach (var name in angelegt.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Verknuepfungen.Entfernen(name.Trim());
                }
            }

            Verknuepfungen.LeerenOrdnerEntfernen();
        }

        #endregion

        #region Hilfen

        /// <summary>
        /// Parses years separated by ';' or ','. Blank input gives an empty list, parts that are
        /// not numbers are dropped, and order and duplicates are kept. Example: 2023; 2024,x gives
        /// [2023, 2024].
        /// </summary>
        public static List<int> JahreAusText(string text)
        {
            var jahre = new List<int>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return jahre;
            }

            foreach (var teil in text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(teil.Trim(), out var jahr))
                {
                    jahre.Add(jahr);
                }
            }

            return jahre;
        }

        private static void SetupKopieAblegen(string zielordner)
        {
            try
            {
                var eigenerPfad = Umgebung.EigenerPfad;
                // Without a known, existing own path no copy is made; this is logged and the
                // install result is not affected.
                if (string.IsNullOrEmpty(eigenerPfad) || !File.Exists(eigenerPfad))
                {
                    Protokoll.Info("Setup-Kopie nicht möglich: eigener Pfad unbekannt.");
                    return;
                }

                Directory.CreateDirectory(zielordner);
                var ziel = Path.Combine(zielordner, "ProTools-Setup.exe");
                // When the setup already runs from the target location, the copy would be onto
                // itself, so it returns.
                if (string.Equals(Path.GetFullPath(eigenerPfad), Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // An existing copy at the target is overwritten.
                File.Copy(eigenerPfad, ziel, true);
                Protokoll.Info("Setup-Kopie abgelegt: " + ziel);
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the install result stays unchanged.
                Protokoll.Fehler("Setup-Kopie konnte nicht abgelegt werden. Die Deinstallation über 'Apps & Features' wird dann nicht funktionieren.", ex);
            }
        }

        /// <summary>
        /// Starts a process without shell or window and returns a task for its exit code; -1 stands
        /// for a failed start or an exit code that could not be read.
        /// </summary>
        private static Task<int> StarteUndWarte(string datei, string argumente, CancellationToken abbruch)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // Exited event handler.
            var fertig = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // EnableRaisingEvents is set before Start, which the Exited event needs in order to
            // fire.
            var prozess = new Process
            {
                StartInfo = new ProcessStartInfo(datei, argumente) { UseShellExecute = false, CreateNoWindow = true },
                EnableRaisingEvents = true
            };

            prozess.Exited += (_, _) =>
            {
                try
                {
                    // If reading ExitCode throws, -1 is set instead; the process object is
                    // disposed here once it has exited.
                    fertig.TrySetResult(prozess.ExitCode);
                }
                catch
                {
                    fertig.TrySetResult(-1);
                }
                finally
                {
                    prozess.Dispose();
                }
            };

            try
            {
                prozess.Start();
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("'" + datei + "' konnte nicht gestartet werden.", ex);
                prozess.Dispose();
                // A failed start yields an already completed task with -1, which callers treat as
                // an unsuccessful exit code.
                return Task.FromResult(-1);
            }

            // Cancellation completes the task as cancelled, so the awaiting caller gets an
            // OperationCanceledException and Installieren ends as Abgebrochen.
            abbruch.Register(() => fertig.TrySetCanceled());
            return fertig.Task;
        }

        #endregion
    }
}
