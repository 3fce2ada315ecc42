using System.Diagnostics; using System.Drawing; using System.IO;
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
namespace ObriTro;

/// Rasterizes a single PDF page via the built-in Windows.Data.Pdf engine. Windows-only.
public static class PdfRegion {
    public static async Task<Bitmap?> RenderPageAsync(string pdfPath, int page, int renderW = 1600) {
        try {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(pdfPath);
            var doc = await PdfDocument.LoadFromFileAsync(file);
            // Page is 1-based; out-of-range pages return null instead of throwing.
            if (page < 1 || page > doc.PageCount) return null;
            using var pg = doc.GetPage((uint)(page - 1));
            using var ras = new InMemoryRandomAccessStream();
            await pg.RenderToStreamAsync(ras, new PdfPageRenderOptions { DestinationWidth = (uint)renderW });
            // The stream must be rewound after rendering, or the copy reads nothing.
            ras.Seek(0);
            var ms = new MemoryStream();
            await ras.AsStreamForRead().CopyToAsync(ms);
            ms.Position = 0;
            return (Bitmap)Image.FromStream(ms);
        } catch { return null; }
    }

    /// Render the page and crop a fixed-size window centered on [term]. Falls back to a center crop.
    /// Optical fallback: if the page's PDF text layer lacks [term], OCR the rendered page and
    /// crop around the matched words instead.
    public static async Task<Bitmap?> CropAroundAsync(
            string pdfPath, int page, string term, int renderW = 1600, int cropW = 900, int cropH = 520) {
        try {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(pdfPath);
            var doc = await PdfDocument.LoadFromFileAsync(file);
            if (page < 1 || page > doc.PageCount) return null;
            using var pg = doc.GetPage((uint)(page - 1));
            using var ras = new InMemoryRandomAccessStream();
            await pg.RenderToStreamAsync(ras, new PdfPageRenderOptions { DestinationWidth = (uint)renderW });
            ras.Seek(0);
            var ms = new MemoryStream();
            await ras.AsStreamForRead().CopyToAsync(ms);
            ms.Position = 0;
            using var full = (Bitmap)Image.FromStream(ms);

            // The text-layer hit is requested in the rendered bitmap's pixel size so its rectangle
            // can be cropped directly.
            RectangleF? hit = PdfTextMap.FindTerm(pdfPath, page, term, full.Width, full.Height);
            List<(string Text, RectangleF Rect)> near;
            if (hit is RectangleF m) {
                near = new List<(string Text, RectangleF Rect)> { (term, m) };
            } else {
                // PDF text layer lacks the query → OCR the rendered page and take the words
                // that contain the query or are contained in it.
                var words = await OcrView.OcrWordsAsync(full);
                // Matching runs both ways, so a word containing the term ("U7001") or a word
                // inside a multi-word term both count; an empty term matches every word.
                near = words.Where(w => w.Text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                                        || term.IndexOf(w.Text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            RectangleF crop;
            if (near.Count > 0) {
                float x = near.Min(h => h.Rect.Left), y = near.Min(h => h.Rect.Top);
                float r = near.Max(h => h.Rect.Right), b = near.Max(h => h.Rect.Bottom);
                float cyw = (y + b) / 2f, cxw = (x + r) / 2f;
                // Centres the fixed window on the middle of the union box of all matches, so
                // scattered OCR hits can pull it between them.
                crop = new RectangleF(cxw - cropW / 2f, cyw - cropH / 2f, cropW, cropH);
            } else {
                // Fallback sits horizontally centred and starts a quarter of the way down; with
                // the defaults, (1600-900)/2 = 350 px from the left.
                crop = new RectangleF(
                    (full.Width - cropW) / 2f, full.Height * 0.25f, cropW, cropH);
            }

            // clamp to image bounds, keep it usable
            crop.Intersect(new RectangleF(0, 0, full.Width, full.Height));
            // Returns null rather than a sliver when the window falls mostly outside the page,
            // e.g. a match at the very edge of a small render.
            if (crop.Width < 40 || crop.Height < 30) return null;
            return full.Clone(Rectangle.Round(crop), full.PixelFormat);
        } catch { return null; }
    }
}
