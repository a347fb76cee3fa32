/*
 * Models the reports exchanged between university and health insurer. An abstract base holds the
 * person, address, reason and status fields, and two subclasses cover the two directions.
 * MeldungHochschule is built from a Student and a MeldeAuswahl or copied into a fresh record. It
 * links to its storno, correction and answer reports and to its Sendung, whose
 * Verarbeitungsergebnis decides IstBestaetigt. MeldungKrankenkasse gets its own GUID Id and
 * notifies listeners when DatumGelesen changes. Both render a one-line text through ToString,
 * which is empty for reasons they do not handle.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using Norbemex.Smv.Crosscutting.Models;

namespace UI.EF
{
    /// <summary>
    /// Base for both report directions; IstHochschulmeldung lets callers tell the subclasses apart
    /// without a type check. PropertyChanged is raised only by setters that call OnPropertyChanged,
    /// and among the shown members that is only DatumGelesen in MeldungKrankenkasse.
    /// </summary>
    public abstract class Meldung : INotifyPropertyChanged
    {
        public DateTime Zeitpunkt { get; set; }

        public bool IstStorno { get; set; }

        /// <summary>
        /// Insurer number kept as text next to the Kasse navigation; the constructor that takes a
        /// Student copies it from student.Krankenkasse.
        /// </summary>
        public string? Krankenkasse { get; set; }

        public virtual Krankenkasse? Kasse { get; set; }

        public eStatus Status { get; set; }

        /// <summary>
        /// [NotMapped] keeps this and the other flagged members out of the database mapping, so
        /// their values exist only in memory.
        /// </summary>
        [NotMapped]
        public abstract bool IstHochschulmeldung { get; }

        public string? Version { get; set; }

        public string? Nachname { get; set; }

        public string? Vorname { get; set; }

        public string? Vorsatzwort { get; set; }

        public string? Namenszusatz { get; set; }

        public string? Geschlecht { get; set; }

        public DateTime? Geburtsdatum { get; set; }

        public string? Kvnr { get; set; }

        public string? Strasse { get; set; }

        public string? Hausnummer { get; set; }

        public string? Adresszusatz { get; set; }

        public string? Plz { get; set; }

        public string? Wohnort { get; set; }

        public bool IstStorniert { get; set; }

        public eMeldegrund Meldegrund { get; set; }

        [NotMapped]
        public bool IsSelected { get; set; }

        /// <summary>
        /// The base answer is false, and only MeldungHochschule overrides it, so an insurer report
        /// never counts as confirmed.
        /// </summary>
        [NotMapped]
        public virtual bool IstBestaetigt => false;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed; DatumGelesen
        /// passes its name explicitly with nameof.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Meldung von Hochschule an Krankenkasse
    /// </summary>
    public class MeldungHochschule : Meldung
    {
        /// <summary>
        /// A new report gets a fresh GUID string as DatensatzId and starts as Erstellt.
        /// </summary>
        public MeldungHochschule()
        {
            DatensatzId = Guid.NewGuid().ToString();
            Status = eStatus.Erstellt;
        }

        public override bool IstHochschulmeldung => true;

        /// <summary>
        /// Wurde diese Meldung ohne Fehler verarbeitet?
        /// </summary>
        public override bool IstBestaetigt => Sendung?.Verarbeitungsergebnis?.IstFehler == false;

        /// <summary>
        /// Computed on every read, so changes to IstStorno, Meldegrund or the two dates show up at
        /// once.
        /// </summary>
        public string MeldungString => GetMeldungString();

        private string GetMeldungString()
        {
            // With IstStorno set and BeginnStudium the text is 'STORNO ', then the reason's
            // integer value, then ' - Einschreibung zum ' with DatumSemester and ' am ' with
            // DatumTag, both formatted dd.MM.yyyy.
            var meldung = IstStorno ? "STORNO " : "";

            if (Meldegrund == eMeldegrund.BeginnStudium)
            {
                meldung += $"{(int)eMeldegrund.BeginnStudium} " +
                           "- Einschreibung" +
                           $" zum {DatumSemester:dd.MM.yyyy}" +
                           $" am {DatumTag:dd.MM.yyyy}";
            }
            else if (Meldegrund == eMeldegrund.EndeStudium)
            {
                meldung += $"{(int)eMeldegrund.EndeStudium} " +
                           "- Exmatrikulation" +
                           $" zum {DatumSemester:dd.MM.yyyy}" +
                           $" am {DatumTag:dd.MM.yyyy}";
            }
            else
            {
                // Any other reason returns an empty string and drops the STORNO prefix already
                // built.
                return string.Empty;
            }

            return meldung;
        }

        public override string ToString()
        {
            return MeldungString;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the report already has a new
        /// DatensatzId and Status Erstellt before these fields are set. The student is read without
        /// a null check, starting with student.Id.
        /// </summary>
        public MeldungHochschule(DateTime zeitpunkt, MeldeAuswahl meldeAuswahl, Student student) : this()
        {
            Zeitpunkt = zeitpunkt;
            StudentId = student.Id;
            Meldegrund = meldeAuswahl.Grund;
            Krankenkasse = student.Krankenkasse;
            // When IstUebernehmenAusgewaehlt is set, the student's date wins and the MeldeAuswahl
            // date fills in only when the student's is null. For example, if the flag is set and
            // DatumBeginnSemester is null, DatumSemester takes meldeAuswahl.DatumSemester. Without
            // the flag, the MeldeAuswahl dates are used as they are.
            DatumSemester = meldeAuswahl.IstUebernehmenAusgewaehlt ? student.DatumBeginnSemester ?? meldeAuswahl.DatumSemester : meldeAuswahl.DatumSemester;
            DatumTag = meldeAuswahl.IstUebernehmenAusgewaehlt ? student.DatumEinschreibung ?? meldeAuswahl.DatumTag : meldeAuswahl.DatumTag;
            // Person and address fields are copied as values (immutable strings and nullable
            // DateTime), so later edits on the Student do not change this report.
            Nachname = student.Nachname;
            Vorname = student.Vorname;
            Vorsatzwort = student.Vorsatzwort;
            Namenszusatz = student.Namenszusatz;
            Geschlecht = student.Geschlecht;
            Geburtsdatum = student.Geburtsdatum;
            Kvnr = student.Kvnr;
            Strasse = student.Strasse;
            Hausnummer = student.Hausnummer;
            Adresszusatz = student.Adresszusatz;
            Plz = student.Plz;
            Wohnort = student.Wohnort;
        }

        /// <summary>
        /// The parameterless constructor gives the copy a new DatensatzId and Status Erstellt. Storno
        /// and correction flags, references, Sendung and AbsendernummerDienstleister are not
        /// carried over.
        /// </summary>
        public MeldungHochschule Copy()
        {
            // Only StudentId is copied, not the Student navigation. IstStorniert, Version,
            // SendungId and MeldungKrankenkasseId start at their defaults, while Hochschulnummer,
            // which the Student constructor never sets, is carried over.
            return new MeldungHochschule
            {
                Zeitpunkt = Zeitpunkt,
                StudentId = StudentId,
                Meldegrund = Meldegrund,
                Hochschulnummer = Hochschulnummer,
                Krankenkasse = Krankenkasse,
                DatumSemester = DatumSemester,
                DatumTag = DatumTag,

                Nachname = Nachname,
                Vorname = Vorname,
                Vorsatzwort = Vorsatzwort,
                Namenszusatz = Namenszusatz,
                Geschlecht = Geschlecht,
                Geburtsdatum = Geburtsdatum,
                Kvnr = Kvnr,
                Strasse = Strasse,
                Hausnummer = Hausnummer,
                Adresszusatz = Adresszusatz,
                Plz = Plz,
                Wohnort = Wohnort,
            };
        }

        /// <summary>
        /// Id dieser Meldung
        /// </summary>
        public string DatensatzId { get; set; }

        /// <summary>
        /// Kept as a string next to the Sendung navigation; neither constructor sets it.
        /// </summary>
        public string? SendungId { get; set; }

        public string? StudentId { get; set; }

        /// <summary>
        /// Referenz auf zu stornierende Meldung
        /// </summary>
        public string? StornoDatensatzId { get; set; }

        /// <summary>
        /// Referenz auf zu korrigierende Meldung
        /// </summary>
        public string? KorrekturDatensatzId { get; set; }

        public string? Hochschulnummer { get; set; }

        public string? AbsendernummerDienstleister { get; set; }

        /// <summary>
        /// Both dates are non-nullable and are printed by GetMeldungString, so a report made with
        /// the parameterless constructor and never assigned shows DateTime.MinValue in its text.
        /// </summary>
        public DateTime DatumSemester { get; set; }

        public DateTime DatumTag { get; set; }

        /// <summary>
        /// Der Id dieser Meldung in der Meldung von Krankenkasse an Hochschule
        /// </summary>
        public string? MeldungKrankenkasseId { get; set; }

        /// <summary>
        /// Ist diese Meldung eine Korrektur?
        /// </summary>
        public bool IstKorrektur { get; set; }

        /// <summary>
        /// Die Meldung, die mit dieser Meldung storniert wird
        /// </summary>
        public virtual MeldungHochschule? StornierteMeldung { get; set; }

        /// <summary>
        /// Die Storno-Meldung für diese Meldung
        /// </summary>
        public virtual MeldungHochschule? StornoMeldung { get; set; }

        /// <summary>
        /// Die Meldung, die mit dieser Meldung korrigiert wird
        /// </summary>
        public virtual MeldungHochschule? KorrigierteMeldung { get; set; }

        /// <summary>
        /// Die Korrektur zu dieser Meldung
        /// </summary>
        public virtual MeldungHochschule? KorrekturMeldung { get; set; }

        public virtual MeldungKrankenkasse? MeldungKrankenkasse { get; set; }

        public virtual Student? Student { get; set; }

        /// <summary>
        /// IstBestaetigt reads Sendung.Verarbeitungsergebnis.IstFehler; if the Sendung or its
        /// result is null, the comparison with false fails and the report counts as unconfirmed.
        /// </summary>
        public virtual SendungHochschule? Sendung { get; set; }
    }

    /// <summary>
    /// Meldung von Krankenkasse an Hochschule
    /// </summary>
    public class MeldungKrankenkasse : Meldung
    {
        /// <summary>
        /// Unlike MeldungHochschule, this type gets a separate GUID Id here, while DatensatzId
        /// starts null and Status keeps its default value.
        /// </summary>
        public MeldungKrankenkasse()
        {
            Id = Guid.NewGuid().ToString();
        }

        public override bool IstHochschulmeldung => false;

        /// <summary>
        /// Backing field for DatumGelesen, so its setter can raise PropertyChanged.
        /// </summary>
        private DateTime? datumGelesen;

        /// <summary>
        /// Builds the text by Meldegrund in the same way as MeldungHochschule; the number printed
        /// is the reason's integer value.
        /// </summary>
        public override string ToString()
        {
            var meldung = IstStorno ? "STORNO " : "";

            if (Meldegrund == eMeldegrund.Versicherungsstatus)
            {
                // The string is matched against the constant pattern, so a null or any other value
                // yields the 'liegt nicht vor' text.
                if (MeldegrundWert is Norbemex.Smv.Constant.MELDEGRUND_ISTVERSICHERT)
                {
                    meldung += $"{(int)eMeldegrund.Versicherungsstatus} - Versicherung liegt vor";
                }
                else
                {
                    meldung += $"{(int)eMeldegrund.Versicherungsstatus} - Versicherung liegt nicht vor";
                }
            }
            else if (Meldegrund == eMeldegrund.Krankenkassenwechsel)
            {
                // MeldegrundWert is printed as stored; when it is null the text ends in 'zum '
                // with nothing after it.
                meldung += $"{(int)eMeldegrund.Krankenkassenwechsel} " +
                           "- Krankenkassenwechsel" +
                           $" zum {MeldegrundWert}";
            }
            else if (Meldegrund == eMeldegrund.ZahlungsverzugLiegtVor)
            {
                meldung += $"{(int)eMeldegrund.ZahlungsverzugLiegtVor}" +
                           " - Zahlungsverzug";
            }
            else if (Meldegrund == eMeldegrund.ZahlungsverzugLiegtNichtVor)
            {
                meldung += $"{(int)eMeldegrund.ZahlungsverzugLiegtNichtVor}" +
                           " - Begleichung";
            }
            else
            {
                // Unhandled reasons return an empty string and drop the STORNO prefix as well.
                return string.Empty;
            }

            return meldung;
        }

        public string Id { get; set; }

        public string? DatensatzId { get; set; }

        public string? SendungId { get; set; }

        public string? StudentId { get; set; }

        /// <summary>
        /// Its meaning depends on Meldegrund: for Versicherungsstatus it is compared with the
        /// insured constant, and for Krankenkassenwechsel it is shown after 'zum'.
        /// </summary>
        public string? MeldegrundWert { get; set; }

        /// <summary>
        /// Referenz auf zu stornierende Meldung
        /// </summary>
        public string? StornoDatensatzId { get; set; }

        public string? Hochschulnummer { get; set; }

        public string? AbsendernummerDienstleister { get; set; }

        public DateTime? DatumBearbeitung { get; set; }

        /// <summary>
        /// String reference kept alongside the StornierteMeldung navigation; nothing shown here
        /// sets either one.
        /// </summary>
        public string? StornierteMeldungId { get; set; }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change.
        /// </summary>
        public DateTime? DatumGelesen
        {
            get => datumGelesen;
            set
            {
                datumGelesen = value;
                OnPropertyChanged(nameof(DatumGelesen));
            }
        }

        public virtual MeldungKrankenkasse? StornierteMeldung { get; set; }

        public virtual Student? Student { get; set; }

        public virtual SendungKrankenkasse? Sendung { get; set; }
    }
}
