/*
 * Report reasons with explicit numeric codes, so integer casts yield these codes, not declaration
 * positions.
 */
namespace Norbemex.Smv.Crosscutting.Models
{
    public enum eMeldegrund
    {
        None = 0,
        BeginnStudium = 20,           // 20
        EndeStudium = 30,             // 30
        /// <summary>
        /// Declared after 20 and 30 but valued 10.
        /// </summary>
        Versicherungsstatus = 10,     // 10
        VersicherungsstatusNichtVersichert = 99,
        Krankenkassenwechsel = 11,    // 11
        ZahlungsverzugLiegtVor = 12,  // 12
        ZahlungsverzugLiegtNichtVor = 13 // 13
    }
}
