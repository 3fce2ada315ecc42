/*
 * Builds one shared OCR engine on first use, trying the user's profile languages, then en-US, then
 * id-ID.
 */
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;

namespace ObriTro {
    /// <summary>OCR lokal (Windows.Media.Ocr) — engine dibuat sekali lalu dipakai ulang.</summary>
    internal static class OcrLokal {
        private static OcrEngine? _e;
        private static bool _tried;
        public static OcrEngine? Engine() {
            // A failed first attempt is cached too: _tried stays set, so later calls return null
            // without retrying.
            if (_tried) return _e;
            _tried = true;
            try {
                _e = OcrEngine.TryCreateFromUserProfileLanguages()
                     ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"))
                     ?? OcrEngine.TryCreateFromLanguage(new Language("id-ID"));
            } catch { }
            return _e;
        }
    }
}
