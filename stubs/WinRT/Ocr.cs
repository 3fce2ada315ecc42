// Stand-in for Windows.Graphics.Imaging, Windows.Globalization and Windows.Media.Ocr (see
// Foundation.cs): recognition runs tesseract (tesseract-ocr) on the bitmap and reads its TSV output.
using System.Globalization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0 }

    public sealed class BitmapDecoder
    {
        readonly byte[] _data;
        BitmapDecoder(byte[] d) { _data = d; }

        /// <summary>Reads the encoded image from the stream's current position.</summary>
        public static AsyncOp<BitmapDecoder> CreateAsync(IRandomAccessStream s) => new(Task.Run(() =>
        {
            using var ms = new MemoryStream();
            s.Inner.CopyTo(ms);
            using (var probe = Image.FromStream(new MemoryStream(ms.ToArray()))) { }   // not an image → throws, as the decoder does
            return new BitmapDecoder(ms.ToArray());
        }));

        public AsyncOp<SoftwareBitmap> GetSoftwareBitmapAsync() => new(Task.FromResult(new SoftwareBitmap(_data)));
        /// <summary>
        /// Pixel format and alpha mode are ignored in this stub, which only keeps the encoded
        /// image; WinRT converts the bitmap to the requested format.
        /// </summary>
        public AsyncOp<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat f, BitmapAlphaMode a) => GetSoftwareBitmapAsync();
    }

    /// <summary>A decoded bitmap; here it keeps the encoded image that tesseract reads.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal byte[] Encoded { get; }
        internal SoftwareBitmap(byte[] e) { Encoded = e; }
        public void Dispose() { }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string tag) { LanguageTag = tag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrEngine
    {
        readonly string _lang;
        OcrEngine(string lang) { _lang = lang; }

        /// <summary>tesseract's language for a BCP-47 tag (en-US → eng, id-ID → ind).</summary>
        static string Code(string tag)
        {
            try { return new CultureInfo(tag).ThreeLetterISOLanguageName; } catch { return ""; }
        }

        static OcrEngine? For(string tag)
        {
            var code = Code(tag);
            if (code == "") return null;
            try
            {
                var langs = System.Text.Encoding.UTF8.GetString(Tool.Run("tesseract", "--list-langs"))
                    .Split('\n').Select(x => x.Trim());
                return langs.Contains(code) ? new OcrEngine(code) : null;
            }
            catch { return null; }   // tesseract not installed
        }

        /// <summary>
        /// This stub tries only the current UI culture and needs tesseract with that language
        /// installed; WinRT tries the user's profile language list.
        /// </summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() => For(CultureInfo.CurrentUICulture.Name);
        public static OcrEngine? TryCreateFromLanguage(Language l) => For(l.LanguageTag);

        public AsyncOp<OcrResult> RecognizeAsync(SoftwareBitmap bmp) => new(Task.Run(() =>
        {
            var tsv = System.Text.Encoding.UTF8.GetString(Tool.Run("tesseract", "stdin stdout -l " + _lang + " tsv", bmp.Encoded));
            var lines = new List<OcrLine>();
            OcrLine? cur = null; string key = "";
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var c = row.TrimEnd('\r').Split('\t');
                // level 5 = word: page, block, paragraph, line, word, left, top, width, height, conf, text
                if (c.Length < 12 || c[0] != "5" || c[11].Trim() == "") continue;
                var k = c[2] + "." + c[3] + "." + c[4];
                if (cur == null || k != key) { cur = new OcrLine(); lines.Add(cur); key = k; }
                cur.Words.Add(new OcrWord(c[11].Trim(), new Rect(double.Parse(c[6]), double.Parse(c[7]), double.Parse(c[8]), double.Parse(c[9]))));
            }
            return new OcrResult(lines);
        }));
    }

    public sealed class OcrResult
    {
        internal OcrResult(List<OcrLine> lines) { Lines = lines; }
        public IReadOnlyList<OcrLine> Lines { get; }
        public string Text => string.Join("\n", Lines.Select(l => l.Text));
    }

    public sealed class OcrLine
    {
        public List<OcrWord> Words { get; } = new();
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public sealed class OcrWord
    {
        internal OcrWord(string t, Rect r) { Text = t; BoundingRect = r; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }
}
