/*
 * Writer helpers that leave out optional elements: a string element is skipped when null, empty or
 * whitespace, and a date element is skipped when null or otherwise written as yyyy-MM-dd, with the
 * time of day dropped.
 */
using System;
using System.Xml;

namespace Norbemex.Smv.Verfahren
{
    public abstract class XmlWriterBase : XmlBase
    {
        protected void WriteElementIfNotNull(XmlWriter writer, string name, string ns, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            writer.WriteElementString(name, ns, value);
        }

        protected void WriteElementIfNotNull(XmlWriter writer, string name, string ns, System.DateTime? value)
        {
            if (value == null)
                return;

            writer.WriteElementString(name, ns, ((DateTime)value).ToString("yyyy-MM-dd"));
        }
    }
}
