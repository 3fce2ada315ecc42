/*
 * Drives a PdfView docked in a shown form on the shared UI thread: each test starts a load without
 * awaiting it, acts on the view at once, and polls the raised status messages until the expected
 * one appears. Mouse gestures go through Control's protected handlers by reflection, so no real
 * input is needed.
 */
using System.Diagnostics;
using System.Reflection;

namespace ObriTro.Tests;

/// <summary>PdfView in a shown form, as the columns, LinkForm and ShowFullPdf use it (loads not awaited).</summary>
public class PdfViewTests : IDisposable
{
    readonly Form _f = TestEnv.Ui(() => new Form { ClientSize = new Size(700, 900) });
    readonly PdfView _pv = TestEnv.Ui(() => new PdfView { Dock = DockStyle.Fill });
    /// <summary>
    /// Every OnStatus message in arrival order; Until prints them all when it fails, and tests read
    /// the last entry as the current state.
    /// </summary>
    readonly List<string> _st = new();

    public PdfViewTests() => TestEnv.Ui(() =>
    {
        _pv.OnStatus += s => _st.Add(s);
        _f.Controls.Add(_pv); _f.Show();
    });
    public void Dispose() => TestEnv.Ui(_f.Dispose);

    static string Pdf(params string[] pages) => TestEnv.MakePdf(Path.Combine(TestEnv.NewDir("pv"), "sch.pdf"), pages);
    void Until(Func<bool> ok)
    {
        var sw = Stopwatch.StartNew();
        // Pumps the message loop while waiting, because the test body itself runs on the UI thread
        // and the view's posted work could not run otherwise; gives up after 20 seconds.
        while (!ok() && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(ok(), "status: " + string.Join(" | ", _st));
    }
    void Mouse(string on, MouseButtons b, int x, int y) =>
        typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_pv, [new MouseEventArgs(b, 1, x, y, 0)]);

    [Fact]
    public void Load_then_page_moves_clamp_and_a_page_asked_during_load_is_shown() => TestEnv.Ui(() =>
    {
        var path = Pdf("R12 VCC_3V3", "U5 GND", "C7");
        _ = _pv.LoadPdfAsync(path, 1);
        _pv.GoToPage(3);                               // asked before the load finished
        Until(() => _st.Contains("Hal 3 / 3"));
        Assert.Equal((3, 3, 3), (_pv.PageCount, _pv.TotalCount, _pv.CurPage));
        // GoToPage(9) on three pages clamps to page 3 and SetPage(-4) clamps to page 1; after that
        // SetPage(1) is expected to announce page 2.
        _pv.GoToPage(9); Assert.Equal(3, _pv.Page);
        _pv.SetPage(-4); Assert.Equal(1, _pv.CurPage);
        _pv.SetPage(1);
        Until(() => _st.Last() == "Hal 2 / 3");
    });

    [Fact]
    public void FocusTerm_marks_the_asked_occurrence_or_says_the_term_is_not_on_the_page() => TestEnv.Ui(() =>
    {
        var path = Pdf("R12 VCC_3V3\nU5 R12", "C7");
        _ = _pv.LoadPdfAsync(path, 1);
        _pv.FocusTerm("r12", 1, protect: true);         // before the page is there; second of two
        Until(() => _st.Contains("\"r12\" di hal 1 (2 dari 2)"));
        _pv.FocusTerm("C7");
        Assert.Equal("\"C7\" tidak ada di hal 1", _st.Last());
    });

    [Fact]
    public void Right_drag_around_words_raises_them_in_reading_order() => TestEnv.Ui(() =>
    {
        var path = Pdf("R12 VCC_3V3\nU5 R12\n.\n.\n.\n.\nC7");
        var asked = new List<string>();
        _pv.OnRegionAsk += asked.Add;
        _ = _pv.LoadPdfAsync(path, 1);
        Until(() => _st.Contains("Hal 1 / 1"));
        // The page fits the control; word boxes in page fractions map onto it.
        var words = PdfTextMap.Words(path, 1, 1, 1);
        // 595.28 by 841.89 points is A4, the size MakePdf writes; the page is fitted and centred,
        // so for the 700 by 900 client w = min(700, 900 × 0.707) ≈ 636, h = 900, x0 ≈ 32 and y0 =
        // 0.
        var cs = _pv.ClientSize; float asp = 595.28f / 841.89f;
        float w = Math.Min(cs.Width, cs.Height * asp), h = w / asp, x0 = (cs.Width - w) / 2, y0 = (cs.Height - h) / 2;
        var box = words.Where(k => k.text is "R12" or "VCC_3V3" or "U5").Select(k => k.r).Aggregate(RectangleF.Union);
        // Pads the union of the word boxes by 4 pixels on each side so the band surely encloses
        // those words.
        int l = (int)(x0 + box.Left * w) - 4, t = (int)(y0 + box.Top * h) - 4, r = (int)(x0 + box.Right * w) + 4, b = (int)(y0 + box.Bottom * h) + 4;
        Mouse("OnMouseDown", MouseButtons.Right, r, b);    // dragged up-left: the band is normalised
        Mouse("OnMouseMove", MouseButtons.Right, (l + r) / 2, (t + b) / 2);
        Mouse("OnMouseMove", MouseButtons.Right, l, t);
        Mouse("OnMouseUp", MouseButtons.Right, l, t);
        Until(() => asked.Count > 0);
        Assert.Equal("R12 VCC_3V3 U5 R12", asked.Single());
    });
}
