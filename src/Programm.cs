namespace Zallavo.ProTools.Setup;

/// <summary>Der Start des Setups: Hilfe, stiller Lauf oder das Fenster.</summary>
public static class Programm
{
    [STAThread]
    public static int Main(string[] args)
    {
        var argumente = StartArgumente.Parse(args);
        Protokoll.Beginnen(argumente.Art + (argumente.Silent ? ", still" : ""));
        if (argumente.Unbekannt.Count > 0)
            Protokoll.Info("Unbekannte Schalter übergangen: " + string.Join(" ", argumente.Unbekannt));

        if (argumente.Art == Betriebsart.Hilfe)
        {
#if WINDOWS
            System.Windows.MessageBox.Show(StartArgumente.Hilfetext(), "ZallaVo ProTools – Installation");
#else
            Console.WriteLine(StartArgumente.Hilfetext());
#endif
            return 0;
        }

        // Only a silent run waits for the copy, so that its exit code is passed on.
        var kopie = Selbststart.NeustartAusTemp(args, argumente.Silent);
        if (kopie != null) return kopie.Value;

        if (argumente.Silent) return Stillbetrieb.Ausfuehren(argumente);
#if WINDOWS
        return new App().Run(new MainWindow(argumente));
#else
        Console.Error.WriteLine("Die Oberfläche des Setups braucht Windows. Ohne Oberfläche: /silent (siehe /?).");
        return (int)Ergebnis.Fehler;
#endif
    }
}
