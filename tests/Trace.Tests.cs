/*
 * Drives one shared main window through reflection. Each test builds an input file (a PdfPig
 * schematic, a scanned copy of it, or a boardview), imports it through Db, sets private fields
 * such as the current document and query boxes, and invokes private methods. It then reads the
 * trace panel's tree and title. Asynchronous work is awaited by Pump, which runs the message loop
 * until a condition holds, while AutoAnswer's timer clicks through any dialog the code opens.
 * Fresh runs on each test's first use of F, so sessions are unlinked and the sides and result
 * boxes start empty.
 */
using System.Diagnostics;
using System.Reflection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ObriTro.Tests;

/// <summary>FILE tab: trace (netlist, PDF page, manual sides), region ask, OCR of a scanned PDF.</summary>
public class TraceTests
{
    /// <summary>
    /// Static, so it outlives each test instance, since xUnit creates a new class instance per
    /// test; _f starts null in each instance, so the first F access runs Fresh.
    /// </summary>
    static MainForm? _form;
    MainForm? _f;
    // one main window for the class, its boxes emptied for each test
    MainForm F => _f ??= Fresh();

    public TraceTests() => TestEnv.Init();

    MainForm Fresh()
    {
        // CreateControl builds the window handle and child controls without showing the form.
        _f = _form ??= new MainForm();
        _f.CreateControl();
        // columns opened by an earlier test are unlinked (linked columns change RegionAskCore's questions)
        foreach (var s in (System.Collections.IList)Get<object>("_sesL")) s.GetType().GetField("Link")!.SetValue(s, false);
        // Sides left in _sidesQ would be used as manual sides by the next trace, as the
        // manual-sides test shows.
        Get<TextBox>("_sidesQ").Text = ""; Get<TextBox>("_resBox").Clear();
        return _f;
    }

    // ---- the jobs ----

    [Fact]
    public void Telusuri_boardview_dari_netlist() => TestEnv.Ui(() =>
    {
        // R12 and C7 share VOUT_5V, so the trace must walk from R12 pin 2 across that net to C7
        // pin 1.
        var p = TestEnv.MakeBrdout(Path.Combine(TestEnv.NewDir("bv"), "board.brd"),
            ("R12", new[] { "VIN_MAIN", "VOUT_5V" }), ("C7", new[] { "VOUT_5V", "GND" }));
        var d = Import(p, "BOARDVIEW");
        AsistenBrd.Index(d.Id, d.Path);
        Set("_curDoc", d);
        // The query is lower-case while the root node starts with "R12", so the lookup ignores
        // case.
        Get<TextBox>("_compQ").Text = "r12";
        Call("DoTelusuri");
        // The tree is read right after the call with no Pump, so the boardview trace has filled it
        // by the time DoTelusuri returns.
        var t = Tree();
        Assert.StartsWith("R12", t[0]);
        Assert.Contains(t, x => x.StartsWith("pin 2 → net VOUT_5V"));
        Assert.Contains(t, x => x.StartsWith("C7.1"));
    });

    [Fact]
    public void Telusuri_pdf_dari_halaman_dan_gambar() => TestEnv.Ui(() =>
    {
        var d = Import(Schematic(), "SCHEMATIC");
        Set("_curDoc", d);
        Get<TextBox>("_compQ").Text = "R12";
        Call("DoTelusuri");
        // The PDF trace finishes later, so the test waits for the title before reading nodes.
        Pump(() => Title().Contains("telusur net schematic"));
        var t = Tree();
        Assert.Contains("sisi kiri → VIN_MAIN", t);
        Assert.Contains("sisi kanan → VOUT_5V", t);
        // C7 sits on page 2 and is reached only through the shared VOUT_5V label.
        Assert.Contains(t, x => x.StartsWith("C7") && x.Contains("(hal 2)"));
        // the detected sides come back into the Sisi box
        Assert.Equal("kiri=VIN_MAIN;  kanan=VOUT_5V", Get<TextBox>("_sidesQ").Text);
    });

    [Fact]
    public void Sisi_ketik_manual_lalu_Enter_telusur_ulang() => TestEnv.Ui(() =>
    {
        var d = Import(Schematic(), "SCHEMATIC");
        Set("_curDoc", d);
        Get<TextBox>("_compQ").Text = "R12";
        // Manual sides set before the trace take the place of detection, so the right side becomes
        // GND_PWR instead of VOUT_5V.
        Get<TextBox>("_sidesQ").Text = "kiri=VIN_MAIN; kanan=GND_PWR";
        Call("DoTelusuri");
        var t = Tree();
        Assert.Contains("(sisi manual)", t[0]);
        Assert.Contains("→ GND_PWR", t);
        // Enter in Sisi: the corrected sides replace detection
        Get<TextBox>("_sidesQ").Text = "kiri=VIN_MAIN; kanan=?";
        // Calling Redraw with the box text does what Enter in Sisi does; the "?" side must come
        // back as an unlabelled wire and be saved as a fix for KOMP:R12.
        Get<TracePanel>("_trace").Redraw(Get<TextBox>("_sidesQ").Text);
        Pump(() => Title().Contains("telusur net schematic"));
        t = Tree();
        Assert.Contains("sisi kiri → VIN_MAIN", t);
        Assert.Contains("sisi kanan → (kawat tanpa label)", t);
        Assert.Contains(("KOMP:R12", "kanan", 1), Db.TreeFixes(d.Id));
    });

    [Fact]
    public void Area_komponen_ke_TANYA_dengan_jalur_pilihan() => TestEnv.Ui(() =>
    {
        var d = Import(Schematic(), "SCHEMATIC");
        Open(d);
        // the confirmation is answered Yes, the first detected net ("kiri: VIN_MAIN") is taken
        using var t = AutoAnswer(f => Click(f, "Yes") || Click(f, "TELUSURI"));
        RaiseRegionAsk("R12");
        // The region ask ends by writing a question into the _q combo, so the test waits on its
        // text.
        Pump(() => Get<ComboBox>("_q").Text.Contains("explain component R12"));
        Assert.Contains("connected nets (VIN_MAIN)", Get<ComboBox>("_q").Text);
        Assert.Equal("R12", Get<TextBox>("_compQ").Text);
    });

    [Fact]
    public void Pdf_hasil_scan_di_OCR_dan_ditemukan_pencarian() => TestEnv.Ui(() =>
    {
        var src = Schematic();
        var png = new MemoryStream();
        // Task.Run runs the render on the thread pool, so blocking on Result does not wait on
        // continuations that would need the busy UI thread.
        using (var bmp = Task.Run(() => PdfRegion.RenderPageAsync(src, 1, 1600)).Result!) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var b = new PdfDocumentBuilder();
        // The PNG covers the whole A4 page (595 by 842 points), so the scanned PDF carries an
        // image and no text layer.
        b.AddPage(PageSize.A4).AddPng(png.ToArray(), new PdfRectangle(0, 0, 595, 842));
        var scan = Path.Combine(TestEnv.NewDir("scan"), "scan.pdf");
        File.WriteAllBytes(scan, b.Build());
        var d = Import(scan, "SCHEMATIC");
        // BukaDocAsync starts the OCR for this ratio; started here alone (a column's page and thumbnail
        // renders running beside it were seen to stall the stand-in's tools now and then under the test host)
        Assert.True(Db.ThinTextRatio(d.Id) > 0.5);
        var ocr = (Task)Call("OcrAllPagesAsync", d);
        // OCR of a 1600-wide page gets 60 seconds, twice Pump's default.
        Pump(() => ocr.IsCompleted, 60000);
        Assert.Contains("1 dari 1 halaman", Get<TextBox>("_resBox").Text);
        // "SUPPLY" comes only from the page-1 heading, so this hit can exist only if OCR text was
        // indexed.
        Assert.Contains(Db.Search("SUPPLY", 20, d.Id), h => h.DocId == d.Id && h.Page == 1);
    });

    [Fact]
    public void Jalur_pdf_kembali_ke_tampilan_pdf() => TestEnv.Ui(() =>
    {
        var d = Import(Schematic(), "SCHEMATIC");
        Set("_curDoc", d);
        Get<TextBox>("_compQ").Text = "R12";
        Call("DoTelusuri");
        Pump(() => Nodes().Any(n => n.Tag as string == "C:C7"));
        Dbl("C:C7");
        Pump(() => Title().StartsWith("JALUR: C7"));
        // Button.OnClick is invoked directly because PerformClick raises Click only when the
        // button can be selected, which a panel of a never-shown form may not be.
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(TraceField<Button>("_back"), new object[] { EventArgs.Empty });
        Pump(() => Title().StartsWith("JALUR: R12"));
        Assert.Contains("sisi kiri → VIN_MAIN", Tree());
    });

    [Fact]
    public void Jalur_penuh_pdf_menyimpan_tanda_plus() => TestEnv.Ui(() =>
    {
        var d = Import(TestEnv.MakePdf(Path.Combine(TestEnv.NewDir("sch"), "plus.pdf"), "R12 +VCCSA +VCC_CORE"), "SCHEMATIC");
        using var f = new TraceAllForm(d.Id, "R12", false, d.Name);
        // Reads the texts under the first child of the first root node of the TraceAllForm tree.
        var t = f.Controls.OfType<TreeView>().Single().Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().Select(x => x.Text).ToList();
        Assert.Equal(new[] { "net? +VCCSA", "net? +VCC_CORE" }, t);
    });

    // ---- the rules they rest on ----

    [Theory]
    [InlineData("PQ5", "TRANSISTOR/MOSFET (3 sisi)")]
    [InlineData("PU2", "IC (banyak pin)")]
    [InlineData("TP3", "TESTPOINT (1 sisi)")]
    [InlineData("P3", "KONEKTOR")]
    [InlineData("R12", "RESISTOR (2 sisi)")]
    public void Jenis_komponen_area_urutan_awalan(string comp, string kind) => TestEnv.Ui(() =>
    {
        Set("_curDoc", Import(Schematic(), "SCHEMATIC"));
        using var t = AutoAnswer(f => Click(f, "No"));
        // The confirmation is answered No, which leads RegionAskCore to write a warning naming the
        // kind it guessed. PQ5 and P3 both start with P but get different kinds, so longer
        // prefixes are checked before shorter ones.
        var ask = (Task)Call("RegionAskCore", comp);
        Pump(() => ask.IsCompleted);
        Assert.Contains("⚠ " + comp + " bukan " + kind, Get<TextBox>("_resBox").Text);
    });

    [Theory]
    [InlineData("kanan: VOUT_5V", "", "VOUT_5V")]
    [InlineData("VOUT_5V", "", "VOUT_5V")]
    [InlineData("kiri: VIN_MAIN", "pp_x", "pp_x")]
    public void Pilihan_jalur_membuang_sisi(string item, string typed, string expect) => TestEnv.Ui(() =>
    {
        using var t = AutoAnswer(f =>
        {
            // The handler skips forms without a TextBox. It types the given text and clicks
            // TELUSURI; AutoAnswer ignores its return value.
            var tb = All(f).OfType<TextBox>().FirstOrDefault(); if (tb == null) return false;
            tb.Text = typed; return Click(f, "TELUSURI");
        });
        var m = typeof(MainForm).GetMethod("AskChoice", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The side prefix ("kanan: ") is removed from the chosen item, and typed text, when given,
        // is returned in place of the item.
        Assert.Equal(expect, m.Invoke(null, new object[] { "?", new List<string> { item }, "t" }));
    });

    [Theory]
    [InlineData("VIN_MAIN", true)]
    [InlineData("+3V3_ALW", true)]
    [InlineData("R12", false)]
    [InlineData("SHEET", false)]
    [InlineData("Vin", false)]
    [InlineData("5V", false)]
    public void Nama_jalur_untuk_kabel(string w, bool net)
    {
        // Upper-case names with an underscore or a leading plus count as nets. Designators, plain
        // words, mixed case and bare voltages like 5V do not.
        var m = typeof(TracePanel).GetMethod("IsNetName", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(net, m.Invoke(null, new object[] { w }));
    }

    // ---- helpers ----

    /// <summary>Page 1: VIN_MAIN ── R12 ── VOUT_5V; page 2: VOUT_5V ── C7 ── GND_PWR (labels, wires as lines).</summary>
    static string Schematic()
    {
        var b = new PdfDocumentBuilder();
        var f = b.AddStandard14Font(Standard14Font.Helvetica);
        void Row(PdfPageBuilder pg, string l, string c, string r)
        {
            // Wires run 3.5 points above the baseline, about mid-height for size-10 text, so they
            // line up with the labels.
            double y = 600, mid = y + 3.5;
            var le = pg.AddText(l, 10, new PdfPoint(60, y), f).Max(q => q.BoundingBox.Right);
            var cc = pg.AddText(c, 10, new PdfPoint(200, y), f);
            // The wire starts 1 point after the left label and stops 4 points before the component
            // text; the right wire ends at 340, one point before the right label at 341.
            pg.DrawLine(new PdfPoint(le + 1, mid), new PdfPoint(cc.Min(q => q.BoundingBox.Left) - 4, mid), 1.2);
            pg.DrawLine(new PdfPoint(cc.Max(q => q.BoundingBox.Right) + 4, mid), new PdfPoint(340, mid), 1.2);
            pg.AddText(r, 10, new PdfPoint(341, y), f);
        }
        var p1 = b.AddPage(PageSize.A4); p1.AddText("POWER SUPPLY", 16, new PdfPoint(60, 780), f); Row(p1, "VIN_MAIN", "R12", "VOUT_5V");
        var p2 = b.AddPage(PageSize.A4); p2.AddText("LOAD", 16, new PdfPoint(60, 780), f); Row(p2, "VOUT_5V", "C7", "GND_PWR");
        var path = Path.Combine(TestEnv.NewDir("sch"), "sch.pdf");
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    /// <summary>
    /// ImportFile returns the new id, and GetDoc loads its record.
    /// </summary>
    static Db.DocRec Import(string path, string type) => Db.GetDoc(Db.ImportFile(path, type, ""))!;

    void Open(Db.DocRec d)
    {
        // Parameter types are passed so the overload taking a DocRec is the one found.
        var m = typeof(MainForm).GetMethod("BukaDocAsync", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Db.DocRec) }, null)!;
        var t = (Task)m.Invoke(F, new object[] { d })!;
        Pump(() => t.IsCompleted);
    }

    /// <summary>The active column's viewer raises OnRegionAsk, as a right-drag does.</summary>
    void RaiseRegionAsk(string text)
    {
        var pv = Get<PdfView>("_pdfView");
        // OnRegionAsk is read as a private delegate field and called directly.
        var ev = (Action<string>)typeof(PdfView).GetField("OnRegionAsk", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pv)!;
        ev(text);
    }

    T Get<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(F)!;
    void Set(string name, object? v) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(F, v);
    /// <summary>
    /// Returns the method's result, a Task for async methods, which callers cast and pass to Pump.
    /// </summary>
    object Call(string name, params object[] a) => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(F, a)!;

    TracePanel Trace => Get<TracePanel>("_trace");
    T TraceField<T>(string name) => (T)typeof(TracePanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Trace)!;
    string Title() => TraceField<Label>("_title").Text;
    List<string> Tree() => Nodes().Select(n => n.Text).ToList();
    IEnumerable<TreeNode> Nodes(TreeNodeCollection? c = null) =>
        (c ?? TraceField<TreeView>("_tree").Nodes).Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

    /// <summary>A double-click on the trace node with this tag.</summary>
    void Dbl(string tag) => typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(TraceField<TreeView>("_tree"), new object[] { new TreeNodeMouseClickEventArgs(Nodes().First(n => n.Tag as string == tag), MouseButtons.Left, 2, 0, 0) });

    static void Pump(Func<bool> done, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        // DoEvents lets UI continuations and Windows Forms timers run between checks.
        while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(15); }
        // done is checked once more after the loop, so a task that completes at the deadline still
        // passes.
        Assert.True(done(), "timeout");
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    static bool Click(Form f, string text)
    {
        // Mnemonic ampersands are removed so "&Yes" matches "Yes".
        var b = All(f).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == text);
        b?.PerformClick();
        return b != null;
    }

    /// <summary>Answers every dialog (any form but the main one) that opens, from a UI timer.</summary>
    IDisposable AutoAnswer(Func<Form, bool> act)
    {
        // A Windows Forms timer ticks on the UI thread, so it also fires inside Pump's DoEvents
        // and inside a modal dialog's own loop.
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (_, _) =>
        {
            // ToList takes a snapshot first, because a click can close a form and change OpenForms
            // while the loop runs.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(x => x != _form && x.Visible).ToList()) act(f);
        };
        t.Start();
        return t;
    }
}
