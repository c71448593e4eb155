/*
 * Lists three modes; Installieren is first and so the zero default.
 */
namespace Zallavo.ProTools.Setup;

public enum Betriebsart
{
    Installieren,
    Deinstallieren,
    Hilfe
}
