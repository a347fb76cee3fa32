/*
 * Supplies a view of university messages with pick lists for reason and status, the selected
 * record, and a Reload that applies the shared filter. Reload uses its own short-lived context and
 * returns untracked rows with Kasse and Student loaded.
 */
using Norbemex.Smv.Crosscutting.Models;

using Microsoft.EntityFrameworkCore;

using System.Collections.Generic;
using System.Linq;

namespace UI.ViewModels
{
    public class ViewModelMeldungenHS : ViewModelBase
    {
        private EF.MeldungHochschule auswahl;

        public ViewModelMeldungenHS()
        {
            // The None entry with empty text comes first, giving the list a blank choice.
            AuswahlMeldegrund = new List<KeyValuePair<eMeldegrund, string>>
            {
            new KeyValuePair<eMeldegrund, string>(eMeldegrund.None,""),
            new KeyValuePair<eMeldegrund, string>(eMeldegrund.BeginnStudium,"20 - Beginn des Studiums"),
            new KeyValuePair<eMeldegrund, string>(eMeldegrund.EndeStudium,"30 - Ende des Studiums"),
            };
            // None is left out here, matching Reload, which never returns rows in status None.
            AuswahlStatus = new List<eStatus>()
            {
            eStatus.Erstellt,
            eStatus.Versendet,
            eStatus.VerarbeitungErfolg,
            eStatus.VerarbeitungFehler,
            eStatus.Storniert
            };
        }

        public List<eStatus> AuswahlStatus { get; set; }

        public List<KeyValuePair<eMeldegrund, string>> AuswahlMeldegrund { get; set; }

        public EF.MeldungHochschule Auswahl
        {
            get { return auswahl; }
            set
            {
                auswahl = value;
                OnPropertyChanged(nameof(Auswahl));
            }
        }

        protected override void Reload()
        {
            using (EF.eSMVContext ctx = new EF.eSMVContext())
            {
                var filter = Business.StudentenRepository.GetFilterMeldungHS(Filter);
                var query = ctx.MeldungenHochschule.Where(x => x.Status != eStatus.None).Where(filter).Include(x => x.Kasse).Include(x => x.Student).AsNoTracking();
                // Rows are sorted newest Zeitpunkt first and cut to MaxDatensaetze.
                // AnzahlGefiltert counts the untruncated query, so with 500 matches and a limit of
                // 200 the list holds 200 while the count says 500.
                Meldungen = query.OrderByDescending(x => x.Zeitpunkt).Take(Settings.ProgrammSettings.MaxDatensaetze).ToList();
                AnzahlGefiltert = query.Count();
                SetFilterText();
            }
        }
    }
}
