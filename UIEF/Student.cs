/*
 * Holds a student's person, address, insurance and enrolment data. Construction gives a fresh GUID
 * Id, sets IstVersichert to true and creates empty report collections. The student links to
 * reports in both directions, to the insurer through Kasse and to the last insurer report through
 * LetzteMeldungId. Only Notiz and Kategorie raise PropertyChanged, and IstGeloescht with
 * DatumGeloescht records deletion as data on the record.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using Norbemex.Smv.Crosscutting.Models;

namespace UI.EF
{
    public class Student : INotifyPropertyChanged
    {
        public Student()
        {
            MeldungenHochschule = new HashSet<MeldungHochschule>();
            MeldungenKrankenkasse = new HashSet<MeldungKrankenkasse>();
            IstVersichert = true;
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// A null Vorname becomes empty, leaving a leading space, so Vorname null and Nachname
        /// 'Meier' give ' Meier'; ToString returns the same text.
        /// </summary>
        [NotMapped]
        public string VorUndNachname => Vorname + " " + Nachname;

        public override string ToString()
        {
            return VorUndNachname;
        }

        public string Id { get; set; }

        /// <summary>
        /// Unlike Meldung.IsSelected, this flag has no [NotMapped], so it belongs to the mapped
        /// data.
        /// </summary>
        public bool IsSelected { get; set; }

        public string Nachname { get; set; }

        public string? Vorname { get; set; }

        public string? Vorsatzwort { get; set; }

        public string? Namenszusatz { get; set; }

        public string? Geschlecht { get; set; }

        public DateTime? Geburtsdatum { get; set; }

        public string? Krankenkasse { get; set; }

        public string? Kvnr { get; set; }

        public string? Strasse { get; set; }

        public string? Hausnummer { get; set; }

        public string? Adresszusatz { get; set; }

        public string? Plz { get; set; }

        public string? Wohnort { get; set; }

        public bool IstVersichert { get; set; }

        public DateTime? DatumEinschreibung { get; set; }

        public DateTime? DatumExmatrikulation { get; set; }

        public DateTime? DatumBeginnSemester { get; set; }

        public DateTime? DatumEndeSemester { get; set; }

        public DateTime? DatumErstellung { get; set; }

        public DateTime? DatumBearbeitung { get; set; }

        public string? LetzteMeldungId { get; set; }

        public bool IstGeloescht { get; set; }

        public DateTime? DatumGeloescht { get; set; }

        /// <summary>
        /// Student has its own Status property, separate from the Status of each report.
        /// </summary>
        public eStatus Status { get; set; }

        private string? notiz;

        public string? Notiz
        {
            get => notiz;
            set
            {
                // Raises PropertyChanged on every set, even when the value is the same; Kategorie
                // behaves the same way.
                notiz = value;
                OnPropertyChanged(nameof(Notiz));
            }
        }

        private eKategorie? kategorie;

        public eKategorie? Kategorie
        {
            get => kategorie;
            set
            {
                kategorie = value;
                OnPropertyChanged(nameof(Kategorie));
            }
        }

        /// <summary>
        /// Typed as nullable, but the constructor fills both collections with empty sets.
        /// </summary>
        public virtual ICollection<MeldungHochschule>? MeldungenHochschule { get; set; }

        public virtual ICollection<MeldungKrankenkasse>? MeldungenKrankenkasse { get; set; }

        /// <summary>
        /// ForeignKey names LetzteMeldungId as the key property for this navigation.
        /// </summary>
        [ForeignKey("LetzteMeldungId")] public virtual MeldungKrankenkasse? LetzteMeldung { get; set; }

        public virtual Krankenkasse? Kasse { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
