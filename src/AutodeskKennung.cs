using System.IO;
using System.Xml.Linq;

namespace Zallavo.ProTools.Setup;

/// <summary>
/// Die Autodesk-Kennung des Benutzers, wie sie die Desktop-Anmeldung von Autodesk im Profil
/// hinterlässt (%LOCALAPPDATA%\Autodesk\Web Services\LoginState.xml).
/// </summary>
public static class AutodeskKennung
{
    public sealed class Fund
    {
        public string Kennung { get; init; }
    }

    /// <summary>Die gefundene Kennung, oder null, wenn sich hier noch niemand bei Autodesk angemeldet hat.</summary>
    public static Fund? Ermitteln()
    {
        try
        {
            var lokal = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                        ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var datei = Path.Combine(lokal, "Autodesk", "Web Services", "LoginState.xml");
            if (!File.Exists(datei)) return null;

            var kennung = XDocument.Load(datei).Descendants().Attributes()
                .FirstOrDefault(a => a.Name.LocalName.Equals("UserId", StringComparison.OrdinalIgnoreCase)
                                     && !string.IsNullOrWhiteSpace(a.Value))?.Value.Trim();
            return kennung == null ? null : new Fund { Kennung = kennung };
        }
        catch (Exception ex)
        {
            Protokoll.Info("Autodesk-Kennung nicht lesbar: " + ex.Message);
            return null;
        }
    }
}
