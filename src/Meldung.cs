namespace Zallavo.ProTools.Setup;

/// <summary>Eine Fortschrittsmeldung des Ablaufs: Text, Anteil (0 bis 1) oder keiner, und ob sie nur ein Einzelschritt ist.</summary>
public sealed class Meldung
{
    public Meldung(string text, double? anteil = null, bool istDetail = false)
    {
        Text = text;
        Anteil = anteil;
        IstDetail = istDetail;
    }

    public string Text { get; }
    public double? Anteil { get; }
    public bool IstDetail { get; }

    /// <summary>Ein feiner Einzelschritt – nur für den Verlauf.</summary>
    public static Meldung Detail(string text) => new(text, null, true);
}
