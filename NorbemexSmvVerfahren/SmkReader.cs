/*
 * Reads a SendungKrankenkasse XML file by choosing a versioned reader from the root element's
 * version attribute, validating the file against its schema with that reader, and only then
 * parsing it. Both readers are static single instances, so each keeps one error list that every
 * validation clears and refills.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Norbemex.Smv.Crosscutting.Models;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    public class SmkReader : XmlReaderBase
    {
        /// <summary>
        /// Throws SmvException listing every validation message, one per line, after the bare file
        /// name, as soon as any message was collected.
        /// </summary>
        public static SendungKrankenkasse Read(string datei)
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

        /// <summary>
        /// The returned list is the reader's own error list, so the next validation by the same
        /// reader clears it.
        /// </summary>
        public static List<string> IsValid(string datei)
        {
            return GetReader(datei).ValidiereDatei(datei);
        }
        
        private static readonly ReaderKrankenkasse1_0_0 reader100 = new();
        private static readonly ReaderKrankenkasse2_0_0 reader200 = new();
        
        private static ReaderKrankenkasseBase GetReader(string datei)
        {
            var version = GetVersion(datei);
            // Only "1.0.0" selects reader100; any other value, including a missing attribute
            // (null), falls back to the 2.0.0 reader.
            if (version == "1.0.0")
                return reader100;

            return reader200;
        }

        /// <summary>
        /// Opens the file a separate time and returns the root element's attribute named by
        /// XmlVersionsnummer, or null if it is absent.
        /// </summary>
        public static string? GetVersion(string datei)
        {
            using var reader = XmlReader.Create(datei);
            reader.MoveToContent();
            return reader.GetAttribute(XmlVersionsnummer);
        }
    }
}
