/*
 * Lists insured, undeleted students in status MeldungVersichert whose last message is still
 * unprocessed, for enrolment. Reload counts all such students into Count and, with the user's
 * filter also applied, into AnzahlGefiltert. It then loads at most MaxDatensaetze of them with
 * Kasse and LetzteMeldung.
 */
using Norbemex.Smv.Crosscutting.Models;

using Microsoft.EntityFrameworkCore;

using System.Linq;
using System.Windows.Input;

using UI.Business;
using UI.Commands;
using UI.EF;

namespace UI.ViewModels
{
    public class ViewModelNeueStudenten : ViewModelBase
    {
        /// <summary>
        /// Calls the base Immatrikulieren(true), enabled according to CanExecute; a new command is
        /// built on each read.
        /// </summary>
        public ICommand CommandImmatrikulieren { get { return new DelegateCommand(x => Immatrikulieren(true), CanExecute); } }

        public ViewModelNeueStudenten()
        {
        }

        protected override void Reload()
        {
            using (eSMVContext ctx = new eSMVContext())
            {
                var filter = StudentenRepository.GetFilter(Filter);
                Count = ctx.Students.Where(x => !x.IstGeloescht && x.IstVersichert && x.Status == eStatus.MeldungVersichert).Where(x => x.LetzteMeldung.DatumBearbeitung == null).Count();
                var query = ctx.Students.Where(filter).Where(x => !x.IstGeloescht && x.IstVersichert && x.Status == eStatus.MeldungVersichert && x.LetzteMeldung.DatumBearbeitung == null).Include(x => x.Kasse).Include(x => x.LetzteMeldung);
                // Counted before Take, so this total can exceed the number of rows loaded.
                AnzahlGefiltert = query.Count();
                Studenten = query.Take(Settings.ProgrammSettings.MaxDatensaetze).ToList();
                SetFilterText();
            }
        }
    }
}
