/*
 * Drives the FILE tab of a real MainForm the way the program builds it, reaching its private
 * fields and methods through reflection. The form is created in the constructor and each test body
 * runs inside TestEnv.Ui, so all WinForms work happens on one UI thread; xUnit makes a new
 * instance, and so a new form, for every test, and Dispose stops its timers and local API. Async
 * private methods are awaited by pumping messages until their Task completes, and modal dialogs
 * are handled by a UI timer armed before the call that opens them, because ShowDialog blocks the
 * caller. Imported names and groups carry random suffixes, since the library database is shared
 * between tests.
 */
using System.Reflection;
using System.Threading;

namespace ObriTro.Tests;

/// <summary>Tab FILE lewat MainForm seperti program membangunnya.</summary>
public class FileTabTests : IDisposable
{
    /// <summary>
    /// One form per test instance, created on the UI thread.
    /// </summary>
    readonly MainForm _f;
    readonly string _dir;

    public FileTabTests()
    {
        // Form dan semua kerja WinForms di satu thread UI yang selalu dipompa, seperti program.
        _f = TestEnv.Ui(() => new MainForm());
        _dir = TestEnv.NewDir("filetab");
    }

    public void Dispose() => TestEnv.Ui(() =>
    {
        // Timer form tetap berdetak di DoEvents tes berikutnya (mis. menguras antrean): dihentikan.
        foreach (var t in new[] { "_openQT", "_corrT", "_panTimer" }) Get<System.Windows.Forms.Timer>(t).Stop();
        Get<LocalApi>("_api").Stop();
        _f.Dispose();
    });

    /// <summary>
    /// A renamed field fails at GetValue, because GetField then returns null.
    /// </summary>
    T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_f)!;
    /// <summary>
    /// Takes the first non-public method with this name and parameter count, instance or static;
    /// overloads with the same count are not told apart, and exceptions arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    object? Call(string name, params object?[] args) =>
        typeof(MainForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(_f, args);
    /// <summary>
    /// Does not fail on timeout itself; callers assert afterwards.
    /// </summary>
    static void Pump(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
    }
    /// <summary>
    /// Pumping instead of blocking lets continuations posted back to the UI thread run, and
    /// GetResult rethrows any exception the task ended with.
    /// </summary>
    void Await(object? task) { var t = (Task)task!; Pump(() => t.IsCompleted); Assert.True(t.IsCompleted, "timeout"); t.GetAwaiter().GetResult(); }

    /// <summary>Menjalankan aksi pada dialog modal berikutnya yang judulnya cocok (timer UI berdetak di dalam ShowDialog).</summary>
    static void OnDialog(Func<Form, bool> match, Action<Form> act)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            // Only a modal form that match accepts is handled; until one opens, the timer keeps
            // ticking.
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && match(x));
            if (dlg == null) return;
            // The timer is stopped and disposed before act runs, so it acts once; closing or
            // accepting the dialog lets the blocked ShowDialog return.
            t.Stop(); t.Dispose(); act(dlg);
        };
        t.Start();
    }

    List<string> Lines() => Get<TextBox>("_resBox").Lines.ToList();
    /// <summary>
    /// The tree has two levels: group nodes, then document nodes whose Tag is the DocRec.
    /// </summary>
    IEnumerable<TreeNode> DocNodes() => Get<TreeView>("_docs").Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>());
    TreeNode NodeOf(long id) => DocNodes().First(n => ((Db.DocRec)n.Tag).Id == id);
    Db.DocRec Import(string file, string type, string part)
    {
        Await(Call("ImportPathsAsync", new List<string> { file }, type, part));
        return Db.Docs().First(d => d.Path == file);
    }
    string Pdf(string name, string text) => TestEnv.MakePdf(Path.Combine(_dir, name), text);
    /// <summary>
    /// The session type is private, so the list is read as a plain IEnumerable.
    /// </summary>
    List<object> Sessions() => ((System.Collections.IEnumerable)Get<object>("_sesL")).Cast<object>().ToList();
    static Db.DocRec DocOf(object ses) => (Db.DocRec)ses.GetType().GetField("Doc")!.GetValue(ses)!;

    [Fact]
    public void ImportFile_ShowsDocumentUnderItsGroup_Readable() => TestEnv.Ui(() =>
    {
        // A random group name keeps this group apart from groups left by other tests.
        var d = Import(Pdf("mainboard-a.pdf", "PQ101 VCORE"), "SCHEMATIC", "lenovo x1 " + d0());
        Assert.Equal("SCHEMATIC", d.Type);
        var n = NodeOf(d.Id);
        Assert.Equal("[SCHEMATIC] " + d.Name, n.Text);
        // The group node shows the part trimmed and upper-cased, followed by two spaces and a
        // parenthesis.
        Assert.StartsWith(d.Part.Trim().ToUpperInvariant() + "  (", n.Parent.Text);
        // DrawNode melukis teks dengan BackColor di atas latar gelap: harus terang.
        Assert.True(n.BackColor.GetBrightness() > 0.5f, "warna teks node " + n.BackColor);
        Assert.Contains(Lines(), l => l.StartsWith("Impor selesai: 1 dari 1"));
    });
    /// <summary>
    /// Six hex characters from a new Guid, for names unique to one run.
    /// </summary>
    static string d0() => Guid.NewGuid().ToString("N").Substring(0, 6);

    [Theory]
    [InlineData("SEMUA", true)]
    [InlineData("SCHEMATIC", true)]
    [InlineData("DATASHEET", false)]
    public void Cari_WritesHitLines_LimitedToFilterType(string filter, bool found) => TestEnv.Ui(() =>
    {
        // A word only this import holds, so any hit line comes from this file.
        var word = "ZQW" + d0().ToUpperInvariant();
        var d = Import(Pdf("cari-" + word + ".pdf", "halaman satu\nnet " + word + " ke PU1"), "SCHEMATIC", "");
        Call("SearchDocs", filter, word);
        // The file is a SCHEMATIC, so SEMUA and SCHEMATIC show its line on page 1, and DATASHEET
        // hides it.
        Assert.Equal(found, Lines().Any(l => l.Contains(d.Name) && l.Contains("hal 1")));
    });

    [Fact]
    public void Cari_EmptyQuery_TellsWhatToDo() => TestEnv.Ui(() =>
    {
        Call("SearchDocs", "SEMUA", "");
        Assert.Contains(Lines(), l => l.StartsWith("Ketik kata"));
    });

    [Fact]
    public void Pending_PreviewApprove_BecomesApprovedAndOpens() => TestEnv.Ui(() =>
    {
        var d = Import(Pdf("antri.pdf", "PENDING PAGE"), "SCHEMATIC", "");
        Db.SetStatus(d.Id, "PENDING");
        // Rebuilds the tree so the node carries the PENDING record.
        Call("RefreshDocs");
        // Armed before the preview call, because that call shows the dialog modally and blocks.
        OnDialog(x => x.Text.StartsWith("PRATINJAU"), x => x.AcceptButton!.PerformClick());
        Call("PreviewBeforeApproval", Db.GetDoc(d.Id));
        Assert.Equal("APPROVED", Db.GetDoc(d.Id)!.Status);
        Assert.Equal("APPROVED", ((Db.DocRec)NodeOf(d.Id).Tag).Status);
        // Approving also opens the document as a session.
        Assert.Contains(Sessions(), s => DocOf(s).Id == d.Id);
    });

    [Fact]
    public void MenuUbahTipeDanGrup_ChangesDocument() => TestEnv.Ui(() =>
    {
        var a = Import(Pdf("ubah-a.pdf", "A"), "SCHEMATIC", "GRPA" + d0());
        var b = Import(Pdf("ubah-b.pdf", "B"), "SCHEMATIC", "GRPB" + d0());
        var docs = Get<TreeView>("_docs");
        docs.SelectedNode = null;
        Assert.True((bool)Call("MenuTanpaSasaran")!);           // tak ada dokumen terpilih → menu batal
        docs.SelectedNode = NodeOf(a.Id);
        Assert.False((bool)Call("MenuTanpaSasaran")!);
        var items = docs.ContextMenuStrip!.Items;
        // Finds a top-level menu item by the start of its text and returns its submenu items.
        var sub = (string t) => ((ToolStripMenuItem)items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(t))).DropDownItems.Cast<ToolStripItem>();
        sub("Ubah tipe").First(i => i.Text == "DATASHEET").PerformClick();
        // Group items are shown in upper case, so b's part is upper-cased to find its item.
        sub("Ubah grup").First(i => i.Text == b.Part.ToUpperInvariant()).PerformClick();
        var a2 = Db.GetDoc(a.Id)!;
        Assert.Equal("DATASHEET", a2.Type);
        Assert.Equal(b.Part.ToUpperInvariant(), a2.Part.ToUpperInvariant());
        Assert.Equal("[DATASHEET] " + a.Name, NodeOf(a.Id).Text);
        // Both nodes now share one group node.
        Assert.Same(NodeOf(b.Id).Parent, NodeOf(a.Id).Parent);
    });

    [Fact]
    public void QueueFile_ImportsAndOpens() => TestEnv.Ui(() =>
    {
        var file = Pdf("antrean-" + d0() + ".pdf", "QUEUE");
        // Program.QueueFile is read through reflection; a path appended to it is imported and
        // opened by DrainOpenQueue.
        var qf = (string)typeof(MainForm).Assembly.GetType("ObriTro.Program")!.GetProperty("QueueFile")!.GetValue(null)!;
        File.AppendAllLines(qf, new[] { file });
        Call("DrainOpenQueue");
        // Import runs asynchronously, so the session appears only after pumping.
        Pump(() => Sessions().Any(s => DocOf(s).Path == file));
        Assert.Contains(Sessions(), s => DocOf(s).Path == file);
        Assert.Contains(DocNodes(), n => ((Db.DocRec)n.Tag).Path == file);
    });

    [Theory]
    [InlineData("  thinkpad t480 ", "/x/Downloads/a.pdf", "THINKPAD T480")]
    [InlineData("", "/x/ThinkPad/a.pdf", "THINKPAD")]
    [InlineData("", "/x/Downloads/a.pdf", "LAINNYA")]
    [InlineData("", "/x/ab/a.pdf", "LAINNYA")]
    public void DocGroup_PartFirstThenFolder(string part, string path, string group) =>
        Assert.Equal(group, Call("DocGroup", new Db.DocRec(1, "a.pdf", path, "SCHEMATIC", part, 1, "APPROVED")));

    [Fact]
    public void CloseSelectedColumns_ThenOpen_ShowsNewPdf() => TestEnv.Ui(() =>
    {
        var docs = Enumerable.Range(1, 3).Select(i => Import(Pdf("tutup" + i + ".pdf", "T" + i), "SCHEMATIC", "")).ToList();
        Call("OpenSessionL", docs[0]); Call("OpenSessionL", docs[1]);   // kolom kanan terpilih
        // The right column is closed first, then the left, leaving no session open.
        Call("CloseSess", Sessions()[1]); Call("CloseSess", Sessions()[0]);
        Call("OpenSessionL", docs[2]);
        var pv = (PdfView)Sessions()[0].GetType().GetField("Pv")!.GetValue(Sessions()[0])!;
        // The page count is filled in only after the PDF loads.
        Pump(() => pv.PageCount > 0);
        Assert.Equal(1, pv.PageCount);
    });

    [Fact]
    public void Columns_CapAtThree_CombineMovesBothToNewTab() => TestEnv.Ui(() =>
    {
        var docs = Enumerable.Range(1, 4).Select(i => Import(Pdf("kol" + i + ".pdf", "K" + i), "SCHEMATIC", "")).ToList();
        for (int i = 0; i < 3; i++) Call("OpenSessionL", docs[i]);
        OnDialog(_ => true, x => x.Close());   // "Maksimal 3 file terbuka"
        // The fourth file is refused and the dialog armed above closes its message.
        Call("OpenSessionL", docs[3]);
        Assert.Equal(3, Sessions().Count);
        Assert.DoesNotContain(Sessions(), s => DocOf(s).Id == docs[3].Id);

        var target = Sessions()[0];
        // Combining the first column with docs[1] moves both files to a new tab and leaves only
        // docs[2] in the main columns.
        Call("CombineInto", target, docs[1]);
        var tabs = Get<TabControl>("_tabs");
        Assert.StartsWith("⇄ COMBINE", tabs.SelectedTab!.Text);
        Assert.Equal(new[] { docs[2].Id }, Sessions().Select(s => DocOf(s).Id));
        // AllSes lists the main columns first, then the combine tab, as the expected order shows.
        var all = ((IEnumerable<object>)Call("AllSes")!).Select(s => DocOf(s).Id).ToList();
        Assert.Equal(new[] { docs[2].Id, docs[0].Id, docs[1].Id }, all);   // pindah, bukan ditutup
        // ✕ TUTUP COMBINE: file kembali ke kolom utama, tab combine hilang.
        var tutup = tabs.SelectedTab!.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Button>()).First(b => b.Text.StartsWith("✕ TUTUP"));
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tutup, new object[] { EventArgs.Empty });   // form tak tampil: PerformClick diabaikan
        // The returned files come after the column that stayed, in the order they had in the
        // combine tab.
        Assert.Equal(new[] { docs[2].Id, docs[0].Id, docs[1].Id }, Sessions().Select(s => DocOf(s).Id));
        Assert.DoesNotContain(tabs.TabPages.Cast<TabPage>(), p => p.Text.StartsWith("⇄ COMBINE"));
    });

    [Fact]
    public void MaximizedColumn_ClosedOrMovedAway_LeavesOthersShown() => TestEnv.Ui(() =>
    {
        var d = Enumerable.Range(1, 4).Select(i => Import(Pdf("maks" + i + ".pdf", "M" + i), "SCHEMATIC", "")).ToList();
        // Finds a document's session wherever it now sits, main columns or a combine tab.
        object S(int i) => ((IEnumerable<object>)Call("AllSes")!).First(s => DocOf(s).Id == d[i].Id);
        // Lebar reads the column widths of the grid that holds the session.
        float[] Lebar(int i) { var g = S(i).GetType().GetField("Grp")!.GetValue(S(i))!;
            return ((TableLayoutPanel)g.GetType().GetField("Grid")!.GetValue(g)!).ColumnStyles.Cast<ColumnStyle>().Select(c => c.Width).ToArray(); }
        for (int i = 0; i < 3; i++) Call("OpenSessionL", d[i]);
        Call("ToggleMax", S(2)); Call("CloseSess", S(2));
        // With the maximized third column closed, the two left share the width 50/50 and the empty
        // slot gets 0.
        Assert.Equal(new[] { 50f, 50f, 0f }, Lebar(0));
        Call("CombineInto", S(0), d[1]); Call("ToggleMax", S(1));        // combine [d0, d1], d1 dimaksimalkan
        Call("OpenSessionL", d[2]); Call("CombineInto", S(2), d[3]);     // combine kedua [d2, d3]
        Call("CombineInto", S(2), d[1]);                                  // d1 pindah ke combine kedua
        // Once the maximized d1 has moved away, d0 fills its grid instead of being hidden.
        Assert.Equal(new[] { 100f, 0f, 0f }, Lebar(0));
    });
}
