/*
 * Shared helpers for the versioned XML readers: schema validation that collects messages instead
 * of throwing, and small forward-only lookups that fetch an element's text, date or attribute.
 * Each instance builds validation settings whose handler appends to that instance's error list, so
 * each ValidiereDatei run clears the previous results. Most lookup helpers advance the reader only
 * when it is not already on the wanted element.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using Norbemex.Smv.Crosscutting.Models;

namespace Norbemex.Smv.Verfahren
{
    public abstract class XmlReaderBase : XmlBase
    {
        /// <summary>
        /// Filled by the validation handler and returned directly by ValidiereDatei, so callers
        /// hold the same list that the next validation clears.
        /// </summary>
        private readonly List<string> errors = [];

        protected readonly XmlReaderSettings xmlSettings;

        public XmlReaderBase()
        {
            xmlSettings = new();
            // With a handler attached, schema errors and warnings are added to the list rather
            // than thrown.
            xmlSettings.ValidationEventHandler += (s, e) =>
            {
                errors.Add(e.Message);
            };
            xmlSettings.ValidationFlags =
                XmlSchemaValidationFlags.ProcessInlineSchema |
                XmlSchemaValidationFlags.ProcessSchemaLocation |
                XmlSchemaValidationFlags.ReportValidationWarnings |
                XmlSchemaValidationFlags.ProcessIdentityConstraints;
            xmlSettings.ValidationType = ValidationType.Schema;
        }
        /// <summary>
        /// Always reads at least once, then stops on the next element start, skipping text,
        /// whitespace and end tags; reaching the end first throws SmvException.
        /// </summary>
        protected void MoveToNextElement(XmlReader reader)
        {
            do
            {
                if (reader.EOF)
                    throw new SmvException("Xml Dateiende erreicht");
                reader.Read();
            } while (reader.NodeType != XmlNodeType.Element);
        }

        /// <summary>
        /// If the reader already sits on an element with that local name it reads it in place;
        /// otherwise it searches forward by local name only, ignoring namespaces.
        /// </summary>
        protected static string ReadNode(XmlReader reader, string nodeName)
        {
            if (!reader.LocalName.Equals(nodeName))
                reader.ReadToFollowing(nodeName);

            return reader.ReadElementContentAsString();
        }

        protected string ReadNode(XmlReader reader, string nodeName, string namespaceUri)
        {
            if (!reader.LocalName.Equals(nodeName))
                reader.ReadToFollowing(nodeName, namespaceUri);

            return reader.ReadElementContentAsString();
        }

        /// <summary>
        /// Does not search: it inspects only the next element and returns null when the name
        /// differs, leaving the reader on that element. Because it advances first, the reader must
        /// sit before the optional element, not on it.
        /// </summary>
        protected string? ReadNodeOrNull(XmlReader reader, string nodeName, string namespaceUri)
        {
            MoveToNextElement(reader);

            if (reader.LocalName.Equals(nodeName))
                return reader.ReadElementContentAsString(nodeName, namespaceUri);

            return null;
        }

        protected System.DateTime ReadNodeAsDate(XmlReader reader, string nodeName, string namespaceUri)
        {
            if (!reader.LocalName.Equals(nodeName))
                reader.ReadToFollowing(nodeName, namespaceUri);

            return reader.ReadElementContentAsDateTime();
        }

        /// <summary>
        /// Tries yyyy-MM-dd, dd.MM.yyyy, dd-MM-yyyy and yyyy.MM.dd exactly with the invariant
        /// culture, then a general parse in the current culture; anything still unparsed throws a
        /// plain Exception naming the value and element.
        /// </summary>
        protected static System.DateTime ReadStringAsDate(XmlReader reader, string nodeName, string namespaceUri)
        {
            if (!reader.LocalName.Equals(nodeName))
                reader.ReadToFollowing(nodeName, namespaceUri);

            var dateString = reader.ReadElementContentAsString();
            if (System.DateTime.TryParseExact(dateString, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                return date;

            if (System.DateTime.TryParseExact(dateString, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                return date;

            if (System.DateTime.TryParseExact(dateString, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                return date;

            if (System.DateTime.TryParseExact(dateString, "yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
                return date;

            if (System.DateTime.TryParse(dateString, out date))
                return date;

            throw new System.Exception($"Parserfehler: Der Wert {dateString} für {nodeName} ist kein gültiges Datum.");
        }

        /// <summary>
        /// Positions the reader as ReadNode does but stays on the element; if the attribute is
        /// absent, null comes back despite the non-nullable return type.
        /// </summary>
        protected string ReadAttribute(XmlReader reader, string nodeName, string attributeName, string namespaceUri)
        {
            if (!reader.LocalName.Equals(nodeName))
                reader.ReadToFollowing(nodeName, namespaceUri);

            return reader.GetAttribute(attributeName)!;
        }

        /// <summary>
        /// Reads the file to its end through a validating reader so the handler sees every schema
        /// message; an empty list means no schema message was reported. Malformed XML makes
        /// XmlReader throw rather than add to the list.
        /// </summary>
        internal List<string> ValidiereDatei(string fileXml)
        {
            errors.Clear();
            using XmlReader r = XmlReader.Create(fileXml, xmlSettings);
            while (r.Read()) ;
            return errors;
        }
    }
}
