/*
 * Holds what Krankenkasse readers share: the abstract Read contract and SetMeldegrund.
 * SetMeldegrund maps the reason element after the student block to an eMeldegrund, an eStatus and
 * a stored value. For the insurance-status reason it writes to both the report and the student.
 * The caller must therefore pass the same Student that is attached to the report.
 */
using System;
using System.Xml;
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal abstract class ReaderKrankenkasseBase : XmlReaderBase
    {
        protected ReaderKrankenkasseBase() : base() { }
        public abstract SendungKrankenkasse Read(string datei);

        /// <summary>
        /// Moves to the reason element and reads its text with ReadElementContentAsString, which
        /// also moves the reader past it. An unknown element name sets nothing: Meldegrund, Status
        /// and MeldegrundWert keep their defaults and the reader stays on that element.
        /// </summary>
        protected void SetMeldegrund(XmlReader reader, Student student, MeldungKrankenkasse meldung)
        {
            MoveToNextElement(reader);
            switch (reader.LocalName)
            {
                case Xml_KV_Meldegrund10:                        
                    meldung.Meldegrund = eMeldegrund.Versicherungsstatus;
                    meldung.MeldegrundWert = reader.ReadElementContentAsString();
                    // Reason 10 compares the text exactly, ordinal and case-sensitive, with
                    // Constant.MELDEGRUND_ISTVERSICHERT. Any other value, including an empty one,
                    // counts as not insured for both the status and the student flag.
                    meldung.Status = meldung.MeldegrundWert.Equals(Constant.MELDEGRUND_ISTVERSICHERT) ? eStatus.MeldungVersichert : eStatus.MeldungNichtVersichert;
                    student.IstVersichert = meldung.MeldegrundWert.Equals(Constant.MELDEGRUND_ISTVERSICHERT);
                    break;
                case Xml_KV_Meldegrund11:
                    meldung.Meldegrund = eMeldegrund.Krankenkassenwechsel;
                    meldung.Status = eStatus.MeldungWechsel;

                    // Reason 11 carries a date. If DateTime.TryParse accepts it under the current
                    // culture, it is reformatted with Constant.DATUM_DE. Otherwise the raw text is
                    // kept, so text that is not a date at all is stored unchanged.
                    var datum = reader.ReadElementContentAsString();                    
                    if (DateTime.TryParse(datum, out DateTime sdatum))
                    {
                        meldung.MeldegrundWert = sdatum.ToString(Constant.DATUM_DE);
                    }
                    else
                    {
                        meldung.MeldegrundWert = datum;
                    }
                    
                    break;
                // Reasons 12 and 13 keep the raw text and differ only in reason and status.
                case Xml_KV_Meldegrund12:                     
                    meldung.Meldegrund = eMeldegrund.ZahlungsverzugLiegtVor;
                    meldung.MeldegrundWert = reader.ReadElementContentAsString();
                    meldung.Status = eStatus.MeldungVerzug;
                    break;
                case Xml_KV_Meldegrund13:                        
                    meldung.Meldegrund = eMeldegrund.ZahlungsverzugLiegtNichtVor;
                    meldung.MeldegrundWert = reader.ReadElementContentAsString();
                    meldung.Status = eStatus.MeldungBegleichung;
                    break;
                default:
                    break;
            }
        }
    }
}
