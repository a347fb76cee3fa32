using System;

namespace UI
{
    /// <summary>
    /// Schedule for a recurring task: enabled flag, interval and last run. Copy leaves
    /// LetzteAusfuehrung at DateTime.MinValue.
    /// </summary>
    public class Steuerung
    {
        public bool Aktiviert { get; set; } = false;

        public int Intervall { get; set; }

        public DateTime LetzteAusfuehrung { get; set; } = DateTime.MinValue;

        public Steuerung Copy()
        {
            return new Steuerung()
            {
                Aktiviert = Aktiviert,
                Intervall = Intervall
            };
        }
    }
}
