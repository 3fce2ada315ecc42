/*
 * Shows a PDF's pages as a scrollable column of thumbnails docked on the left. Pages are rendered
 * one at a time with the Windows PDF API. Clicking a thumbnail passes its 1-based page number to
 * the caller's callback. Each new load cancels the previous one and clears its thumbnails first.
 */
using System.Drawing;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using WinForms=System.Windows.Forms;

namespace ObriTro;

public sealed class PdfThumbStrip : WinForms.FlowLayoutPanel
{
    CancellationTokenSource? _cts;
    public PdfThumbStrip()
    {
        Dock = WinForms.DockStyle.Left; Width = 160; AutoScroll = true;
        WrapContents = false; FlowDirection = WinForms.FlowDirection.TopDown;
        BackColor = Color.FromArgb(16, 20, 30); Visible = false;
    }
    // Contadores de páginas
    System.Windows.Forms.ToolTip _tip = new System.Windows.Forms.ToolTip();

    public async void LoadPdfAsync(string path, Action<int> onPick)
    {
        // Cancelling the old token keeps an earlier load that is still running from adding
        // thumbnails to the new list; images are disposed by hand before Clear, which does not
        // dispose controls.
        _cts?.Cancel(); foreach (var p in Controls.OfType<WinForms.PictureBox>().ToList()) { p.Image?.Dispose(); p.Dispose(); }
        Controls.Clear(); _cts = new(); var ct = _cts.Token; Visible = true;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var pdf = await PdfDocument.LoadFromFileAsync(file);
            // Contadores de páginas
            for (uint i = 0; i < pdf.PageCount; i++)
            {
                if (ct.IsCancellationRequested) break;
                var bmp = await RenderThumbAsync(pdf, i, 132);
                // This is checked again after the await because a newer load may have started
                // while this page rendered; the bitmap is then thrown away.
                if (ct.IsCancellationRequested) { bmp?.Dispose(); break; }
                // A page that fails to render gives null and is skipped, so the strip can have
                // gaps.
                if (bmp == null) continue;
                int n = (int)i + 1;
                // The height keeps the page's aspect ratio at 132 px wide, e.g. a 132×187 render
                // gives 187, with a minimum of 24 px.
                var pic = new WinForms.PictureBox { Image = bmp, Width = 132, Height = Math.Max(24, 132*bmp.Height/bmp.Width),
                    SizeMode = WinForms.PictureBoxSizeMode.StretchImage, Margin = new WinForms.Padding(8,8,8,2),
                    Cursor = WinForms.Cursors.Hand, Tag = n };
                pic.Click += (_,__) => onPick(n);
                pic.MouseEnter += (_,__) => pic.BorderStyle = WinForms.BorderStyle.FixedSingle;
                pic.MouseLeave += (_,__) => pic.BorderStyle = WinForms.BorderStyle.None;
                _tip.SetToolTip(pic, "Hal "+n);
                if (!ct.IsCancellationRequested) Controls.Add(pic);
            }
        }
        catch { }
    }
    static async Task<Image?> RenderThumbAsync(PdfDocument pdf, uint i, uint w)
    {
        try
        {
            using var page = pdf.GetPage(i);
            using var ms = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(ms, new PdfPageRenderOptions { DestinationWidth = w });
            // The rendered WinRT stream is rewound and copied into a MemoryStream; that stream
            // stays open because the returned Image may read from it later.
            ms.Seek(0); var mem = new System.IO.MemoryStream(); await ms.AsStreamForRead().CopyToAsync(mem); mem.Position = 0;
            return Image.FromStream(mem);
        }
        catch { return null; }
    }
}
