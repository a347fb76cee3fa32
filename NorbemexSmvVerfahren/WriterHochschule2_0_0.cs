/*
 * Writes a version 2.0.0 Hochschule shipment as XML: a root with namespace declarations, a header
 * with the Vorlaufsatz, and a body with one Meldung per report. Element nesting and order mirror
 * what ReaderHochschule2_0_0 reads back with its forward-only reader. Writing stamps the version
 * and procedure constants onto the shipment and each report, so the objects passed in are changed.
 * Reports are taken from MeldungenAsEnumerable while writing, so a lazily read sequence is
 * enumerated here.
 */
using System.Collections.Generic;
using System.Xml;
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal class WriterHochschule2_0_0 : WriterHochschuleBase
    {
        const string NS_HSTOKV = "http://www.gkv-datenaustausch.de/XMLSchema/HS_Header_HSTOKV_V2_0_0/2.0";
        const string NS_XSI = "http://www.w3.org/2001/XMLSchema-instance";
        const string NS_HS = "http://www.gkv-datenaustausch.de/XMLSchema/Meldung_Hochschulen/2.0";
        const string NS_BASIS = "http://www.gkv-datenaustausch.de/Grundsaetze_Technik/XML/Basistypen";
        /// <summary>
        /// Used as the xsi:schemaLocation value: a namespace URI and a schema file name separated
        /// by a space, the pair form that attribute requires.
        /// </summary>
        const string NS_XSD = "http://www.gkv-datenaustausch.de/XMLSchema/HS_Header_HSTOKV_V2_0_0/2.0 HS_Header_HSTOKV_V2_0_0.xsd";
        
        const string VERSION_HSTOKV = "2.0.0";
        const string VERSION_SENDUNG_HEADER = "2.0.0";
        const string VERSION_MELDUNG = "2.0.0";
        const string VERFAHRENS_MERKMAL = "SMV";

        /// <summary>
        /// xmlSettings comes from WriterHochschuleBase. Disposing the writer at the end of the
        /// using block flushes and closes the output file.
        /// </summary>
        public override void Write(string fullFileName, SendungHochschule sendung)
        {
            using (XmlWriter writer = XmlWriter.Create(fullFileName, xmlSettings))
            {
                writer.WriteStartDocument();
                WriteRoot(writer, sendung);
            }
        }

        private void WriteRoot(XmlWriter writer, SendungHochschule sendung)
        {
            // The root uses the explicit prefix ns1. The xmlns attributes declare prefixes for
            // xsi, the report namespace and the base types, so nested elements in those namespaces
            // reuse those prefixes instead of declaring their own.
            writer.WriteStartElement("ns1", Xml_HSTOKV_Sendung, NS_HSTOKV);
            writer.WriteAttributeString("xmlns", Xml_XSI ,null, NS_XSI);
            writer.WriteAttributeString("xmlns", Xml_HS, null, NS_HS);
            writer.WriteAttributeString("xmlns", Xml_Tns, null, NS_BASIS);

            writer.WriteAttributeString(XmlVersionsnummer, VERSION_HSTOKV);            
            writer.WriteAttributeString(Xml_XSI, Xml_SchemaLocation, null, NS_XSD);

            WriteSendungsHeader(writer, sendung);
            WriteBody(writer, sendung.MeldungenAsEnumerable);

            writer.WriteEndElement();
        }
        
        /// <summary>
        /// Overwrites the version and procedure fields on the passed shipment, so afterwards the
        /// object holds exactly the constants that went into the file. Fields go into Vorlaufsatz
        /// in the order ReadSendungsHeader requests them from its forward-only reader.
        /// </summary>
        private void WriteSendungsHeader(XmlWriter writer, SendungHochschule sendung)
        {
            sendung.VersionSendungHeader = VERSION_SENDUNG_HEADER;
            sendung.VersionHsToKv = VERSION_HSTOKV;
            sendung.VerfahrensMerkmal = VERFAHRENS_MERKMAL;

            writer.WriteStartElement(Xml_HSTOKV_SendungHeader, NS_HSTOKV);
            writer.WriteAttributeString(XmlVersionsnummer, VERSION_SENDUNG_HEADER);
            writer.WriteStartElement(Xml_HSTOKV_Vorlaufsatz, NS_HSTOKV);

            WriteElementIfNotNull(writer, Xml_HSTOKV_Verfahrensmerkmal, NS_HSTOKV, VERFAHRENS_MERKMAL);
            WriteElementIfNotNull(writer, "Absendernummer", NS_HSTOKV, sendung.Hochschulnummer);
            WriteElementIfNotNull(writer, "Empfaengernummer", NS_HSTOKV, sendung.Dav);
            // Fixed pattern: four-digit year, T separator and seconds, with no fraction or time
            // zone.
            WriteElementIfNotNull(writer, Xml_HSTOKV_Datum_Erstellung, NS_HSTOKV, sendung.Zeitpunkt.ToString("yyyy-MM-ddTHH:mm:ss"));
            WriteElementIfNotNull(writer, Xml_HSTOKV_Dateifolgenummer, NS_HSTOKV, sendung.DateifolgenummerAsString);

            // Closes Vorlaufsatz, then SendungHeader.
            writer.WriteEndElement(); 
            writer.WriteEndElement();
        }
        
        /// <summary>
        /// Reports are written as the sequence yields them, between the body's start and end tags,
        /// without first being collected into a list.
        /// </summary>
        private void WriteBody(XmlWriter writer, IEnumerable<MeldungHochschule> meldungen)
        {
            writer.WriteStartElement(Xml_HSTOKV_SendungBody, NS_HSTOKV);            

            foreach (MeldungHochschule meldung in meldungen)
            {
                WriteMeldung(writer, meldung);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Stamps the report version; the three parts are written in the order ReadMeldung reads
        /// them.
        /// </summary>
        private void WriteMeldung(XmlWriter writer, MeldungHochschule meldung)
        {            
            meldung.Version = VERSION_MELDUNG;

            writer.WriteStartElement(Xml_HS_Meldung, NS_HS);
            writer.WriteAttributeString(XmlVersionsnummer, VERSION_MELDUNG);

            WriteKommunikationsdaten(writer, meldung);
            WriteStudent(writer, meldung);
            WriteMeldegrund(writer, meldung);

            writer.WriteEndElement();
        }

        private void WriteKommunikationsdaten(XmlWriter writer, MeldungHochschule meldung)
        {
            writer.WriteStartElement(Xml_KV_Kommunikationsdaten, NS_HS);

            WriteElementIfNotNull(writer, Xml_Basis_Datum_Erstellung, NS_BASIS, meldung.Zeitpunkt.ToString("yyyy-MM-ddTHH:mm:ss"));
            WriteElementIfNotNull(writer, Xml_Basis_Krankenkasse, NS_BASIS, meldung.Krankenkasse);
            WriteElementIfNotNull(writer, "Absendernummer_Hochschule", NS_BASIS, meldung.Hochschulnummer);
            WriteElementIfNotNull(writer, Xml_Basis_Datensatz_ID, NS_BASIS, meldung.DatensatzId);
            // Stornierung follows the record ID directly, where the reader checks for it. The
            // cancellation flag is always the literal J.
            if (meldung.IstStorno)
            {
                writer.WriteStartElement(Xml_Basis_Stornierung, NS_BASIS);
                WriteElementIfNotNull(writer, Xml_HS_Stornokennzeichen, NS_BASIS, "J");
                WriteElementIfNotNull(writer, Xml_Basis_Storno_Datensatz_ID, NS_BASIS, meldung.StornoDatensatzId);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Name and birth data are followed by Angaben_Identifikation, which holds either the Kvnr
        /// or the address, never both. A Kvnr that is not null, empty or whitespace wins, and the
        /// address fields are then not written even if set.
        /// </summary>
        private void WriteStudent(XmlWriter writer, MeldungHochschule meldung)
        {
            writer.WriteStartElement(Xml_HS_Student, NS_HS);
            WriteElementIfNotNull(writer, Xml_Basis_Familienname, NS_BASIS, meldung.Nachname);
            WriteElementIfNotNull(writer, Xml_Basis_Vorname, NS_BASIS, meldung.Vorname);
            WriteElementIfNotNull(writer, Xml_Basis_Vorsatzwort, NS_BASIS, meldung.Vorsatzwort);
            WriteElementIfNotNull(writer, Xml_Basis_Namenszusatz, NS_BASIS, meldung.Namenszusatz);            
            WriteElementIfNotNull(writer, Xml_Basis_Geburtsdatum, NS_BASIS, meldung.Geburtsdatum);

            writer.WriteStartElement(Xml_HSTOKV_Angaben_Identifikation, NS_BASIS);
            
            if (!string.IsNullOrWhiteSpace(meldung.Kvnr))
            {
                WriteElementIfNotNull(writer, Xml_Basis_Kvnr, NS_BASIS, meldung.Kvnr);
            }
            else
            {
                WriteAnschrift(writer, meldung);
            }

            // Closes Angaben_Identifikation, then Student.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        
        /// <summary>
        /// Wraps the address parts in Anschrift, which the reader steps into to reach them.
        /// </summary>
        private void WriteAnschrift(XmlWriter writer, MeldungHochschule meldung)
        {           
            writer.WriteStartElement(Xml_HS_Struktur_Anschrift, NS_BASIS);
            WriteElementIfNotNull(writer, Xml_Basis_Struktur_Strasse, NS_BASIS, meldung.Strasse);
            WriteElementIfNotNull(writer, Xml_Basis_Struktur_Hausnummer, NS_BASIS, meldung.Hausnummer);
            WriteElementIfNotNull(writer, Xml_Basis_Struktur_Adresszusatz, NS_BASIS, meldung.Adresszusatz);
            WriteElementIfNotNull(writer, Xml_Basis_Postleitzahl, NS_BASIS, meldung.Plz);
            WriteElementIfNotNull(writer, Xml_Basis_Wohnort, NS_BASIS, meldung.Wohnort);
            writer.WriteEndElement();
        }
        
        /// <summary>
        /// Only BeginnStudium produces Meldegrund20. Every other reason, including the enum
        /// default, is written as Meldegrund30 with end-of-semester data.
        /// </summary>
        private void WriteMeldegrund(XmlWriter writer, MeldungHochschule meldung)
        {
            if (meldung.Meldegrund == eMeldegrund.BeginnStudium)
            {
                writer.WriteStartElement(Xml_HS_Meldegrund20, NS_HS);
                WriteElementIfNotNull(writer, Xml_HS_DatumBeginnSemester, NS_HS, meldung.DatumSemester);
                WriteElementIfNotNull(writer, Xml_HS_DatumTagDerEinschreibung, NS_HS, meldung.DatumTag);
            }
            else
            {
                writer.WriteStartElement(Xml_HS_Meldegrund30, NS_HS);
                WriteElementIfNotNull(writer, Xml_HS_DatumEndeSemester, NS_HS, meldung.DatumSemester);
                if (meldung.DatumTag != meldung.DatumSemester)
                {
                    WriteElementIfNotNull(writer, Xml_HS_DatumTagDerExmatrikulation, NS_HS, meldung.DatumTag);
                }
            }

            writer.WriteEndElement();
        }
    }
}
