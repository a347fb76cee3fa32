/*
 * Mirrors the new-students list for students reported as not insured: not deleted, not insured,
 * status MeldungNichtVersichert, and a last message with no DatumBearbeitung. Count ignores the
 * user's filter, while AnzahlGefiltert and the loaded rows, capped at MaxDatensaetze, include it.
 */
using Norbemex.Smv.Crosscutting.Models;

using Microsoft.EntityFrameworkCore;

using System.Linq;

using UI.Business;
using UI.EF;

namespace UI.ViewModels
{
    public class ViewModelNichtVersichert : ViewModelBase
    {
        public ViewModelNichtVersichert()
        {
        }

        protected override void Reload()
        {
            using (eSMVContext ctx = new eSMVContext())
            {
                var filter = StudentenRepository.GetFilter(Filter);
                // Uses the same conditions as the query below, but without Filter.
                Count = ctx.Students.Where(x => !x.IstGeloescht && !x.IstVersichert && x.Status == eStatus.MeldungNichtVersichert).Where(x => x.LetzteMeldung.DatumBearbeitung == null).Count();
                var query = ctx.Students.Where(x => !x.IstGeloescht && !x.IstVersichert && x.Status == eStatus.MeldungNichtVersichert && x.LetzteMeldung.DatumBearbeitung == null).Where(filter).Include(x => x.Kasse).Include(x => x.LetzteMeldung);
                AnzahlGefiltert = query.Count();
                Studenten = query.Take(Settings.ProgrammSettings.MaxDatensaetze).ToList();
                SetFilterText();
            }
        }
    }
}
