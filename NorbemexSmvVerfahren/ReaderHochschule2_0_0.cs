/*
 * Reads a version 2.0.0 Hochschule shipment file. The header is read at once from one XmlReader.
 * The reports are exposed as a lazy sequence that opens its own reader on the same path.
 * ReadMeldung parses each report by chaining ReadKommunikationsdaten, ReadStudent and
 * SetMeldegrund on one forward-only reader, so each step must leave the reader where the next one
 * expects to start. Student data is copied onto the report and the report's insurer is copied back
 * onto the student, so both objects carry the same values.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal class ReaderHochschule2_0_0 : ReaderHochschuleBase
    {
        /// <summary>
        /// Element lookups must use the namespace the element actually lives in. For example, the
        /// student and communication fields are looked up in NS_BASIS even though they sit inside
        /// elements of NS_HS.
        /// </summary>
        const string NS_HSTOKV = "http://www.gkv-datenaustausch.de/XMLSchema/HS_Header_HSTOKV_V2_0_0/2.0";
        const string NS_HS = "http://www.gkv-datenaustausch.de/XMLSchema/Meldung_Hochschulen/2.0";
        const string NS_BASIS = "http://www.gkv-datenaustausch.de/Grundsaetze_Technik/XML/Basistypen";
        const string schema_basis = @"Ressourcen\SMV_Basistypen_V2_0_0.xsd";
        const string schema_Header_hs = @"Ressourcen\HS_Header_HSTOKV_V2_0_0.xsd";
        const string schema_meldung_hs = @"Ressourcen\SMV_Meldung_Hochschulen_V2_0_0.xsd";

        /// <summary>
        /// Adds the three schemas to xmlSettings, which is inherited from XmlReaderBase. Passing
        /// null as the target namespace makes each schema's own targetNamespace apply.
        /// </summary>
        internal ReaderHochschule2_0_0() : base()
        {
            xmlSettings.Schemas.Add(null, schema_basis);
            xmlSettings.Schemas.Add(null, schema_Header_hs);
            xmlSettings.Schemas.Add(null, schema_meldung_hs);
        }

        /// <summary>
        /// MeldungenAsEnumerable reopens the file from its path. The reader opened here is
        /// disposed before the reports are enumerated. Each enumeration rereads the file, so the
        /// file must still exist at that point.
        /// </summary>
        public override SendungHochschule Read(string datei)
        {
            using (XmlReader reader = XmlReader.Create(datei))
            {
                SendungHochschule result = this.ReadSendungsHeader(reader);
                // ReadMeldungen is an iterator, so this line only stores the sequence. No report
                // is parsed before Read returns, and errors in report data surface only during
                // enumeration.
                result.MeldungenAsEnumerable = this.ReadMeldungen(datei);

                return result;
            }
        }

        /// <summary>
        /// Fills the header from the version attributes of the root and header elements, then from
        /// the header fields, all on the same forward-only reader in the order the writer emits
        /// them. Convert.ToInt32 throws FormatException on non-numeric text and returns 0 for a
        /// null string.
        /// </summary>
        internal SendungHochschule ReadSendungsHeader(XmlReader reader)
        {
            SendungHochschule result = new SendungHochschule()
            {
                VersionHsToKv = ReadAttribute(reader, Xml_HSTOKV_Sendung, XmlVersionsnummer, NS_HSTOKV),
                VersionSendungHeader = ReadAttribute(reader, Xml_HSTOKV_SendungHeader, XmlVersionsnummer, NS_HSTOKV),
                VerfahrensMerkmal = ReadNode(reader, Xml_HSTOKV_Verfahrensmerkmal, NS_HSTOKV),
                Hochschulnummer = ReadNode(reader, "Absendernummer", NS_HSTOKV),
                Dav = ReadNode(reader, "Empfaengernummer", NS_HSTOKV),
                Zeitpunkt = ReadNodeAsDate(reader, Xml_HSTOKV_Datum_Erstellung, NS_HSTOKV),
                Dateifolgenummer = Convert.ToInt32(ReadNode(reader, Xml_HSTOKV_Dateifolgenummer, NS_HSTOKV))
            };

            return result;
        }

        /// <summary>
        /// Because the method uses yield, the XmlReader is created only when enumeration starts. It
        /// stays open between yields and is disposed when the loop ends or the enumerator is
        /// disposed. The first Meldung is located before the loop. After each parsed report,
        /// ReadToFollowing moves on to the next one, and the sequence ends when it returns false.
        /// </summary>
        internal IEnumerable<MeldungHochschule> ReadMeldungen(string datei)
        {
            using (XmlReader reader = XmlReader.Create(datei))
            {
                reader.ReadToFollowing(Xml_HS_Meldung, NS_HS);

                do
                {
                    MeldungHochschule meldung = this.ReadMeldung(reader);
                    yield return meldung;
                } while (reader.ReadToFollowing(Xml_HS_Meldung, NS_HS));
            }
        }

        /// <summary>
        /// Takes the version attribute first, then the three parts of the report in document order.
        /// The reader cannot go back, so reordering these calls would leave later parts
        /// unreachable.
        /// </summary>
        internal MeldungHochschule ReadMeldung(XmlReader reader)
        {
            string version = base.ReadAttribute(reader, Xml_HS_Meldung, XmlVersionsnummer, NS_HS);
            MeldungHochschule meldung = this.ReadKommunikationsdaten(reader);

            Student student = this.ReadStudent(reader);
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

            // Copying the insurer back lets code that holds only meldung.Student see the
            // Krankenkasse without going through the report.
            student.Krankenkasse = meldung.Krankenkasse;
            meldung.Student = student;
            meldung.Version = version;

            this.SetMeldegrund(reader, meldung);
            return meldung;
        }

        /// <summary>
        /// Moves to the element after the student block and picks the reason from its local name.
        /// Meldegrund20 becomes BeginnStudium with the semester start and the enrolment day.
        /// Meldegrund30 becomes EndeStudium. Any other name matches no case, so Meldegrund and both
        /// dates stay at their defaults.
        /// </summary>
        private void SetMeldegrund(XmlReader reader, MeldungHochschule meldung)
        {
            MoveToNextElement(reader);
            switch (reader.LocalName)
            {
                case Xml_HS_Meldegrund20:
                    {
                        meldung.Meldegrund = eMeldegrund.BeginnStudium;
                        meldung.DatumSemester = this.ReadNodeAsDate(reader, Xml_HS_DatumBeginnSemester, NS_HS);
                        meldung.DatumTag = this.ReadNodeAsDate(reader, Xml_HS_DatumTagDerEinschreibung, NS_HS);
                        break;
                    }
                case Xml_HS_Meldegrund30:
                    {
                        meldung.Meldegrund = eMeldegrund.EndeStudium;
                        meldung.DatumSemester = this.ReadNodeAsDate(reader, Xml_HS_DatumEndeSemester, NS_HS);

                        // The exmatriculation day is optional. The writer leaves it out when it
                        // equals the semester end. If it is absent, DatumTag keeps its default, and
                        // the reader stops on the end tag, short of the next report.
                        reader.MoveToContent();
                        if (reader.LocalName.Equals(Xml_HS_DatumTagDerExmatrikulation))
                        {
                            meldung.DatumTag = this.ReadNodeAsDate(reader, Xml_HS_DatumTagDerExmatrikulation, NS_HS);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Collects student fields until the loop meets a node whose local name is Student again,
        /// normally its end tag. ReadElementContent… consumes each named leaf element whole and
        /// leaves the reader on the following node. A single Read steps into the Anschrift and
        /// Angaben_Identifikation wrappers and into any unknown element, so their children are
        /// visited on later passes.
        /// </summary>
        private Student ReadStudent(XmlReader reader)
        {
            Student student = new Student();
            // If an earlier step already left the reader on Student, it is not searched again.
            // Otherwise ReadToFollowing jumps forward to it.
            if (reader.LocalName != Xml_HS_Student)
            {
                reader.ReadToFollowing(Xml_HS_Student, NS_HS);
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
                            student.Vorname = reader.ReadElementContentAsString(Xml_Basis_Vorname, NS_BASIS);
                            break;
                        case Xml_Basis_Vorsatzwort:
                            student.Vorsatzwort = reader.ReadElementContentAsString(Xml_Basis_Vorsatzwort, NS_BASIS);
                            break;
                        case Xml_Basis_Namenszusatz:
                            student.Namenszusatz = reader.ReadElementContentAsString(Xml_Basis_Namenszusatz, NS_BASIS);
                            break;
                        case Xml_Basis_Geburtsdatum:
                            student.Geburtsdatum = reader.ReadElementContentAsDateTime(Xml_Basis_Geburtsdatum, NS_BASIS);
                            break;
                        case Xml_Basis_Kvnr:
                            student.Kvnr = reader.ReadElementContentAsString(Xml_Basis_Kvnr, NS_BASIS);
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
                        // Wrapper elements carry no value of their own. Read steps into them so
                        // their child fields reach the cases above.
                        case Xml_HS_Struktur_Anschrift:
                        case Xml_HS_Struktur_Angaben_Identifikation:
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
            while (reader.LocalName != Xml_HS_Student);

            return student;
        }

        /// <summary>
        /// Reads the communication fields with one helper call each, in a fixed order. Only the
        /// service-provider number goes through ReadNodeOrNull rather than ReadNode. After the
        /// record ID, the next element decides whether the report is a cancellation. If it is not
        /// Stornierung, ReadStudent starts from wherever MoveToNextElement left the reader, which
        /// is why ReadStudent checks LocalName before searching.
        /// </summary>
        private MeldungHochschule ReadKommunikationsdaten(XmlReader reader)
        {
            MeldungHochschule result = new MeldungHochschule();
            result.Zeitpunkt = ReadNodeAsDate(reader, Xml_Basis_Datum_Erstellung, NS_BASIS);
            result.Krankenkasse = this.ReadNode(reader, Xml_Basis_Krankenkasse, NS_BASIS);
            result.Hochschulnummer = this.ReadNode(reader, "Absendernummer_Hochschule", NS_BASIS);
            result.AbsendernummerDienstleister = ReadNodeOrNull(reader, "Absendernummer_Dienstleister", NS_BASIS);
            result.DatensatzId = this.ReadNode(reader, Xml_Basis_Datensatz_ID, NS_BASIS);

            MoveToNextElement(reader);
            if (reader.LocalName.Equals(Xml_Basis_Stornierung))
            {
                result.IstStorno = true;
                result.StornoDatensatzId = this.ReadNode(reader, Xml_Basis_Storno_Datensatz_ID, NS_BASIS);
            }

            return result;
        }
    }
}
