namespace UI.Models;

/// <summary>
/// Progress reported to DialogFortschritt: the main or the sub bar, a maximum or a value, or the
/// endless bar.
/// </summary>
public class Fortschritt
{
    public Fortschritt(bool hatUpdate, bool hatBeschreibung, bool hatFortschritt = false)
    {
        IstMain = hatUpdate;
        IstMaximum = hatBeschreibung;
        IstEndlos = hatFortschritt;
    }

    public bool IstMain { get; }

    public bool IstMaximum { get; }

    public bool IstEndlos { get; }
}
