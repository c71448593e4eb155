/*
 * Appends each submitted licence request as an Anfrage element to one shared XML file under the
 * machine-wide application data folder. Speichern loads the existing file if it can be read, or
 * else starts a fresh Lizenzanfragen root. It then adds one entry and writes the result through a
 * temporary file that replaces or becomes the target. Failures inside the try are logged and
 * reported as false instead of being thrown.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Vormerkung abgeschickter Lizenzanfragen.
    ///
    /// <para><b>Ablage:</b> <c>%ProgramData%\ZallaVo\Lizenzanfragen.xml</c>, gemeinsam für
    /// alle Anmeldungen dieses Rechners. Jede Anfrage wird als eigener Eintrag angehängt.</para>
    /// </summary>
    public static class Anfragevormerkung
    {
        /// <summary>
        /// Die gemeinsame Datei der vorgemerkten Lizenzanfragen.
        /// </summary>
        public static string Datei
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ZallaVo", "Lizenzanfragen.xml");
            }
        }

        /// <summary>
        /// Anfrage vormerken. Wirft nie — ein Merkfehler ist kein Grund, die Installation
        /// zu stören. Gibt zurück, ob die Vormerkung geschrieben wurde.
        /// </summary>
        public static bool Speichern(int anfrageId, LizenzAnfrage anfrage)
        {
            // Non-positive ids and null requests are rejected before any disk access; for example,
            // id 0 returns false and writes no log entry.
            if (anfrageId <= 0 || anfrage == null) return false;
            string datei = Datei;
            try
            {
                string ordner = Path.GetDirectoryName(datei);
                if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);

                XDocument doc = null;
                if (File.Exists(datei))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the read succeed while another process still
                        // has the file open for writing.
                        using (var lese = new FileStream(datei, FileMode.Open, FileAccess.Read,
                                                         FileShare.ReadWrite))
                            doc = XDocument.Load(lese);
                    }
                    catch (Exception ex)
                    {
                        // An unreadable file does not stop the save: a copy is kept as .defekt,
                        // overwriting any earlier copy, and a new document is started, so older
                        // entries are missing from the file written next.
                        Protokoll.Info("Lizenzanfragen.xml nicht lesbar (" + ex.Message +
                                       "), wird neu angelegt.");
                        // Kaputte Datei zur Seite legen statt still überschreiben
                        try { File.Copy(datei, datei + ".defekt", true); } catch { }
                        doc = null;
                    }
                }
                // This covers both a missing file and one that could not be parsed.
                if (doc?.Root == null)
                    doc = new XDocument(new XElement("Lizenzanfragen"));

                // Datum is local time in the sortable "s" format, with no offset; AutodeskId is
                // always written empty here.
                doc.Root.Add(new XElement("Anfrage",
                    new XAttribute("Id", anfrageId),
                    new XAttribute("Datum", DateTime.Now.ToString("s")),
                    new XAttribute("Email", anfrage.Email ?? ""),
                    new XAttribute("Name", anfrage.Name ?? ""),
                    new XAttribute("Firma", anfrage.Firma ?? ""),
                    new XAttribute("Rechner", anfrage.ComputerId ?? ""),
                    new XAttribute("WindowsBenutzer", anfrage.Username ?? ""),
                    new XAttribute("AutodeskId", "")));       // noch nicht bekannt

                // Saving to a sibling .tmp first and then swapping it in keeps the target from
                // being left half written; File.Replace needs an existing target, hence the Move
                // branch.
                string tmp = datei + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    doc.Save(fs);
                if (File.Exists(datei)) File.Replace(tmp, datei, null);
                else File.Move(tmp, datei);

                Protokoll.Info($"Lizenzanfrage {anfrageId} ohne Autodesk-Kennung vorgemerkt: {datei}");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while creating the folder, saving or swapping ends up here and
                // yields false, so the installation continues.
                Protokoll.Info($"Lizenzanfrage {anfrageId} nicht vorgemerkt: {ex.Message}");
                return false;
            }
        }
    }
}
