/*
 * Colour categories; None is 0, Blau to Lila take 1 to 4.
 */
namespace Norbemex.Smv.Crosscutting.Models
{
    public enum eKategorie
    {
        None,
        Blau,
        Rot,
        Gruen,
        Lila
    }

}
