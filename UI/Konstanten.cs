/*
 * Constants and paths shared across the UI. Some static paths are computed from the settings and
 * the environment when the type initialises.
 */
using Norbemex.Smv.Crosscutting.Models;
using System;
using System.Collections.Generic;
using System.IO;


namespace UI
{
    class Konstanten
    {
        public const string MAIL_ADRESSE = "support@vendor.example";

        public const string WEBSEITE = "https://www.vendor.example";

        internal const string MAIL_BETREFF = "Supportanfrage";

        public const string DATEIFEHLER_HINWEIS = "test";

        internal const string DATUM_TAG_MONAT_DE = "dd.MM.";

        internal const int MAX_MELDUNGEN = 5000;

        /// <summary>
        /// Passed to Trace.Init together with TRACEDATEI.
        /// </summary>
        internal const int MAX_TRACEDATEIEN = 7;

        /// <summary>
        /// Resolved against the program folder, not the data directory.
        /// </summary>
        internal static string HANDBUCH = Path.Combine(AppContext.BaseDirectory, "Ressourcen\\eSMV.pdf");

        /// <summary>
        /// Fixed once at type initialisation from Datenverzeichnis, falling back to the temp folder
        /// while that is empty. App passes it to Trace.Init only after Settings.Load.
        /// </summary>
        internal static string TRACEDATEI = string.IsNullOrEmpty(Settings.ProgrammSettings.Datenverzeichnis)
            ? Path.Combine(Path.GetTempPath(), "eSMV.log")
            : Path.Combine(Settings.ProgrammSettings.Datenverzeichnis, "eSMV.log");

        /// <summary>
        /// A per-user folder under local application data.
        /// </summary>
        internal static string SICHERUNGSVERZEICHNIS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eSMV");

        internal static readonly HashSet<eStatus> STATUS_NEUEMELDUNG = [eStatus.NeueMeldung, eStatus.MeldungVersichert, eStatus.MeldungNichtVersichert, eStatus.MeldungWechsel,
            eStatus.MeldungVerzug, eStatus.MeldungBegleichung];
    }
}
