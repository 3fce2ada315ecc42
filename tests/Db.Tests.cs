/*
 * Checks the Db store through round trips: files are imported (PDF schematics, brdout, text and
 * binary boardviews) and read back through search, page text, traces and net lists. Other checks
 * cover type and status detection, re-import of the same path, AI seat pruning, the answer cache,
 * service links and OCR pages. The database is shared between tests, so assertions look only at
 * ids returned by the imports or at names that only one test uses.
 */
namespace ObriTro.Tests;

public class DbTests
{
    public DbTests() => TestEnv.Init();

    /// <summary>
    /// Each PDF goes into a new directory, so its path never matches an earlier import, which would
    /// give back the old id.
    /// </summary>
    static string Pdf(params string[] pages) => TestEnv.MakePdf(Path.Combine(TestEnv.NewDir("db"), "sch.pdf"), pages);

    [Fact]
    public void ImportPdf_ThenSearchFindsPageAndSnippet()
    {
        var id = Db.ImportFile(Pdf("POWER", "U5 VCC_3V3 R12\nPQ27 +3V3_S5"), "SCHEMATIC", "X1");
        var d = Db.GetDoc(id)!;
        // Two page texts give Pages 2; a type given explicitly is kept and the document is
        // APPROVED at once.
        Assert.Equal(("SCHEMATIC", "X1", 2, "APPROVED"), (d.Type, d.Part, d.Pages, d.Status));
        Assert.Contains("PQ27", Db.PageText(id, 2));
        // Passing the id keeps hits from other documents in the shared database out of the result.
        var h = Assert.Single(Db.Search("VCC_3V3", 10, id));
        Assert.Equal(2, h.Page);
        Assert.Contains("VCC_3V3", h.Snippet);
    }

    [Fact]
    public void ImportBrdout_ThenTrace()
    {
        var f = TestEnv.MakeBrdout(Path.Combine(TestEnv.NewDir("db"), "b.brd"),
            ("U5", ["VCC_3V3", "GND"]), ("R12", ["VCC_3V3", "EC_RST#"]));
        // AUTO lets the importer detect the type, here a boardview.
        var id = Db.ImportFile(f, "AUTO", "");
        Assert.Equal("BOARDVIEW", Db.GetDoc(id)!.Type);
        Assert.Contains(id, Db.DocsWithComp("U5"));
        var t = Db.TraceText(id, "U5")!;
        // A part's nets become its pins in list order: U5's first net VCC_3V3 is pin 1, and it
        // meets R12 on R12's pin 1.
        Assert.Contains("pin 1 → VCC_3V3: R12.1", t);
        Assert.Null(Db.TraceText(id, "U99"));
        Assert.Contains(Db.Search("R12", 10, id), h => h.Page == 0 && h.Snippet == "R12");
        // Boardview hits sit on page 0, with the name itself as the snippet.
        Assert.Contains(Db.Search("EC_RST#", 10, id), h => h.Page == 0 && h.Snippet == "EC_RST#");   // net aktif-rendah
    }

    [Fact]
    public void ImportTextBoardview_IndexesPinLines()
    {
        var f = Path.Combine(TestEnv.NewDir("db"), "b.bdv");
        // Pin lines come in three forms, U7.1, "U7 2" and C9-1, after a PART header line.
        File.WriteAllText(f, "PART U7 QFN\nU7.1 PP3V3_S5\nU7 2 GND_A\nC9-1 PP3V3_S5\n");
        var id = Db.ImportFile(f, "AUTO", "");
        Assert.Equal(["PP3V3_S5", "GND_A"], Db.NetsOfPart(id, "U7").Select(n => n.Net));
        // C9 comes before U7 although U7's line is first in the file.
        Assert.Equal(["C9", "U7"], Db.PartsOnNet(id, "PP3V3_S5").Select(p => p.Comp));
    }

    [Fact]
    public void BinaryBoardview_ZeroHeader_ChunksHoldItsStrings()
    {
        var f = Path.Combine(TestEnv.NewDir("db"), "b.bdv");
        // After the three header bytes come 2000 zero bytes and two NUL-terminated strings; the
        // single chunk must end with those strings, each NUL read as a line end.
        File.WriteAllBytes(f, new byte[] { 0xB5, 0xDA, 1 }.Concat(new byte[2000]).Concat(System.Text.Encoding.ASCII.GetBytes("U7.1 PP3V3_S5\0GND_A\0")).ToArray());
        Assert.EndsWith("\n\nU7.1 PP3V3_S5\nGND_A\n", Assert.Single(BoardviewParser.ExtractChunks(f)));
    }

    [Fact]
    public void PagesWithFts_WholeWord_MostHitsFirst()
    {
        // Page 1 holds only near misses (PQ270, VCC_3V3_EN, +3V3_S55); page 2 has one PQ27; page 3
        // has three, counting lower-case pq27; page 4 has VCC_3V3.
        var id = Db.ImportFile(Pdf("PQ270 VCC_3V3_EN +3V3_S55", "PQ27 +3V3_S5", "pq27 PQ27 PQ27", "R12 VCC_3V3"), "SCHEMATIC", "");
        // Three hits put page 3 ahead of page 2, which has one.
        Assert.Equal([3, 2], Db.PagesWithFts(id, "PQ27", 10).Select(p => p.Page));
        Assert.Equal([2], Db.PagesWithFts(id, "+3V3_S5", 10).Select(p => p.Page));
        // Lower case still matches page 4, but not VCC_3V3_EN on page 1.
        Assert.Equal([4], Db.PagesWithFts(id, "vcc_3v3", 10).Select(p => p.Page));
        // Only page 2 holds both terms; page 3 lacks +3V3_S5.
        Assert.Equal([2], Db.PagesWithAllFts(id, "+3V3_S5 pq27").Select(p => p.Page));
    }

    [Theory]
    [InlineData("AUTO", "Features\nAbsolute Maximum Ratings\nOrdering Information", "DATASHEET", "PENDING")]
    [InlineData("AUTO", "U5 R12 C3 PQ27 VCC_3V3 +3V3_S5 GND_A", "SCHEMATIC", "PENDING")]
    [InlineData("DATASHEET", "U5 R12 C3 PQ27 VCC_3V3", "DATASHEET", "APPROVED")]
    public void Import_TypeAndStatus(string type, string text, string expType, string expStatus)
    {
        var f = Pdf(text);
        var id = Db.ImportFile(f, type, "");
        var d = Db.GetDoc(id)!;
        // AUTO imports wait as PENDING, while a type given by the caller is APPROVED at once.
        Assert.Equal((expType, expStatus), (d.Type, d.Status));
        Db.SetStatus(id, "APPROVED");
        // Importing the same file again gives back the same id, keeps the approval and adds no
        // second row.
        Assert.Equal(id, Db.ImportFile(f, "AUTO", ""));
        Assert.Equal("APPROVED", Db.GetDoc(id)!.Status);
        Assert.Single(Db.Docs(), x => x.Path == d.Path);
    }

    [Fact]
    public void AiSeats_PruneAdminKeepsOtherSources()
    {
        Db.AiSeatSet("lokal@t.id", "", "UMUM", "", "", null);
        Db.AiSeatSet("a1@t.id", "", "UMUM", "", "", "ADMIN");
        Db.AiSeatSet("a2@t.id", "", "UMUM", "", "", "ADMIN");
        // A second set for a2 with a null source changes the hwid but keeps ADMIN, as checked
        // below.
        Db.AiSeatSet("a2@t.id", "HW1", "UMUM", "", "", null);
        var keep = new HashSet<string>(Db.AiSeats().Where(x => x.Source == "ADMIN" && x.Email != "a1@t.id").Select(x => x.Email), StringComparer.OrdinalIgnoreCase) { "A2@t.id" };
        Assert.Equal(1, Db.AiSeatPruneAdmin(keep));
        Assert.Null(Db.AiSeatGet("a1@t.id"));
        Assert.Equal("LOKAL", Db.AiSeatGet("lokal@t.id")!.Source);
        Assert.Equal(("HW1", "ADMIN"), (Db.AiSeatGet("a2@t.id")!.Hwid, Db.AiSeatGet("a2@t.id")!.Source));
    }

    [Fact]
    public void AnswerCache_RoundTrip()
    {
        var src = new List<Hit> { new(3, "a.pdf", "SCHEMATIC", 2, "U5 VCC_3V3"), new(4, "b.brd", "BOARDVIEW", 0, "U5") };
        Assert.Null(Db.LoadAnswer("q-cache|d3"));
        Db.SaveAnswer("q-cache|d3", "jawab", src);
        var a = Db.LoadAnswer("q-cache|d3")!;
        Assert.Equal(("jawab", src), (a.En, a.Src), new TupleCmp());
    }
    /// <summary>
    /// Lists compare by reference, so the cached hits are compared element by element instead.
    /// </summary>
    sealed class TupleCmp : IEqualityComparer<(string, List<Hit>)>
    {
        public bool Equals((string, List<Hit>) x, (string, List<Hit>) y) => x.Item1 == y.Item1 && x.Item2.SequenceEqual(y.Item2);
        /// <summary>
        /// A constant hash sends every pair on to Equals.
        /// </summary>
        public int GetHashCode((string, List<Hit>) o) => 0;
    }

    [Fact]
    public void ServisLinks_BindOnceUnbind()
    {
        // Binding the same pair twice stores one link.
        Db.BindServis("N-7", 11); Db.BindServis("N-7", 11); Db.BindServis("N-7", 12);
        Assert.Equal([11L, 12L], Db.DocsOfServis("N-7"));
        Db.UnbindServis("N-7", 11);
        Assert.Equal([12L], Db.DocsOfServis("N-7"));
    }

    [Fact]
    public void ScannedPdf_OcrPageAppendedAndNormalizedOnce()
    {
        var id = Db.ImportFile(Pdf(" ", " ", "R1"), "SCHEMATIC", "");
        // Two of the three pages are blank, giving a ratio of about 0.67.
        Assert.True(Db.ThinTextRatio(id) > 0.5);
        // The OCR text is appended as a new page 4, and the page count follows.
        Assert.Equal(4, Db.AppendOcrPage(id, "UU77 PPQQ2277"));
        Assert.Equal(4, Db.GetDoc(id)!.Pages);
        // Clearing this setting lets normalization run again; at least 1 because other documents
        // in the shared database may be normalized too.
        Db.Set("pages_normalized", "");
        Assert.True(Db.NormalizePagesOnce() >= 1);
        // Each doubled letter and digit in the OCR text comes out single.
        Assert.Equal("U7 PQ27", Db.PageText(id, 4));
        Assert.Equal([4], Db.PagesWithFts(id, "PQ27", 5).Select(p => p.Page));
        // A second run finds nothing left to do.
        Assert.Equal(0, Db.NormalizePagesOnce());
    }
}
