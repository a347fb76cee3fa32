/*
 * Base for Hochschule readers; each version turns a file path into a SendungHochschule.
 */
using UI.EF;

namespace Norbemex.Smv.Verfahren
{
    internal abstract class ReaderHochschuleBase : XmlReaderBase
    {
        protected ReaderHochschuleBase() : base() { }
        public abstract SendungHochschule Read(string datei);
    }
}
