/*
 * Collects a new Student in a modal dialog and decides on OK whether the entry may be accepted.
 * The constructor creates an empty Student and loads the gender and health-insurer choices, and
 * the XAML content is built afterwards. Pressing OK runs ValidiereStudent, which first turns blank
 * optional fields into null, then sets one flag per checked field and the combined IsValid flag.
 * Each flag raises PropertyChanged, so the view can follow each field's state. The dialog closes
 * with true only when every check passes; otherwise it stays open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using UI.EF;
using System.ComponentModel;
using UI.Business;
using System.Linq;
using System.Text.RegularExpressions;


namespace UI.Views
{
    /// <summary>
    /// Interaction logic for DialogStudentErfassen.xaml
    /// </summary>
    public partial class DialogStudentErfassen : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The record being entered; a fresh instance is created per dialog and can only be
        /// replaced from inside this class.
        /// </summary>
        public Student Student { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsValidNachname
        {
            get { return isValidNachname; }
            set { this.isValidNachname = value; OnPropertyChanged(nameof(IsValidNachname)); }
        }
        public bool IsValidVorname
        {
            get { return isValidVorname; }
            set { this.isValidVorname = value; OnPropertyChanged(nameof(IsValidVorname)); }
        }
        public bool IsValidGeburtsdatum
        {
            get { return isValidGeburtsdatum; }
            set { this.isValidGeburtsdatum = value; OnPropertyChanged(nameof(IsValidGeburtsdatum)); }
        }
        public bool IsValidGeschlecht
        {
            get { return isValidGeschlecht; }
            set { this.isValidGeschlecht = value; OnPropertyChanged(nameof(IsValidGeschlecht)); }
        }
        public bool IsValidStrasse
        {
            get { return isValidStrasse; }
            set { this.isValidStrasse = value; OnPropertyChanged(nameof(IsValidStrasse)); }
        }
        public bool IsValidPlz
        {
            get { return isValidPlz; }
            set { this.isValidPlz = value; OnPropertyChanged(nameof(IsValidPlz)); }
        }
        public bool IsValidOrt
        {
            get { return isValidOrt; }
            set { this.isValidOrt = value; OnPropertyChanged(nameof(IsValidOrt)); }
        }
        public bool IsValidBetriebsnummer
        {
            get { return isValidBetriebsnummer; }
            set { this.isValidBetriebsnummer = value; OnPropertyChanged(nameof(IsValidBetriebsnummer)); }
        }

        public bool IsValidBeginnSemester
        {
            get { return isValidBeginnSemester; }
            set { this.isValidBeginnSemester = value; OnPropertyChanged(nameof(IsValidBeginnSemester)); }
        }

        public bool IsValidImmatrikulation
        {
            get { return isValidImmatrikulation; }
            set { this.isValidImmatrikulation = value; OnPropertyChanged(nameof(IsValidImmatrikulation)); }
        }
        public bool IsValidKvnr
        {
            get { return isValidKvnr; }
            set { this.isValidKvnr = value; OnPropertyChanged(nameof(IsValidKvnr)); }
        }
        public bool IsValid
        {
            get { return isValid; }
            set { this.isValid = value; OnPropertyChanged(nameof(IsValid)); }
        }

        /// <summary>
        /// All flags start true, so before the first validation no field reads as invalid.
        /// </summary>
        private bool isValidNachname = true;
        private bool isValidVorname = true;
        private bool isValidGeburtsdatum = true;
        private bool isValidGeschlecht = true;
        private bool isValidStrasse = true;
        private bool isValidPlz = true;
        private bool isValidOrt = true;
        private bool isValidBetriebsnummer = true;
        private bool isValidBeginnSemester = true;
        private bool isValidImmatrikulation = true;
        private bool isValidKvnr = true;
        private bool isValid = true;

        /// <summary>
        /// Maps single-letter gender codes to display text; validation only checks that a code was
        /// chosen, not that it is one of these keys.
        /// </summary>
        public Dictionary<string, string> AuswahlGeschlechter { get; set; }
        public Krankenkasse[] AuswahlBetriebsnummern { get; set; }

        /// <summary>
        /// Betriebsnummer values of the loaded insurers, held as a set for the lookup in
        /// ValidiereStudent; duplicate numbers collapse into one entry.
        /// </summary>
        private HashSet<string> alleKrankenkassen;

        public DialogStudentErfassen()
        {
            // Ties the dialog to the main window as its owner.
            Owner = Application.Current.MainWindow;
            Student = new Student();

            // These choice lists raise no PropertyChanged, so they are filled before
            // InitializeComponent builds the XAML content.
            AuswahlGeschlechter = new Dictionary<string, string>() { { "D", "Divers" }, { "M", "Männlich" }, { "W", "Weiblich" }, { "X", "Unbestimmt" } };
            AuswahlBetriebsnummern = KrankenkasseRepository.GetAll();
            alleKrankenkassen = AuswahlBetriebsnummern.Select(x => x.Betriebsnummer).ToHashSet();

            InitializeComponent();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // If validation fails, DialogResult stays unset and the window stays open with the
            // flags showing which fields failed.
            if (ValidiereStudent())
            {
                DialogResult = true;
            }
        }

        private void Button_Abbrechen_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it, and the caller
            // sees false.
            DialogResult = false;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        public bool ValidiereStudent()
        {
            // Blank optional fields become null, so whitespace-only input is not kept as a value.
            if (string.IsNullOrWhiteSpace(Student.Vorsatzwort))
                Student.Vorsatzwort = null;
            if (string.IsNullOrWhiteSpace(Student.Namenszusatz))
                Student.Namenszusatz = null;
            if (string.IsNullOrWhiteSpace(Student.Hausnummer))
                Student.Hausnummer = null;
            if (string.IsNullOrWhiteSpace(Student.Adresszusatz))
                Student.Adresszusatz = null;
            // Nulling Kvnr must come before its check below, which accepts null; a whitespace-only
            // value left as is would fail the pattern.
            if (string.IsNullOrWhiteSpace(Student.Kvnr))
                Student.Kvnr = null;

            IsValidNachname = !(string.IsNullOrWhiteSpace(Student.Nachname));
            IsValidVorname = !(string.IsNullOrWhiteSpace(Student.Vorname));
            IsValidGeburtsdatum = Student.Geburtsdatum != null;
            IsValidGeschlecht = !(string.IsNullOrWhiteSpace(Student.Geschlecht));
            // The insurer must be non-blank and one of the Betriebsnummer values loaded in the
            // constructor.
            IsValidBetriebsnummer = !string.IsNullOrWhiteSpace(Student.Krankenkasse) && alleKrankenkassen.Contains(Student.Krankenkasse);
            IsValidBeginnSemester = Student.DatumBeginnSemester != null;
            IsValidImmatrikulation = Student.DatumEinschreibung != null;
            // Kvnr is optional; if present, it must be one uppercase letter followed by exactly
            // nine digits. For example, A123456789 passes, while a123456789 and A12345678 fail.
            IsValidKvnr = Student.Kvnr == null || Regex.IsMatch(Student.Kvnr, "^[A-Z][0-9]{9}$");
            IsValidStrasse = !(string.IsNullOrWhiteSpace(Student.Strasse));
            IsValidPlz = !(string.IsNullOrWhiteSpace(Student.Plz));
            IsValidOrt = !(string.IsNullOrWhiteSpace(Student.Wohnort));
            // Combines all eleven field flags; any single false makes the whole Student invalid.
            IsValid = IsValidNachname && IsValidVorname && IsValidGeburtsdatum && IsValidGeschlecht && IsValidStrasse && IsValidKvnr && IsValidPlz && IsValidOrt && IsValidBetriebsnummer && IsValidBeginnSemester && IsValidImmatrikulation;

            return IsValid;
        }
    }
}
