using System;

namespace Norbemex.Smv.Crosscutting.Models
{
    /// <summary>
    /// DateiInfo - Zerlegt einen DEUEV-Dateinamen in seine fachlichen Bestandteile.
    ///
    /// Aufbau: [Verfahren 4 Stellen][Version 1 Stelle][Transfernummer 3 Stellen][...]
    /// Beispiel: MHB05400.xml -> Verfahren "MHB0", Version "5", Nummer "400"
    /// </summary>
    public class DateiInfo
    {
        /// <summary>
        /// Voller Dateiname (ohne Pfad)
        /// </summary>
        public string Dateiname { get; private set; }

        /// <summary>
        /// Verfahrenskennung - die ersten 4 Stellen (z. B. "MHB0").
        /// </summary>
        public string Verfahren { get; private set; }

        /// <summary>
        /// Version - fünfte Stelle
        /// </summary>
        public string Version { get; private set; }

        /// <summary>
        /// Transfernummer - die Stellen 6-8 als Zahl
        /// </summary>
        public int Transfernummer { get; private set; }

        /// <summary>
        /// Transfernummer als Text (z. B. "400")
        /// </summary>
        public string TransfernummerAsString { get; private set; }

        /// <summary>
        /// Konstruktor - zerlegt einen Dateinamen dieses Aufbaus in seine Bestandteile.
        /// </summary>
        /// <exception cref="SmvException">Wenn der Dateiname zu kurz ist oder keine gültige Transfernummer enthält.</exception>
        public DateiInfo(string dateiname)
        {
            // Substring below needs at least eight characters; shorter names fail here with
            // SmvException rather than ArgumentOutOfRangeException. A null name throws
            // NullReferenceException.
            if (dateiname.Length < 8)
            {
                throw new SmvException("Fehler beim Prüfen des Dateinamens: Der Dateiname " + dateiname + " muss mindestens 8 Stellen haben");
            }

            this.Dateiname = dateiname;

            this.Verfahren = dateiname.Substring(0, 4);
            this.Version = dateiname.Substring(4, 1);
            // Positions are fixed, so any extension after the eighth character is ignored.
            this.TransfernummerAsString = dateiname.Substring(5, 3);

            int transfernummer;
            // The number drops leading zeros while the text form keeps them, e.g. "040" gives 40
            // and "040". Non-numeric characters such as "4A0" end in SmvException.
            if (!int.TryParse(this.TransfernummerAsString, out transfernummer))
            {
                throw new SmvException("Fehler beim Prüfen des Dateinamens: Der Dateiname " + dateiname + " enthält keine gültige Transfernummer");
            }

            this.Transfernummer = transfernummer;


        }

    }
}
