/*
 * A modal WPF dialog with two panels in one window: one signs the user in, the other sends a
 * licence request. The constructor sets up the custom title bar and blocks closing while a request
 * runs. Field prefilling waits for Loaded, where Umschalten picks the starting panel.
 * SendenKnopf_Click reads the current view and calls Anmelden or AnfrageSenden. Both wrap their
 * await in Beschaeftigt(true/false), so the shared _laeuft flag disables the controls and stops
 * the window from closing. DialogResult is true only after a successful sign-in; a successful
 * licence request closes with false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zallavo.ProTools.Setup
{
    public partial class AnmeldeFenster : Window
    {
        /// <summary>
        /// Sign-in service; never null after the constructor, which substitutes a fresh Anmeldung
        /// for null.
        /// </summary>
        private readonly Anmeldung _anmeldung;
        /// <summary>
        /// Detected Revit versions, passed unchanged to the licence request sender; an empty list
        /// replaces null.
        /// </summary>
        private readonly List<RevitVersion> _revits;

        /// <summary>
        /// Current panel; SendenKnopf_Click reads it to decide whether the shared button signs in
        /// or sends a request.
        /// </summary>
        private Ansicht _ansicht;
        /// <summary>
        /// True while a sign-in or request is awaited. Only Beschaeftigt sets it. While it is true,
        /// Closing is cancelled and the send and close handlers ignore clicks.
        /// </summary>
        private bool _laeuft;
        /// <summary>
        /// Cached lookup result; null means no Autodesk ID was found on this machine.
        /// </summary>
        private AutodeskKennung.Fund _autodesk;
        /// <summary>
        /// Separate flag because null is a valid lookup result; without it a missing ID would
        /// trigger a fresh lookup every time the request panel is shown.
        /// </summary>
        private bool _autodeskGelesen;

        /// <summary>Welche Ansicht beim Öffnen zu sehen ist.</summary>
        public enum Ansicht
        {
            Anmelden,
            Lizenzanfrage,
        }

        public AnmeldeFenster(Anmeldung anmeldung, List<RevitVersion> revits, Ansicht ansicht)
        {
            InitializeComponent();

            Titelleiste.Einrichten(this, new TitelleisteTeile
            {
                Fensterrahmen = Fensterrahmen,
                Titelzeile = ZeileTitelleiste,
                Symbol = TitelSymbol,
                Minimieren = TitelMinimieren,
                Maximieren = TitelMaximieren,
                Schliessen = TitelSchliessen,
                ZeichenMaximieren = ZeichenMaximieren,
                ZeichenWiederherstellen = ZeichenWiederherstellen,
                OhneMinimieren = true,
            });

            // Während eine Anfrage läuft, lässt sich das Fenster nicht wegklicken.
            Closing += (s, e) => e.Cancel = _laeuft;

            _anmeldung = anmeldung ?? new Anmeldung();
            _revits = revits ?? new List<RevitVersion>();

            // Order matters: the known user name and the country suggestion are set first.
            // AngabenVorbelegen may then overwrite e-mail and country with saved values. The view
            // switch runs last so its Focus call lands on the visible panel.
            Loaded += (s, e) =>
            {
                BenutzerFeld.Text = Anmeldung.BekannterBenutzername();
                LandFeld.ItemsSource = LizenzAnfrage.Laender;
                LandFeld.Text = LizenzAnfrage.LandVorschlag();
                AngabenVorbelegen();
                Umschalten(ansicht);
            };
        }

        // ---------------------------------------------------------------- Ansichten

        private void Umschalten(Ansicht ansicht)
        {
            _ansicht = ansicht;
            bool anmelden = ansicht == Ansicht.Anmelden;

            SichtAnmelden.Visibility = anmelden ? Visibility.Visible : Visibility.Collapsed;
            SichtAnfrage.Visibility = anmelden ? Visibility.Collapsed : Visibility.Visible;

            if (anmelden)
            {
                Title = "ZallaVo – Anmeldung";
                KopfTitel.Text = "Anmelden";
                KopfUnterzeile.Text = "Mit den ZallaVo-Zugangsdaten anmelden, um lizenzpflichtige Module zu installieren.";
                SendenKnopf.Content = "Anmelden";
                BenutzerFeld.Focus();
            }
            else
            {
                Title = "ZallaVo – Lizenzanfrage";
                KopfTitel.Text = "Lizenz anfragen";
                KopfUnterzeile.Text = "Die Anfrage geht an ZallaVo. Die Antwort kommt per E-Mail.";
                SendenKnopf.Content = "Anfrage senden";
                // The Autodesk lookup happens only when the request panel is shown, so signing in
                // never pays for it.
                AutodeskAnzeigen();
                VornameFeld.Focus();
            }

            // Clears any message left over from the other panel.
            MeldungZeile.Text = "";
        }

        private void ZurAnfrageKnopf_Click(object sender, RoutedEventArgs e)
        {
            Umschalten(Ansicht.Lizenzanfrage);
        }

        // ---------------------------------------------------------------- Vorbelegung

        /// <summary>War schon einmal eine Anfrage hier, sind Name, Firma und Anschrift da — noch einmal eintippen soll sie niemand müssen.</summary>
        private void AngabenVorbelegen()
        {
            // AnfrageSenden stores the template before it sends, so even entries from a failed or
            // timed-out attempt come back here.
            var vorlage = AnfrageVorlage.Laden();
            if (vorlage == null)
            {
                // Sonst wenigstens die E-Mail, falls der bekannte Benutzername eine ist.
                string benutzer = Anmeldung.BekannterBenutzername();
                // The user name is reused as e-mail only when it contains '@'.
                if (benutzer.Contains("@"))
                {
                    EmailFeld.Text = benutzer;
                }
                return;
            }

            VornameFeld.Text = vorlage.Vorname;
            NachnameFeld.Text = vorlage.Nachname;
            FirmaFeld.Text = vorlage.Firma;
            EmailFeld.Text = vorlage.Email;
            TelefonFeld.Text = vorlage.Telefon;
            AnschriftFeld.Text = vorlage.Anschrift;
            PlzFeld.Text = vorlage.Plz;
            OrtFeld.Text = vorlage.Ort;
            SteuerFeld.Text = vorlage.Steuernummer;
            // A blank saved country keeps the suggestion that Loaded already put into the field.
            if (!string.IsNullOrWhiteSpace(vorlage.Land))
            {
                LandFeld.Text = vorlage.Land;
            }
        }

        private void AutodeskAnzeigen()
        {
            if (!_autodeskGelesen)
            {
                _autodesk = AutodeskKennung.Ermitteln();
                _autodeskGelesen = true;
            }

            // A missing ID does not block the request; AnfrageSenden then sends AutodeskId as
            // null.
            AutodeskZeile.Text = _autodesk != null
                ? "Autodesk-Kennung: " + _autodesk.Kennung
                : "Auf diesem Rechner wurde keine Autodesk-Kennung gefunden (Revit noch nicht gestartet oder nicht angemeldet). Die Anfrage geht trotzdem hinaus.";
        }

        // ---------------------------------------------------------------- Senden

        private async void SendenKnopf_Click(object sender, RoutedEventArgs e)
        {
            // Ignores a second click while a sign-in or request is still awaited.
            if (_laeuft)
            {
                return;
            }

            if (_ansicht == Ansicht.Anmelden)
            {
                await Anmelden();
            }
            else
            {
                await AnfrageSenden();
            }
        }

        /// <summary>
        /// Sends the trimmed user name and password with a 45-second limit. On success it clears
        /// the password box and closes with true. Otherwise the message stays in the window and the
        /// user can try again.
        /// </summary>
        private async Task Anmelden()
        {
            Beschaeftigt(true, "Anmeldung läuft …");

            try
            {
                // The token is cancelled after 45 seconds; an OperationCanceledException from the
                // call is reported below as a server timeout.
                using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                // ConfigureAwait(true) resumes on the UI thread, which the following lines need
                // because they touch controls.
                AnmeldeErgebnis ergebnis = await _anmeldung
                    .Anmelden(BenutzerFeld.Text?.Trim(), KennwortFeld.Password, frist.Token)
                    .ConfigureAwait(true);

                if (ergebnis.Erfolg)
                {
                    KennwortFeld.Clear();
                    Beenden(true);
                }
                else
                {
                    Melde(ergebnis.Meldung, true);
                }
            }
            catch (OperationCanceledException)
            {
                Melde("Der Server hat nicht rechtzeitig geantwortet.", true);
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Anmeldung fehlgeschlagen.", ex);
                Melde("Die Anmeldung ist fehlgeschlagen: " + ex.Message, true);
            }
            finally
            {
                // Runs on every path, so a rejected, timed-out or failed attempt re-enables the
                // form.
                Beschaeftigt(false, null);
            }
        }

        /// <summary>
        /// Collects the trimmed fields into a LizenzAnfrage and checks it. It saves the entries as
        /// a template, then sends the request together with the Revit list under a 60-second limit.
        /// </summary>
        private async Task AnfrageSenden()
        {
            var anfrage = new LizenzAnfrage
            {
                Vorname = VornameFeld.Text?.Trim(),
                Nachname = NachnameFeld.Text?.Trim(),
                Firma = FirmaFeld.Text?.Trim(),
                Email = EmailFeld.Text?.Trim(),
                Telefon = TelefonFeld.Text?.Trim(),
                Anschrift = AnschriftFeld.Text?.Trim(),
                Plz = PlzFeld.Text?.Trim(),
                Ort = OrtFeld.Text?.Trim(),
                Land = LandFeld.Text?.Trim(),
                Steuernummer = SteuerFeld.Text?.Trim(),
                Nachricht = NachrichtFeld.Text?.Trim(),
                AutodeskId = _autodesk?.Kennung,
            };

            // Beanstandung returns null for an acceptable request, otherwise the text to show; in
            // that case nothing is saved and the form never goes busy.
            string beanstandung = anfrage.Beanstandung();
            if (beanstandung != null)
            {
                Melde(beanstandung, true);
                return;
            }

            // Saved before sending, so a failed send still leaves the entries for the next
            // AngabenVorbelegen.
            AnfrageVorlage.Speichern(anfrage);

            Beschaeftigt(true, "Anfrage wird gesendet …");

            try
            {
                using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                LizenzAnfrageErgebnis ergebnis = await LizenzAnfrageSender
                    .Senden(anfrage, _revits, frist.Token)
                    .ConfigureAwait(true);

                if (ergebnis.Erfolg)
                {
                    // The confirmation text depends on MailVersandt: it names the address the
                    // confirmation went to, or else says a reply will follow by e-mail.
                    string bestaetigung = ergebnis.MailVersandt
                        ? "\n\nEine Bestätigung wurde an " + anfrage.Email + " geschickt."
                        : "\n\nZallaVo meldet sich per E-Mail.";

                    MessageBox.Show(this,
                        "Die Anfrage ist angekommen." + bestaetigung +
                        "\n\nSobald die Lizenz freigeschaltet ist, kann der Installer erneut gestartet " +
                        "werden — die Module stehen dann nach der Anmeldung zur Verfügung.",
                        Title, MessageBoxButton.OK, MessageBoxImage.Information);

                    // Closes with false because a licence request does not sign anyone in.
                    Beenden(false);
                }
                else
                {
                    Melde(ergebnis.Fehler, true);
                }
            }
            catch (OperationCanceledException)
            {
                Melde("Der Server hat nicht rechtzeitig geantwortet.", true);
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Lizenzanfrage fehlgeschlagen.", ex);
                Melde("Die Anfrage ist fehlgeschlagen: " + ex.Message, true);
            }
            finally
            {
                Beschaeftigt(false, null);
            }
        }

        // ---------------------------------------------------------------- Hilfen

        private void Beschaeftigt(bool laeuft, string text)
        {
            // The flag and the enabled states always change together, so the Closing handler and
            // the buttons agree.
            _laeuft = laeuft;

            SendenKnopf.IsEnabled = !laeuft;
            SchliessenKnopf.IsEnabled = !laeuft;
            SichtAnmelden.IsEnabled = !laeuft;
            SichtAnfrage.IsEnabled = !laeuft;

            // Null restores the default cursor.
            Cursor = laeuft ? Cursors.Wait : null;

            // Only the start of a busy phase writes a message; ending it leaves any error set by
            // Melde visible.
            if (laeuft)
            {
                Melde(text, false);
            }
        }

        private void Melde(string text, bool fehler)
        {
            // Null becomes an empty line.
            MeldungZeile.Text = text ?? "";
            MeldungZeile.Foreground = fehler
                ? (Brush)FindResource("FehlerBrush")
                : (Brush)FindResource("TextLeiseBrush");
        }

        private void Beenden(bool ergebnis)
        {
            // Must clear _laeuft first. Beenden is called while still busy, and the Closing
            // handler would otherwise cancel the Close below.
            Beschaeftigt(false, null);
            DialogResult = ergebnis;
            Close();
        }

        private void SchliessenKnopf_Click(object sender, RoutedEventArgs e)
        {
            // While busy the dialog stays open; the button is also disabled then.
            if (_laeuft)
            {
                return;
            }

            DialogResult = false;
            Close();
        }
    }
}
