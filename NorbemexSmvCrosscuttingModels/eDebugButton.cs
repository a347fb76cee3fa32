namespace Norbemex.Smv.Crosscutting.Models
{
    /// <summary>
    /// Diese Enumeration dient ausschließlich der Visualisierung bzw. Entwicklungsunterstützung.
    /// Sie ist NICHT Bestandteil des DEUEV-/SMV-Datenaustauschformats und darf daher
    /// nicht als fachlicher Meldegrund oder Kommunikationsstatus interpretiert werden.
    /// </summary>
    public enum eDebugButton
    {
        /// <summary>
        /// None is implicitly 0. Each action is followed by its Storno at the next value, e.g. 2
        /// and 3. The Ergebnis buttons 12 to 14 have no Storno.
        /// </summary>
        None,

        VersicherungLiegtVorOhneKvnr = 1,
        VersicherungLiegtVor = 2,
        VersicherungLiegtVorStorno = 3,

        VersicherungLiegtNichtVor = 4,
        VersicherungLiegtNichtVorStorno = 5,

        Krankenkassenwechsel = 6,
        KrankenkassenwechselStorno = 7,

        Zahlungsverzug = 8,
        ZahlungsverzugStorno = 9,

        Begleichung = 10,
        BegleichungStorno = 11,

        ErgebnisWeiterleitung = 12,
        ErgebnisParserfehler = 13,
        ErgebnisFehler = 14
    }
}
