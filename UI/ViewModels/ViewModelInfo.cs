/*
 * Supplies read-only values for display and opens files, folders, a mail and a web page on
 * request. Each display property reads its value from Settings, Info, Konstanten or the
 * environment whenever the view asks for it; Reload re-announces only Datenbank, so that is the
 * one value refreshed on reload. Every action catches and traces its own errors without telling
 * the user, so a failed open does nothing visible.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Norbemex.Smv;
using UI.Commands;
using UI.Services;
using UI.Views;

namespace UI.ViewModels
{
    public class ViewModelInfo : ViewModelBase
    {
        public ICommand CommandMail => new DelegateCommand(x => SendMail());
        public ICommand CommandWebseite => new DelegateCommand(x => AufrufWebseite());
        /// <summary>
        /// The link and file commands pass their parameter on; only a string path leads to any
        /// action.
        /// </summary>
        public ICommand CommandLink => new DelegateCommand(x => ZeigeVerzeichnis(x));
        public ICommand CommandDatei => new DelegateCommand(x => ZeigeDatei(x));

        /// <summary>
        /// None of these properties has a backing field; each read fetches the value anew.
        /// </summary>
        public string GueltigBis => Settings.Dakota.GueltigBis;
        public string Version => Info.ProgrammVersion;
        public string Programmpfad => AppContext.BaseDirectory;
        public string Datenpfad => Settings.ProgrammSettings.Datenverzeichnis;
        public string Datenbank => Info.DatenbankGroesse;
        public string Benutzer => Environment.UserName;
        public string Windows => Info.WindowsVersion;
        public string Handbuch => Konstanten.HANDBUCH;
        public string Hochschulnummer => Settings.ProgrammSettings.Hochschulnummer;
        public string TraceDatei => Konstanten.TRACEDATEI;

        //---------------------------------------------------------------------
        // Konstruktor
        //---------------------------------------------------------------------
        public ViewModelInfo() : base() { }

        //---------------------------------------------------------------------
        // Neu einlesen
        //---------------------------------------------------------------------
        protected override void Reload() => OnPropertyChanged(nameof(Datenbank));

        //---------------------------------------------------------------------
        // Datei öffnen
        //---------------------------------------------------------------------
        private void ZeigeDatei(object? file)
        {
            try
            {
                // Non-string parameters and paths of files that do not exist are ignored, so
                // StarteDatei only gets an existing file.
                if (file is string s && File.Exists(s)) Funktionen.StarteDatei(s);
            }
            catch (Exception e)
            {
                Trace.Fehler("ZeigeDatei: " + e);
            }
        }

        //---------------------------------------------------------------------
        // Verzeichnis öffnen
        //---------------------------------------------------------------------
        private void ZeigeVerzeichnis(object? dir)
        {
            try
            {
                // Same guard as ZeigeDatei, but for an existing directory, which is also handed to
                // StarteDatei.
                if (dir is string s && Directory.Exists(s)) Funktionen.StarteDatei(s);
            }
            catch (Exception e)
            {
                Trace.Fehler("ZeigeVerzeichnis: " + e);
            }
        }

        //---------------------------------------------------------------------
        // Mail erstellen
        //---------------------------------------------------------------------
        private void SendMail()
        {
            try
            {
                Funktionen.SendMail();
            }
            catch(Exception e)
            {
                Trace.Fehler("SendMail: " + e);
            }
        }

        //---------------------------------------------------------------------
        // Webseite öffnen
        //---------------------------------------------------------------------
        private void AufrufWebseite()
        {
            try
            {
                // A fixed web address goes to StarteDatei, the same helper used for files and
                // folders.
                Funktionen.StarteDatei("https://www.hersteller.example");
            }
            catch (Exception e)
            {
                Trace.Fehler("AufrufWebseite: " + e);
            }
        }
    }
}
