/*
 * Reads a KVTOHS XML file into a SendungKrankenkasse. After the header, the first child element of
 * Sendungs_Body decides the content. For Verfahren, the Meldung_Krankenkassen records come lazily
 * from a fresh reader over the same path. For any other element, a Verarbeitungsergebnis is parsed
 * from the current reader. The path given to Read is kept in a field because ReadBody needs it, so
 * Read must run before ReadBody. Each record is parsed in the order version, Kommunikationsdaten,
 * Angaben_Student, then the reason.
 */
using Norbemex.Smv.Crosscutting.Models;
using System;
using System.Collections.Generic;
using System.Xml;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal class ReaderKrankenkasse1_0_0 : ReaderKrankenkasseBase
    {
        /// <summary>
        /// NS_KVTOHS qualifies envelope and result elements, NS_KV the record-level elements, and
        /// NS_BASIS the basic-type elements.
        /// </summary>
        private const string NS_KVTOHS = "http://www.gkv-datenaustausch.de/XMLSchema/KVTOHS/01";
        private const string NS_KV = "http://www.gkv-datenaustausch.de/XMLSchema/Meldung_Krankenkassen/01";
        private const string NS_BASIS = "http://www.gkv-datenaustausch.de/Grundsaetze_Technik/XML/Basistypen";
        private const string schema_basis = @"Ressourcen\Basistypen.xsd";
        private const string schema_Header_kv = @"Ressourcen\KV_Header_KVTOHS.xsd";
        private const string schema_meldung_kv = @"Ressourcen\Meldung_Krankenkassen.xsd";
        /// <summary>
        /// Set by Read and used by ReadBody; it holds the most recent path on this instance, so
        /// ReadBody called without Read uses a stale or null path.
        /// </summary>
        private string datei;

        /// <summary>
        /// Each Add loads and parses its XSD immediately, so a missing or malformed file makes
        /// construction throw.
        /// </summary>
        internal ReaderKrankenkasse1_0_0() : base()
        {
            xmlSettings.Schemas.Add(null, schema_basis);
            xmlSettings.Schemas.Add(null, schema_Header_kv);
            xmlSettings.Schemas.Add(null, schema_meldung_kv);
        }

        /// <summary>
        /// Returns with either MeldungenAsEnumerable or Verarbeitungsergebnis set by ReadBody. The
        /// reader opened here is disposed on return, and any records are read later from the file
        /// by the lazy sequence.
        /// </summary>
        public override SendungKrankenkasse Read(string datei)
        {
            // ReadBody hands this path to ReadMeldungen, which keeps it for the later enumeration.
            this.datei = datei;
            using (XmlReader reader = XmlReader.Create(datei))
            {
                var sendung = ReadSendungsHeader(reader);
                ReadBody(sendung, reader);
                return sendung;
            }
                
        }

        internal SendungKrankenkasse ReadSendungsHeader(XmlReader reader)
        {
            var sendung = new SendungKrankenkasse();
            sendung.VersionKvToHs = ReadAttribute(reader, Xml_KVTOHS_Sendung, XmlVersionsnummer, NS_KVTOHS);
          
            sendung.VersionSendungHeader = ReadAttribute(reader, Xml_KVTOHS_SendungHeader, XmlVersionsnummer, NS_KVTOHS);
            // The sender number becomes Dav and the receiver number becomes Hochschulnummer, the
            // mirror image of the university header reader.
            sendung.Dav = ReadNode(reader, "Absendernummer", NS_KVTOHS);
            sendung.Hochschulnummer = ReadNode(reader, "Empfaengernummer", NS_KVTOHS);
            sendung.Zeitpunkt = ReadNodeAsDate(reader, "Datum_Erstellung", NS_KVTOHS);
            // Convert.ToInt32 turns null into 0, throws FormatException on non-numeric text and
            // throws OverflowException beyond the Int32 range.
            sendung.Dateifolgenummer = Convert.ToInt32(ReadNode(reader, "Dateifolgenummer", NS_KVTOHS));
            return sendung;
        }

        /// <summary>
        /// Jumps to Sendungs_Body and then to its first child element, whose name chooses between
        /// records and a processing result.
        /// </summary>
        internal void ReadBody(SendungKrankenkasse sendung, XmlReader reader)
        {
            reader.ReadToFollowing("Sendungs_Body", NS_KVTOHS);
            MoveToNextElement(reader);
            // Only the exact local name Verfahren selects records; every other first child,
            // whatever its name, is treated as a result. ReadMeldungen receives the stored field
            // here, not a parameter.
            if (reader.LocalName.Equals("Verfahren"))
            {
                sendung.MeldungenAsEnumerable = ReadMeldungen(datei);
            }
            else
            {
                sendung.Verarbeitungsergebnis = ReadErgebnis(reader);
            }
        }

        /// <summary>
        /// Iterator: the file is opened only on enumeration, and the do-while reads one record
        /// before checking, so at least one Meldung_Krankenkassen element is expected.
        /// </summary>
        internal IEnumerable<MeldungKrankenkasse> ReadMeldungen(string datei)
        {
            using (XmlReader reader = XmlReader.Create(datei))
            {
                reader.ReadToFollowing("Meldung_Krankenkassen", NS_KV);
                do
                {
                    var meldung = ReadMeldung(reader);
                    yield return meldung;
                }
                while (reader.ReadToFollowing("Meldung_Krankenkassen", NS_KV));
            }
        }
               


        internal MeldungKrankenkasse ReadMeldung(XmlReader reader)
        {
            // The version precedes Kommunikationsdaten in the record, so it is read first and
            // assigned later.
            string version = ReadNode(reader, XmlVersionsnummer, NS_KV);

            MeldungKrankenkasse meldung = ReadKommunikationsdaten(reader);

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
            meldung.Adresszusatz = student.Adresszusatz;
            meldung.Plz = student.Plz;
            meldung.Wohnort = student.Wohnort;
            // The copy runs the other way here: the student takes the Krankenkasse number read
            // from Kommunikationsdaten.
            student.Krankenkasse = meldung.Krankenkasse;            
            meldung.Student = student;

            meldung.Version = version;

            // Runs after ReadStudent because the reason element follows Angaben_Student in the
            // record.
            SetMeldegrund(reader, student, meldung);

            return meldung;
        }

        /// <summary>
        /// A Weiterleitungsbestaetigung leaves IstFehler false and sets DateifolgenummerOriginal.
        /// Otherwise IstFehler is true and the result holds either only the parser text, or the
        /// original sequence number, error number and error text.
        /// </summary>
        internal Verarbeitungsergebnis ReadErgebnis(XmlReader reader)
        {
            Verarbeitungsergebnis ergebnis = new Verarbeitungsergebnis();
            
            ergebnis.Version = ReadAttribute(reader, Xml_KVTOHS_Ergebnis, XmlVersionsnummer, NS_KVTOHS);
            ergebnis.ResponseId = ReadNode(reader, "Response_ID", NS_KVTOHS);

            // Moves on only if the reader is not already on one of the two result elements, so an
            // element already reached is not skipped.
            if (reader.LocalName != "Weiterleitungsbestaetigung" && reader.LocalName != "Fehlermeldungen")
            {
                MoveToNextElement(reader);
            }

            if (reader.LocalName.Equals("Weiterleitungsbestaetigung"))
            {
                ergebnis.DateifolgenummerOriginal = Convert.ToInt32(ReadNode(reader, "Dateifolgenummer_Original", NS_KVTOHS));
            }
            else
            {
                // Every element other than Weiterleitungsbestaetigung lands here, not only
                // Fehlermeldungen; the move steps to its first child element.
                ergebnis.IstFehler = true;
                MoveToNextElement(reader);
                // For Parser_Fehler only Fehlertext is set; DateifolgenummerOriginal and
                // Fehlernummer keep their defaults.
                if (reader.LocalName.Equals("Parser_Fehler"))
                {
                    ergebnis.Fehlertext = ReadNode(reader, "Fehlertext_Parser", NS_KVTOHS);
                }
                else
                {
                    // Convert.ToInt32 turns null into 0 and throws on non-numeric text.
                    ergebnis.DateifolgenummerOriginal = Convert.ToInt32(ReadNode(reader, "Dateifolgenummer_Original", NS_KVTOHS));
                    ergebnis.Fehlernummer = ReadNode(reader, "Fehlernummer", NS_KVTOHS);
                    ergebnis.Fehlertext = ReadNode(reader, "Fehlertext", NS_KVTOHS);
                }
            }            
            return ergebnis;
        }

        /// <summary>
        /// Walks the children of Angaben_Student the same way as the university reader, except that
        /// the birth date goes through the inherited ReadStringAsDate.
        /// </summary>
        private Student ReadStudent(XmlReader reader)
        {
            var student = new Student();
            // ReadToFollowing advances before comparing, so calling it while already on
            // Angaben_Student would skip that element.
            if (reader.LocalName != "Angaben_Student")
            {
                reader.ReadToFollowing("Angaben_Student", NS_KV);
            }
            // Steps off the start tag so the loop begins at the first child node.
            reader.Read();
            do
            {
                // The loop ends at the first node named Angaben_Student, normally its end tag; the
                // namespace is not compared.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case "Familienname":
                            // Throws XmlException if the element is not in NS_BASIS, and it leaves
                            // the reader after the end tag.
                            student.Nachname = reader.ReadElementContentAsString("Familienname", NS_BASIS);
                            break;
                        case "Vorname":
                            student.Vorname = reader.ReadElementContentAsString("Vorname", NS_BASIS);
                            break;
                        case "Geschlecht":
                            student.Geschlecht = reader.ReadElementContentAsString("Geschlecht", NS_BASIS);
                            break;
                        case "Geburtsdatum":
                            student.Geburtsdatum = ReadStringAsDate(reader, "Geburtsdatum", NS_BASIS);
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
                        // Reading into Anschrift lets its children be matched like direct
                        // children; its end tag is later passed by the else branch.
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
                    reader.Read();
                }
            }
            while (reader.LocalName != "Angaben_Student");
            return student;
        }

        /// <summary>
        /// Fills a new MeldungKrankenkasse with the four communication fields in file order, then
        /// checks for a cancellation block.
        /// </summary>
        private MeldungKrankenkasse ReadKommunikationsdaten(XmlReader reader)
        {
            MeldungKrankenkasse meldung = new MeldungKrankenkasse();

            meldung.Zeitpunkt = ReadNodeAsDate(reader, "Datum_Erstellung", NS_BASIS);
            meldung.Krankenkasse = ReadNode(reader, "Betriebsnummer_Krankenkasse", NS_BASIS);
            meldung.Hochschulnummer = ReadNode(reader, "Absendernummer_Hochschule", NS_BASIS);
            meldung.DatensatzId = ReadNode(reader, "Datensatz_ID", NS_BASIS);

            // If the next element is not Stornierung, the reader stays there for ReadStudent. Only
            // the presence of Stornierung sets IstStorno.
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
