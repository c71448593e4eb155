/*
 * View models for the setup window's check lists: Revit years, modules and add-on programs. All
 * report property changes through the shared base Eintrag so bound controls refresh. Each entry
 * wraps a model object, exposes display text and guards its Gewaehlt setter: a year needs a
 * sufficient Revit build, a module or add-on needs availability, and a mandatory module is always
 * checked. Bewerten re-evaluates modules and add-ons against an Anmeldung, setting availability
 * and a lock reason. It applies the default preselection once per unlocked period. Computed
 * properties are announced by name whenever the field they depend on changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Gemeinsame Basis für alles, was im Setup-Fenster angekreuzt wird — Jahre, Module, Zusätze.
    /// Alle melden Änderungen an ihren Eigenschaften.
    /// </summary>
    public abstract class Eintrag : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the calling property's name; computed
        /// properties are announced by passing their name explicitly.
        /// </summary>
        protected void Melde([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compares with the type's default equality and only assigns and notifies on a real
        /// change. The return value lets callers announce dependent properties only then.
        /// </summary>
        protected bool Setze<T>(ref T feld, T wert, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(feld, wert))
            {
                return false;
            }

            feld = wert;
            Melde(name);
            return true;
        }
    }

    /// <summary>Eine auswählbare Revit-Version.</summary>
    public sealed class JahrEintrag : Eintrag
    {
        private bool _gewaehlt = true;

        public JahrEintrag(RevitVersion version, bool bereitsEingerichtet)
        {
            Version = version;
            BereitsEingerichtet = bereitsEingerichtet;

            // Starts checked exactly when selectable, so a Revit below the minimum build begins
            // unchecked.
            _gewaehlt = Waehlbar;
        }

        /// <summary>Entspricht das installierte Revit der <see cref="RevitVersion.Mindeststand"/>? Sonst ist die Wahl gesperrt.</summary>
        public bool Waehlbar
        {
            get { return Version.StandAusreichend; }
        }

        /// <summary>Warum die Version nicht gewählt werden kann. Leer, wenn sie es kann.</summary>
        public string Hinweis
        {
            get
            {
                if (!Waehlbar)
                {
                    return "Installiert ist Revit " + Version.Stand + ". Die ProTools brauchen mindestens " +
                           "Revit " + Version.Mindeststand + " – bitte Revit zuerst über Autodesk Access " +
                           "aktualisieren und den Installer danach erneut starten.";
                }
                return "";
            }
        }

        public bool HatHinweis
        {
            // Mirrors !Waehlbar, so Hinweis is non-empty exactly when this is true.
            get { return !Waehlbar; }
        }

        public RevitVersion Version { get; }

        public int Jahr
        {
            get { return Version.Jahr; }
        }

        public string Titel
        {
            // Shows the installed build (Stand), not just the year.
            get { return "Revit " + Version.Stand; }
        }

        public string Unterzeile
        {
            get
            {
                // Priority: already set up, then the install folder, then a registry fallback when
                // no folder is known.
                if (BereitsEingerichtet)
                {
                    return "ProTools ist hier bereits eingerichtet – wird aktualisiert.";
                }

                if (!string.IsNullOrEmpty(Version.Ordner))
                {
                    return Version.Ordner;
                }

                return "Gefunden in der Registrierung.";
            }
        }

        /// <summary>ProTools liegt für genau dieses Jahr schon im Ordner — der Installer frischt hier nur auf.</summary>
        public bool BereitsEingerichtet { get; }

        public bool Gewaehlt
        {
            get { return _gewaehlt; }
            // A year that is not selectable cannot be checked; setting true stores false.
            set { Setze(ref _gewaehlt, value && Waehlbar); }
        }
    }

    /// <summary>Ein Modul. Lizenzpflichtige sind erst wählbar, wenn die Anmeldung eine dafür erteilte Lizenz meldet.</summary>
    public sealed class ModulEintrag : Eintrag
    {
        private bool _gewaehlt;
        private bool _verfuegbar;
        private string _sperrgrund;
        /// <summary>
        /// True once preselection has been applied in the current unlocked period; a lock resets it
        /// so the next unlock preselects again.
        /// </summary>
        private bool _vorauswahlGesetzt;

        public ModulEintrag(Modul modul)
        {
            Modul = modul;
        }

        public Modul Modul { get; }

        public string Titel
        {
            get { return Modul.Anzeige; }
        }

        public string Beschreibung
        {
            get { return Modul.BeschreibungText; }
        }

        public bool HatBeschreibung
        {
            get { return !string.IsNullOrWhiteSpace(Modul.BeschreibungText); }
        }

        /// <summary>Für welche Jahre es ein Paket gibt — damit man weiß, was angekreuzt bedeutet.</summary>
        public string JahreZeile
        {
            get
            {
                // Copies the years to count them; e.g. years 2023 and 2024 give "Für Revit 2023,
                // 2024".
                var jahre = new List<int>(Modul.Jahre);
                if (jahre.Count == 0)
                {
                    return "Kein Paket vorhanden.";
                }
                return "Für Revit " + string.Join(", ", jahre);
            }
        }

        public bool IstPflicht
        {
            get { return Modul.Pflicht; }
        }

        public bool Gewaehlt
        {
            get { return _gewaehlt; }
            set
            {
                // Mandatory wins over everything.
                if (IstPflicht)
                {
                    value = true;
                }
                // Excludes mandatory modules, so one stays checked even when unavailable.
                if (!Verfuegbar && !IstPflicht)
                {
                    value = false;
                }

                Setze(ref _gewaehlt, value);
            }
        }

        /// <summary>Lizenz für dieses Modul liegt vor.</summary>
        public bool Verfuegbar
        {
            get { return _verfuegbar; }
            set
            {
                // Waehlbar and Gesperrt are computed from this field, so they are announced only
                // when it actually changes.
                if (!Setze(ref _verfuegbar, value))
                {
                    return;
                }
                Melde(nameof(Waehlbar));
                Melde(nameof(Gesperrt));
            }
        }

        /// <summary>Man soll es überhaupt ankreuzen können — Pflicht ist angekreuzt, sonst nur, wenn lizenziert.</summary>
        public bool Waehlbar
        {
            get { return Verfuegbar && !IstPflicht; }
        }

        public bool Gesperrt
        {
            // Depends only on Verfuegbar, so an unlicensed mandatory module shows as locked while
            // still checked.
            get { return !Verfuegbar; }
        }

        public string Sperrgrund
        {
            get { return _sperrgrund; }
            set
            {
                if (!Setze(ref _sperrgrund, value))
                {
                    return;
                }
                // HatSperrgrund is computed from the reason, so it is announced with it.
                Melde(nameof(HatSperrgrund));
            }
        }

        public bool HatSperrgrund
        {
            get { return !string.IsNullOrWhiteSpace(Sperrgrund); }
        }

        /// <summary>
        /// Availability is always set before Gewaehlt. The setter checks Verfuegbar, so a preselect
        /// on unlock would otherwise be rejected. Modules without a licence requirement are always
        /// available; mandatory ones are re-checked every time.
        /// </summary>
        public void Bewerten(Anmeldung anmeldung)
        {
            if (!Modul.BrauchtLizenz)
            {
                Verfuegbar = true;
                Sperrgrund = null;

                if (IstPflicht)
                {
                    Gewaehlt = true;
                }
                else if (!_vorauswahlGesetzt && Modul.Vorgewaehlt)
                {
                    Gewaehlt = true;
                }
                _vorauswahlGesetzt = true;
                return;
            }

            // A null Anmeldung counts as not unlocked.
            bool ja = anmeldung != null && anmeldung.Freigeschaltet(Modul.Lizenz, true);

            Verfuegbar = ja;
            if (ja)
            {
                Sperrgrund = null;

                // Vorauswahl nur einmal setzen — sonst springt das Häkchen immer wieder an,
                // wenn man es ausdrücklich abgewählt hat.
                if (!_vorauswahlGesetzt && Modul.Vorgewaehlt)
                {
                    Gewaehlt = true;
                }
                _vorauswahlGesetzt = true;
            }
            else
            {
                _vorauswahlGesetzt = false;
                // Has no effect on a mandatory module, whose setter forces true.
                Gewaehlt = false;
                // The reason depends on whether the user is signed in: signed in means the licence
                // is missing, otherwise sign-in is needed first; both name the licence.
                Sperrgrund = anmeldung != null && anmeldung.IstAngemeldet
                    ? "Für dieses Modul ist keine Lizenz hinterlegt (" + Modul.Lizenz + ")."
                    : "Anmeldung nötig – Lizenz " + Modul.Lizenz + ".";
            }
        }
    }

    /// <summary>Ein Zusatzprogramm.</summary>
    public sealed class ZusatzEintrag : Eintrag
    {
        private bool _gewaehlt;
        private string _sperrgrund;
        private bool _vorauswahlGesetzt;
        private bool _verfuegbar = true;

        public ZusatzEintrag(ZusatzProgramm programm)
        {
            Programm = programm;
            // Written to the field directly; since _verfuegbar starts true, this matches what the
            // setter would allow.
            _gewaehlt = programm.Vorgewaehlt;
        }

        public ZusatzProgramm Programm { get; }

        public string Titel
        {
            get { return Programm.Anzeige; }
        }

        public string Beschreibung
        {
            get { return Programm.BeschreibungText; }
        }

        public bool HatBeschreibung
        {
            get { return !string.IsNullOrWhiteSpace(Programm.BeschreibungText); }
        }

        /// <summary>Was mit der Datei geschieht oder wohin sie kommt — damit sichtbar ist, was angeklickt wird.</summary>
        public string Zielzeile
        {
            get
            {
                // Archives name ZielOrdner, single files use ZielOrdnerOderVorgabe; an unknown
                // kind yields an empty line.
                switch (Programm.Art)
                {
                    case ZusatzArt.Installer:
                        return "Wird heruntergeladen und installiert.";
                    case ZusatzArt.Archiv:
                        return "Wird entpackt nach " + Programm.ZielOrdner;
                    case ZusatzArt.Datei:
                        return "Wird abgelegt in " + Programm.ZielOrdnerOderVorgabe();
                    default:
                        return "";
                }
            }
        }

        public bool Gewaehlt
        {
            get { return _gewaehlt; }
            set
            {
                // Add-ons have no mandatory case, so unavailability alone forces the box off.
                if (!Verfuegbar)
                {
                    value = false;
                }
                Setze(ref _gewaehlt, value);
            }
        }

        /// <summary>Lizenzpflichtige Zusatzprogramme sind ohne Lizenz nicht ankreuzbar.</summary>
        public bool Verfuegbar
        {
            get { return _verfuegbar; }
            set
            {
                if (!Setze(ref _verfuegbar, value))
                {
                    return;
                }
                // Only Gesperrt depends on this field here.
                Melde(nameof(Gesperrt));
            }
        }

        public bool Gesperrt
        {
            get { return !Verfuegbar; }
        }

        public string Sperrgrund
        {
            get { return _sperrgrund; }
            set
            {
                if (!Setze(ref _sperrgrund, value))
                {
                    return;
                }
                Melde(nameof(HatSperrgrund));
            }
        }

        public bool HatSperrgrund
        {
            get { return !string.IsNullOrWhiteSpace(Sperrgrund); }
        }

        /// <summary>
        /// Same flow as the module version without the mandatory branch: set availability first,
        /// then apply preselection once per unlocked period. It passes false instead of true as the
        /// second argument to Freigeschaltet.
        /// </summary>
        public void Bewerten(Anmeldung anmeldung)
        {
            if (!Programm.BrauchtLizenz)
            {
                Verfuegbar = true;
                Sperrgrund = null;

                if (!_vorauswahlGesetzt && Programm.Vorgewaehlt)
                {
                    Gewaehlt = true;
                }
                _vorauswahlGesetzt = true;
                return;
            }

            bool ja = anmeldung != null && anmeldung.Freigeschaltet(Programm.Lizenz, false);

            Verfuegbar = ja;
            if (ja)
            {
                Sperrgrund = null;

                if (!_vorauswahlGesetzt && Programm.Vorgewaehlt)
                {
                    Gewaehlt = true;
                }
                _vorauswahlGesetzt = true;
            }
            else
            {
                // Reset so preselection applies again after the next unlock.
                _vorauswahlGesetzt = false;
                Gewaehlt = false;
                // The reason differs by sign-in state and always names the licence.
                Sperrgrund = anmeldung != null && anmeldung.IstAngemeldet
                    ? "Keine Lizenz hinterlegt (" + Programm.Lizenz + ")."
                    : "Anmeldung nötig – Lizenz " + Programm.Lizenz + ".";
            }
        }
    }
}
