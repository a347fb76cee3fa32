/*
 * Lists the dakota operations that DakotaApi implements; five report through DakotaErgebnis, and
 * two return nothing.
 */
namespace Norbemex.Smv.dakota
{
    public interface IDakotaApi
    {
        DakotaErgebnis Datenverarbeiten();
        DakotaErgebnis PrüfeDakotaStatus();
        DakotaErgebnis SetzeZertifikat(string zertifikat);
        DakotaErgebnis Stammdatenupdate();
        DakotaErgebnis Backup();
        void ZeigeKurzprotokoll();
        void ErzeugeAnalysedatei();
    }
}
