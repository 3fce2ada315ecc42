using System.Drawing.Imaging;
using System.Reflection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ObriTro.Tests;

/// <summary>Page rendering and OCR (PdfRegion, PdfThumbStrip, PdfOcr, OcrView) on pdftoppm and tesseract.</summary>
public class PageRenderTests
{
    readonly string _dir;
    public PageRenderTests() { TestEnv.Init(); _dir = TestEnv.NewDir("pagerender"); }

    /// <summary>Two A4 pages: page 2 holds a black box in its lower half, and "Q7001" low on the page.</summary>
    string TwoPages()
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        b.AddPage(PageSize.A4).AddText("FIRST PAGE", 12, new PdfPoint(60, 780), font);
        var p2 = b.AddPage(PageSize.A4);
        p2.AddText("SECOND PAGE", 12, new PdfPoint(60, 780), font);
        p2.DrawRectangle(new PdfPoint(100, 200), 200, 100, 1, true);
        p2.AddText("Q7001", 14, new PdfPoint(400, 120), font);
        var path = Path.Combine(_dir, "two.pdf");
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    static Bitmap Drawn()
    {
        var bmp = new Bitmap(1200, 400);
        using var g = Graphics.FromImage(bmp);
        using var f = new Font("DejaVu Sans", 40);
        g.Clear(Color.White);
        g.DrawString("RESISTOR VCORE", f, Brushes.Black, 60, 80);
        g.DrawString("BQ24780", f, Brushes.Black, 700, 260);
        return bmp;
    }

    /// <summary>A page that holds only a picture of text (no text layer), like a scan, in its lower part.</summary>
    string Scanned()
    {
        var b = new PdfDocumentBuilder();
        using var bmp = Drawn();
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        b.AddPage(PageSize.A4).AddPng(ms.ToArray(), new PdfRectangle(40, 100, 560, 273));
        var path = Path.Combine(_dir, "scan.pdf");
        File.WriteAllBytes(path, b.Build());
        return path;
    }

    [Fact]
    public async Task RenderPage_gives_the_asked_page_at_the_asked_width()
    {
        using var bmp = await PdfRegion.RenderPageAsync(TwoPages(), 2, 800);
        Assert.NotNull(bmp);
        Assert.Equal(800, bmp!.Width);
        Assert.InRange(bmp.Height, 1125, 1140);                 // A4 aspect
        // the middle of page 2's box (x 200pt, y 250pt from the bottom) is black
        var k = 800 / 595.0;
        var px = bmp.GetPixel((int)(200 * k), bmp.Height - (int)(250 * k));
        Assert.True(px.GetBrightness() < 0.2f, px.ToString());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(3)]
    public async Task Page_out_of_range_gives_null(int page)
    {
        var pdf = TwoPages();
        Assert.Null(await PdfRegion.RenderPageAsync(pdf, page, 800));
        Assert.Null(await PdfRegion.CropAroundAsync(pdf, page, "Q7001"));
        Assert.Equal("", PdfOcr.OcrPage(pdf, page));
    }

    // text layer hit, and a scanned page where the crop falls back to OCR word boxes; both words lie
    // outside the centre window the crop takes when nothing is found
    [Theory]
    [InlineData(false, 2, "Q7001")]
    [InlineData(true, 1, "BQ24780")]
    public async Task CropAround_holds_the_word(bool scanned, int page, string word)
    {
        using var crop = await PdfRegion.CropAroundAsync(scanned ? Scanned() : TwoPages(), page, word);
        Assert.NotNull(crop);
        Assert.Equal(new Size(900, 520), crop!.Size);
        Assert.Contains(word, await OcrView.OcrBitmapAsync(crop));
    }

    [Fact]
    public void ThumbStrip_shows_one_thumbnail_per_page_and_a_click_passes_its_page() => TestEnv.Ui(() =>
    {
        using var form = new Form { Width = 400, Height = 700 };
        var strip = new PdfThumbStrip();
        form.Controls.Add(strip);
        form.Show();
        int picked = 0;
        strip.LoadPdfAsync(TwoPages(), n => picked = n);
        var until = DateTime.Now.AddSeconds(30);
        while (strip.Controls.Count < 2 && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.Equal(2, strip.Controls.Count);
        var pic = Assert.IsType<PictureBox>(strip.Controls[1]);
        Assert.Equal(132, pic.Image.Width);
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(pic, new object[] { EventArgs.Empty });
        Assert.Equal(2, picked);
    });

    [Fact]
    public void OcrPage_reads_a_scanned_page()
    {
        var text = PdfOcr.OcrPage(Scanned(), 1);
        Assert.Contains("RESISTOR VCORE", text);
        Assert.Contains("BQ24780", text);
    }

    [Fact]
    public async Task OcrView_reads_text_and_word_boxes_of_a_bitmap()
    {
        using var bmp = Drawn();
        var text = await OcrView.OcrBitmapAsync(bmp);
        Assert.Contains("RESISTOR VCORE", text);
        var words = await OcrView.OcrWordsAsync(bmp);
        Assert.Equal(new[] { "RESISTOR", "VCORE", "BQ24780" }, words.Select(w => w.Text));
        var bq = words[2].Box;
        // drawn at (700, 260) with a 40 pt font: the box sits there, in bitmap pixels
        Assert.InRange(bq.X, 690, 730);
        Assert.InRange(bq.Y, 260, 300);
        Assert.True(words[0].Box.Right < words[1].Box.Left && words[0].Box.Bottom < bq.Top);
    }
}
