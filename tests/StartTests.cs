/*
 * Runs Programm.Main directly: the help switch must end with 0 and print its text, and a start
 * without /silent must fail in a build without the WINDOWS symbol.
 */
namespace Zallavo.ProTools.Setup.Tests;

public class StartTests
{
    [Fact]
    public void Hilfe_ueber_den_Start_endet_mit_0()
    {
        var alt = Console.Out;
        var ausgabe = new StringWriter();
        Console.SetOut(ausgabe);
        try
        {
            Assert.Equal(0, Programm.Main(new[] { "/?" }));
        }
        finally
        {
            Console.SetOut(alt);
        }
        Assert.Contains("/silent", ausgabe.ToString());
        Assert.Contains("Protokoll: " + Protokoll.Pfad, ausgabe.ToString());
    }

    [Fact]
    public void Ohne_silent_braucht_das_Fenster_Windows()
    {
        Assert.Equal((int)Ergebnis.Fehler, Programm.Main(Array.Empty<string>()));
    }
}
