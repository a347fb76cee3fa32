/*
 * Reads SendungHochschule XML files the same way as the SendungKrankenkasse side: the root version
 * attribute picks a static reader for 1.0.0 or anything else, and that reader validates against
 * the schema before it parses. Lightweight probes open the file again only to inspect the root
 * element. Two small response documents, ErgebnisXml and FehlerXml, are read without validation by
 * searching forward for named elements.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    public class SmvReader : XmlReaderBase
    {
        private static ReaderHochschule1_0_0 reader100 = new();
        private static ReaderHochschule2_0_0 reader200 = new();

        /// <summary>
        /// Validation reads the whole file once and parsing reads it a second time, so a file with
        /// any schema message never reaches reader.Read.
        /// </summary>
        public static SendungHochschule Read(string datei)
        {
            var reader = GetReader(datei);
            var errors = reader.ValidiereDatei(datei);
            if (errors.Count > 0)
            {
                var f = Path.GetFileName(datei);
                throw new SmvException($"Parserfehler für Datei '{f}'{System.Environment.NewLine}{string.Join(System.Environment.NewLine, errors)}");
            }

            return reader.Read(datei);
        }

        public static List<string> IsValid(string datei)
        {
            return GetReader(datei).ValidiereDatei(datei);
        }

        private static ReaderHochschuleBase GetReader(string datei)
        {
            var version = GetVersion(datei);
            // Any version other than "1.0.0", including none, goes to the 2.0.0 reader.
            if (version == "1.0.0")
                return reader100;

            return reader200;
        }

        /// <summary>
        /// True when the root element's local name equals Xml_KVTOHS_Sendung; the namespace is not
        /// compared.
        /// </summary>
        public static bool IstMeldungKrankenkasse(string datei)
        {
            using var reader = XmlReader.Create(datei);
            reader.MoveToContent();
            return reader.LocalName.Equals(Xml_KVTOHS_Sendung);
        }

        public static string? GetVersion(string datei)
        {
            using var reader = XmlReader.Create(datei);
            reader.MoveToContent();
            return reader.GetAttribute(XmlVersionsnummer);
        }

        /// <summary>
        /// The reader only moves forward, so PackageFile has to come before PackageResponseID in
        /// the file for both values to be found.
        /// </summary>
        public static ErgebnisXml ReadErgebnisXml(string ergXml)
        {
            using var reader = XmlReader.Create(ergXml);
            return new ErgebnisXml
            {
                Filename = ReadNode(reader, "PackageFile"),
                ResponseId = ReadNode(reader, "PackageResponseID")
            };
        }

        /// <summary>
        /// The nine elements are read in this order, and each search starts where the previous
        /// element ended, so the file must list them in the same sequence.
        /// </summary>
        public static FehlerXml ReadFehlerXml(string fhlXml)
        {
            using var reader = XmlReader.Create(fhlXml);
            return new FehlerXml
            {
                TransportRequestID = ReadNode(reader, "TransportRequestID"),
                TransportResponseID = ReadNode(reader, "TransportResponseID"),
                TransportResponseCode = ReadNode(reader, "TransportResponseCode"),
                TransportResponseInfo = ReadNode(reader, "TransportResponseInfo"),
                PackageFile = ReadNode(reader, "PackageFile"),
                PackageFileNumber = ReadNode(reader, "PackageFileNumber"),
                PackageSenderID = ReadNode(reader, "PackageSenderID"),
                PackageReceiverID = ReadNode(reader, "PackageReceiverID"),
                PackageRequestID = ReadNode(reader, "PackageRequestID")
            };
        }
    }
}
