/*
 * Shared Latin-1 encoding that the Hochschule writers apply to their XML output.
 */
using System.Text;

namespace Norbemex.Smv.Verfahren
{
    public class Konstanten
    {
        public static readonly Encoding ENCODING_SMV = Encoding.Latin1;
    }
}
