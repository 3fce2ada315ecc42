// Stand-in for Windows.Data.Pdf (see Foundation.cs): page count and size come from the PDF itself
// (PdfPig), a page is rendered to PNG by pdftoppm from poppler-utils.
using Windows.Foundation;
using Size = Windows.Foundation.Size;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        readonly string _path;
        PdfDocument(string path, uint count) { _path = path; PageCount = count; }

        public uint PageCount { get; }

        /// <summary>Reads the page count only; a page's content is not parsed until it is asked for.</summary>
        public static AsyncOp<PdfDocument> LoadFromFileAsync(StorageFile file) => new(Task.Run(() =>
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(file.Path);
            return new PdfDocument(file.Path, (uint)pdf.NumberOfPages);
        }));

        public PdfPage GetPage(uint index) =>
            index < PageCount ? new PdfPage(_path, (int)index + 1) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class PdfPage : IDisposable
    {
        readonly string _path;
        readonly int _no;
        internal PdfPage(string path, int no) { _path = path; _no = no; }

        /// <summary>Page size in PDF points.</summary>
        public Size Size
        {
            get { using var pdf = UglyToad.PdfPig.PdfDocument.Open(_path); var pg = pdf.GetPage(_no); return new Size(pg.Width, pg.Height); }
        }

        /// <summary>Renders this page as PNG into the stream; the width is DestinationWidth (0 = 96 dpi).</summary>
        public AsyncOp<bool> RenderToStreamAsync(IRandomAccessStream stream, PdfPageRenderOptions? opts = null) => new(Task.Run(() =>
        {
            uint w = opts?.DestinationWidth ?? 0;
            var scale = w > 0 ? "-scale-to-x " + w + " -scale-to-y -1" : "-r 96";
            var png = Tool.Run("pdftoppm", $"-f {_no} -l {_no} -singlefile -png {scale} {Tool.Quote(_path)}");
            // pdftoppm gives 24-bit RGB at the render's dpi; WinRT gives 32-bit BGRA, which is also the
            // only form Mono's PictureBox paints reliably: re-encode as that (at 96 dpi).
            using (var rgb = Image.FromStream(new MemoryStream(png))) using (var bgra = new Bitmap(rgb))
                bgra.Save(stream.Inner, System.Drawing.Imaging.ImageFormat.Png);
            return true;
        }));

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }
}
