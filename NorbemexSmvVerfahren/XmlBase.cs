/*
 * Holds, as protected string constants, the XML local names that subclasses use: the version
 * attribute and namespace prefixes, the header and body of the HSTOKV and KVTOHS sendings, the HS
 * and KV notices, and the personal and address fields they share. Several groups repeat one string
 * under their own constant, so changing a constant renames that element only where its group is
 * used.
 */
namespace Norbemex.Smv.Verfahren
{
    /// <summary>
    /// Element and attribute names of the report files, shared by the readers and writers of both
    /// versions. The notice reasons 10 to 13 carry one name each in both versions.
    /// </summary>
    public abstract class XmlBase
    {
        /// <summary>
        /// The dakota stub reads this attribute from the root and writes it on KVTOHS, its header
        /// and Verarbeitungsergebnis. There, 1.0.0 selects the KVTOHS/01 namespace and leaves
        /// Verfahrensmerkmal out of Vorlaufsatz, and any other value selects the V2 header
        /// namespace.
        /// </summary>
        protected const string XmlVersionsnummer = "Versionsnummer";
        /// <summary>
        /// xsi is the usual prefix of the XML Schema instance namespace, whose schemaLocation
        /// attribute names the schema a document claims to follow.
        /// </summary>
        protected const string Xml_XSI = "xsi";
        protected const string Xml_HS = "HS";
        protected const string Xml_Tns = "tns";
        protected const string Xml_SchemaLocation = "schemaLocation";

        protected const string Xml_HSTOKV_Sendung = "HSTOKV";
        protected const string Xml_HSTOKV_SendungHeader = "SendungHeaderHSTOKV";
        protected const string Xml_HSTOKV_Vorlaufsatz = "Vorlaufsatz";
        protected const string Xml_HSTOKV_Verfahrensmerkmal = "Verfahrensmerkmal";
        protected const string Xml_HSTOKV_Datum_Erstellung = "Datum_Erstellung";
        protected const string Xml_HSTOKV_Dateifolgenummer = "Dateifolgenummer";
        protected const string Xml_HSTOKV_SendungBody = "Sendungs_Body";
        protected const string Xml_HSTOKV_Angaben_Identifikation = "Angaben_Identifikation";

        protected const string Xml_KVTOHS_Sendung = "KVTOHS";
        /// <summary>
        /// Spelled with an s after Sendung, unlike SendungHeaderHSTOKV. XML names match exactly, so
        /// each spelling must stay as it is, and the dakota stub writes this one in its answers.
        /// </summary>
        protected const string Xml_KVTOHS_SendungHeader = "SendungsHeaderKVTOHS";
        protected const string Xml_KVTOHS_Verfahrensmerkmal = "Verfahrensmerkmal";
        /// <summary>
        /// The dakota stub swaps sender and receiver when it answers: a file with Absendernummer
        /// 11111111 and Empfaengernummer 87654321 comes back with Absendernummer 87654321 and
        /// Empfaengernummer 11111111.
        /// </summary>
        protected const string Xml_KVTOHS_Absender = "Absendernummer";
        protected const string Xml_KVTOHS_Empfaenger = "Empfaengernummer";
        protected const string Xml_KVTOHS_Datum_Erstellung = "Datum_Erstellung";
        protected const string Xml_KVTOHS_Dateifolgenummer = "Dateifolgenummer";
        protected const string Xml_KVTOHS_SendungBody = "Sendungs_Body";
        protected const string Xml_KVTOHS_Verfahren = "Verfahren";
        protected const string Xml_KVTOHS_Ergebnis = "Verarbeitungsergebnis";
        /// <summary>
        /// In the stub's answer this is a fresh GUID that also appears as PackageResponseID in the
        /// .erg.xml receipt of the same file.
        /// </summary>
        protected const string Xml_KVTOHS_Response_Id = "Response_ID";
        /// <summary>
        /// In the stub's answer it wraps Dateifolgenummer_Original, a copy of the Dateifolgenummer
        /// of the file being answered.
        /// </summary>
        protected const string Xml_KVTOHS_Weiterleitung = "Weiterleitungsbestaetigung";
        protected const string Xml_KVTOHS_Fehler = "Fehlermeldungen";
        /// <summary>
        /// ParserFehler and Fehler_Parser read alike but name different elements, Parser_Fehler and
        /// Fehlertext_Parser.
        /// </summary>
        protected const string Xml_KVTOHS_ParserFehler = "Parser_Fehler";
        protected const string Xml_KVTOHS_Fehler_Parser = "Fehlertext_Parser";
        protected const string Xml_KVTOHS_Fehlernummer = "Fehlernummer";
        protected const string Xml_KVTOHS_Fehlertext = "Fehlertext";

        protected const string Xml_HS_Meldung = "Meldung_Hochschulen";
        protected const string Xml_HS_Student = "Angaben_Student";
        protected const string Xml_HS_Stornokennzeichen = "Stornokennzeichen";
        protected const string Xml_HS_Struktur_Anschrift = "Anschrift";
        protected const string Xml_HS_Struktur_Angaben_Identifikation = "Angaben_Identifikation";
        protected const string Xml_HS_Meldegrund20 = "Meldegrund_20_Beginn_des_Studiums";
        protected const string Xml_HS_Meldegrund30 = "Meldegrund_30_Ende_des_Studiums";
        protected const string Xml_HS_DatumBeginnSemester = "Beginn_des_Semesters";
        protected const string Xml_HS_DatumTagDerEinschreibung = "Tag_der_Einschreibung";
        protected const string Xml_HS_DatumEndeSemester = "Ende_des_Semesters";
        protected const string Xml_HS_DatumTagDerExmatrikulation = "Tag_der_Exmatrikulation";

        protected const string Xml_KV_Meldung = "Meldung_Krankenkassen";
        protected const string Xml_KV_Kommunikationsdaten = "Kommunikationsdaten";
        protected const string Xml_KV_Student = "Angaben_Student";
        protected const string Xml_KV_Struktur_Anschrift = "Anschrift";
        protected const string Xml_KV_Struktur_Angaben_Identifikation = "Angaben_Identifikation";
        protected const string Xml_KV_Meldegrund10 = "Meldegrund_10_Versicherungsstatus";
        protected const string Xml_KV_Meldegrund11 = "Meldegrund_11_Krankenkassenwechsel";
        protected const string Xml_KV_Meldegrund12 = "Meldegrund_12_Zahlungsverzug_liegt_vor";
        protected const string Xml_KV_Meldegrund13 = "Meldegrund_13_Zahlungsverzug_liegt_nicht_vor";

        protected const string Xml_Basis_Datum_Erstellung = "Datum_Erstellung";
        protected const string Xml_Basis_Krankenkasse = "Betriebsnummer_Krankenkasse";
        protected const string Xml_Basis_Datensatz_ID = "Datensatz_ID";
        protected const string Xml_Basis_Stornierung = "Stornierung";
        protected const string Xml_Basis_Storno_Datensatz_ID = "Datensatz_ID_Ursprungsmeldung";
        protected const string Xml_Basis_Familienname = "Familienname";
        protected const string Xml_Basis_Vorname = "Vorname";
        protected const string Xml_Basis_Vorsatzwort = "Vorsatzwort";
        protected const string Xml_Basis_Namenszusatz = "Namenszusatz";
        protected const string Xml_Basis_Geburtsdatum = "Geburtsdatum";
        protected const string Xml_Basis_Kvnr = "KVNR";
        protected const string Xml_Basis_Struktur_Strasse = "Strasse";
        protected const string Xml_Basis_Struktur_Hausnummer = "Hausnummer";
        protected const string Xml_Basis_Struktur_Adresszusatz = "Adresszusatz";
        protected const string Xml_Basis_Postleitzahl = "Postleitzahl";
        protected const string Xml_Basis_Wohnort = "Wohnort";
    }
}
