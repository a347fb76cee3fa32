/*
 * Reads an HSTOKV XML file into a SendungHochschule. The header is read right away through one
 * XmlReader. The Meldung_Hochschulen records come from a lazy iterator that opens its own reader
 * over the same path. Each record is parsed in a fixed forward-only order: version,
 * Kommunikationsdaten, Angaben_Student, then the Meldegrund element, so the helpers share one
 * reader and must be called in that sequence. Student fields are collected in a Student object and
 * also copied onto the flat fields of the MeldungHochschule.
 */
using Norbemex.Smv.Crosscutting.Models;
using System;
using System.Collections.Generic;
using System.Xml;
using UI.EF;


namespace Norbemex.Smv.Verfahren
{
    internal class ReaderHochschule1_0_0:ReaderHochschuleBase
    {
        /// <summary>
        /// NS_HSTOKV qualifies the envelope and header elements, NS_HS the record-level elements,
        /// and NS_BASIS the basic-type elements such as names, address and communication data.
        /// </summary>
        private const string NS_HSTOKV = "http://www.gkv-datenaustausch.de/XMLSchema/HSTOKV/1.0";
        private const string NS_HS = "http://www.gkv-datenaustausch.de/XMLSchema/Meldung_Hochschulen/01";
        private const string NS_BASIS = "http://www.gkv-datenaustausch.de/Grundsaetze_Technik/XML/Basistypen";
        const string schema_basis = @"Ressourcen\Basistypen.xsd";
        const string schema_Header_hs = @"Ressourcen\HS_Header_HSTOKV.xsd";
        const string schema_meldung_hs = @"Ressourcen\Meldung_Hochschulen.xsd";
        


        /// <summary>
        /// XmlSchemaSet.Add loads and parses each XSD immediately, so a missing or malformed file
        /// under Ressourcen makes construction throw.
        /// </summary>
        internal ReaderHochschule1_0_0()
        {
            xmlSettings.Schemas.Add(null, schema_basis);
            xmlSettings.Schemas.Add(null, schema_Header_hs);
            xmlSettings.Schemas.Add(null, schema_meldung_hs);
        }

        /// <summary>
        /// Returns once the header is read, and the first reader is disposed at that point.
        /// MeldungenAsEnumerable then reopens the file each time it is enumerated. The file must
        /// therefore stay in place until enumeration ends, and enumerating twice parses every
        /// record twice.
        /// </summary>
        public override SendungHochschule Read(string datei)
        {
           
            using (XmlReader reader = XmlReader.Create(datei))
            {
                var sendung = ReadSendungsHeader(reader);
                sendung.MeldungenAsEnumerable = ReadMeldungen(datei);

                return sendung;
            }

        }

        /// <summary>
        /// The reader only moves forward, so these calls follow the element order of the header:
        /// both version attributes, then sender, receiver, creation time and sequence number.
        /// </summary>
        internal SendungHochschule ReadSendungsHeader(XmlReader reader)
        {
            var sendung = new SendungHochschule();
            sendung.VersionHsToKv = ReadAttribute(reader, Xml_HSTOKV_Sendung, XmlVersionsnummer, NS_HSTOKV);

            sendung.VersionSendungHeader = ReadAttribute(reader, Xml_HSTOKV_SendungHeader, XmlVersionsnummer, NS_HSTOKV);
            // The sender number becomes Hochschulnummer and the receiver number becomes Dav; the
            // Krankenkasse reader maps them the other way round.
            sendung.Hochschulnummer = ReadNode(reader, "Absendernummer", NS_HSTOKV);
            sendung.Dav = ReadNode(reader, "Empfaengernummer", NS_HSTOKV);
            sendung.Zeitpunkt = ReadNodeAsDate(reader, "Datum_Erstellung", NS_HSTOKV);
            // Convert.ToInt32 turns null into 0, throws FormatException on non-numeric text and
            // throws OverflowException beyond the Int32 range.
            sendung.Dateifolgenummer = Convert.ToInt32(ReadNode(reader, "Dateifolgenummer", NS_HSTOKV));
            return sendung;
        }

        /// <summary>
        /// Iterator method: nothing runs until enumeration starts, and the using block disposes the
        /// reader when enumeration finishes or the enumerator is disposed early.
        /// </summary>
        internal IEnumerable<MeldungHochschule> ReadMeldungen(string datei)
        {
            using (XmlReader reader = XmlReader.Create(datei))
            {
                // The do-while body runs once before any check, so the file is expected to contain
                // at least one Meldung_Hochschulen element.
                reader.ReadToFollowing("Meldung_Hochschulen", NS_HS);
                do
                {
                    // ReadMeldung leaves the reader somewhere inside or after the current record,
                    // and ReadToFollowing then searches forward for the next start tag; it returns
                    // false at end of file, which ends the loop.
                    var meldung = ReadMeldung(reader);
                    yield return meldung;
                }
                while (reader.ReadToFollowing("Meldung_Hochschulen", NS_HS));
            }
        }

        
        internal MeldungHochschule ReadMeldung(XmlReader reader)
        {
            // The version is read first because it precedes Kommunikationsdaten in the record,
            // even though it is assigned to the meldung only further down.
            string version = ReadNode(reader, XmlVersionsnummer, NS_HS);

            MeldungHochschule meldung = ReadKommunikationsdaten(reader);

            Student student = ReadStudent(reader);
            meldung.Nachname = student.Nachname;
            meldung.Vorname = student.Vorname;
            meldung.Vorsatzwort = student.Vorsatzwort;
            meldung.Namenszusatz = student.Namenszusatz;
            meldung.Geschlecht = student.Geschlecht; 
            meldung.Geburtsdatum = student.Geburtsdatum;
            meldung.Kvnr = student.Kvnr;
            meldung.Strasse = student.Strasse; 
            meldung.Hausnummer = student.Hausnummer;
            meldung.Adresszusatz= student.Adresszusatz;
            meldung.Plz = student.Plz;
            meldung.Wohnort = student.Wohnort;
            // Here the copy runs the other way: the student takes the Krankenkasse number that
            // came from Kommunikationsdaten.
            student.Krankenkasse = meldung.Krankenkasse;
            meldung.Student = student;

                        
            meldung.Version = version;

            // The reason element follows Angaben_Student, so this must run after ReadStudent has
            // left the reader at the end of that element.
            SetMeldegrund(reader, meldung);

            return meldung;
        }

        private void SetMeldegrund(XmlReader reader, MeldungHochschule meldung)
        {
            MoveToNextElement(reader);
            // Meldegrund_20 yields BeginnStudium with the semester start and enrolment day;
            // Meldegrund_30 yields EndeStudium with the semester end and exmatriculation day in
            // the same two fields. Any other element name leaves Meldegrund, DatumSemester and
            // DatumTag at their defaults without an error.
            switch (reader.LocalName)
            {
                case "Meldegrund_20_Beginn_des_Studiums":
                    meldung.Meldegrund = eMeldegrund.BeginnStudium;
                    meldung.DatumSemester = ReadNodeAsDate(reader, "Beginn_des_Semesters", NS_HS);
                    meldung.DatumTag = ReadNodeAsDate(reader, "Tag_der_Einschreibung", NS_HS);
                    break;

                case "Meldegrund_30_Ende_des_Studiums":
                    meldung.Meldegrund = eMeldegrund.EndeStudium;
                    meldung.DatumSemester = ReadNodeAsDate(reader, "Ende_des_Semesters", NS_HS);
                    meldung.DatumTag = ReadNodeAsDate(reader, "Tag_der_Exmatrikulation", NS_HS);
                    break;
            }
        }

        private Student ReadStudent(XmlReader reader)
        {
            var student = new Student();
            // ReadToFollowing advances before it compares names, so calling it while already on
            // Angaben_Student would skip that element; this check keeps the current one.
            if (reader.LocalName!= "Angaben_Student")
            {
                reader.ReadToFollowing("Angaben_Student", NS_HS);
            }
            // Steps off the Angaben_Student start tag so the loop begins at its first child node.
            reader.Read();
            do
            {
                // The loop stops at the first node whose local name is Angaben_Student, normally
                // its end tag; the namespace is not checked there.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case "Familienname":
                            // ReadElementContentAsString throws XmlException when the element is
                            // not in NS_BASIS, and it leaves the reader after the end tag, so no
                            // extra Read is needed.
                            student.Nachname = reader.ReadElementContentAsString("Familienname", NS_BASIS);
                            break;
                        case "Vorname":
                            student.Vorname = reader.ReadElementContentAsString("Vorname", NS_BASIS);
                            break;
                        case "Geschlecht":
                            student.Geschlecht = reader.ReadElementContentAsString("Geschlecht", NS_BASIS);
                            break;
                        case "Geburtsdatum":
                            // Text that does not parse as a date makes this call throw.
                            student.Geburtsdatum = reader.ReadElementContentAsDateTime("Geburtsdatum", NS_BASIS);
                            break;
                        case "KVNR":
                            student.Kvnr = reader.ReadElementContentAsString("KVNR", NS_BASIS);
                            break;
                        case "Vorsatzwort":
                            student.Vorsatzwort = reader.ReadElementContentAsString("Vorsatzwort", NS_BASIS);
                            break;
                        case "Namenszusatz":
                            student.Namenszusatz = reader.ReadElementContentAsString("Namenszusatz", NS_BASIS);
                            break;
                        case "Strasse":
                            student.Strasse = reader.ReadElementContentAsString("Strasse", NS_BASIS);
                            break;
                        case "Hausnummer":
                            student.Hausnummer = reader.ReadElementContentAsString("Hausnummer", NS_BASIS);
                            break;
                        case "Adresszusatz":
                            student.Adresszusatz = reader.ReadElementContentAsString("Adresszusatz", NS_BASIS);
                            break;
                        case "Postleitzahl":
                            student.Plz = reader.ReadElementContentAsString("Postleitzahl", NS_BASIS);
                            break;
                        case "Wohnort":
                            student.Wohnort = reader.ReadElementContentAsString("Wohnort", NS_BASIS);
                            break;
                        // Reading into the Anschrift wrapper lets its child elements be matched by
                        // the cases above as if they were direct children of Angaben_Student.
                        case "Anschrift":         
                            reader.Read();
                            break;
                        // Any other element is stepped over node by node.
                        default:
                            reader.Read();
                            break;
                    }                    
                }   
                else
                {
                    // Whitespace, text and end tags, such as the one closing Anschrift, are
                    // advanced one node at a time.
                    reader.Read();
                }                                         
            }
            while (reader.LocalName != "Angaben_Student");            
            return student;
        }

        /// <summary>
        /// Fills a new MeldungHochschule with the four communication fields in file order, then
        /// detects an optional cancellation block.
        /// </summary>
        private MeldungHochschule ReadKommunikationsdaten(XmlReader reader)
        {
            MeldungHochschule meldung = new MeldungHochschule();
            
            meldung.Zeitpunkt = ReadNodeAsDate(reader, "Datum_Erstellung", NS_BASIS);
            meldung.Krankenkasse = ReadNode(reader, "Betriebsnummer_Krankenkasse", NS_BASIS);
            meldung.Hochschulnummer = ReadNode(reader, "Absendernummer_Hochschule", NS_BASIS);
            meldung.DatensatzId = ReadNode(reader, "Datensatz_ID", NS_BASIS);

            // If the next element is not Stornierung, the reader stays on it, which is why
            // ReadStudent accepts already standing on Angaben_Student. Only the presence of
            // Stornierung sets IstStorno; the Stornokennzeichen value itself is not stored.
            MoveToNextElement(reader);
            if (reader.LocalName.Equals("Stornierung"))
            {
                meldung.IstStorno = true;
                meldung.StornoDatensatzId = ReadNode(reader, "Datensatz_ID_Ursprungsmeldung", NS_BASIS); ;
            }

            return meldung;
        }

    }
}
