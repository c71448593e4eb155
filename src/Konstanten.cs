using System.IO;

namespace Zallavo.ProTools.Setup;

/// <summary>Feste Orte und Angaben des Setups.</summary>
public static class Konstanten
{
    /// <summary>Die Revit-Jahre, für die es ProTools gibt.</summary>
    public static readonly int[] UnterstuetzteJahre = { 2026, 2027 };

    /// <summary>Mindest-Update je Revit-Jahr (Jahr → Update); ein Jahr ohne Eintrag hat keinen Mindeststand.</summary>
    public static readonly IReadOnlyDictionary<int, int> MindestUpdate = new Dictionary<int, int>();

    /// <summary>Adresse des ZallaVo-Lizenzservers; ZALLAVO_LIZENZSERVER ersetzt sie (Tests und Beispiel).</summary>
    public static string LizenzServer =>
        Environment.GetEnvironmentVariable("ZALLAVO_LIZENZSERVER") ?? "https://lizenz.zallavo.example/";

    /// <summary>%ProgramData%\ZallaVo\Setup – Protokoll und Arbeitsordner der Läufe.</summary>
    public static string ArbeitsOrdner => Path.Combine(ProgramData, "ZallaVo", "Setup");

    /// <summary>Die gemeinsame Benutzerdatei der ZallaVo-Programme, je Zweck ein Bereich.</summary>
    public static string BenutzerDatei =>
        Path.Combine(Ordner("APPDATA", Environment.SpecialFolder.ApplicationData), "ZallaVo", "ZallaVo.user");

    /// <summary>Revits Addin-Ordner für alle Benutzer – hier schreibt das Setup.</summary>
    public static string AddinOrdnerAlleBenutzer(int jahr) => AddinOrdner(ProgramData, jahr);

    /// <summary>Revits Addin-Ordner im Profil des Benutzers.</summary>
    public static string AddinOrdnerBenutzer(int jahr) =>
        AddinOrdner(Ordner("APPDATA", Environment.SpecialFolder.ApplicationData), jahr);

    /// <summary>Der Addin-Ordner unter Program Files, in den frühere Fassungen schrieben.</summary>
    public static string AddinOrdnerFrueher(int jahr) =>
        AddinOrdner(Ordner("ProgramW6432", Environment.SpecialFolder.ProgramFiles), jahr);

    /// <summary>Der Deinstallations-Schlüssel je Jahr unter HKLM.</summary>
    public static string DeinstallSchluessel(int jahr) =>
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZallaVo.ProTools." + jahr;

    private static string ProgramData => Ordner("ProgramData", Environment.SpecialFolder.CommonApplicationData);

    private static string AddinOrdner(string basis, int jahr) =>
        Path.Combine(basis, "Autodesk", "Revit", "Addins", jahr.ToString());

    // The environment variable comes first, as RevitErkennung reads ProgramW6432, then the special folder.
    private static string Ordner(string variable, Environment.SpecialFolder ordner) =>
        Environment.GetEnvironmentVariable(variable) ?? Environment.GetFolderPath(ordner);
}
