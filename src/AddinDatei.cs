using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Anlegen der Addin-Registrierung für Pro Tools.
    ///
    /// Eine .addin-Datei ist eine XML-Datei, in der Revit erfährt, dass es ein Addin
    /// gibt, wo es liegt und welche Anwendung es ist. Das Setup legt sie für jedes
    /// Revit-Jahr selbst an und räumt alte Registrierungen weg.
    /// </summary>
    public static class AddinDatei
    {
        /// <summary>
        /// Schreibt die .addin-Datei für das angegebene Revit-Jahr.
        /// Gibt den vollen Pfad der Datei zurück.
        /// </summary>
        public static string Schreiben(Loader loader, int jahr, string loaderOrdner)
        {
            if (loader?.Addin == null)
                throw new InvalidOperationException(
                    "Das Grundsystem hat keine Addin-Angaben.");

            var a = loader.Addin;
            string ordner = Konstanten.AddinOrdnerAlleBenutzer(jahr);
            Directory.CreateDirectory(ordner);

            // Der Name ist festgelegt, nicht veränderbar. Das FILE heißt anders als das Produkt.
            string datei = Path.Combine(ordner, "ZallaVo.ProTools.addin");

            string assemblyPfad = Path.Combine(loaderOrdner, a.Assembly);

            XElement root = new XElement("AddIn",
                new XAttribute("Type", string.IsNullOrWhiteSpace(a.Typ)
                    ? "Application" : a.Typ),
                new XElement("Name",             string.IsNullOrWhiteSpace(a.Name)
                    ? "ZallaVo ProTools" : a.Name),
                new XElement("Assembly",         assemblyPfad),
                new XElement("FullClassName",    a.VollerKlassenname),
                new XElement("ClientId",         NormalisiereGuid(a.ClientId)),
                new XElement("VendorId",         string.IsNullOrWhiteSpace(a.VendorId)
                    ? "ZallaVo" : a.VendorId),
                new XElement("VendorDescription",string.IsNullOrWhiteSpace(a.VendorDescription)
                    ? "ZallaVo GmbH/SRL, https://www.zallavo.example" : a.VendorDescription));

            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XComment($" Geschrieben von ZallaVo ProTools Setup am {DateTime.Now:yyyy-MM-dd HH:mm}. " +
                             "Nicht von Hand ändern — die Datei wird bei jeder Installation neu erzeugt. "),
                new XElement("RevitAddIns", root));

            // Schreiben in eine Datei neben der Zieldatei und dann umbenennen — so kann
            // Revit nie eine halb geschriebene .addin zu lesen bekommen.
            string temporaer = datei + ".tmp";
            using (var fs = new FileStream(temporaer, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                doc.Save(fs);
            }
            if (File.Exists(datei)) File.Replace(temporaer, datei, null);
            else File.Move(temporaer, datei);

            Protokoll.Info($"Addin geschrieben: {datei}");
            Protokoll.Info($"  -> {assemblyPfad}");
            return datei;
        }

        private static string NormalisiereGuid(string roh)
        {
            if (Guid.TryParse(roh, out Guid g))
                return g.ToString("D");      // immer mit Bindestrichen
            return roh;
        }

        // ----------------------------------------------------------------- Alt­registrierung

        /// <summary>
        /// Beiseitelegen von .addin-Dateien im Benutzerordner des Revit-Jahres, die von
        /// ZallaVo stammen. Die Dateien werden mit Zeitstempel umbenannt, nicht gelöscht.
        ///
        /// NUR .addin-Dateien, und nur solche, die als eigene erkannt werden. Fremde
        /// Addins bleiben, wo sie sind.
        ///
        /// Gibt die beiseitegelegten Dateien zurück.
        /// </summary>
        public static List<string> AlteBenutzerAddinsEntfernen(int jahr)
        {
            List<string> beiseitegelegt = new List<string>();
            string ordner = Konstanten.AddinOrdnerBenutzer(jahr);
            if (!Directory.Exists(ordner)) return beiseitegelegt;

            string[] dateien;
            try { dateien = Directory.GetFiles(ordner, "*.addin"); }
            catch (Exception ex)
            {
                Protokoll.Info($"Addins-Ordner '{ordner}' nicht lesbar: {ex.Message}");
                return beiseitegelegt;
            }

            foreach (string alt in dateien)
            {
                if (!IstVonZallavo(alt)) continue;   // Dritt­programme nicht anfassen
                try
                {
                    string ziel = alt + ".entfernt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    File.Move(alt, ziel);
                    beiseitegelegt.Add(alt);
                    Protokoll.Info($"Alte Addin-Datei beiseitegelegt: {alt} " +
                                   $"-> {Path.GetFileName(ziel)}");
                }
                catch (Exception ex)
                {
                    Protokoll.Info($"Alte Addin-Datei '{alt}' ließ sich nicht " +
                                   $"entfernen: {ex.Message}");
                }
            }
            return beiseitegelegt;
        }

        /// <summary>
        /// Erkennt eine von ZallaVo stammende .addin-Datei: am Dateinamen, am
        /// Herstellervermerk (VendorId) oder am Pfad der Assembly.
        /// Eine Datei, die nicht gelesen werden kann, gilt als fremd.
        /// </summary>
        private static bool IstVonZallavo(string datei)
        {
            if (Path.GetFileName(datei).StartsWith("ZallaVo.", StringComparison.OrdinalIgnoreCase))
                return true;

            try
            {
                XDocument d = XDocument.Load(datei);
                if (d.Descendants("VendorId").Any(el => (el.Value ?? "").Trim().StartsWith("ZallaVo", StringComparison.OrdinalIgnoreCase)))
                    return true;
                return d.Descendants("Assembly").Any(el =>
                    (el.Value ?? "").IndexOf(@"\ZallaVo\", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch { return false; }   // nicht lesbar: gilt als fremd
        }

        /// <summary>
        /// Entfernt ausschließlich die eigenen Addin-Dateien für <paramref name="jahr"/>,
        /// in beiden in Frage kommenden Ordnern.
        /// Alles andere im selben Ordner bleibt unberührt.
        /// </summary>
        public static void EigeneEntfernen(int jahr)
        {
            string[] ordner = { Konstanten.AddinOrdnerAlleBenutzer(jahr),
                                Konstanten.AddinOrdnerFrueher(jahr) };
            foreach (string o in ordner)
            {
                if (!Directory.Exists(o)) continue;
                try
                {
                    foreach (string f in Directory.GetFiles(o, "ZallaVo.*.addin"))
                    {
                        File.Delete(f);
                        Protokoll.Info("Addin entfernt: " + f);
                    }
                }
                catch (Exception ex)
                {
                    Protokoll.Info($"Addins für {jahr} in '{o}' nicht vollständig " +
                                   $"entfernt: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Entfernt veraltete eigene Addin-Dateien für <paramref name="jahr"/>.
        /// Im Ordner für alle Benutzer bleibt ZallaVo.ProTools.addin stehen; im früheren
        /// Ordner wird jede eigene Addin-Datei entfernt.
        /// </summary>
        public static void VeralteteEntfernen(int jahr)
        {
            string alleBenutzer = Konstanten.AddinOrdnerAlleBenutzer(jahr);
            string frueher = Konstanten.AddinOrdnerFrueher(jahr);

            foreach (string ordner in new[] { alleBenutzer, frueher })
            {
                if (!Directory.Exists(ordner)) continue;
                bool imFrueherenOrdner = !string.Equals(ordner, alleBenutzer,
                    StringComparison.OrdinalIgnoreCase);
                try
                {
                    foreach (string f in Directory.GetFiles(ordner,
                                                            "ZallaVo.*.addin"))
                    {
                        // Im Ordner für alle Benutzer bleibt ZallaVo.ProTools.addin — die
                        // wird danach geschrieben.
                        if (!imFrueherenOrdner && string.Equals(Path.GetFileName(f),
                                "ZallaVo.ProTools.addin",
                                StringComparison.OrdinalIgnoreCase))
                            continue;

                        File.Delete(f);
                        Protokoll.Info("Veraltete Addin-Datei entfernt: " + f);
                    }
                }
                catch (Exception ex)
                {
                    Protokoll.Info($"Veraltete Addins für {jahr} in '{ordner}' nicht " +
                                   $"entfernt: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Ist das Addin für <paramref name="jahr"/> eingerichtet?
        /// </summary>
        public static bool IstEingerichtet(int jahr)
        {
            try
            {
                string ordner = Konstanten.AddinOrdnerAlleBenutzer(jahr);
                if (!Directory.Exists(ordner)) return false;
                return Directory.GetFiles(ordner, "ZallaVo.*.addin").Length > 0;
            }
            catch { return false; }
        }
    }
}
