/*
 * Supplies shared date format strings, the German culture, a minimum database date, two text
 * encodings and a settable current date.
 */
using System;
using System.Globalization;
using System.Text;

namespace Norbemex.Smv
{
    public static class Constant
    {
        public const string DATUM_DE = "dd.MM.yyyy";
        public const string DATUM_ZEIT = "yyyy-MM-ddTHH:mm:ss";
        public const string DATUM = "yyyy-MM-dd";
        public const string MELDEGRUND_ISTVERSICHERT = "1";

        public static IFormatProvider FormatProvider { get => CultureInfo.GetCultureInfo("de-DE"); }

        public static DateTime DatabaseDateTimeMinValue { get => new(1900, 1, 1, 0, 0, 0); }

        /// <summary>
        /// ISO-8859-1 stores each character in one byte and cannot represent characters outside
        /// Latin-1.
        /// </summary>
        public static Encoding DakotaIniEncoding { get => Encoding.GetEncoding("ISO-8859-1"); }

        public static Encoding StandardEncoding { get => Encoding.GetEncoding("UTF-8"); }

        /// <summary>
        /// Captured once when the class is first used, so it does not roll over at midnight; code
        /// in this assembly can replace it.
        /// </summary>
        public static DateTime TODAY { get; internal set; } = DateTime.Today;
    }
}
