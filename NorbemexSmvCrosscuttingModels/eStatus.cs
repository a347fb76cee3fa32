/*
 * Statuses are numbered implicitly from 0, so inserting or reordering members changes the integer
 * of every later status.
 */
namespace Norbemex.Smv.Crosscutting.Models
{
    public enum eStatus
    {
        None,
        Erstellt,
        Versendet,
        VerarbeitungErfolg,
        VerarbeitungFehler,
        Storniert,
        NeueMeldung,
        MeldungVersichert,
        MeldungNichtVersichert,
        MeldungWechsel,
        MeldungVerzug,
        MeldungBegleichung,
        Import
    }
}
