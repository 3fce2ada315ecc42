/*
 * Holds the dialog and viewer helpers for schematic PDFs. Nets touching a component are found by
 * rendering a page and tracing wires out from the component's text position. Small modal prompts
 * let the user pick or type a value. Full-screen image and PDF viewers are provided, and a page
 * can be rendered with every exact occurrence of a term boxed and numbered. The net detection, the
 * annotation and the header builder all rely on PdfTextMap.Words returning page tokens with
 * rectangles for a given target size; the annotation and header code deduplicate those tokens by
 * their rounded position.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObriTro;

public partial class MainForm : Form
{
    /// <summary>
    /// Only the single page from Db.PagesWithFts with limit 1 is used, rendered 1600 px wide. The
    /// result is a distinct list of "Side: Net" strings such as "L: GND". A missing page, render or
    /// term location, and any exception, all give an empty list.
    /// </summary>
    static async Task<List<string>> DetectNetsAsync(Db.DocRec d, string comp)
    {
        try {
            var locs = Db.PagesWithFts(d.Id, comp, 1);      // pilih halaman yang paling banyak ref-nya (teks terdeteksi)
            if (locs.Count == 0) return new();
            int pg = locs[0].Page;
            using var img = await PdfRegion.RenderPageAsync(d.Path, pg, 1600);
            if (img == null) return new();
            var loc = PdfTextMap.FindTerm(d.Path, pg, comp, img.Width, img.Height);
            if (loc == null) return new();
            // Pin precise del componente: coordinate precise del token PDF
            var compRx = new Regex(@"\b(?:R|C|L|U|Q|D|J|P|K|X|Y|Z|N|F|FL|FU|TP|PL|PC|PU|PR|CH|VR|RT|TH|BT)\d{1,6}\b");
            // Candidate pin/net labels are 3–40 chars, contain a letter and use only uppercase
            // letters, digits or _+-#@![]. Anything matching compRx is dropped, so "VCC_3V3" is
            // kept while "R105" (a designator) and "gnd" (lowercase) are not.
            var pins = PdfTextMap.Words(d.Path, pg, img.Width, img.Height)
                .Where(w => w.text.Length >= 3 && w.text.Length <= 40 && w.text.Any(char.IsLetter)
                            && !compRx.IsMatch(w.text) && w.text.All(c => char.IsUpper(c) || char.IsDigit(c) || "_+-#@![]".Contains(c)))
                .Select(w => (w.text, w.r)).ToList();
            // Traces that did not reach a named net are dropped before formatting.
            return WireTrace.Nets(img, loc.Value, pins).Where(w => w.Net != null)
                            .Select(w => $"{w.Side}: {w.Net}").Distinct().ToList();
        } catch { return new(); }
    }
    /// <summary>
    /// Text typed in the box wins over the list selection and is returned untrimmed. A list entry
    /// is cut after its first ": ", so "L: GND" returns "GND". Closing or cancelling the dialog
    /// returns null, as does an empty list with no typed text.
    /// </summary>
    static string? AskChoice(string prompt, List<string> options, string title)
    {
        using var f = new Form { Width = 540, Height = 300, Text = title, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var lbl = new Label { Dock = DockStyle.Top, Height = 52, Text = prompt, Padding = new Padding(10, 8, 8, 0), Font = new Font("Segoe UI", 9) };
        var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 11) };
        // The first option is preselected so pressing Enter alone returns it.
        list.Items.AddRange(options.Cast<object>().ToArray()); if (options.Count > 0) list.SelectedIndex = 0;
        var manual = new Panel { Dock = DockStyle.Bottom, Height = 66 };
        var lm = new Label { Dock = DockStyle.Left, Width = 82, Text = "Lainnya (ketik):", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
        var tb = new TextBox { Dock = DockStyle.Left, Width = 210, Font = new Font("Consolas", 11), Margin = new Padding(4, 20, 4, 4) };
        var ok = new Button { Text = "TELUSURI", Dock = DockStyle.Right, Width = 110, DialogResult = DialogResult.OK, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        manual.Controls.Add(tb); manual.Controls.Add(lm); manual.Controls.Add(ok);
        // WinForms docks controls in reverse order of adding, so the label and bottom panel take
        // their edges first and the Fill list gets the remaining space.
        f.Controls.Add(list); f.Controls.Add(manual); f.Controls.Add(lbl);
        f.AcceptButton = ok;
        if (f.ShowDialog() != DialogResult.OK) return null;
        if (!string.IsNullOrWhiteSpace(tb.Text)) return tb.Text;
        string? s = list.SelectedItem as string;
        if (s == null) return null;
        int i = s.IndexOf(": "); return i >= 0 ? s.Substring(i + 2) : s;
    }

    /// Tampilkan gambar penuh di jendela (fit, bisa di-resize; klik-ganda/Esc tutup).
    static void ShowFullImage(Image src, string title)
    {
        if (src == null) return;
        var f = new Form { WindowState = FormWindowState.Maximized, Text = title, BackColor = Color.Black };
        // The viewer gets its own clone, so the caller may dispose src afterwards; the form is
        // modeless and is not disposed here.
        var pb = new PictureBox { Dock = DockStyle.Fill, Image = (Image)src.Clone(), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        pb.DoubleClick += (_, _) => f.Close();
        f.KeyPreview = true; f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
        f.Controls.Add(pb); f.Show();
    }

    /// Buka PDF ASLI (vektor tajam) + navigasi halaman + otomatis loncat ke lokasi.
    static void ShowFullPdf(string pdfPath, int page, string term, int occ)
    {
        var f = new Form { WindowState = FormWindowState.Maximized, Text = Path.GetFileName(pdfPath), BackColor = Color.Black };
        var pv = new PdfView { Dock = DockStyle.Fill }; pv.HandMode = true;
        var nav = new Panel { Height = 34, Width = 210, BackColor = Color.FromArgb(200, 16, 20, 30) };
        var lbl = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        var prev = new Button { Text = "◀", Dock = DockStyle.Left, Width = 40, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(40, 50, 70) };
        var next = new Button { Text = "▶", Dock = DockStyle.Right, Width = 40, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(40, 50, 70) };
        // Shows "…" until the viewer knows a page count; later status messages from OnStatus
        // replace this text.
        Action sync = () => lbl.Text = pv.TotalCount > 0 ? $"Hal {pv.CurPage} / {pv.TotalCount}" + (term != null ? $"   ·   {term}" : "") : "…";
        // Step is relative to the current page: on page 5, next passes 5 and previous passes 3 to
        // SetPage.
        Action<int> go = d => pv.SetPage(pv.CurPage - 1 + d);
        prev.Click += (_, _) => go(-1); next.Click += (_, _) => go(1);
        nav.Controls.Add(lbl); nav.Controls.Add(prev); nav.Controls.Add(next); nav.Anchor = AnchorStyles.Bottom;
        pv.Controls.Add(nav);
        // Recentres the navigation panel horizontally on every resize; the bottom anchor keeps it
        // on the lower edge.
        pv.Resize += (_, _) => nav.Left = (pv.ClientSize.Width - nav.Width) / 2;
        pv.OnStatus += m => { lbl.Text = m; };
        f.Controls.Add(pv);
        f.KeyPreview = true;
        f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) f.Close(); else if (e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Right) go(1); else if (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.Left) go(-1); };
        f.Show();
        // A page of 0 or less falls back to 1. The load is not awaited, so FocusTerm is issued
        // right after loading starts.
        pv.LoadPdfAsync(pdfPath, page > 0 ? page : 1);
        if (term != null) pv.FocusTerm(term, occ, false);
        sync();
    }

    /// Tombol "lihat penuh" melekat pada PictureBox host. Loader dipanggil saat diklik.
    static Button FullBtn(Control host, Func<Task<Image>> loader, string title)
    {
        var b = new Button { Text = "⛶", Width = 26, Height = 24, Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.FromArgb(40, 50, 70), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // Placed 30 px in from the host's current right edge; the Top|Right anchor keeps that
        // offset when the host resizes.
        b.Left = host.Width - 30; b.Top = 3;
        // Any loader exception is swallowed, and a null image opens nothing.
        b.Click += async (_, _) => { try { var img = await loader(); if (img != null) ShowFullImage(img, title); } catch { } };
        host.Controls.Add(b); b.BringToFront();
        return b;
    }

    /// Rende halaman + kotaki semua lokasi hit + beri nomor (kotak emas utk lokasi terpilih).
    internal static async Task<Bitmap?> PreviewHalaman(string pdfPath, int page, string? term, int occ, int W = 1800)
    {
        // When there are no hits the plain render is returned. Otherwise it is disposed in favour
        // of the annotated copy, so the caller owns exactly one bitmap.
        var baseImg = await PdfRegion.RenderPageAsync(pdfPath, page, W); if (baseImg == null) return null;
        var map = Anotasi(baseImg, pdfPath, page, term, occ); if (map == null) return baseImg;
        baseImg.Dispose(); return map;
    }

    static Bitmap? MatchMap(string pdfPath, int page, string term, int occ, int W = 900)
    {
        // Blocks on the async render at 900 px. Unlike PreviewHalaman it returns null when nothing
        // matches, and the render is always disposed because Anotasi draws on a clone.
        var img = PdfRegion.RenderPageAsync(pdfPath, page, W).Result; if (img == null) return null;
        using (img) return Anotasi(img, pdfPath, page, term, occ);
    }

    /// <summary>
    /// Boxes every case-insensitive exact match of term on a copy of img, leaving img untouched.
    /// Returns null on no hits or any error.
    /// </summary>
    static Bitmap? Anotasi(Bitmap img, string pdfPath, int page, string? term, int occ)
    {
        try {
            var hits = PdfTextMap.Words(pdfPath, page, img.Width, img.Height)
                .Where(w => string.Equals(w.text, term, StringComparison.OrdinalIgnoreCase))
                .GroupBy(w => $"{Math.Round(w.r.X, 2)},{Math.Round(w.r.Y, 2)}").Select(g => g.First()).ToList();
            if (hits.Count == 0) return null;
            int w = img.Width;
            var copy = (Bitmap)img.Clone();
            using var g = Graphics.FromImage(copy);
            using var p = new Pen(Color.FromArgb(255, 80, 80), 3f);
            using var pSel = new Pen(Color.Gold, 3f);
            using var bg = new SolidBrush(Color.FromArgb(220, 255, 60, 60));
            using var bgSel = new SolidBrush(Color.FromArgb(235, 255, 210, 40));
            // Label size scales with image width: 1800 px gives about 25.7 pt, and narrow images
            // stop at 9.
            using var f = new Font("Segoe UI", Math.Max(9, w / 70f), FontStyle.Bold);
            for (int i = 0; i < hits.Count; i++) {
                // occ is a zero-based index into the deduplicated hits while labels are one-based,
                // so occ 0 turns the box labelled "1" gold.
                var rect = hits[i].r; bool sel = occ == i; var pen = sel ? pSel : p;
                g.DrawRectangle(pen, rect);
                string num = (i + 1).ToString();
                // The number tag sits just above the box and is clamped to y = 0 for hits at the
                // top edge.
                var tr = new RectangleF(rect.X, Math.Max(0, rect.Y - f.Height - 2), f.Height + 8, f.Height + 4);
                g.FillRectangle(sel ? bgSel : bg, tr);
                g.DrawString(num, f, sel ? Brushes.Black : Brushes.White, tr.X + 3, tr.Y + 1);                 // nomor kecil di pojok kiri atas
            }
            return copy;
        } catch { return null; }
    }

    string SearchHdr()
    {
        // The header is empty unless both a pending trace term and a current document exist.
        if (_pendingNetTrace == null || _curDoc == null) return "";
        var d = Db.GetDoc(_curDoc.Id);
        var sb = new StringBuilder(); sb.Append($"HALAMAN ASAL PENCARIAN: {_pendingNetPage}\r\n{_pendingNetTrace}:\r\n");
        // Lists up to 30 full-text pages, each with its count of distinct exact token matches.
        // Pages whose count is 0, or whose document record is missing, are left out.
        foreach (var (pg, _) in Db.PagesWithFts(_curDoc.Id, _pendingNetTrace, 30))
        {
            int tc = 0;
            if (d != null) try {
                    // A 1×1 target is passed because only the number of distinct positions is
                    // needed here.
                    tc = PdfTextMap.Words(d.Path, pg, 1, 1).Where(w => string.Equals(w.text, _pendingNetTrace, StringComparison.OrdinalIgnoreCase))
                        .GroupBy(w => $"{Math.Round(w.r.X, 2)},{Math.Round(w.r.Y, 2)}").Count();
                }
                catch { }
            if (tc > 0) sb.Append($"  hal {pg}   ({tc}x)\r\n");
        }
        return sb.Append("\r\n").ToString();
    }
    /// Hasil balasan server memakai header lama — buang header lama + baris dikosongkan
    /// berikutnya agar tidak tercetak dobel (satu header di hasil tetap, dari SearchHdr).
    static string StripOldHdr(string en)
    {
        // Matches optional leading whitespace, a "PENCARIAN:" line, the newlines after it and
        // further whitespace. "PENCARIAN: X\r\n\r\nhasil" becomes "hasil", and null becomes "".
        var m = Regex.Match(en ?? "", @"^\s*PENCARIAN\s*:[^\r\n]*(?:\r?\n)+\s*");
        return m.Success ? (en!.Substring(m.Length)) : (en ?? "");
    }
    /// <summary>
    /// Returns the typed text on OK, even when empty, and null when the dialog is closed otherwise.
    /// </summary>
    static string? AskInput(string prompt, string title)
    {
        using var f = new Form { Width = 520, Height = 160, Text = title, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var lbl = new Label { Dock = DockStyle.Top, Height = 56, Text = prompt, Padding = new Padding(10, 8, 8, 0), Font = new Font("Segoe UI", 9) };
        var tb = new TextBox { Dock = DockStyle.Top, Font = new Font("Consolas", 11), Margin = new Padding(10) };
        var ok = new Button { Text = "CARI", Dock = DockStyle.Top, Height = 34, DialogResult = DialogResult.OK, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        f.Controls.Add(ok); f.Controls.Add(tb); f.Controls.Add(lbl);
        f.AcceptButton = ok;
        return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
    }
}
