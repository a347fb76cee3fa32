/*
 * Dateiname and time of the last Stammdaten import, kept in EditSettings.
 */
using System;

namespace UI
{
    public class ImportBeitragssatzdatei
    {
        public string Dateiname { get; set; }
        public DateTime LetzteAusfuehrung { get; set; } = DateTime.MinValue;
    }
}
