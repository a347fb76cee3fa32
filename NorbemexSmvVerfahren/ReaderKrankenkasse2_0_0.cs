/*
 * Reads a version 2.0.0 Krankenkasse shipment, whose body holds either reports or a processing
 * result. Read stores the path, reads the header at once, and lets ReadBody inspect the first
 * element of the body. Reports are exposed as a lazy sequence that reopens the file through the
 * stored path. A processing result is read immediately from the still-open reader. Each report is
 * parsed through ReadKommunikationsdaten, ReadStudent and the inherited SetMeldegrund on one
 * forward-only reader. Unlike in the Hochschule reader, the communication block is scanned in a
 * loop, so its fields may come in any order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal class ReaderKrankenkasse2_0_0: ReaderKrankenkasseBase
    {
        const string NS_KVTOHS = "http://www.gkv-datenaustausch.de/XMLSchema/KV_Header_KVTOHS_V2_0_0/2.0";
        const string NS_KV =  "http://www.gkv-datenaustausch.de/XMLSchema/Meldung_Krankenkassen/2.0";
        const string NS_BASIS = "http://www.gkv-datenaustausch.de/Grundsaetze_Technik/XML/Basistypen";
        const string schema_basis = @"Ressourcen\SMV_Basistypen_V2_0_0.xsd";
        const string schema_Header_kv = @"Ressourcen\KV_Header_KVTOHS_V2_0_0.xsd";
        const string schema_meldung_kv = @"Ressourcen\SMV_Meldung_Krankenkassen_V2_0_0.xsd";
        
        /// <summary>
        /// Path most recently passed to Read; ReadBody needs it to build the report sequence, so
        /// Read sets it first. ReadMeldungen receives the path as an argument, so an existing
        /// sequence keeps its path even if a later Read overwrites this field.
        /// </summary>
        private string datei;

        /// <summary>
        /// Registers the base-type, header and report schemas in the inherited settings. Passing
        /// null makes each file's own target namespace apply.
        /// </summary>
        internal ReaderKrankenkasse2_0_0() : base()
        {
            xmlSettings.Schemas.Add(null, schema_basis);
            xmlSettings.Schemas.Add(null, schema_Header_kv);
            xmlSettings.Schemas.Add(null, schema_meldung_kv);            
        }

        public override SendungKrankenkasse Read(string datei)
        {
            this.datei = datei;
            using (XmlReader reader = XmlReader.Create(datei))
            {
                SendungKrankenkasse sendung = this.ReadSendungsHeader(reader);
                this.ReadBody(sendung, reader);

                return sendung;
            }
        }

        /// <summary>
        /// Header fields are requested in sequence from one forward-only reader. Absender fills Dav
        /// and Empfaenger fills Hochschulnummer, the reverse of the Hochschule header.
        /// Convert.ToInt32 throws FormatException on non-numeric text.
        /// </summary>
        internal SendungKrankenkasse ReadSendungsHeader(XmlReader reader)
        {
            SendungKrankenkasse sendung = new SendungKrankenkasse()
            {                
                VersionKvToHs = ReadAttribute(reader, Xml_KVTOHS_Sendung, XmlVersionsnummer, NS_KVTOHS),
                VersionSendungHeader = ReadAttribute(reader, Xml_KVTOHS_SendungHeader, XmlVersionsnummer, NS_KVTOHS),
                VerfahrensMerkmal = ReadNode(reader, Xml_KVTOHS_Verfahrensmerkmal, NS_KVTOHS),
                Dav = ReadNode(reader, Xml_KVTOHS_Absender, NS_KVTOHS),
                Hochschulnummer =  ReadNode(reader, Xml_KVTOHS_Empfaenger, NS_KVTOHS),
                Zeitpunkt = ReadNodeAsDate(reader, Xml_KVTOHS_Datum_Erstellung, NS_KVTOHS),
                Dateifolgenummer = Convert.ToInt32(ReadNode(reader, Xml_KVTOHS_Dateifolgenummer, NS_KVTOHS))
            };
            return sendung;
        }

        /// <summary>
        /// Moves past the header to the first element of the body. If that element is Verfahren,
        /// only the lazy report sequence is set and Verarbeitungsergebnis stays unset. Any other
        /// element is treated as a processing result. It is read now because this reader is
        /// disposed when Read returns.
        /// </summary>
        internal void ReadBody(SendungKrankenkasse sendung, XmlReader reader)
        {
            reader.ReadToFollowing(Xml_KVTOHS_SendungBody, NS_KVTOHS);

            MoveToNextElement(reader);
            
            if (reader.LocalName.Equals(Xml_KVTOHS_Verfahren))
            {
                sendung.MeldungenAsEnumerable = this.ReadMeldungen(datei);
            }
            else
            {
                sendung.Verarbeitungsergebnis = this.ReadErgebnis(reader);
            }
        }
        
        /// <summary>
        /// Works like the Hochschule version: a yield iterator that opens its own reader when
        /// enumeration starts. It finds the first Meldung, then moves to each following Meldung
        /// after the previous one is parsed.
        /// </summary>
        internal IEnumerable<MeldungKrankenkasse> ReadMeldungen(string datei)
        {
            using (XmlReader reader = XmlReader.Create(datei))
            {
                reader.ReadToFollowing(Xml_KV_Meldung, NS_KV);

                do
                {
                    MeldungKrankenkasse meldung = this.ReadMeldung(reader);
                    yield return meldung;
                } while (reader.ReadToFollowing(Xml_KV_Meldung, NS_KV));                
            }
        }

        /// <summary>
        /// Reads the version attribute, then the communication block, the student and the reason,
        /// in document order. The student is also passed to SetMeldegrund because reason 10 sets
        /// its insured flag.
        /// </summary>
        internal MeldungKrankenkasse ReadMeldung(XmlReader reader)
        {
            string version = base.ReadAttribute(reader, Xml_KV_Meldung, XmlVersionsnummer, NS_KV);
            MeldungKrankenkasse meldung = this.ReadKommunikationsdaten(reader);

            Student student = this.ReadStudent(reader);
            meldung.Nachname = student.Nachname;
            meldung.Vorname = student.Vorname;
            meldung.Vorsatzwort = student.Vorsatzwort;
            meldung.Namenszusatz = student.Namenszusatz;
            meldung.Geburtsdatum = student.Geburtsdatum;
            meldung.Kvnr = student.Kvnr;
            meldung.Strasse = student.Strasse;
            meldung.Hausnummer = student.Hausnummer;
            meldung.Adresszusatz = student.Adresszusatz;
            meldung.Plz = student.Plz;
            meldung.Wohnort = student.Wohnort;

            student.Krankenkasse = meldung.Krankenkasse;
            meldung.Student = student;
            meldung.Version = version;            
    
            this.SetMeldegrund(reader, student, meldung);            
            return meldung;
        }

        /// <summary>
        /// Reads the version and the response ID, then branches on the following element. If the
        /// reader already stands on Weiterleitung or Fehler, it is not moved further. Weiterleitung
        /// yields only the original file sequence number. Any other element sets IstFehler and
        /// looks one element deeper. A parser error carries only text. Any other error carries the
        /// original sequence number, the error number and the text, read in that order.
        /// </summary>
        internal Verarbeitungsergebnis ReadErgebnis(XmlReader reader)
        {
            Verarbeitungsergebnis result = new Verarbeitungsergebnis();
            result.Version = ReadAttribute(reader, Xml_KVTOHS_Ergebnis, XmlVersionsnummer, NS_KVTOHS);
            result.ResponseId = this.ReadNode(reader, Xml_KVTOHS_Response_Id, NS_KVTOHS);

            if (reader.LocalName != Xml_KVTOHS_Weiterleitung && reader.LocalName != Xml_KVTOHS_Fehler)
            {
                MoveToNextElement(reader);
            }

            if (reader.LocalName.Equals(Xml_KVTOHS_Weiterleitung))
            {
                result.DateifolgenummerOriginal = Convert.ToInt32(this.ReadNode(reader, "Dateifolgenummer_Original", NS_KVTOHS));
            }
            else
            {
                result.IstFehler = true;
                MoveToNextElement(reader);
                if (reader.LocalName.Equals(Xml_KVTOHS_ParserFehler))
                {
                    result.Fehlertext = this.ReadNode(reader, Xml_KVTOHS_Fehler_Parser, NS_KVTOHS);
                } else {
                    result.DateifolgenummerOriginal = Convert.ToInt32(this.ReadNode(reader, "Dateifolgenummer_Original", NS_KVTOHS));
                    result.Fehlernummer = this.ReadNode(reader, Xml_KVTOHS_Fehlernummer, NS_KVTOHS);
                    result.Fehlertext = this.ReadNode(reader, Xml_KVTOHS_Fehlertext, NS_KVTOHS);
                }
            }

            return result;
        }

        /// <summary>
        /// As in the university reader, unlisted elements are stepped over node by node. Their
        /// text and end tags then pass through the else branch until the Student end tag is
        /// reached.
        /// </summary>
        private Student ReadStudent(XmlReader reader)
        {
            Student student = new Student();
            if (reader.LocalName != Xml_KV_Student)
            {
                reader.ReadToFollowing(Xml_KV_Student, NS_KV);
            }

            reader.Read();
            do
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case Xml_Basis_Familienname:
                            student.Nachname = reader.ReadElementContentAsString(Xml_Basis_Familienname, NS_BASIS);
                            break;
                        case Xml_Basis_Vorname:
                            student.Vorname = reader.ReadElementContentAsString(Xml_Basis_Vorname,NS_BASIS);
                            break ;   
                        case Xml_Basis_Geburtsdatum:
                            // Geburtsdatum goes through the inherited ReadStringAsDate helper, not
                            // ReadElementContentAsDateTime as in the Hochschule reader.
                            student.Geburtsdatum = ReadStringAsDate(reader, Xml_Basis_Geburtsdatum, NS_BASIS);
                            break;
                        case Xml_Basis_Kvnr:
                            student.Kvnr = reader.ReadElementContentAsString(Xml_Basis_Kvnr, NS_BASIS);
                            break;
                        case Xml_Basis_Vorsatzwort:
                            student.Vorsatzwort = reader.ReadElementContentAsString(Xml_Basis_Vorsatzwort, NS_BASIS);
                            break;
                        case Xml_Basis_Namenszusatz:
                            student.Namenszusatz = reader.ReadElementContentAsString(Xml_Basis_Namenszusatz, NS_BASIS);
                            break;
                        case Xml_Basis_Struktur_Strasse:
                            student.Strasse = reader.ReadElementContentAsString(Xml_Basis_Struktur_Strasse, NS_BASIS);
                            break;
                        case Xml_Basis_Struktur_Hausnummer:
                            student.Hausnummer = reader.ReadElementContentAsString(Xml_Basis_Struktur_Hausnummer, NS_BASIS);
                            break;
                        case Xml_Basis_Struktur_Adresszusatz:
                            student.Adresszusatz = reader.ReadElementContentAsString(Xml_Basis_Struktur_Adresszusatz, NS_BASIS);
                            break;
                        case Xml_Basis_Postleitzahl:
                            student.Plz = reader.ReadElementContentAsString(Xml_Basis_Postleitzahl, NS_BASIS);
                            break;
                        case Xml_Basis_Wohnort:
                            student.Wohnort = reader.ReadElementContentAsString(Xml_Basis_Wohnort, NS_BASIS);
                            break;
                        case Xml_KV_Struktur_Anschrift:
                        case Xml_KV_Struktur_Angaben_Identifikation:
                            reader.Read();
                            break;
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
            while(reader.LocalName != Xml_KV_Student);

            return student;
        }

        /// <summary>
        /// Scans every node until the Kommunikationsdaten end tag, so field order does not matter
        /// and absent fields keep their defaults. Recognised leaf elements are consumed with
        /// ReadElementContentAs…, which leaves the reader on the next node. Everything else is
        /// stepped over with a single Read.
        /// </summary>
        private MeldungKrankenkasse ReadKommunikationsdaten(XmlReader reader)
        {
            MeldungKrankenkasse result = new MeldungKrankenkasse();

            if (reader.LocalName != Xml_KV_Kommunikationsdaten)
            {
                reader.ReadToFollowing(Xml_KV_Kommunikationsdaten, NS_KV);
            }

            reader.Read();
            do
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.LocalName)
                    {
                        case Xml_Basis_Datum_Erstellung:
                            result.Zeitpunkt = reader.ReadElementContentAsDateTime(Xml_Basis_Datum_Erstellung, NS_BASIS);
                            break;
                        case Xml_Basis_Krankenkasse:
                            result.Krankenkasse = reader.ReadElementContentAsString(Xml_Basis_Krankenkasse, NS_BASIS);
                            break;
                        case "Absendernummer_Hochschule":
                            result.Hochschulnummer = reader.ReadElementContentAsString("Absendernummer_Hochschule", NS_BASIS);
                            break;
                        case "Absendernummer_Dienstleister":
                            result.AbsendernummerDienstleister = reader.ReadElementContentAsString("Absendernummer_Dienstleister", NS_BASIS);
                            break;
                        case Xml_Basis_Datensatz_ID:
                            result.DatensatzId = reader.ReadElementContentAsString(Xml_Basis_Datensatz_ID, NS_BASIS);
                            break; 
                        // For a cancellation, the helper reads the referenced record ID. The loop
                        // then steps through what remains of the Stornierung block, including its
                        // flag element, via the default and else branches.
                        case Xml_Basis_Stornierung:
                            result.IstStorno = true;
                            result.StornoDatensatzId = this.ReadNode(reader, Xml_Basis_Storno_Datensatz_ID, NS_BASIS);                            
                            break;
                        default:
                            reader.Read();
                            break;
                    }
                }
                else
                {
                    reader.Read();
                }
            } while (reader.LocalName != Xml_KV_Kommunikationsdaten);
            return result;
        }
    }
}
