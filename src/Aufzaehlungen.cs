/*
 * Declares four enums without explicit values, so members number upward from zero.
 */
namespace Zallavo.ProTools.Setup;

public enum AnmeldeStatus
{
    /// <summary>
    /// Being first, Unbekannt is the zero default.
    /// </summary>
    Unbekannt,
    Angemeldet,
    Abgelehnt,
    Gesperrt,
    KeinServer
}

public enum AnweisungsArt
{
    Unbekannt,
    DateiLoeschen,
    OrdnerLoeschen
}

public enum AnweisungsZeitpunkt
{
    Vorher,
    Nachher
}

public enum ZusatzArt
{
    Unbekannt,
    Installer,
    Archiv,
    Datei
}
