/*
 * A view model listing students that are not deleted, are insured, have status MeldungVerzug and
 * whose LetzteMeldung has no DatumBearbeitung. Reload counts all such students, then counts and
 * loads the ones that also match the filter, capped at MaxDatensaetze.
 */
using System.Diagnostics;
using System.Windows.Input;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using UI.Commands;
using UI.EF;

namespace UI.ViewModels
{
	public class ViewModelZahlungsverzug : ViewModelBase
	{
		public ViewModelZahlungsverzug()
		{
			Debug.WriteLine(">> ViewModelZahlungsverzug");
		}

		protected override void Reload()
		{
			using (eSMVContext context = new eSMVContext())
			{
				//also important, we need to query last message in order to get the specific status at hand and search within

				var filter = UI.Business.StudentenRepository.GetFilter(Filter);

				Count= context.Students
					.Where(x => x.IstGeloescht == false && x.IstVersichert == true && x.Status == Norbemex.Smv.Crosscutting.Models.eStatus.MeldungVerzug && x.LetzteMeldung.DatumBearbeitung == null)
					.Count();
				// The filter predicate is applied before the fixed conditions; Kasse and
				// LetzteMeldung are included so they are loaded together with the list.
				IQueryable<Student> studenten = context.Students
					.Where(filter)
					.Where(x => x.IstGeloescht == false && x.IstVersichert == true && x.Status == Norbemex.Smv.Crosscutting.Models.eStatus.MeldungVerzug && x.LetzteMeldung.DatumBearbeitung == null)
					.Include(x => x.Kasse)
					.Include(x => x.LetzteMeldung);
					
				AnzahlGefiltert = studenten.Count();
				Studenten = studenten.Take(Settings.ProgrammSettings.MaxDatensaetze)
					.ToList();
				SetFilterText();
			}
		}

		public ICommand CommandExmatrikulieren
		{
			get
			{
				return new DelegateCommand(_ =>
					{
						Exmatrikulieren();
					},
					() =>
					{
						// Enabled only when a student is selected and the base CanExecute allows
						// it.
						return GetIsStudentSelected() && CanExecute();
					});
			}
		}
	}
}
