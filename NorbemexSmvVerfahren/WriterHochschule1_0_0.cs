/*
 * Writes a SendungHochschule as an HSTOKV XML file using the inherited writer settings. The output
 * has a root element declaring the namespace prefixes, a SendungHeaderHSTOKV with its Vorlaufsatz,
 * and a Sendungs_Body with one Meldung_Hochschulen per record. Within each record the order is
 * version, Kommunikationsdaten, Angaben_Student with nested Anschrift, then the Meldegrund
 * element, matching the order in which the HSTOKV reader parses. Writing also stamps the fixed
 * version constants onto the passed sendung and onto each meldung.
 */
using Norbemex.Smv.Crosscutting.Models;
using System;
using System.Collections.Generic;
using System.Xml;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal class WriterHochschule1_0_0 : WriterHochschuleBase
    {
        private const string NS_HSTOKV = "http://www.gkv-datenaustausch.de/XMLSchema/HSTOKV/1.0";
        private const string NS_XSI = "http://www.w3.org/2001/XMLSchema-instance";
        private const string NS_HS = "http://www.gkv-datenaustausch.de/XMLSchema/Meldung_Hochschulen/01";
        private const string NS_BASIS = "http://www.gkv-datenaustausch.de/Grundsaetze_Technik/XML/Basistypen";
        /// <summary>
        /// Not a namespace but the xsi:schemaLocation value: a namespace and a schema file name
        /// separated by a space.
        /// </summary>
        private const string NS_XSD = "http://www.gkv-datenaustausch.de/XMLSchema/HSTOKV/1.0 HS_Header_HSTOKV.xsd";
        /// <summary>
        /// Each version constant is both written into the file and copied onto the model objects.
        /// </summary>
        private const string VERSION_HSTOKV = "1.0.0";
        private const string VERSION_SENDUNG_HEADER = "1.0.0";
        private const string VERSION_MELDUNG = "1.0.0";

        public override void Write(string fullFileName, SendungHochschule sendung)
        {            
            // Disposing the XmlWriter closes any elements still open and flushes the file.
            using (XmlWriter xmlWriter = XmlWriter.Create(fullFileName, xmlSettings))
            {
                xmlWriter.WriteStartDocument();

                WriteRoot(xmlWriter, sendung);
            }
        }

        internal void WriteRoot(XmlWriter writer, SendungHochschule sendung)
        {
            //gib nur die minimale Anzahl an Namespaces aus
            writer.WriteStartElement("ns1", Xml_HSTOKV_Sendung, NS_HSTOKV);
            // Declaring the xsi, HS and tns prefixes on the root lets the writer reuse them for
            // every later element in those namespaces instead of repeating xmlns attributes.
            writer.WriteAttributeString("xmlns", "xsi", null, NS_XSI);
            writer.WriteAttributeString("xmlns", "HS", null, NS_HS);
            writer.WriteAttributeString("xmlns", "tns", null, NS_BASIS);
            // The root version is an unqualified attribute, unlike the record version, which is
            // written as a child element.
            writer.WriteAttributeString(XmlVersionsnummer, VERSION_HSTOKV);
            writer.WriteAttributeString("xsi", "schemaLocation", null, NS_XSD);

            // The body follows the header.
            WriteSendungsHeader(writer, sendung); //Pflicht laut xsd
            WriteBody(writer, sendung.MeldungenAsEnumerable);
            
            writer.WriteEndElement(); //root     
        }

        internal void WriteSendungsHeader(XmlWriter writer, SendungHochschule sendung)
        {
            // Mutates the caller's object so it reports the versions actually written.
            sendung.VersionSendungHeader = VERSION_SENDUNG_HEADER;
            sendung.VersionHsToKv = VERSION_HSTOKV;
            writer.WriteStartElement("SendungHeaderHSTOKV", NS_HSTOKV);
            writer.WriteAttributeString(XmlVersionsnummer, VERSION_SENDUNG_HEADER);
            writer.WriteStartElement("Vorlaufsatz", NS_HSTOKV);
            WriteElementIfNotNull(writer, "Absendernummer", NS_HSTOKV, sendung.Hochschulnummer);
            WriteElementIfNotNull(writer, "Empfaengernummer", NS_HSTOKV, sendung.Dav);
            // Seconds precision with no fractional part or time-zone offset.
            WriteElementIfNotNull(writer, "Datum_Erstellung", NS_HSTOKV, sendung.Zeitpunkt.ToString("yyyy-MM-ddTHH:mm:ss"));
            WriteElementIfNotNull(writer, "Dateifolgenummer", NS_HSTOKV, sendung.DateifolgenummerAsString);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Enumerates the sequence exactly once; a lazy sequence is consumed while its records are
        /// written, and a null sequence makes foreach throw NullReferenceException.
        /// </summary>
        private void WriteBody(XmlWriter writer, IEnumerable<MeldungHochschule> meldungen)
        {
            writer.WriteStartElement("Sendungs_Body", NS_HSTOKV);
            foreach (var meldung in meldungen)
            {
                WriteMeldung(writer, meldung); 
            }
            writer.WriteEndElement(); //SendungsBody
        }

        internal void WriteMeldung(XmlWriter writer, MeldungHochschule meldung)
        {
            // The record version is stamped on the model and written as the record's first child
            // element, where the reader expects it.
            meldung.Version = VERSION_MELDUNG;
            writer.WriteStartElement("Meldung_Hochschulen", NS_HS);
            WriteElementIfNotNull(writer, XmlVersionsnummer, NS_HS, VERSION_MELDUNG);

            WriteKommunikationsdaten(writer, meldung);

            WriteStudent(writer, meldung);

            WriteMeldegrund(writer, meldung);

            writer.WriteEndElement();
        }

        private void WriteKommunikationsdaten(XmlWriter writer, MeldungHochschule meldung)
        {
            writer.WriteStartElement("Kommunikationsdaten", NS_HS);
            WriteElementIfNotNull(writer, "Datum_Erstellung", NS_BASIS, meldung.Zeitpunkt.ToString("yyyy-MM-ddTHH:mm:ss"));
            WriteElementIfNotNull(writer, "Betriebsnummer_Krankenkasse", NS_BASIS, meldung.Krankenkasse);
            WriteElementIfNotNull(writer, "Absendernummer_Hochschule", NS_BASIS, meldung.Hochschulnummer);
            WriteElementIfNotNull(writer, "Datensatz_ID", NS_BASIS, meldung.DatensatzId);
            // Stornierung appears only for cancellations; its flag is always the fixed value J,
            // followed by the original record ID.
            if (meldung.IstStorno)
            {
                writer.WriteStartElement("Stornierung", NS_BASIS);
                WriteElementIfNotNull(writer, "Stornokennzeichen", NS_BASIS, "J");
                WriteElementIfNotNull(writer, "Datensatz_ID_Ursprungsmeldung", NS_BASIS, meldung.StornoDatensatzId);
                writer.WriteEndElement();//Stornierung
            }
            
            writer.WriteEndElement();//Kommunikationsdaten
        }

        private void WriteStudent(XmlWriter writer, MeldungHochschule meldung)
        {
            // The readers match these children by name, so their order here matters for the schema
            // rather than for parsing.
            writer.WriteStartElement("Angaben_Student", NS_HS);
            
            WriteElementIfNotNull(writer, "Familienname", NS_BASIS, meldung.Nachname);
            WriteElementIfNotNull(writer, "Vorname", NS_BASIS, meldung.Vorname);
            WriteElementIfNotNull(writer, "Vorsatzwort", NS_BASIS, meldung.Vorsatzwort);
            WriteElementIfNotNull(writer, "Namenszusatz", NS_BASIS, meldung.Namenszusatz);
            WriteElementIfNotNull(writer, "Geschlecht", NS_BASIS, meldung.Geschlecht);
            WriteElementIfNotNull(writer, "Geburtsdatum", NS_BASIS, meldung.Geburtsdatum);
            WriteElementIfNotNull(writer, "KVNR", NS_BASIS, meldung.Kvnr);

            // The address is nested last inside Angaben_Student and qualified with NS_BASIS; the
            // readers step into this wrapper.
            WriteAnschrift(writer, meldung);
            writer.WriteEndElement();
        }

        private void WriteAnschrift(XmlWriter writer, MeldungHochschule meldung)
        {
            writer.WriteStartElement("Anschrift", NS_BASIS);
            WriteElementIfNotNull(writer, "Strasse", NS_BASIS, meldung.Strasse);
            WriteElementIfNotNull(writer, "Hausnummer", NS_BASIS, meldung.Hausnummer);
            WriteElementIfNotNull(writer, "Adresszusatz", NS_BASIS, meldung.Adresszusatz);
            WriteElementIfNotNull(writer, "Postleitzahl", NS_BASIS, meldung.Plz);
            WriteElementIfNotNull(writer, "Wohnort", NS_BASIS, meldung.Wohnort);
            writer.WriteEndElement();
        }

        private void WriteMeldegrund(XmlWriter writer, MeldungHochschule meldung)
        {
            // Only BeginnStudium writes Meldegrund_20; every other value, EndeStudium included,
            // writes Meldegrund_30 with DatumSemester as Ende_des_Semesters and DatumTag as
            // Tag_der_Exmatrikulation.
            if (meldung.Meldegrund == eMeldegrund.BeginnStudium)
            {
                writer.WriteStartElement("Meldegrund_20_Beginn_des_Studiums", NS_HS);
                WriteElementIfNotNull(writer, "Beginn_des_Semesters", NS_HS, meldung.DatumSemester);
                WriteElementIfNotNull(writer, "Tag_der_Einschreibung", NS_HS, meldung.DatumTag);
            }
            else
            {
                writer.WriteStartElement("Meldegrund_30_Ende_des_Studiums", NS_HS);
                WriteElementIfNotNull(writer, "Ende_des_Semesters", NS_HS, meldung.DatumSemester);
                WriteElementIfNotNull(writer, "Tag_der_Exmatrikulation", NS_HS, meldung.DatumTag);
            }
            // Closes whichever reason element was opened above.
            writer.WriteEndElement();
        }
    }
}
