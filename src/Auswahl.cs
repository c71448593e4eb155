using System.Collections.Generic;
using System.Linq;

namespace Zallavo.ProTools.Setup
{
    /// <summary>
    /// Was auf diesem Rechner geliefert oder entfernt werden soll.
    /// </summary>
    public sealed class Auswahl
    {
        public string Zielordner { get; set; } = @"C:\ZallaVo\ProTools";

        /// <summary>Die ausgewählten Revit-Jahre</summary>
        public List<int> Jahre { get; } = new();
        public List<Modul> Module { get; } = new();
        public List<ZusatzProgramm> Zusatz { get; } = new();
        public bool Startmenue { get; set; } = true;

        public bool Desktop { get; set; }

        public string? Beanstandung()
        {
            if (string.IsNullOrWhiteSpace(Zielordner)) return "Es ist kein Installationsordner angegeben.";
            // Modules need at least one year. Extra programs on their own are allowed without one.
            if (Jahre.Count == 0 && Module.Count > 0)
                return "Es ist keine Revit-Version ausgewählt. Ohne sie gibt es nichts, wohin die Module " +
                    "gehören.";
            if (Jahre.Count == 0 && Zusatz.Count == 0) return "Es ist nichts ausgewählt.";
            return null;
        }

        /// <summary>wie viele Arbeitsschritte es gleich zu tun gibt — für die Fortschrittsanzeige</summary>
        public int Schritte()
        {
            // For example, two years, one module with packages for both years, and one extra
            // program give 2 + 2 + 1 = 5.
            var schritte = Jahre.Count;   // jede Revit-Fassung je Jahr
            foreach (var modul in Module)
                schritte += Jahre.Count(j => modul.PaketFuer(j) != null); // die je Revit-Fassung
            schritte += Zusatz.Count;
            // Never below 1, so the step count can safely be used as a divisor.
            return System.Math.Max(schritte, 1);
        }

        /// <summary>
        /// Sorted, with a trailing ";". For example, 24 and 23 give "23;24;".
        /// </summary>
        public string JahreAlsText() => Jahre.Count == 0 ? "" : string.Join(";", Jahre.OrderBy(j => j)) + ";";

        public string ModuleAlsText() => string.Join(";", Module.Select(m => m.Name));
    }
}
