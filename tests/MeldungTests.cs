/*
 * Checks the display text of the two report classes against fixed cases: an insurer report through
 * ToString and a university report through MeldungString. Each case builds one object with a
 * reason and a storno flag and compares the whole string.
 */
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;
using Xunit;

namespace Norbemex.Smv.Tests;

public class MeldungTests
{
    /// <summary>
    /// A storno adds the STORNO prefix; BeginnStudium, a university reason, is expected to give an
    /// empty string for an insurer report.
    /// </summary>
    [Theory]
    [InlineData(eMeldegrund.Versicherungsstatus, "1", false, "10 - Versicherung liegt vor")]
    [InlineData(eMeldegrund.Versicherungsstatus, "2", true, "STORNO 10 - Versicherung liegt nicht vor")]
    [InlineData(eMeldegrund.Krankenkassenwechsel, "2026-10-01", false, "11 - Krankenkassenwechsel zum 2026-10-01")]
    [InlineData(eMeldegrund.ZahlungsverzugLiegtVor, null, false, "12 - Zahlungsverzug")]
    [InlineData(eMeldegrund.ZahlungsverzugLiegtNichtVor, null, false, "13 - Begleichung")]
    [InlineData(eMeldegrund.BeginnStudium, null, true, "")]
    public void MeldungKrankenkasse_ToString(eMeldegrund grund, string? wert, bool storno, string text)
    {
        var meldung = new MeldungKrankenkasse { Meldegrund = grund, MeldegrundWert = wert, IstStorno = storno };
        Assert.Equal(text, meldung.ToString());
    }

    [Theory]
    [InlineData(eMeldegrund.BeginnStudium, true, "STORNO 20 - Einschreibung zum 01.10.2026 am 15.09.2026")]
    [InlineData(eMeldegrund.EndeStudium, false, "30 - Exmatrikulation zum 01.10.2026 am 15.09.2026")]
    [InlineData(eMeldegrund.Versicherungsstatus, true, "")]
    public void MeldungHochschule_MeldungString(eMeldegrund grund, bool storno, string text)
    {
        // The expected texts show DatumSemester after "zum" and DatumTag after "am", each as
        // day.month.year; a report built without a status is expected to start as Erstellt, and
        // the insurer reason Versicherungsstatus gives an empty string here.
        var meldung = new MeldungHochschule { Meldegrund = grund, IstStorno = storno, DatumSemester = new DateTime(2026, 10, 1), DatumTag = new DateTime(2026, 9, 15) };
        Assert.Equal(eStatus.Erstellt, meldung.Status);
        Assert.Equal(text, meldung.MeldungString);
    }
}
