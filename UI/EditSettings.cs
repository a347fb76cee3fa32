/*
 * User-editable settings, read by Settings.Load and written back to editsettings.json by
 * Settings.Save. Copy duplicates only Bereinigung, Datenabruf and Standard through their own Copy
 * methods. Every other member of the copy keeps its initializer default rather than the source
 * value.
 */
namespace UI
{
    public class EditSettings
    {
        public Steuerung Bereinigung { get; set; } = new();
        public Steuerung Datenabruf { get; set; } = new();

        public bool IstStatusanfrageBeimStart { get; set; }

        public DatensicherungSetting Datensicherung { get; set; } = new DatensicherungSetting();

        public bool IstDatensicherungBeimStart { get; set; }

        public ImportBeitragssatzdatei ImportBeitragssatzdatei { get; set; } = new();

        public Standard Standard { get; set; } = new Standard();

        public bool ImportHinweisAnzeigen { get; set; } = true;

        public bool DatenabrufHinweisAnzeigen { get; set; } = true;

        public EditSettings Copy()
        {
            return new EditSettings()
            {
                Bereinigung = Bereinigung.Copy(),
                Datenabruf = Datenabruf.Copy(),
                Standard = Standard.Copy(),
            };
        }
    }
}
