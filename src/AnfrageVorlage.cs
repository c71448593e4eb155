using System;
using System.IO;
using System.Xml.Linq;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Merkfach für die Angaben der Lizenzanfrage — Name, Anschrift, Kontakt.
    ///
    /// Die Angaben wiederholen sich bei jeder Anfrage; sie jedes Mal neu einzutippen wäre
    /// unnötig. Gemerkt werden sie im Bereich „Lizenzanfrage“ der Benutzerdatei
    /// ZallaVo.user; andere Bereiche dieser Datei bleiben unberührt.
    /// </summary>
    public static class AnfrageVorlage
    {
        private const string Bereich = "Lizenzanfrage";

        /// <summary>
        /// Schreibt die Angaben in den Bereich der Benutzerdatei. Ist die vorhandene
        /// Datei nicht lesbar, wird nichts gemerkt.
        /// </summary>
        public static void Speichern(LizenzAnfrage a)
        {
            if (a == null) return;
            string datei = Konstanten.BenutzerDatei;
            try
            {
                string ordner = Path.GetDirectoryName(datei);
                if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);

                XDocument doc = null;
                if (File.Exists(datei))
                {
                    try
                    {
                        using (var lese = new FileStream(datei, FileMode.Open, FileAccess.Read,
                                                         FileShare.ReadWrite))
                            doc = XDocument.Load(lese);
                    }
                    catch (Exception ex)
                    {
                        Protokoll.Info("ZallaVo.user nicht lesbar (" + ex.Message +
                                       "), Angaben der Anfrage nicht gemerkt.");
                        return;
                    }
                }
                if (doc?.Root == null) doc = new XDocument(new XElement("User"));

                doc.Root.Element(Bereich)?.Remove();
                doc.Root.Add(new XElement(Bereich,
                    Feld("Vorname",       a.Vorname),
                    Feld("Nachname",      a.Nachname),
                    Feld("Firma",         a.Firma),
                    Feld("Email",         a.Email),
                    Feld("Telefon",       a.Telefon),
                    Feld("Anschrift",     a.Anschrift),
                    Feld("Plz",           a.Plz),
                    Feld("Ort",           a.Ort),
                    Feld("Land",          a.Land),
                    Feld("Steuernummer",  a.Steuernummer)));

                string tmp = datei + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    doc.Save(fs);
                if (File.Exists(datei)) File.Replace(tmp, datei, null);
                else File.Move(tmp, datei);

                Protokoll.Info("Angaben der Lizenzanfrage in ZallaVo.user gemerkt.");
            }
            catch (Exception ex)
            {
                // Ein Merkfehler ist ärgerlich, aber kein Grund, die Installation abzubrechen.
                Protokoll.Info("Angaben der Lizenzanfrage nicht gemerkt: " + ex.Message);
            }
        }

        /// <summary>
        /// Gemerkte Angaben laden — oder null, wenn nichts da ist. Eine unlesbare Datei
        /// führt nie zu einem Ausfall; das Setup fragt einfach wieder nach.
        /// </summary>
        public static LizenzAnfrage Laden()
        {
            try
            {
                string datei = Konstanten.BenutzerDatei;
                if (!File.Exists(datei)) return null;
                using (var stream = new FileStream(datei, FileMode.Open, FileAccess.Read,
                                                   FileShare.ReadWrite))
                {
                    XDocument doc = XDocument.Load(stream);
                    XElement b = doc.Root?.Element(Bereich);
                    if (b == null) return null;
                    string W(string name) => b.Element(name)?.Value?.Trim() ?? "";
                    return new LizenzAnfrage
                    {
                        Vorname      = W("Vorname"),
                        Nachname     = W("Nachname"),
                        Firma        = W("Firma"),
                        Email        = W("Email"),
                        Telefon      = W("Telefon"),
                        Anschrift    = W("Anschrift"),
                        Plz          = W("Plz"),
                        Ort          = W("Ort"),
                        Land         = W("Land"),
                        Steuernummer = W("Steuernummer")
                    };
                }
            }
            catch { return null; }
        }

        private static XElement Feld(string name, string wert)
        {
            return new XElement(name, wert ?? "");
        }
    }
}
