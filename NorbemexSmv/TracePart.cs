/*
 * Records a text file's line count at construction and later returns only the lines added since,
 * joined by newlines.
 */
using System;
using System.IO;
using System.Linq;

namespace Norbemex.Smv {
    public class TracePart {
        #region Attribute
        private readonly string datei;
        /// <summary>
        /// Stays 0 if the file was missing, so every later line counts as new.
        /// </summary>
        private readonly int anzahlZeilen;
        #endregion

        #region Konstruktor
        /// <summary>
        /// TracePart aus Dateinamen
        /// </summary>
        public TracePart(string datei) {
            this.datei = datei;
            if (!File.Exists(this.datei))
                return;

            anzahlZeilen = File.ReadLines(this.datei).Count();
        }
        #endregion

        /// <summary>
        /// TracePart: Hole Zeilen, die seit dem Aufruf des Konstruktors hinzugekommen sind
        /// </summary>
        public string GetÄnderungen() {
            if (datei == null || !File.Exists(datei))
                return string.Empty;

            var anzahlZeilenNeu = File.ReadLines(datei).Count();

            // Returns empty when the file did not grow or shrank.
            if (anzahlZeilenNeu <= anzahlZeilen)
                return string.Empty;

            string[] zeilen = File.ReadLines(datei, Constant.StandardEncoding).Skip(anzahlZeilen).ToArray();
            return string.Join(Environment.NewLine, zeilen);
        }
    }
}
