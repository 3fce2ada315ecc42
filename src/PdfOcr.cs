/*
 * Reads the text of one PDF page by rendering it to an in-memory bitmap with Windows.Data.Pdf and
 * passing that bitmap to Windows.Media.Ocr. Each WinRT async call is blocked on synchronously. The
 * OCR engine is created lazily once, and an empty result stands for every failure.
 */
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Data.Pdf;
using Windows.Storage;

namespace ObriTro;

/// <summary>OCR hal PDF saat teks asli nihil (scanner) — Windows.Media.Ocr (gratis, built-in).</summary>
public static class PdfOcr
{
    static OcrEngine? _engine;
    static bool _tried;

    static OcrEngine? Engine()
    {
        // _tried stays set even when no engine could be made, so a missing OCR language is not
        // retried and every later call returns "".
        if (_tried) return _engine;
        _tried = true;
        try
        {
            _engine = OcrEngine.TryCreateFromUserProfileLanguages();
            _engine ??= OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));
            _engine ??= OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("id-ID"));
        }
        catch { /* OCR tdk tersedia → diam */ }
        return _engine;
    }

    /// <summary>OCR teks 1 hal (pdfPath + nomor hal). Kosong bila gagal/tdk ada bahasa OCR.</summary>
    public static string OcrPage(string pdfPath, int pageNum)
    {
        try
        {
            var eng = Engine();
            if (eng == null) return "";
            // render hal → gambar (PDF render = Windows.Data.Pdf)
            var pdf = PdfDocument.LoadFromFileAsync(
                Windows.Storage.StorageFile.GetFileFromPathAsync(pdfPath).AsTask().GetAwaiter().GetResult()).AsTask().GetAwaiter().GetResult();
            // pageNum is 1-based, while GetPage takes a 0-based index.
            if (pageNum < 1 || pageNum > (long)pdf.PageCount) return "";
            using var page = pdf.GetPage((uint)(pageNum - 1));
            using var ms = new InMemoryRandomAccessStream();
            // The render width is twice the page width, clamped to 1400..2400. For example, 600
            // gives 1400, 1000 gives 2000, and 1500 gives 2400.
            var opts = new PdfPageRenderOptions { DestinationWidth = (uint)Math.Min(2400, Math.Max(1400, page.Size.Width * 2)) };
            page.RenderToStreamAsync(ms, opts).AsTask().GetAwaiter().GetResult();
            // The stream is rewound because rendering leaves its position at the end, where the
            // decoder would find no data.
            ms.Seek(0);
            var dec = BitmapDecoder.CreateAsync(ms).AsTask().GetAwaiter().GetResult();
            using var bmp = dec.GetSoftwareBitmapAsync().AsTask().GetAwaiter().GetResult();
            var res = eng.RecognizeAsync(bmp).AsTask().GetAwaiter().GetResult();
            return res?.Text ?? "";
        }
        catch { return ""; }
    }
}
