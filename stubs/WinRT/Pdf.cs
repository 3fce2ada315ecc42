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
        readonly List<Size> _sizes;
        PdfDocument(string path, List<Size> sizes) { _path = path; _sizes = sizes; }

        public uint PageCount => (uint)_sizes.Count;

        public static AsyncOp<PdfDocument> LoadFromFileAsync(StorageFile file) => new(Task.Run(() =>
        {
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(file.Path);
            var sizes = new List<Size>();
            for (int i = 1; i <= pdf.NumberOfPages; i++) { var pg = pdf.GetPage(i); sizes.Add(new Size(pg.Width, pg.Height)); }
            return new PdfDocument(file.Path, sizes);
        }));

        public PdfPage GetPage(uint index) =>
            index < PageCount ? new PdfPage(_path, (int)index + 1, _sizes[(int)index]) : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class PdfPage : IDisposable
    {
        readonly string _path;
        readonly int _no;
        internal PdfPage(string path, int no, Size size) { _path = path; _no = no; Size = size; }

        /// <summary>Page size in PDF points.</summary>
        public Size Size { get; }

        /// <summary>Renders this page as PNG into the stream; the width is DestinationWidth (0 = 96 dpi).</summary>
        public AsyncOp<bool> RenderToStreamAsync(IRandomAccessStream stream, PdfPageRenderOptions? opts = null) => new(Task.Run(() =>
        {
            uint w = opts?.DestinationWidth ?? 0;
            var scale = w > 0 ? "-scale-to-x " + w + " -scale-to-y -1" : "-r 96";
            var png = Tool.Run("pdftoppm", $"-f {_no} -l {_no} -singlefile -png {scale} {Tool.Quote(_path)}");
            stream.Inner.Write(png, 0, png.Length);
            return true;
        }));

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }
}
