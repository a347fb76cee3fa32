/*
 * View choices; Alle comes first and is therefore the default value 0.
 */
namespace Norbemex.Smv.Crosscutting.Models
{
    public enum eViews
    {
        Alle,
        Neu,
        Versicherungsstatus,
        Wechsel,
        Verzug,
        Begleichung,
        Versand
    }
}
