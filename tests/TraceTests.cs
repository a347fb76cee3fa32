/*
 * Exercises the tracing library: static initialization with removal of older log files,
 * redirecting a logger to a new file, background appenders, and returning only the lines appended
 * since the last read. Files are read through Lies because the loggers may still hold them open.
 * Warte polls for text that background appenders write only later.
 */
using NORBEMEX.Trace;
using Xunit;

namespace Norbemex.Smv.Tests;

public class TraceTests
{
    private static string Lies(string datei)
    {
        // FileShare.ReadWrite lets the file be opened while a logger still has it open for
        // writing; a stricter share mode could make the open fail with an IOException.
        using var stream = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    private static string Warte(string datei, string text)
    {
        // Polls up to 100 times with 50 ms pauses, so for about five seconds at most, until the
        // file exists and holds the text. It then returns whatever is there, or an empty string if
        // the file never appeared, and the caller's assertion reports the failure.
        for (var i = 0; i < 100; i++)
        {
            if (File.Exists(datei) && Lies(datei).Contains(text))
                break;
            Thread.Sleep(50);
        }
        return File.Exists(datei) ? Lies(datei) : "";
    }

    [Fact]
    public void Init_SchreibtEintraege_UndLoeschtAlteDateien()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var datei = Path.Combine(dir, "smv.log");
        // Creates three dated files with the smv_ prefix plus one unrelated file. With the keep
        // count of 2 passed to Init, only the oldest dated file must be deleted, and the other
        // name stays untouched.
        foreach (var tag in new[] { "01", "02", "03" })
            File.WriteAllText(Path.Combine(dir, $"smv_2020_01_{tag}.log"), "alt");
        File.WriteAllText(Path.Combine(dir, "anderes.log"), "bleibt");

        // This is logged before Init, so it must not appear in the new file.
        Trace.Info("vor Init");
        Trace.Init(datei, 2);
        Trace.Info("eine Info");
        Trace.Warnung("eine Warnung");
        Trace.Fehler("ein Fehler");

        // Entries are matched only by their ';LEVEL;message' tail, because each line begins with
        // fields the test does not fix.
        var text = Lies(datei);
        Assert.Contains(";INFO;eine Info", text);
        Assert.Contains(";WARN;eine Warnung", text);
        Assert.Contains(";ERROR;ein Fehler", text);
        Assert.DoesNotContain("vor Init", text);
        Assert.False(File.Exists(Path.Combine(dir, "smv_2020_01_01.log")));
        Assert.True(File.Exists(Path.Combine(dir, "smv_2020_01_02.log")));
        Assert.True(File.Exists(Path.Combine(dir, "smv_2020_01_03.log")));
        Assert.True(File.Exists(Path.Combine(dir, "anderes.log")));
    }

    [Fact]
    public void Log4NetTrace_NeueDatei_ErsetztAlte()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var trace = new Log4NetTrace("Log4NetTest") { TraceDatei = Path.Combine(dir, "a.log") };
        // After TraceDatei is reassigned, a.log must exist but stay empty, and the warning must
        // land only in b.log.
        trace.TraceDatei = Path.Combine(dir, "b.log");
        trace.LogWarnung("nur in b");
        Assert.Equal(("", true), (Lies(Path.Combine(dir, "a.log")), Lies(Path.Combine(dir, "b.log")).Contains("nur in b")));
    }

    [Theory]
    [InlineData(LoggingMode.Async)]
    [InlineData(LoggingMode.Parallel)]
    public void Initialisieren_MitHintergrundAppender_SchreibtDatei(LoggingMode modus)
    {
        var datei = Path.Combine(Directory.CreateTempSubdirectory().FullName, "async.log");
        // The logger name includes the mode, so the two theory cases use distinct names.
        NORBEMEX.Trace.Trace.Initialisieren("Test" + modus, datei, modus);
        NORBEMEX.Trace.Trace.Warnung("im Hintergrund " + modus);

        // Background appenders write after the call returns, so the file is polled rather than
        // read once.
        Assert.Contains(";WARN;im Hintergrund " + modus, Warte(datei, "im Hintergrund " + modus));
    }

    [Fact]
    public void TracePart_GibtNurNeueZeilen()
    {
        var datei = Path.Combine(Directory.CreateTempSubdirectory().FullName, "part.log");
        File.WriteAllLines(datei, ["alt 1", "alt 2"]);
        var part = new TracePart(datei);
        // Lines present when the TracePart is created count as already seen, so the first call
        // returns an empty string.
        Assert.Equal("", part.GetÄnderungen());

        File.AppendAllLines(datei, ["neu 1", "neu 2"]);
        // Only the appended lines come back, joined with Environment.NewLine and with no trailing
        // newline.
        Assert.Equal("neu 1" + Environment.NewLine + "neu 2", part.GetÄnderungen());
        // A missing file yields an empty string rather than an exception.
        Assert.Equal("", new TracePart(Path.Combine(Path.GetTempPath(), "fehlt.log")).GetÄnderungen());
    }
}
