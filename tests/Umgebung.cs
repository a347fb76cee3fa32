using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norbemex.Smv.Tests;

internal static class Umgebung
{
    /// <summary>
    /// A folder the test project names at build time (the dakota stand-in's output, the Testdaten).
    /// </summary>
    internal static string Ordner(string name) =>
        typeof(Umgebung).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value!;

    /// <summary>
    /// The readers load their schemas from "Ressourcen\X.xsd", relative to the working directory.
    /// On Linux the backslash is part of the file name, so the schemas are laid out under that name.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        if (OperatingSystem.IsWindows())
            return;
        foreach (var xsd in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Ressourcen"), "*.xsd"))
            File.Copy(xsd, Path.Combine(Directory.GetCurrentDirectory(), @"Ressourcen\" + Path.GetFileName(xsd)), true);
    }
}
