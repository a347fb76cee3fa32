using Norbemex.Smv.Crosscutting.Models;

namespace UI.Models;

/// <summary>
/// The filter fields of the lists. Empty texts, null and the None members mean "no filter";
/// StudentenRepository sets IstGefiltert when it applies any field.
/// </summary>
public class Filter
{
    public string? Vorname { get; set; }

    public string? Nachname { get; set; }

    public string? Kvnr { get; set; }

    public string? Krankenkasse { get; set; }

    public eMeldegrund? Meldegrund { get; set; }

    public DateTime? Zeitpunkt { get; set; }

    public eStatus Status { get; set; }

    public bool? IstStorniert { get; set; }

    public bool? IstImmatrikuliert { get; set; }

    public bool? IstExmatrikuliert { get; set; }

    public bool? IstVersichert { get; set; }

    public eKategorie Kategorie { get; set; }

    public bool IstGefiltert { get; set; }

    public void Reset()
    {
        Vorname = Nachname = Kvnr = Krankenkasse = null;
        Meldegrund = null;
        Zeitpunkt = null;
        Status = eStatus.None;
        IstStorniert = IstImmatrikuliert = IstExmatrikuliert = IstVersichert = null;
        Kategorie = eKategorie.None;
        IstGefiltert = false;
    }
}
