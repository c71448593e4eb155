/*
 * Runs a setup wizard that installs or removes add-in modules for the Revit versions found on this
 * machine. On load, uninstall mode goes straight to a confirmation and the removal run. Otherwise
 * the window offers the detected Revit versions, fetches the version manifest (which may hand over
 * to a newer installer), tries a stored login, and then walks through the path, module, extras,
 * running and completion pages. The full manifest lists are rated against the login and filtered
 * into the displayed lists, and the final selection is built only from what is displayed. A run,
 * the cancel button and the close handler coordinate through _laeuft, _abbruch and _arbeitFertig,
 * and every exit goes through Beenden, which passes _ergebnis as the process exit code.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zallavo.ProTools.Setup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Wizard pages in display order; _seite holds the current one and drives what the Next,
        /// Back and Cancel buttons do.
        /// </summary>
        private enum Seite { Pfad, Module, Zusatz, Laeuft, Abschluss }

        /// <summary>
        /// Command-line options: mode (install or remove), preset target folder, year and module
        /// filters, extras switch, shortcut flags and the raw arguments used for the self-update
        /// handover.
        /// </summary>
        private readonly StartArgumente _args;
        /// <summary>
        /// Single login object shared by the stored-login attempt, the login dialog and every entry
        /// rating; rating and the hint texts read its current state.
        /// </summary>
        private readonly Anmeldung _anmeldung = new Anmeldung();
        /// <summary>
        /// Carries out manifest fetch, install and removal, and afterwards exposes the manifest and
        /// the done, failed and missing-runtime lists that the completion page reports.
        /// </summary>
        private readonly Ablauf _ablauf;
        /// <summary>
        /// Accumulates the timestamped progress log shown in the expandable history; it is also
        /// shown as the detail text when a run fails.
        /// </summary>
        private readonly StringBuilder _verlauf = new StringBuilder();

        /// <summary>
        /// Bound to JahreListe; refilled only by JahreFuellen, and its selected entries become the
        /// years of the selection.
        /// </summary>
        private readonly ObservableCollection<JahrEintrag> _jahre = new ObservableCollection<JahrEintrag>();
        /// <summary>
        /// Displayed module list, bound to ModulListe; it holds only unlocked entries and is
        /// rebuilt from _alleModule by AnzeigeAufbauen.
        /// </summary>
        private readonly ObservableCollection<ModulEintrag> _module = new ObservableCollection<ModulEintrag>();
        /// <summary>
        /// Displayed extras list, bound to ZusatzListe; rebuilt from _allesZusatz in the same way,
        /// so locked extras never appear.
        /// </summary>
        private readonly ObservableCollection<ZusatzEintrag> _zusatz = new ObservableCollection<ZusatzEintrag>();

        // Volle Liste aus dem Manifest – unabhängig von Anmeldung und
        // Auswahl. Aus ihr wird die Anzeige immer neu gebaut.
        private readonly List<ModulEintrag> _alleModule = new List<ModulEintrag>();
        /// <summary>
        /// Full extras list from the manifest; it stays empty when the command line sets
        /// KeinZusatz.
        /// </summary>
        private readonly List<ZusatzEintrag> _allesZusatz = new List<ZusatzEintrag>();

        /// <summary>
        /// Created fresh for each run and disposed in AufraeumenNachLauf; null whenever no run is
        /// active, hence the null-conditional Cancel calls.
        /// </summary>
        private CancellationTokenSource _abbruch;
        /// <summary>
        /// Starts on the path page so WeiterKnopf_Click and ZurueckKnopf_Click have a defined state
        /// even before Fenster_Geladen shows it.
        /// </summary>
        private Seite _seite = Seite.Pfad;
        /// <summary>
        /// True from the start of a run until AufraeumenNachLauf; while set, Cancel cancels the run
        /// instead of ending, and closing the window is intercepted.
        /// </summary>
        private bool _laeuft;
        /// <summary>
        /// Set once by Beenden so a second shutdown request is ignored; Fenster_Geladen also checks
        /// it to stop after a self-update handover.
        /// </summary>
        private bool _beendetSich;
        /// <summary>
        /// Set when the user confirms closing during a run; it suppresses the completion page and
        /// makes AufraeumenNachLauf end the application.
        /// </summary>
        private bool _schliessenGewuenscht;
        /// <summary>
        /// Stays false until the initial load, manifest fetch and stored login have finished, so
        /// text changes made while setting up do not trigger path checks.
        /// </summary>
        private bool _geladen;

        // Meldet der Arbeitsteil, dass nach dem Abbruch nichts mehr
        // angefasst wird, und gibt den Schliesspunkt frei.
        private TaskCompletionSource<bool> _arbeitFertig;
        /// <summary>
        /// Exit code source for Beenden; defaulting to Abgebrochen means closing the window before
        /// any run reports a cancel.
        /// </summary>
        private Ergebnis _ergebnis = Ergebnis.Abgebrochen;

        /// <summary>
        /// Only sets up bindings, title, window chrome and event hooks; all loading work waits for
        /// the Loaded event.
        /// </summary>
        public MainWindow(StartArgumente args)
        {
            InitializeComponent();
            _args = args;
            // Die Anzeige empfängt Meldungen vom Arbeitsthread und stellt
            // sie auf den Oberflächenthread zu.
            _ablauf = new Ablauf(new Progress<Meldung>(Melden));

            JahreListe.ItemsSource = _jahre;
            ModulListe.ItemsSource = _module;
            ZusatzListe.ItemsSource = _zusatz;

            // The title depends only on the mode, so the remove mode never shows the install
            // wording.
            Title = args.Art == Betriebsart.Deinstallieren
                ? "ZallaVo ProTools – Entfernen"
                : "ZallaVo ProTools – Installation";

            // Fenster mit eigener Titelleiste und eigenen Schaltflächen.
            // Die Logik steht in Titelleiste.
            Titelleiste.Einrichten(this, new TitelleisteTeile
            {
                Fensterrahmen = Fensterrahmen,
                Titelzeile = ZeileTitelleiste,
                Symbol = TitelSymbol,
                Minimieren = TitelMinimieren,
                Maximieren = TitelMaximieren,
                Schliessen = TitelSchliessen,
                ZeichenMaximieren = ZeichenMaximieren,
                ZeichenWiederherstellen = ZeichenWiederherstellen
            });

            // Loaded is used instead of doing the work here because the async loading needs the
            // window shown to display progress and to own message boxes.
            Loaded += Fenster_Geladen;
            // Closing is intercepted so a running install or removal is not cut off without
            // confirmation.
            Closing += Fenster_SchliesstSich;
        }

        // ------------------------------------------------------------------
        // Auftakt
        // ------------------------------------------------------------------

        private async void Fenster_Geladen(object sender, RoutedEventArgs e)
        {
            // The log path is shown from the start so users can find the log even if loading
            // fails.
            BannerLaden();
            ProtokollZeile.Text = "Protokoll: " + Protokoll.Pfad;

            // Remove mode skips the wizard entirely: no version list, manifest or login is needed
            // to uninstall.
            if (_args.Art == Betriebsart.Deinstallieren)
            {
                await Deinstallieren().ConfigureAwait(true);
                return;
            }

            // Bereits eingerichtete Orte und Versionen vorauswählen.
            string wo = Registrierung.InstallierterOrdner();
            // An existing install location from the registry wins over the command-line target, so
            // an update replaces the installed copy in place.
            ZielFeld.Text = !string.IsNullOrWhiteSpace(wo) ? wo : _args.Ziel;

            JahreFuellen();

            // The path page is shown with Next disabled because moving on needs the manifest;
            // ManifestHolen re-enables it on success or turns it into a retry button on failure.
            ZeigeSeite(Seite.Pfad);
            WeiterKnopf.IsEnabled = false;

            await ManifestHolen().ConfigureAwait(true);
            // If the manifest step handed over to a newer installer, Beenden has already started
            // shutdown, so the stored-login attempt is skipped.
            if (_beendetSich)
            {
                return;
            }

            // Eine im ZallaVo AI Render gespeicherte Anmeldung wird ohne
            // erneute Abfrage übernommen.
            await GespeichertAnmelden().ConfigureAwait(true);

            // Set last so that path checking on text changes starts only once the initial values
            // are in place.
            _geladen = true;
        }

        /// <summary>
        /// Tries the PNG banner first and then the JPG, keeping the first that loads; if neither
        /// exists the banner column stays plain and only an info line is logged.
        /// </summary>
        private void BannerLaden()
        {
            foreach (string name in new[] { "Background.png", "Background.jpg" })
            {
                try
                {
                    BitmapImage bild = new BitmapImage();
                    bild.BeginInit();
                    bild.UriSource = new Uri("pack://application:,,,/Images/" + name);
                    // OnLoad makes EndInit read the image right away, so a missing resource fails
                    // inside this try and the loop goes on to the next name.
                    bild.CacheOption = BitmapCacheOption.OnLoad;
                    bild.EndInit();
                    BannerBild.Source = bild;
                    return;
                }
                catch { }
            }
            Protokoll.Info("Kein Seitenbanner gefunden – die Spalte bleibt einfarbig.");
        }

        private void JahreFuellen()
        {
            // Detects the supported Revit versions that are actually installed; entries are
            // offered only for these.
            List<RevitVersion> installiert = RevitErkennung.FindenUnterstuetzte();

            // Nennen die Aufrufparameter Versionen, werden nur diese
            // angeboten.
            List<RevitVersion> angebot = installiert;
            // Example: installed 2024 and 2025 with command-line years 2025 and 2026 leaves only
            // 2025 on offer; 2026 is dropped because it is not installed.
            if (_args.Jahre.Count > 0)
            {
                angebot = angebot.Where(v => _args.Jahre.Contains(v.Jahr)).ToList();
            }

            _jahre.Clear();
            foreach (RevitVersion v in angebot)
            {
                // Each entry is created knowing whether an add-in file is already registered for
                // that year, which lets the list show existing installs.
                _jahre.Add(new JahrEintrag(v, AddinDatei.IstEingerichtet(v.Jahr)));
            }

            // Ohne Revit auf dem Rechner erscheint ein Hinweis.
            KeinRevitKasten.Visibility = installiert.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;

            // Unterstützte, aber nicht installierte Jahre erscheinen gar
            // nicht erst – Module und Grundsystem richten sich nach den
            // vorhandenen Versionen, nicht umgekehrt. Statt still zu fehlen,
            // nennt der Hinweis, welche Jahre sonst noch infrage kämen.
            List<int> ausgeblendet = Konstanten.UnterstuetzteJahre
                .Where(j => installiert.All(v => v.Jahr != j))
                .OrderBy(j => j).ToList();
            JahreHinweis.Visibility = Visibility.Visible;
            JahreHinweis.Text = ausgeblendet.Count == 0
                ? "Es wird nur angeboten, was auf diesem Rechner gefunden wurde."
                : "Es wird nur angeboten, was auf diesem Rechner gefunden wurde. "
                  + "Nicht installiert und deshalb nicht wählbar: "
                  + string.Join(", ", ausgeblendet.Select(j => "Revit " + j)) + ".";
        }

        private async Task ManifestHolen()
        {
            // One two-minute deadline covers both the manifest download and a possible self-update
            // download.
            using (CancellationTokenSource frist = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                try
                {
                    VersionsManifest manifest =
                        await _ablauf.ManifestHolen(_args.ManifestUrl, frist.Token).ConfigureAwait(true);

                    // Der Installer aktualisiert sich zuerst selbst.
                    if (Selbstaktualisierung.IstNeuer(manifest, _args)
                        && await SelbstAktualisieren(manifest, frist.Token).ConfigureAwait(true))
                    {
                        return;
                    }
                    VersionZeile.Text = "Bereit zur Installation: Version " + manifest.Version
                                        + " · " + manifest.Module.Count + " Module";
                    if (manifest.Loader != null)
                    {
                        GrundsystemZeile.Text = manifest.Loader.Anzeige
                                                + " wird immer mitinstalliert – ohne es lädt Revit "
                                                + "keines der Module.";
                    }

                    // Compares the registered version with the manifest to tell the user whether
                    // the existing install will be replaced or is already current.
                    string bestand = Registrierung.InstallierteVersion();
                    if (!string.IsNullOrWhiteSpace(bestand))
                    {
                        BestandZeile.Text = manifest.IstNeuerAls(bestand)
                            ? "Bereits installiert: Version " + bestand + " – diese wird ersetzt."
                            : "Bereits installiert: Version " + bestand + " – auf demselben Stand.";
                        BestandZeile.Visibility = Visibility.Visible;
                    }

                    if (!string.IsNullOrWhiteSpace(manifest.Hinweise))
                    {
                        HinweisZeile.Text = "Neu in dieser Version: " + manifest.Hinweise;
                        HinweisZeile.Visibility = Visibility.Visible;
                    }

                    // Both lists are filled only after a successful fetch, so the module and
                    // extras pages never see a partial manifest.
                    ModuleFuellen(manifest);
                    ZusatzFuellen(manifest);
                    WeiterKnopf.IsEnabled = true;
                    // Called directly here because the text-change handler is still muted by
                    // _geladen during loading.
                    ZielPruefen();
                }
                catch (Exception ex)
                {
                    // Any failure, including the deadline expiring, ends up here; the Next button
                    // becomes "Erneut versuchen" without an arrow, and WeiterKnopf_Click retries
                    // while no manifest is held.
                    Protokoll.Fehler("Manifest konnte nicht geladen werden.", ex);
                    VersionZeile.Text = "Die verfügbaren Module konnten nicht abgefragt werden.";
                    VersionZeile.Foreground = (Brush)FindResource("FehlerBrush");
                    HinweisZeile.Text = ex.Message;
                    HinweisZeile.Visibility = Visibility.Visible;
                    FussHinweis.Text = "Keine Verbindung zum Aktualisierungsserver.";
                    SetzeWeiter("Erneut versuchen", false);
                    WeiterKnopf.IsEnabled = true;
                }
            }
        }

        private void ModuleFuellen(VersionsManifest manifest)
        {
            // Clearing first keeps a repeated fetch, for example after a retry, from doubling the
            // entries.
            _alleModule.Clear();

            // Wurden Module auf der Kommandozeile genannt, erscheinen nur
            // diese – für scripted Setups.
            List<string> gewaehlt = _args.Module;
            // An empty argument list or "*" means no filter. Names are compared ignoring case. A name
            // that matches no module simply adds nothing.
            foreach (Modul m in manifest.Module)
            {
                if (gewaehlt.Count > 0 && !gewaehlt.Contains("*") && !gewaehlt.Any(
                        n => string.Equals(n, m.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                ModulEintrag eintrag = new ModulEintrag(m);
                // Each entry is rated against the current login straight away, so its locked state
                // is correct before the first AnzeigeAufbauen.
                eintrag.Bewerten(_anmeldung);
                _alleModule.Add(eintrag);
            }
            // Rebuilds both displayed lists; ZusatzFuellen calls it again, so the extras hint is
            // settled after the second call.
            AnzeigeAufbauen();
        }

        private void ZusatzFuellen(VersionsManifest manifest)
        {
            _allesZusatz.Clear();
            // With KeinZusatz the full list stays empty, so the extras page shows the "no extras"
            // hint.
            if (!_args.KeinZusatz)
            {
                foreach (ZusatzProgramm z in manifest.ZusatzProgramme)
                {
                    ZusatzEintrag eintrag = new ZusatzEintrag(z);
                    eintrag.Bewerten(_anmeldung);
                    _allesZusatz.Add(eintrag);
                }
            }
            AnzeigeAufbauen();
        }

        /// <summary>
        /// Eine gespeicherte Anmeldung aus dem ZallaVo AI Render übernehmen.
        /// </summary>
        private async Task GespeichertAnmelden()
        {
            // Does nothing if a login already exists, so a stored login never replaces one entered
            // by hand.
            if (_anmeldung.IstAngemeldet)
            {
                return;
            }

            (string benutzer, string token) = Anmeldung.GespeicherteAnmeldung();
            // Both a user name and a token are needed; otherwise the login line keeps its
            // logged-out text from AnmeldungAnzeigen.
            if (string.IsNullOrWhiteSpace(benutzer) || string.IsNullOrEmpty(token))
            {
                return;
            }

            AnmeldeZeile.Text = "Anmeldung läuft …";
            AnmeldeUnterzeile.Text =
                "Mit der gespeicherten Anmeldung des ZallaVo AI Render (" + benutzer + ").";
            // Both login buttons are disabled during the attempt so the dialog cannot be opened
            // while the stored login is still being checked.
            AnmeldeKnopf.IsEnabled = false;
            LizenzKnopf.IsEnabled = false;

            try
            {
                // A 30-second deadline bounds the attempt; a timeout arrives as an exception and
                // is handled like a rejected login.
                using (CancellationTokenSource frist = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    await _anmeldung.Anmelden(benutzer, token, frist.Token).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                // A failed stored login is only logged as info, not as an error, and the window
                // continues logged out.
                Protokoll.Info("Anmeldung mit den Daten des AiRender gescheitert: " + ex.Message);
            }
            finally
            {
                token = null;
                AnmeldeKnopf.IsEnabled = true;
                LizenzKnopf.IsEnabled = true;
            }

            // Display and rating are refreshed after the attempt whatever its outcome, because the
            // locked state of modules and extras depends on the login.
            AnmeldungAnzeigen();
            NeuBewerten();

            // Eine abgewiesene gespeicherte Anmeldung ist kein Fehler des
            // Installers, sondern ein normaler Zustand (Zugang abgelaufen,
            // Zugangsdaten seither geändert) – deshalb ruhig erklären, statt
            // nur stillschweigend als "abgemeldet" dazustehen.
            if (!_anmeldung.IstAngemeldet)
            {
                AnmeldeUnterzeile.Text =
                    "Die gespeicherte Anmeldung des AI Render wurde nicht angenommen"
                    + (!string.IsNullOrWhiteSpace(_anmeldung.Letztes?.Meldung)
                        ? $" ({_anmeldung.Letztes.Meldung.TrimEnd('.')})" : "")
                    + ". Bitte von Hand anmelden.";
            }
        }

        private async void AnmeldeKnopf_Click(object sender, RoutedEventArgs e)
        {
            // The same button logs out when logged in; logging out re-rates every entry, so
            // licensed modules and extras drop out of the displayed lists again.
            if (_anmeldung.IstAngemeldet)
            {
                _anmeldung.Abmelden();
                AnmeldungAnzeigen();
                NeuBewerten();
                return;
            }
            await AnmeldeFensterZeigen(AnmeldeFenster.Ansicht.Anmelden);
        }

        private async void LizenzKnopf_Click(object sender, RoutedEventArgs e)
        {
            await AnmeldeFensterZeigen(AnmeldeFenster.Ansicht.Lizenzanfrage);
        }

        /// <summary>
        /// Opens the modal login dialog in the requested view, passing the Revit versions on offer,
        /// and refreshes login text and ratings after it closes, whatever happened inside it.
        /// </summary>
        private async Task AnmeldeFensterZeigen(AnmeldeFenster.Ansicht ansicht)
        {
            List<RevitVersion> versionen = new List<RevitVersion>();
            foreach (JahrEintrag j in _jahre) versionen.Add(j.Version);
            Window fenster = new AnmeldeFenster(_anmeldung, versionen, ansicht) { Owner = this };
            // ShowDialog blocks until the dialog is closed, so the refresh below always sees its
            // final login state.
            fenster.ShowDialog();

            AnmeldungAnzeigen();
            NeuBewerten();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds the login line, sub-line and buttons from the current login; ZeigeSeite calls
        /// it every time the path page is shown.
        /// </summary>
        private void AnmeldungAnzeigen()
        {
            if (_anmeldung.IstAngemeldet)
            {
                AnmeldeZeile.Text = "Angemeldet als " + _anmeldung.Benutzername;
                AnmeldeZeile.Foreground = (Brush)FindResource("ErfolgBrush");

                // Die Paketliste hat Vorrang, sonst gelten die alten Lizenzen.
                HashSet<string> gefunden = _anmeldung.Letztes.Pakete.Count > 0
                    ? _anmeldung.Letztes.Pakete : _anmeldung.Letztes.AlteLizenzen;
                List<string> angefragt = _anmeldung.Letztes.Angefragt;
                // Cases are checked in order: licence list unknown, licences found (sorted by
                // name), requested IDs pending, and finally no licence at all.
                AnmeldeUnterzeile.Text = !_anmeldung.Letztes.LizenzenBekannt
                    ? "Die Lizenzliste konnte nicht abgerufen werden. "
                      + "Es werden nur Module ohne Lizenzbedarf angeboten."
                    : gefunden.Count > 0
                        ? "Freigeschaltet: "
                          + string.Join(", ", gefunden.OrderBy(l => l))
                    : angefragt.Count > 0
                        ? "Die Autodesk-Kennung "
                          + string.Join(", ", angefragt)
                          + " ist angefragt. Die Module werden nach der Freigabe "
                          + "durch ZallaVo angeboten."
                    : "Für dieses Konto ist keine Modullizenz hinterlegt.";

                AnmeldeKnopf.Content = "Abmelden";
                // The licence-request button is hidden while logged in and shown again after
                // logout.
                LizenzKnopf.Visibility = Visibility.Collapsed;
            }
            else
            {
                AnmeldeZeile.Text = "Nicht angemeldet";
                AnmeldeZeile.Foreground = (Brush)FindResource("TextBrush");
                AnmeldeUnterzeile.Text =
                    "Ohne Anmeldung werden nur Module ohne Lizenzbedarf angeboten.";
                AnmeldeKnopf.Content = "Anmelden";
                LizenzKnopf.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Re-rates every entry in the full lists, including those currently hidden, and then
        /// rebuilds the display, so entries unlocked by a new login reappear.
        /// </summary>
        private void NeuBewerten()
        {
            foreach (ModulEintrag m in _alleModule)
            {
                m.Bewerten(_anmeldung);
            }
            foreach (ZusatzEintrag z in _allesZusatz)
            {
                z.Bewerten(_anmeldung);
            }
            AnzeigeAufbauen();
        }

        /// <summary>
        /// Baut die angezeigten Listen aus den vollen Listen neu auf.
        /// Gesperrte Einträge werden ausgeblendet und nur gezählt.
        /// </summary>
        private void AnzeigeAufbauen()
        {
            _module.Clear();
            foreach (ModulEintrag m in _alleModule)
            {
                if (!m.Gesperrt)
                {
                    _module.Add(m);
                }
            }

            _zusatz.Clear();
            foreach (ZusatzEintrag z in _allesZusatz)
            {
                if (!z.Gesperrt)
                {
                    _zusatz.Add(z);
                }
            }

            int gesperrteZusatz = 0;
            foreach (ZusatzEintrag z in _allesZusatz)
            {
                if (z.Gesperrt)
                {
                    gesperrteZusatz++;
                }
            }

            // The extras hint appears only when no extra is visible; it says whether extras are
            // waiting for a login or whether the version has none.
            if (_zusatz.Count == 0)
            {
                ZusatzHinweis.Text = gesperrteZusatz > 0
                    ? $"{gesperrteZusatz} Zusatzprogramm(e) stehen nach der Anmeldung zur Verfügung."
                    : "Zu dieser Version gibt es keine Zusatzprogramme.";
                ZusatzHinweis.Visibility = Visibility.Visible;
            }
            else
            {
                ZusatzHinweis.Visibility = Visibility.Collapsed;
            }

            int gesperrteModule = 0;
            foreach (ModulEintrag m in _alleModule)
            {
                if (m.Gesperrt)
                {
                    gesperrteModule++;
                }
            }
            // The module page hint counts locked modules and locked extras together; its wording
            // depends on whether a login exists.
            int anzahlGesperrt = gesperrteModule + gesperrteZusatz;
            if (anzahlGesperrt == 0)
            {
                ModulHinweis.Visibility = Visibility.Collapsed;
            }
            else
            {
                ModulHinweis.Text = _anmeldung.IstAngemeldet
                    ? $"Für dieses Konto sind {anzahlGesperrt} weitere Bestandteil(e) nicht "
                      + "freigeschaltet. Über \"Lizenz anfragen\" lässt sich ein Angebot einholen."
                    : $"{anzahlGesperrt} weitere Bestandteil(e) stehen nach der Anmeldung "
                      + "zur Verfügung.";
                ModulHinweis.Visibility = Visibility.Visible;
            }
        }

        // ------------------------------------------------------------------
        // Ziel- und Auswahlseite
        // ------------------------------------------------------------------

        private void ZielFeld_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Suppressed during loading; afterwards each edit re-runs the path check immediately.
            if (!_geladen)
            {
                return;
            }
            ZielPruefen();
        }

        /// <summary>
        /// Opens a folder picker starting at the deepest existing part of the current path and
        /// writes the chosen folder, with a ProTools subfolder appended when needed, back into the
        /// field.
        /// </summary>
        private void DurchsuchenKnopf_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog
            {
                Title = "Installationsordner wählen",
                Multiselect = false
            };
            try
            {
                string aktuell = ZielFeld.Text;
                // Walks up until an existing folder is found; for "D:\Tools\Neu\ProTools" where
                // only D:\Tools exists, the dialog starts at D:\Tools.
                while (!string.IsNullOrEmpty(aktuell) && !Directory.Exists(aktuell))
                {
                    aktuell = Path.GetDirectoryName(aktuell);
                }
                if (!string.IsNullOrEmpty(aktuell))
                {
                    dialog.InitialDirectory = aktuell;
                }
            }
            catch { }

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // The trailing separator is removed first so that GetFileName sees the last folder
            // name. For "D:\Tools\ProTools\" it would otherwise return an empty string. A drive
            // root such as "D:\" keeps its separator, so the subfolder becomes "D:\ProTools".
            string gewaehlt = Path.TrimEndingDirectorySeparator(dialog.FolderName);
            // Der Zielordner heißt ProTools – heißt der gewählte Ordner
            // anders, wird der Unterordner angehängt.
            if (!string.Equals(Path.GetFileName(gewaehlt), "ProTools", StringComparison.OrdinalIgnoreCase))
            {
                gewaehlt = Path.Combine(gewaehlt, "ProTools");
            }
            ZielFeld.Text = gewaehlt;
            ZielPruefen();
        }

        /// <summary>
        /// Clears the warning and then sets at most one: an empty field is left unflagged here
        /// because SeitePfadGeprueft rejects it when Next is pressed.
        /// </summary>
        private void ZielPruefen()
        {
            ZielHinweis.Visibility = Visibility.Collapsed;
            string text = ZielFeld.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            try
            {
                string voll = Path.GetFullPath(text);
                // A full path of three characters or fewer, such as "C:\", or one with no parent
                // directory is a root and is rejected as a target.
                if (voll.Length <= 3 || string.IsNullOrEmpty(Path.GetDirectoryName(voll)))
                {
                    Warne("Eine Laufwerkswurzel kann nicht als Installationsordner dienen. "
                          + "Bitte einen Unterordner angeben.");
                    return;
                }

                string programme = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Inside the Program Files folder the check only warns and does not block, so Next
                // still works.
                if (!string.IsNullOrEmpty(programme)
                    && voll.StartsWith(programme, StringComparison.OrdinalIgnoreCase))
                {
                    // Kein Fehler, nur ein Hinweis – der Administrator mag
                    // bewusst dort installieren wollen, dann wird aber der
                    // Schreibschutz von Program Files hinderlich.
                    Warne("Eine Installation unterhalb von \"" + programme
                          + "\" ist möglich, wird aber nicht empfohlen — "
                          + "Aktualisierungen scheitern dort häufig an "
                          + "Sicherheitsrichtlinien.");
                }
            }
            catch (Exception ex)
            {
                // GetFullPath throws on invalid characters or forms; the exception message is
                // shown as the reason.
                Warne("Dieser Pfad ist nicht verwendbar: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by every path warning; all of them use the error colour.
        /// </summary>
        private void Warne(string text)
        {
            ZielHinweis.Text = text;
            ZielHinweis.Foreground = (Brush)FindResource("FehlerBrush");
            ZielHinweis.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds the text on the extras page from the same selection the run would use, so it
        /// shows exactly what Installieren receives.
        /// </summary>
        private void ZusammenfassungAktualisieren()
        {
            Auswahl wahl = AuswahlBauen();
            StringBuilder text = new StringBuilder();

            text.AppendLine("Ordner: " + wahl.Zielordner);
            text.AppendLine(wahl.Jahre.Count == 0
                ? "Revit-Versionen: keine"
                : "Revit-Versionen: " + string.Join(", ", wahl.Jahre.OrderBy(j => j)));

            // Counts module packages per chosen year: two modules, one with packages for 2024 and
            // 2025 and one only for 2025, with both years chosen gives three packages.
            int anzahlPakete = wahl.Module.Sum(m => wahl.Jahre.Count(j => m.PaketFuer(j) != null));
            if (wahl.Jahre.Count > 0)
                text.AppendLine("Grundsystem: je Revit-Version einmal ("
                                + wahl.Jahre.Count + " Paket(e))");
            text.AppendLine(wahl.Module.Count == 0
                ? "Module: keine"
                : "Module: " + wahl.Module.Count + " (" + anzahlPakete + " Paket(e)) – "
                  + string.Join(", ", wahl.Module.Select(m => m.Anzeige)));
            // Append rather than AppendLine keeps the text free of a trailing blank line when no
            // add-in section follows.
            text.Append(wahl.Zusatz.Count == 0
                ? "Zusatzprogramme: keine"
                : "Zusatzprogramme: "
                  + string.Join(", ", wahl.Zusatz.Select(z => z.Anzeige)));

            // The add-in file locations are listed only when at least one year is chosen, in
            // ascending year order.
            if (wahl.Jahre.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Je Revit-Version wird eine Addin-Datei für alle Benutzer eingetragen:");
                foreach (int jahr in wahl.Jahre.OrderBy(j => j))
                {
                    text.AppendLine("    " + jahr + ": "
                                    + Konstanten.AddinOrdnerAlleBenutzer(jahr));
                }
                text.Append("Ältere Einträge im Benutzerprofil werden dabei entfernt.");
            }

            ZusammenfassungText.Text = text.ToString();
        }

        /// <summary>
        /// Collects the current choices into a new selection; only displayed entries are read, so
        /// locked modules and extras can never be selected.
        /// </summary>
        private Auswahl AuswahlBauen()
        {
            Auswahl wahl = new Auswahl
            {
                Zielordner = ZielFeld.Text?.Trim(),
                Startmenue = _args.Startmenue,
                Desktop = _args.Desktop
            };

            // Years come from the entries' own check state, in list order; sorting is left to the
            // places that display them.
            foreach (JahrEintrag j in _jahre)
            {
                if (j.Gewaehlt)
                {
                    wahl.Jahre.Add(j.Jahr);
                }
            }

            // Ohne Revit-Versionen wird kein Revit-Modul eingerichtet –
            // die Module zu einem nicht vorhandenen Revit wären nutzlos.
            if (wahl.Jahre.Count > 0)
            {
                foreach (ModulEintrag m in _module)
                {
                    if (m.Gewaehlt && m.Verfuegbar)
                    {
                        wahl.Module.Add(m.Modul);
                    }
                }
            }

            // Extras do not depend on a Revit year and are collected even when no year is chosen.
            foreach (ZusatzEintrag z in _zusatz)
            {
                if (z.Gewaehlt && z.Verfuegbar)
                {
                    wahl.Zusatz.Add(z.Programm);
                }
            }

            return wahl;
        }

        // ------------------------------------------------------------------
        // Navigation und Ausführung
        // ------------------------------------------------------------------

        private async void WeiterKnopf_Click(object sender, RoutedEventArgs e)
        {
            // Next acts by page; the running page has no branch because ZeigeSeite disables Next
            // there.
            switch (_seite)
            {
                case Seite.Pfad:
                    // No manifest means the last fetch failed; the click retries the fetch and
                    // stays on the path page instead of moving on.
                    if (_ablauf.Manifest == null)
                    {
                        // Nach einem Fehler: erneut abfragen.
                        VersionZeile.Foreground = (Brush)FindResource("TextBrush");
                        VersionZeile.Text = "Verfügbare Module werden abgefragt …";
                        HinweisZeile.Visibility = Visibility.Collapsed;
                        FussHinweis.Text = "";
                        WeiterKnopf.IsEnabled = false;
                        SetzeWeiter("Weiter", true);
                        await ManifestHolen().ConfigureAwait(true);
                        return;
                    }
                    // Moving to the module page needs the path checks and confirmations to pass.
                    if (!SeitePfadGeprueft())
                    {
                        return;
                    }
                    ZeigeSeite(Seite.Module);
                    break;

                case Seite.Module:
                    ZeigeSeite(Seite.Zusatz);
                    break;

                case Seite.Zusatz:
                    // Starts the install; if the selection is rejected, Arbeiten returns without
                    // leaving the extras page.
                    await Arbeiten().ConfigureAwait(true);
                    break;

                case Seite.Abschluss:
                    Beenden();
                    break;
            }
        }

        /// <summary>
        /// Prüft die Eingaben der Einstiegsseite, bevor es weitergeht.
        /// </summary>
        private bool SeitePfadGeprueft()
        {
            // Only an empty field is blocked here; the softer warnings from ZielPruefen do not
            // stop moving on.
            if (string.IsNullOrWhiteSpace(ZielFeld.Text?.Trim()))
            {
                MessageBox.Show(this, "Bitte einen Installationsordner angeben.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Ohne gewählte Revit-Version werden nur die Zusatzprogramme
            // installiert – deshalb nachfragen.
            if (_jahre.Count > 0 && !_jahre.Any(j => j.Gewaehlt))
            {
                if (MessageBox.Show(this,
                        "Es ist keine Revit-Version ausgewählt. Dann werden keine Revit-Module "
                        + "installiert, sondern nur die Zusatzprogramme der dritten Seite.\n\n"
                        + "Trotzdem fortfahren?",
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            // A running Revit holds loaded modules open, so the user is warned and can still
            // choose to continue.
            int laufende = Umgebung.LaufendeRevits();
            if (laufende > 0)
            {
                if (MessageBox.Show(this,
                        $"Revit läuft gerade ({laufende} Fenster). Solange Revit offen ist, "
                        + "lassen sich bereits geladene Module nicht ersetzen.\n\n"
                        + "Bitte Revit schließen und dann fortfahren.\n\nTrotzdem weiter?",
                        Title, MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            return true;
        }

        private void ZurueckKnopf_Click(object sender, RoutedEventArgs e)
        {
            // Back only works from the module and extras pages; elsewhere the button is hidden by
            // ZeigeSeite.
            switch (_seite)
            {
                case Seite.Module:
                    ZeigeSeite(Seite.Pfad);
                    break;
                case Seite.Zusatz:
                    ZeigeSeite(Seite.Module);
                    break;
            }
        }

        private void AbbrechenKnopf_Click(object sender, RoutedEventArgs e)
        {
            // During a run, Cancel only requests cancellation and disables itself; the run then
            // ends through its own exception handling and shows the completion page.
            if (_laeuft)
            {
                FussHinweis.Text = "Wird abgebrochen …";
                AbbrechenKnopf.IsEnabled = false;
                _abbruch?.Cancel();
                return;
            }
            // Outside a run, Cancel ends the application with the current result, which is
            // Abgebrochen unless a run has set something else.
            Beenden();
        }

        /// <summary>
        /// Validates the selection, runs the install on the thread pool with a fresh cancellation
        /// source and then shows the completion page unless closing was requested.
        /// </summary>
        private async Task Arbeiten()
        {
            Auswahl wahl = AuswahlBauen();
            // A non-null text names what is wrong with the selection; the user stays on the extras
            // page.
            string beanstandung = wahl.Beanstandung();
            if (beanstandung != null)
            {
                MessageBox.Show(this, beanstandung, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ZeigeSeite(Seite.Laeuft);
            _laeuft = true;
            _abbruch = new CancellationTokenSource();
            // RunContinuationsAsynchronously keeps the close handler's continuation from running
            // inline inside TrySetResult in AufraeumenNachLauf.
            _arbeitFertig = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                // Task.Run keeps the UI thread free during the install, so progress messages and
                // the cancel button stay responsive.
                _ergebnis = await Task.Run(() => _ablauf.Installieren(wahl, _abbruch.Token))
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                _ergebnis = Ergebnis.Abgebrochen;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Abbruch mit Fehler.", ex);
                _ergebnis = Ergebnis.Fehler;
                if (!_schliessenGewuenscht)
                {
                    ZeigeAbschluss(ex);
                }
                // The error page is already shown, so the method returns; the finally block still
                // runs cleanup first.
                return;
            }
            finally
            {
                // Cleanup runs on every path, so the close handler's wait always ends and _laeuft
                // is always reset.
                AufraeumenNachLauf();
            }

            // Schließen verlangt → keine Abschlussseite mehr, das Fenster
            // wird geschlossen.
            if (_schliessenGewuenscht)
            {
                return;
            }

            ZeigeAbschluss(null);
        }

        private void AufraeumenNachLauf()
        {
            _laeuft = false;
            _abbruch?.Dispose();
            _abbruch = null;
            Balken.IsIndeterminate = false;

            // Ab hier läuft nichts mehr – der Schliessen-Punkt wartet genau
            // darauf.
            _arbeitFertig?.TrySetResult(true);
            if (_schliessenGewuenscht)
            {
                Beenden();
            }
        }

        /// <summary>
        /// Asks for confirmation and then removes either everything or only the years given on the
        /// command line, sharing the run, cancel and close handling with Arbeiten.
        /// </summary>
        private async Task Deinstallieren()
        {
            KopfUnterzeile.Text = "Wird entfernt …";

            // A null year list means removing all years; an empty command-line list maps to null.
            List<int> nurJahre = _args.Jahre.Count > 0
                ? _args.Jahre.OrderBy(j => j).ToList() : null;
            string ziel = nurJahre == null
                ? "ZallaVo ProTools wird von diesem Rechner entfernt."
                : "ZallaVo ProTools für Revit " + string.Join(", ", nurJahre) + " wird entfernt.";
            // Example: registered years 2023, 2024 and 2025 with command-line year 2024 leaves
            // 2023 and 2025, which the confirmation names as kept.
            List<int> bleibend = nurJahre == null
                ? new List<int>()
                : Registrierung.InstallierteJahre().Where(j => !nurJahre.Contains(j)).ToList();

            MessageBoxResult antwort = MessageBox.Show(this,
                ziel + "\n\n"
                + "Die Revit-Module und ihre Addin-Einträge werden gelöscht. Eigene Projekte "
                + "und Einstellungen bleiben erhalten, ebenso das Supportprogramm in "
                + "C:\\ZallaVo\\Support."
                + (bleibend.Count > 0
                    ? "\n\nErhalten bleibt die Installation für Revit " + string.Join(", ", bleibend) + "."
                    : "")
                + "\n\nFortfahren?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Declining ends the application right away with Abgebrochen, because remove mode has
            // no wizard to return to.
            if (antwort != MessageBoxResult.Yes)
            {
                _ergebnis = Ergebnis.Abgebrochen;
                Beenden();
                return;
            }

            ZeigeSeite(Seite.Laeuft);
            _laeuft = true;
            _abbruch = new CancellationTokenSource();
            _arbeitFertig = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // Unlike the install, the removal is awaited directly rather than passed to
                // Task.Run.
                _ergebnis = await _ablauf.Deinstallieren(_abbruch.Token, nurJahre).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                _ergebnis = Ergebnis.Abgebrochen;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Deinstallation fehlgeschlagen.", ex);
                _ergebnis = Ergebnis.Fehler;
                if (!_schliessenGewuenscht)
                {
                    ZeigeAbschluss(ex);
                }
                return;
            }
            finally
            {
                AufraeumenNachLauf();
            }

            if (_schliessenGewuenscht)
            {
                return;
            }

            ZeigeAbschluss(null);
        }

        // ------------------------------------------------------------------
        // Anzeige
        // ------------------------------------------------------------------

        private void Melden(Meldung m)
        {
            if (!m.IstDetail)
            {
                StatusZeile.Text = m.Text;
            }

            if (m.Anteil.HasValue)
            {
                Balken.IsIndeterminate = false;
                // The share is clamped to 0–1, so 1.2 shows as full and -0.1 as empty.
                Balken.Value = Math.Max(0, Math.Min(1, m.Anteil.Value));
            }
            else
            {
                Balken.IsIndeterminate = true;
            }

            // Feine Einzelschritte bleiben dem klappbaren Verlauf vorbehalten.
            if (!m.Anteil.HasValue || m.Anteil.Value >= 1 || m.IstDetail)
            {
                _verlauf.AppendLine($"{DateTime.Now:HH:mm:ss}  {m.Text}");
                VerlaufText.Text = _verlauf.ToString();
                VerlaufRoller.ScrollToEnd();
            }
        }

        /// <summary>
        /// Switches to the completion page and fills title, text and details for the result; the
        /// exception is used only for the failure wording.
        /// </summary>
        private void ZeigeAbschluss(Exception fehler)
        {
            ZeigeSeite(Seite.Abschluss);
            bool entfernen = _args.Art == Betriebsart.Deinstallieren;

            AbschlussDetails.Text = "";
            AbschlussKasten.Visibility = Visibility.Collapsed;

            switch (_ergebnis)
            {
                case Ergebnis.Erfolg:
                    if (entfernen)
                    {
                        AbschlussTitel.Text = "Entfernt";
                        AbschlussTitel.Foreground = (Brush)FindResource("ErfolgBrush");
                        // The registry is read after removal, so the remaining years reflect what
                        // is actually still installed.
                        List<int> verbleibend = Registrierung.InstallierteJahre();
                        AbschlussText.Text = _args.Jahre.Count > 0
                            ? "ZallaVo ProTools für Revit "
                              + string.Join(", ", _args.Jahre.OrderBy(j => j)) + " wurde entfernt."
                              + (verbleibend.Count > 0
                                  ? " Weiterhin installiert: Revit " + string.Join(", ", verbleibend) + "."
                                  : "")
                            : "ZallaVo ProTools wurde vom Rechner entfernt.";
                    }
                    else
                    {
                        AbschlussTitel.Text = "Fertig";
                        AbschlussTitel.Foreground = (Brush)FindResource("ErfolgBrush");
                        AbschlussText.Text =
                            "Die Installation ist abgeschlossen. Beim nächsten Start von Revit "
                            + "stehen die Module im Menüband bereit.";
                        ZeigeListe(ErfolgsListe());
                    }
                    break;

                case Ergebnis.TeilweiseErfolg:
                    AbschlussTitel.Text = "Teilweise abgeschlossen";
                    AbschlussTitel.Foreground = (Brush)FindResource("TextBrush");
                    AbschlussText.Text =
                        "Ein Teil wurde installiert, ein Teil nicht. Die nicht installierten "
                        + "Punkte lassen sich durch einen erneuten Lauf nachholen.";
                    ZeigeListe(ErfolgsListe());
                    break;

                case Ergebnis.NichtInstalliert:
                    AbschlussTitel.Text = "Nichts zu entfernen";
                    AbschlussTitel.Foreground = (Brush)FindResource("TextBrush");
                    AbschlussText.Text = "ZallaVo ProTools ist auf diesem Rechner nicht installiert.";
                    break;

                case Ergebnis.Abgebrochen:
                    AbschlussTitel.Text = "Abgebrochen";
                    AbschlussTitel.Foreground = (Brush)FindResource("TextBrush");
                    AbschlussText.Text =
                        "Der Vorgang wurde abgebrochen. Bereits eingerichtete Module bleiben erhalten.";
                    ZeigeListe(ErfolgsListe());
                    break;

                // Covers Fehler and any other result; the detail box shows the full history
                // instead of the done and failed lists.
                default:
                    AbschlussTitel.Text = entfernen ? "Entfernen fehlgeschlagen" : "Installation fehlgeschlagen";
                    AbschlussTitel.Foreground = (Brush)FindResource("FehlerBrush");
                    AbschlussText.Text = fehler?.Message
                        ?? "Der Vorgang konnte nicht abgeschlossen werden. Einzelheiten stehen im Protokoll.";
                    ZeigeListe(_verlauf.ToString());
                    break;
            }

            // The header repeats the completion title, and the log path line is refreshed in case
            // the log location changed during the run.
            KopfUnterzeile.Text = AbschlussTitel.Text;
            ProtokollZeile.Text = "Protokoll: " + Protokoll.Pfad;
            FussHinweis.Text = "";
        }

        /// <summary>
        /// Builds the done, failed and missing-runtime sections; a blank line separates a section
        /// only when text already precedes it, and an empty result leaves the detail box hidden.
        /// </summary>
        private string ErfolgsListe()
        {
            StringBuilder text = new StringBuilder();
            if (_ablauf.Erledigt.Count > 0)
            {
                text.AppendLine("Eingerichtet:");
                foreach (string e in _ablauf.Erledigt)
                {
                    text.AppendLine("  " + e);
                }
            }
            if (_ablauf.Gescheitert.Count > 0)
            {
                if (text.Length > 0)
                {
                    text.AppendLine();
                }
                text.AppendLine("Nicht eingerichtet:");
                foreach (string e in _ablauf.Gescheitert)
                {
                    text.AppendLine("  " + e);
                }
            }
            if (_ablauf.FehlendeRuntimes.Count > 0)
            {
                if (text.Length > 0)
                {
                    text.AppendLine();
                }
                // One warning and one download link per missing .NET Desktop Runtime major
                // version, in ascending order, with the version number inserted into the link.
                foreach (int version in _ablauf.FehlendeRuntimes.OrderBy(v => v))
                {
                    // Ohne diese Runtime lädt das Modul gar nicht erst – den
                    // Benutzer nicht mit einem verschleierten Lade-Fehler
                    // stehen lassen, sondern direkt auf die Abhilfe zeigen.
                    text.AppendLine("ACHTUNG: Die .NET Desktop Runtime " + version + " fehlt und "
                                    + "konnte nicht installiert werden. Die betroffenen Module starten "
                                    + "erst, wenn sie vorhanden ist:");
                    text.AppendLine("  " + string.Format(
                        "https://aka.ms/dotnet/{0}.0/windowsdesktop-runtime-win-x64.exe", version));
                }
            }
            return text.ToString();
        }

        private void ZeigeListe(string text)
        {
            // Blank text leaves the detail box collapsed as ZeigeAbschluss set it.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            AbschlussDetails.Text = text;
            AbschlussKasten.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows exactly one page and resets the buttons; page-specific settings run after the
        /// general reset so they can override it.
        /// </summary>
        private void ZeigeSeite(Seite seite)
        {
            _seite = seite;

            SeitePfad.Visibility = Sicht(seite == Seite.Pfad);
            SeiteModule.Visibility = Sicht(seite == Seite.Module);
            SeiteZusatz.Visibility = Sicht(seite == Seite.Zusatz);
            SeiteFortschritt.Visibility = Sicht(seite == Seite.Laeuft);
            SeiteAbschluss.Visibility = Sicht(seite == Seite.Abschluss);

            // Egal wie weit nach unten die Seite vorher aufgeklappt war,
            // oder ob der Bestätigungsknopf nach einer Änderung aus dem
            // Sichtbereich gerutscht ist: Jede Seite beginnt oben.
            Roller.ScrollToTop();

            ZurueckKnopf.Visibility = Sicht(seite == Seite.Module || seite == Seite.Zusatz);
            AbbrechenKnopf.Visibility = Sicht(seite != Seite.Abschluss);
            // Cancel and Next are re-enabled on every page change, which undoes the disabling done
            // by a cancel request or the loading phase.
            AbbrechenKnopf.IsEnabled = true;
            WeiterKnopf.IsEnabled = true;
            Balken.Visibility = Sicht(seite == Seite.Laeuft);

            switch (seite)
            {
                case Seite.Pfad:
                    KopfUnterzeile.Text = "Schritt 1 von 3 – Anmeldung, Ordner und Revit-Versionen";
                    SetzeWeiter("Weiter", true);
                    // The login display is refreshed whenever the path page returns, because the
                    // login may have changed while elsewhere.
                    AnmeldungAnzeigen();
                    break;
                case Seite.Module:
                    KopfUnterzeile.Text = "Schritt 2 von 3 – Module";
                    SetzeWeiter("Weiter", true);
                    break;
                case Seite.Zusatz:
                    KopfUnterzeile.Text = "Schritt 3 von 3 – Zusatzprogramme";
                    SetzeWeiter("Installieren", true);
                    // The summary is rebuilt each time the extras page opens, so changes made on
                    // earlier pages are reflected.
                    ZusammenfassungAktualisieren();
                    break;
                case Seite.Laeuft:
                    KopfUnterzeile.Text = _args.Art == Betriebsart.Deinstallieren
                        ? "Wird entfernt …"
                        : "Wird installiert …";
                    // Disabled after the general enable above, so Next cannot be pressed while a
                    // run is active.
                    WeiterKnopf.IsEnabled = false;
                    Balken.IsIndeterminate = true;
                    break;
                case Seite.Abschluss:
                    SetzeWeiter("Schließen", false);
                    break;
            }
        }

        private static Visibility Sicht(bool sichtbar)
        {
            return sichtbar ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Besides the visible label, the automation name is updated so screen readers announce the
        /// current button text.
        /// </summary>
        private void SetzeWeiter(string text, bool pfeil)
        {
            WeiterText.Text = text;
            WeiterKnopf.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, text);
            WeiterPfeil.Visibility = Sicht(pfeil);
        }

        /// <summary>
        /// Hands the run to a newer installer downloaded from the manifest; null from Uebergeben
        /// means no handover, so the current installer continues and false is returned.
        /// </summary>
        private async Task<bool> SelbstAktualisieren(VersionsManifest manifest, CancellationToken abbruch)
        {
            VersionZeile.Text = "Eine neue Fassung des Installers ("
                                + manifest.Installer.Version + ") wird geladen …";
            WeiterKnopf.IsEnabled = false;

            // Download progress goes to the footer only, not to the run history.
            Progress<Meldung> melder = new Progress<Meldung>(m => FussHinweis.Text = m.Text);
            int? rueckgabe = await Selbstaktualisierung
                .Uebergeben(manifest, _args.Roh, false, melder, abbruch).ConfigureAwait(true);
            if (rueckgabe == null)
            {
                FussHinweis.Text = "";
                VersionZeile.Text = "Verfügbare Version wird abgefragt …";
                return false;
            }

            // Der neue Installer macht hier weiter.
            _ergebnis = Ergebnis.Erfolg;
            Beenden();
            return true;
        }

        /// <summary>
        /// Ends the application exactly once, using the numeric value of _ergebnis as the exit
        /// code.
        /// </summary>
        private void Beenden()
        {
            if (_beendetSich)
            {
                return;
            }
            _beendetSich = true;
            Protokoll.Info("Ende mit Code " + (int)_ergebnis + " (" + _ergebnis + ").");
            Application.Current.Shutdown((int)_ergebnis);
        }

        /// <summary>
        /// During a run, the first close is cancelled and confirmed; on yes the run is cancelled
        /// and the handler waits for the work to finish before closing again.
        /// </summary>
        private async void Fenster_SchliesstSich(object sender, CancelEventArgs e)
        {
            if (_laeuft && !_schliessenGewuenscht)
            {
                e.Cancel = true;
                if (MessageBox.Show(this, "Der Vorgang läuft noch. Wirklich abbrechen?",
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                _schliessenGewuenscht = true;
                // Der Vorgang gilt als abgebrochen.
                _ergebnis = Ergebnis.Abgebrochen;
                FussHinweis.Text = "Wird abgebrochen …";
                AbbrechenKnopf.IsEnabled = false;
                _abbruch?.Cancel();
                // Erst schließen, wenn der Arbeitsteil nach dem Abbruch
                // fertig ist.
                try
                {
                    if (_arbeitFertig != null)
                    {
                        // The wait ends when AufraeumenNachLauf signals; by then _laeuft is false,
                        // so the Close below passes through to the last branch.
                        await _arbeitFertig.Task.ConfigureAwait(true);
                    }
                }
                catch { }
                // Re-entering this handler now reaches Beenden, which returns at once if
                // AufraeumenNachLauf has already ended the application.
                Close();
                return;
            }
            // A further close attempt while the cancelled run is still winding down is simply
            // refused.
            if (_laeuft)
            {
                e.Cancel = true;
                return;
            }
            Beenden();
        }
    }
}
