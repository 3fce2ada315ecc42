using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriTro.Tests;

/// <summary>One library for the whole test run: Db.Dir lives under a fresh XDG_DATA_HOME.</summary>
public static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sbr-tests-" + Guid.NewGuid().ToString("N"));

    static TestEnv()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Db.Init();
        // Under Mono every WindowsFormsSynchronizationContext posts to the thread that first made one:
        // make it a thread that always pumps, as the program's UI thread does; Ui runs the tests' WinForms work there.
        using var ready = new ManualResetEventSlim();
        SynchronizationContext ctx = null!;   // a local: that thread can't touch this class until its static setup ends
        var ui = new Thread(() => { ctx = new WindowsFormsSynchronizationContext(); ready.Set(); Application.Run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();
        _ui = ctx;
    }

    static SynchronizationContext _ui = null!;
    static volatile bool _uiBusy;

    /// <summary>Runs the static setup (idempotent).</summary>
    public static void Init() { }

    /// <summary>Runs a test's WinForms work on the one UI thread, as the program does all of its own; fails when
    /// it does not end within ms (the UI thread is then still held, and later calls fail at once).</summary>
    public static void Ui(Action a, int ms = 120000) => Ui<object?>(() => { a(); return null; }, ms);
    public static T Ui<T>(Func<T> f, int ms = 120000)
    {
        if (_uiBusy) throw new TimeoutException("the UI thread is still held by an earlier test");
        _uiBusy = true;
        T r = default!; System.Runtime.ExceptionServices.ExceptionDispatchInfo? err = null;
        var done = new ManualResetEventSlim();   // not disposed: a late body still sets it
        _ui.Post(_ =>
        {
            try { r = f(); } catch (Exception e) { err = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e); }
            finally { _uiBusy = false; done.Set(); }
        }, null);
        if (!done.Wait(ms)) throw new TimeoutException($"UI work did not end within {ms / 1000} s");
        err?.Throw();
        return r;
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir(string name)
    {
        var d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A text PDF: one page per entry, each entry's lines written top-down in Helvetica 12.</summary>
    public static string MakePdf(string path, params string[] pages)
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var pg in pages)
        {
            var page = b.AddPage(PageSize.A4);
            double y = 780;
            foreach (var line in pg.Split('\n')) { page.AddText(line, 12, new PdfPoint(60, y), font); y -= 24; }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    /// <summary>A small BRDOUT boardview: parts with their pins on the given nets (pin order = list order).</summary>
    public static string MakeBrdout(string path, params (string Part, string[] Nets)[] parts)
    {
        var nets = parts.SelectMany(p => p.Nets).Distinct().ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("BRDOUT: 4 1000 1000");
        sb.AppendLine("NETS: " + nets.Count);
        for (int i = 0; i < nets.Count; i++) sb.AppendLine((i + 1) + " " + nets[i]);
        sb.AppendLine("PARTS: " + parts.Length);
        int start = 0;
        foreach (var (part, pn) in parts) { sb.AppendLine($"{part} 0 0 100 100 {start} 1"); start += pn.Length; }
        sb.AppendLine("PINS: " + start);
        foreach (var (_, pn) in parts)
            foreach (var n in pn) sb.AppendLine($"10 10 {nets.IndexOf(n) + 1} 1");
        sb.AppendLine("NAILS: 0");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
