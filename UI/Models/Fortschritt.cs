namespace UI.Models;

/// <summary>
/// Progress reported to DialogFortschritt: the main or the sub bar, a maximum or a value, or the
/// endless bar.
/// </summary>
public class Fortschritt
{
    public Fortschritt(bool istMain, bool istMaximum, bool istEndlos = false)
    {
        IstMain = istMain;
        IstMaximum = istMaximum;
        IstEndlos = istEndlos;
    }

    public bool IstMain { get; }

    public bool IstMaximum { get; }

    public bool IstEndlos { get; }
}
