/*
 * Turns screen regions and bitmaps into text using the shared engine from OcrLokal.Engine.
 * CaptureAndOcrAsync copies a control's on-screen client area into a bitmap and hands it to
 * OcrBitmapAsync. OcrWordsAsync does the same PNG-to-SoftwareBitmap conversion but returns each
 * word with its box. Both OCR methods return empty text or an empty list rather than throwing when
 * no engine exists or recognition fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Data.Pdf;

namespace ObriTro {
    /// <summary>OCR lokal (Windows.Media.Ocr) untuk tangkapan layar control & bitmap —
    /// tanpa API eksternal.</summary>
    public static class OcrView {
        // ---- tangkap layar (viewer: EDA / Board Viewer) ----
        public static async Task<string> CaptureAndOcrAsync(Control host) {
            // A control without a window handle has no screen position to copy, so nothing is
            // captured.
            if (host == null || !host.IsHandleCreated) return "";
            Rectangle scr = host.RectangleToScreen(host.ClientRectangle);
            // Regions narrower or shorter than 20 pixels yield empty text without running OCR.
            if (scr.Width < 20 || scr.Height < 20) return "";
            using var bmp = new Bitmap(scr.Width, scr.Height, PixelFormat.Format24bppRgb);
            // CopyFromScreen grabs whatever is drawn at those screen coordinates, including any
            // window overlapping the host.
            using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(scr.Location, Point.Empty, scr.Size);
            return await OcrBitmapAsync(bmp);
        }

        /// <summary>OCR bitmap apa saja → teks.</summary>
        public static async Task<string> OcrBitmapAsync(Bitmap bmp) {
            try {
                OcrEngine? eng = OcrLokal.Engine();
                if (eng == null) return "";                                   // bahasa OCR tak ada
                using var ms = new MemoryStream();
                // The GDI+ bitmap is encoded to PNG and copied into a WinRT stream so
                // BitmapDecoder can produce a SoftwareBitmap the engine accepts.
                bmp.Save(ms, ImageFormat.Png); ms.Position = 0;
                using var ras = new InMemoryRandomAccessStream();
                await ras.WriteAsync(ms.ToArray().AsBuffer());
                // Rewind after writing, because the decoder reads from the current position.
                ras.Seek(0);
                var dec = await BitmapDecoder.CreateAsync(ras);
                using SoftwareBitmap sb = await dec.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                OcrResult res = await eng.RecognizeAsync(sb);
                return res?.Text ?? "";
            } catch { return ""; }
        }

        /// <summary>OCR bitmap → daftar (teks, kotak) per kata. Kotak dalam pixel bitmap.</summary>
        public static async Task<List<(string Text, System.Drawing.RectangleF Box)>> OcrWordsAsync(Bitmap bmp) {
            var list = new List<(string, System.Drawing.RectangleF)>();
            try {
                OcrEngine? eng = OcrLokal.Engine();
                if (eng == null) return list;
                using var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Png); ms.Position = 0;
                using var ras = new InMemoryRandomAccessStream();
                await ras.WriteAsync(ms.ToArray().AsBuffer());
                ras.Seek(0);
                var dec = await BitmapDecoder.CreateAsync(ras);
                using SoftwareBitmap sb = await dec.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                OcrResult? res = await eng.RecognizeAsync(sb);
                if (res == null) return list;
                foreach (var line in res.Lines)
                    foreach (var w in line.Words) {
                        // BoundingRect is in the pixel coordinates of the bitmap passed in, and
                        // words from all lines are flattened in the engine's line order.
                        var r = w.BoundingRect;
                        list.Add((w.Text, new System.Drawing.RectangleF((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height)));
                    }
            } catch { }
            return list;
        }
    }
}
