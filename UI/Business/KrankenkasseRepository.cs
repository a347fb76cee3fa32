/*
 * Loads the health insurers as a read-only list.
 */
namespace UI.Business;

using System.Linq;

using Microsoft.EntityFrameworkCore;

using UI.EF;

public class KrankenkasseRepository
{
    public static Krankenkasse[] GetAll()
    {
        using var context = new eSMVContext();

        // The list is untracked and sorted by name, then company number; the context is disposed
        // once the array is built.
        return context.Krankenkassen.AsNoTracking()
                                    .OrderBy(x => x.Bezeichnung)
                                    .ThenBy(x => x.Betriebsnummer)
                                    .ToArray();
    }
}
