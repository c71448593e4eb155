using System.Collections.Generic;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Ergebnis einer Anmeldung beim ZallaVo-Lizenzserver.
    /// </summary>
    public sealed class AnmeldeErgebnis
    {
        public AnmeldeStatus Status { get; set; }
        public string Meldung { get; set; }

        /// <summary>
        /// Einzelmodule, die der Anwender nutzen darf.
        /// Groß-/Kleinschreibung wird ignoriert.
        /// </summary>
        public HashSet<string> Lizenzen { get; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Module aus älteren Lizenzangaben. Groß-/Kleinschreibung wird ignoriert.
        /// </summary>
        public HashSet<string> AlteLizenzen { get; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Pakete, die der Anwender nutzen darf.</summary>
        public HashSet<string> Pakete { get; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Module, für die eine Nutzung erfragt werden kann, aber noch nicht freigeschaltet ist.</summary>
        public List<string> Angefragt { get; } = new List<string>();

        /// <summary>
        /// Gibt an, ob die Lizenzen des Anwenders bekannt sind.
        /// </summary>
        public bool LizenzenBekannt { get; set; }

        public bool Erfolg { get { return Status == AnmeldeStatus.Angemeldet; } }
    }
}
