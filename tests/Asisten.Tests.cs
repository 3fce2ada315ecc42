/*
 * Checks the assistant over a small library that each test imports into its own new directory: a
 * three-page schematic PDF and a boardview netlist, both stored through Db. Search, summary and
 * answer calls take these records as their scope and are checked on counts, pages and text. The
 * chat window and viewer launch run on the UI thread through TestEnv.Ui, with private members
 * reached by reflection. xUnit builds a new instance per test, so TestEnv.Init runs before each
 * one.
 */
namespace ObriTro.Tests;

public class AsistenTests
{
    public AsistenTests() => TestEnv.Init();

    /// <summary>Skematik 3 halaman (U5 di hal 1 dua kali, U55 saja di hal 2, U5 di hal 3) + boardview dengan U5.</summary>
    static (Db.DocRec Pdf, Db.DocRec Bv) Pustaka()
    {
        var dir = TestEnv.NewDir("asisten");
        var pdf = TestEnv.MakePdf(Path.Combine(dir, "skema.pdf"),
            "U5 LDO\nU5 pin 1 VCC_3V3 R12", "U55 C7 only", "sheet 3\nU5 EN");
        var bv = TestEnv.MakeBrdout(Path.Combine(dir, "board.brd"),
            ("U5", new[] { "VCC_3V3", "GND" }), ("R12", new[] { "VCC_3V3", "EN_5V" }));
        // ImportFile returns the stored id and GetDoc turns it back into the DocRec used as search
        // scope.
        return (Db.GetDoc(Db.ImportFile(pdf, "SCHEMATIC", "asisten"))!, Db.GetDoc(Db.ImportFile(bv, "BOARDVIEW", "asisten"))!);
    }

    [Fact]
    public void CariSemua_CountsExactNamePerPage_AndGivesNetlistCard()
    {
        var (pdf, bv) = Pustaka();
        var r = Asisten.CariSemua("U5", [pdf, bv], 40);
        // Page 1 holds U5 twice, page 2 only U55, which is not the exact name, and page 3 holds U5
        // once, so the PDF gives (1, 2) and (3, 1).
        Assert.Equal([(1, 2), (3, 1)], r.Where(t => t.DocId == pdf.Id).Select(t => (t.Page, t.Hits)).ToArray());
        // The boardview gives one card rather than a card per hit, on page 0, with the part's nets
        // in its Info.
        var net = Assert.Single(r, t => t.DocId == bv.Id);
        Assert.Equal(0, net.Page);
        Assert.Contains("VCC_3V3", net.Info);
    }

    [Fact]
    public void Ringkasan_NamesCountFilesAndPages()
    {
        var hasil = new List<Asisten.Temuan>
        {
            new(1, "skema.pdf", "SCHEMATIC", 3, 1, 0, ""), new(1, "skema.pdf", "SCHEMATIC", 1, 2, 0, ""),
            new(2, "board.brd", "BOARDVIEW", 0, 1, -1, ""),
        };
        var s = Asisten.Ringkasan("U5", hasil, 3);
        // The hits add up to 1 + 2 + 1 = 4, spread over two distinct files out of the 3 searched.
        Assert.Contains("muncul 4 kali di 2 dari 3 berkas", s);
        // Pages come out ascending with their counts, though page 3 is listed first in the input.
        Assert.Contains("skema.pdf — halaman 1 (2×), 3 (1×)", s);
        Assert.Contains("board.brd — netlist boardview", s);
        // With no results, the sentence still names how many files were searched.
        Assert.Equal("\"U7\" tidak ditemukan di 3 berkas yang dicari (nama persis).", Asisten.Ringkasan("U7", [], 3));
    }

    [Fact]
    public async Task AskAsync_Locked_AnswersFromLocalData_ThenFromCache()
    {
        // The assistant must be locked here so the answer can only come from local data.
        Assert.False(AiAccess.Boleh(AiAccess.Asisten));
        var (pdf, bv) = Pustaka();
        var r = await Asisten.AskAsync("U5 pin 1 ke mana?", [pdf, bv], [], false, CancellationToken.None);
        Assert.Contains("dijawab dari data lokal mentah", r.Answer);
        Assert.Contains("U5 pin 1 → net VCC_3V3", r.Answer);
        Assert.Contains("R12", r.Answer);
        Assert.False(r.Cached);
        Assert.Contains(r.Hits, h => h.DocId == pdf.Id && h.Page == 1);
        Assert.Contains(r.Hits, h => h.DocId == bv.Id && h.Snippet == "U5");
        // Same question and scope again: the answer now comes from the cache and matches the first
        // one word for word.
        var lagi = await Asisten.AskAsync("U5 pin 1 ke mana?", [pdf, bv], [], false, CancellationToken.None);
        Assert.True(lagi.Cached);
        Assert.Equal(r.Answer, lagi.Answer);
    }

    [Fact]
    public async Task AskAsync_Stopped_ReturnsNoAnswerWithNote()
    {
        var (pdf, bv) = Pustaka();
        // The token is already cancelled, so the call returns an empty answer with only a note.
        var r = await Asisten.AskAsync("R12 ke mana?", [pdf, bv], [], false, new CancellationToken(true));
        Assert.Equal("", r.Answer);
        Assert.Contains("dihentikan (HENTIKAN)", r.Notes);
    }

    [Fact]
    public void ChatWindow_ClosedWhileAnswering_WritesNothingAfter() => TestEnv.Ui(() =>
    {
        var (pdf, bv) = Pustaka();
        var w = new AsistenChat(null, () => [pdf, bv]);
        // Reads a private field by name; a renamed field fails at GetValue, since GetField then
        // gives null.
        object F(string n) => typeof(AsistenChat).GetField(n, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w)!;
        w.Show();
        ((TextBox)F("_in")).Text = "U5 pin 1 ke mana? " + Guid.NewGuid().ToString("N");
        typeof(AsistenChat).GetMethod("Kirim", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(w, null);
        // Closes the window while the answer is still being worked out.
        w.Close();
        // Application.DoEvents lets work posted back to this UI thread run; the send button comes
        // back on once the answer has finished, and the wait gives up after 10 seconds.
        for (var end = DateTime.Now.AddSeconds(10); !((Button)F("_send")).Enabled && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(((Button)F("_send")).Enabled);
        Assert.DoesNotContain("U5 pin 1 → net", ((RichTextBox)F("_log")).Text);   // jawaban tak ditulis ke jendela tertutup
    });

    [Fact]
    public void CariIstilah_FirstDocHoldingTheTerm()
    {
        var (pdf, bv) = Pustaka();
        // EN stands alone only on page 3 of the PDF, which comes first in scope; EN_5V appears
        // only as a boardview net, so its page is 0.
        Assert.Equal((pdf.Id, 3), Asisten.CariIstilah("EN", [pdf, bv]));
        Assert.Equal((bv.Id, 0), Asisten.CariIstilah("EN_5V", [pdf, bv]));
        Assert.Null(Asisten.CariIstilah("PQ99", [pdf, bv]));
    }

    [Theory]
    [InlineData("cek U12 dan PQ27 lalu R12.", new[] { "U12", "PQ27", "R12" })]
    [InlineData("rail VCC_3V3, +1.1V_HWPG dan +3V_S5 ada", new[] { "VCC_3V3", "+1.1V_HWPG", "+3V_S5" })]
    [InlineData("pin 1 ke mana? 3V3 12V hal 2 USB x12 xU5", new string[0])]
    public void TautanPat_MatchesPartsAndNets(string teks, string[] harap) =>
        Assert.Equal(harap, Asisten.TautanPat.Matches(teks).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray());

    [Fact]
    public void LinkForm_Boardview_AskedAgainWhileLaunching_LeavesNoViewerRunning() => TestEnv.Ui(() =>
    {
        // a viewer that never shows a window: it notes its pid and sleeps
        var dir = TestEnv.NewDir("viewer");
        var exe = Path.Combine(dir, "BoardViewer.exe");
        // exec makes sleep take over the shell's pid, so the pid written to the file is the one
        // still running.
        File.WriteAllText(exe, $"#!/bin/sh\necho $$ >> '{dir}/pids'\nexec sleep 30\n");
        System.Diagnostics.Process.Start("chmod", "+x " + exe)!.WaitForExit();
        var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTia", "MANAJEMEN SERVIS", "board-viewer.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        // Points the viewer setting at the fake script.
        File.WriteAllText(cfg, "{\"ExePath\":\"" + exe + "\"}");
        List<int> Ids() => File.Exists(dir + "/pids") ? File.ReadAllLines(dir + "/pids").Select(int.Parse).ToList() : [];
        // Relies on /proc, so this check works on Linux only.
        static bool Hidup(int pid) => Directory.Exists("/proc/" + pid);
        static void Pump(Func<bool> ok)
        {
            for (var end = DateTime.Now.AddSeconds(10); !ok() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
        }
        try
        {
            var bv = Pustaka().Bv;
            _ = LinkForm.TampilkanAsync(bv, "", 0, -1);
            Pump(() => Ids().Count == 1);
            // A second request while the first viewer still has no window must start another one,
            // not reuse it.
            _ = LinkForm.TampilkanAsync(bv, "", 0, -1);   // the first launch is still waiting for its window
            Pump(() => Ids().Count == 2);
            // Closing everything must end both viewer processes, including the one still
            // launching.
            LinkForm.TutupSemua();
            Pump(() => !Ids().Any(Hidup));
            Assert.Equal(2, Ids().Count);
            Assert.DoesNotContain(Ids(), Hidup);
        }
        finally { File.Delete(cfg); foreach (var p in Ids().Where(Hidup)) System.Diagnostics.Process.GetProcessById(p).Kill(); }
    });

    [Fact]
    public void Scope_DropsNullsAndDuplicateIds()
    {
        var a = new Db.DocRec(1, "a.pdf", "/a.pdf", "SCHEMATIC", "", 1, "APPROVED");
        var b = new Db.DocRec(2, "b.brd", "/b.brd", "BOARDVIEW", "", 0, "APPROVED");
        // The null is dropped, and so is the copy of a with a new Name, because its Id repeats;
        // the first occurrence is kept and order stays as given.
        Assert.Equal([a, b], Asisten.Scope([a, null!, b, a with { Name = "lagi" }]));
    }
}
