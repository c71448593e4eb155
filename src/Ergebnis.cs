/*
 * Lists outcome values; Erfolg is first and so the zero default.
 */
namespace Zallavo.ProTools.Setup;

public enum Ergebnis
{
    Erfolg,
    Fehler,
    BereitsAktuell,
    NichtInstalliert,
    Abgebrochen,
    TeilweiseErfolg
}
