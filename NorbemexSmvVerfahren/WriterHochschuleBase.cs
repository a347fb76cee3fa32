/*
 * Base for the versioned Hochschule writers: each implements Write, and all share settings that
 * indent by four spaces and encode as Latin-1.
 */
using System.Xml;
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal abstract class WriterHochschuleBase : XmlWriterBase
    {
        public abstract void Write(string fullFileName, SendungHochschule sendung);

        protected XmlWriterSettings xmlSettings = new() { 
            Indent = true, 
            IndentChars = "    ", 
            Encoding = Konstanten.ENCODING_SMV 
        };
    }
}
