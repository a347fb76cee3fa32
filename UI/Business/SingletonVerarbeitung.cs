using GUI.Business;
using Norbemex.Smv;
using Norbemex.Smv.dakota;

namespace UI.Business;

/// <summary>
/// The program's one Verarbeitung, made once at start; in debug mode it is the VerarbeitungMock.
/// </summary>
public static class SingletonVerarbeitung
{
    private static Verarbeitung? verarbeitung;

    public static void Init(Config config)
    {
        var dakota = new DakotaApi(config.DakotaExe, config.AssistentExe);
        verarbeitung = Settings.IstDebug ? new VerarbeitungMock(config, dakota) : new Verarbeitung(config, dakota);
    }

    public static Verarbeitung Get() => verarbeitung!;
}
