/*
 * Builds the FILE tab and handles what the user asks about from the document viewers. The left
 * panel holds a toolbar for importing, filtering and searching documents, along with the document
 * tree, a result log and the trace control. The right panel holds a combine grid and the ask, OCR
 * and assistant buttons. Text the user selects in a PDF viewer goes to RegionAskCore, which sorts
 * it as a component designator, a net-like name or a plain term. It then offers link actions,
 * confirms the component or writes a ready-made question in the TANYA tab. RegionAskCore writes to
 * _resBox and _compQ, and those fields are assigned only inside Knowledge, so Knowledge must run
 * before any selection reaches it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;
using ZENTATIA_MANAGEMENT.Forms;
using ZENTATIA_MANAGEMENT.Services;

namespace ObriTro;

public partial class MainForm : Form
{
    /// <summary>
    /// Builds and returns a new tab page, but it also changes shared fields. It adds items to
    /// _filter, and it attaches handlers to _docs, _pdfView, _pdfViewR and _trace.
    /// </summary>
    private TabPage Knowledge()
    {
        var t = new TabPage("FILE");
        var search = new TextBox { Width = 200 };
        var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        type.Items.AddRange(new object[] { "AUTO", "SCHEMATIC", "DATASHEET", "BOARDVIEW" }); type.SelectedIndex = 0;
        var part = new TextBox { Width = 120, PlaceholderText = "Part number (opsional)" };
        // "SEMUA" goes first so that index 0 shows every type. The index is set before
        // SelectedIndexChanged is attached, so RefreshDocs does not fire while the tab is being
        // built.
        _filter.Items.Add("SEMUA"); _filter.Items.AddRange(DocTypes.All); _filter.SelectedIndex = 0;
        _filter.SelectedIndexChanged += (_, _) => RefreshDocs();

        var res = new TextBox { Dock = DockStyle.Bottom, Height = 250, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true }; _resBox = res;
        var bar = Bar(); bar.AutoSize = true;   // 560 px tak muat satu baris: bar ikut tinggi isinya
        bar.Controls.Add(new Label { Text = "Tipe:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        bar.Controls.Add(type); bar.Controls.Add(part);
        // The type and part number are read when the button is clicked, not when the tab is built,
        // so the import uses whatever is selected at that moment.
        bar.Controls.Add(Btn("Impor File...", (_, _) => ImportFiles((string)type.SelectedItem!, part.Text.Trim())));
        bar.Controls.Add(Btn("Impor Folder...", (_, _) => ImportFolderAsync((string)type.SelectedItem!, part.Text.Trim())));
        bar.Controls.Add(new Label { Text = "Filter:", AutoSize = true, Padding = new Padding(10, 6, 0, 0) });
        bar.Controls.Add(_filter);
        bar.Controls.Add(new Label { Text = "Cari:", AutoSize = true, Padding = new Padding(10, 6, 0, 0) });
        bar.Controls.Add(search); bar.Controls.Add(Btn("Cari", (_, _) => SearchDocs((string)_filter.SelectedItem!, search.Text.Trim())));
        bar.Controls.Add(new Label { Text = "  Komponen:", AutoSize = true, Padding = new Padding(10, 6, 0, 0) });
        _compQ = new TextBox { Width = 90, PlaceholderText = "mis. R31" };
        bar.Controls.Add(_compQ);
        bar.Controls.Add(new Label { Text = " Sisi:", AutoSize = true, Padding = new Padding(4,6,0,0) });
        _sidesQ = new TextBox { Width = 230, PlaceholderText = "kiri=NET; kanan=NET; atas/bawah=..", ForeColor = Color.FromArgb(255,240,190) };
        bar.Controls.Add(_sidesQ);
        // When the trace control has side data ready, it calls ApplySidesAndTrace through this
        // callback.
        _trace.OnSidesReady = ApplySidesAndTrace;
        bar.Controls.Add(Btn("TELUSURI JALUR", (_, _) => DoTelusuri()));
        // SuppressKeyPress stops Enter from reaching the TextBox. In the sides box below, Enter
        // only redraws the trace from the typed text and does not start a new trace.
        _compQ.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoTelusuri(); } };
        _sidesQ.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _trace.Redraw(_sidesQ.Text); } };
        var left = new Panel { Dock = DockStyle.Left, Width = 560 };
        _leftPanel = left;
        var docsHost = left;
        // Docking is laid out from the last-added control back to the first. The Fill tree is
        // added first so it takes only the space left after the top bar and the bottom log are
        // placed.
        docsHost.Controls.Add(_docs);
        docsHost.Controls.Add(res);
        docsHost.Controls.Add(bar);
        _docs.Dock = DockStyle.Fill;

        var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 14, 22) };
        var bwh = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(24, 32, 50) };
        var hint = new Label { Text = "VIEWER — klik 2x dokumen untuk membuka. Boardview: klik 2x komponen utk tanya. " +
                "PDF: drag = geser, gulir = zoom, drag KANAN = seleksi area → tanyakan.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(255, 210, 120),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold), Padding = new Padding(8, 6, 0, 0) };
        var btnTanya = new Button { Text = "TANYAKAN PILIHAN", Dock = DockStyle.Right, Width = 160, ForeColor = Color.Black, BackColor = Color.FromArgb(120,255,160), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
        btnTanya.Click += (_, _) => TanyakanPilihan();
        var btnOcr = new Button { Text = "OCR TAMPILAN", Dock = DockStyle.Right, Width = 140, ForeColor = Color.Black, BackColor = Color.FromArgb(230,230,235), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
        btnOcr.Click += async (_, _) => await OcrTampilanAsync(res);
        bwh.Controls.Add(hint); bwh.Controls.Add(btnOcr); bwh.Controls.Add(btnTanya);
        bwh.Controls.Add(AsistenUi.CreateButton(() => _sesL.Where(s => s.Pv != null).Select(s => s.Doc!), "🤖 ASISTEN SKEMA · BOARDVIEW · DATASHEET"));

        _bvHost.Visible = false; _bvHost.Controls.Add(_bvMsg); _viewerHostL = right;
        _pdfView0 = _pdfView; _bvHost0 = _bvHost; _bvMsg0 = _bvMsg;
        // This is a one-row, three-column grid. The first column takes the full width, and columns
        // two and three start at zero percent.
        _combine = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.FromArgb(10,14,22) };
        _combine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _combine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 0));
        _combine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 0));
        _combine.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The main group shares the _sesL session list, which the assistant button above also
        // reads.
        var utama = new CombGroup { Grid = _combine, Ses = _sesL, Utama = true };
        _grps.Add(utama);
        right.Controls.Add(_combine);
        right.Controls.Add(bwh);
        // Status events may arrive off the UI thread, so the text is appended through BeginInvoke
        // when InvokeRequired is true.
        _pdfView.OnStatus += s => { if (res.InvokeRequired) res.BeginInvoke(new Action(() => res.AppendText(s + Environment.NewLine))); else res.AppendText(s + Environment.NewLine); };
        _pdfView.OnRegionAsk += t => RegionAskCore(t);
        _pdfViewR.OnRegionAsk += t => RegionAskCore(t);
        _pdfViewR.OnStatus += s => { if (res.InvokeRequired) res.BeginInvoke(new Action(() => res.AppendText(s + Environment.NewLine))); else res.AppendText(s + Environment.NewLine); };
        // On double-click, an APPROVED or unknown-status document opens, while a PENDING one is
        // only previewed.
        _docs.NodeMouseDoubleClick += async (_, e) =>
        {
            var d = e.Node?.Tag as Db.DocRec; if (d == null) return;
            if (d.Status == "APPROVED") { await BukaDocAsync(d); return; }
            if (d.Status == "PENDING") { PreviewBeforeApproval(d); return; } // dobel-klik antrian = preview dulu
            await BukaDocAsync(d);
        };
        _docs.NodeMouseClick += async (s, e) =>
        {
            if (e.Button != MouseButtons.Left || e.Node?.Tag is not Db.DocRec d) return;
            // A single left click opens only documents that are neither APPROVED nor PENDING, and
            // only when no board viewer window is embedded (_bvHwnd is zero).
            if (d.Status == "APPROVED" || d.Status == "PENDING" || _bvHwnd != IntPtr.Zero) return;
            await BukaDocAsync(d);
        };
        _docs.DrawMode = TreeViewDrawMode.OwnerDrawText;
        _docs.DrawNode += (_, e) =>
        {
            // Nodes without a DocRec tag use default drawing. Document nodes get a dark fill,
            // brown when selected, and use the node's BackColor as the text colour.
            if (e.Node?.Tag is not Db.DocRec dr) { e.DrawDefault = true; return; }
            using (var bg = new SolidBrush(e.Node.IsSelected ? Color.FromArgb(40, 28, 12) : Color.FromArgb(16, 20, 30))) e.Graphics.FillRectangle(bg, e.Bounds);
            using var font = new Font("Segoe UI", 9F, FontStyle.Bold); using var fg = new SolidBrush(e.Node.BackColor);
            e.Graphics.DrawString(e.Node.Text, font, fg, e.Bounds.Left + 2, e.Bounds.Top + 3);
        };
        _docs.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            // A right click selects the node under the cursor, so the context menu acts on that
            // node.
            _docs.SelectedNode = _docs.GetNodeAt(e.Location);
        };
        var ctx = new ContextMenuStrip();
        ctx.Items.Add("Buka (kolom baru, maks. 3)", null, async (_, __) => await BukaDocAsync());
        var miCombine = new ToolStripMenuItem("COMBINE ▾");
        // The menu is cancelled whenever MenuTanpaSasaran returns true.
        ctx.Opening += (_, ce) => { if (MenuTanpaSasaran()) ce.Cancel = true; };
        ctx.Items.Add(miCombine);
        var miGrp = new ToolStripMenuItem("Ubah grup ▾");
        ctx.Opening += (_, ce) => { if (MenuTanpaSasaran()) ce.Cancel = true; };
        ctx.Items.Add(miGrp);
        var miType = new ToolStripMenuItem("Ubah tipe ▾");
        ctx.Opening += (_, ce) => { if (MenuTanpaSasaran()) ce.Cancel = true; };
        ctx.Items.Add(miType);
        _docs.ContextMenuStrip = ctx;
        docsHost.Controls.Add(_trace);
        _trace.SendToBack();
        t.Controls.Add(right);
        t.Controls.Add(docsHost);
        return t;
    }
    /// <summary>
    /// Takes the selected text and routes it by kind: link actions first, then net-like names, then
    /// other terms, then a confirmed component designator followed by net selection.
    /// </summary>
    async Task RegionAskCore(string txt)
    {
        if (_curDoc == null) return;
        // Only the first 120 characters are used. A 300-character selection is cut to 120 before
        // any matching.
        var t = txt.Length > 120 ? txt.Substring(0, 120) : txt;
        // The source session is the one whose viewer is _srcPdf. If none matches, it falls back to
        // the session showing _curDoc.
        var srcC = AllSes().FirstOrDefault(x => x.Pv == _srcPdf) ?? _sesL.FirstOrDefault(x => x.Doc?.Id == _curDoc?.Id);
        // KOMPONEN  → mulai ALUR: tanya apakah sesuai, lalu minta nama jalur.
        // JALUR/NET → tanya Tab TANYA.
        // ISTILAH   → definisi + terjemahan ke Tab TANYA.
        var cm = Regex.Match(t, @"\b(?:TP|PR|PC|PQ|PL|PU|PD|RP|CN|RN|FB|R|C|L|U|Q|D|J|P|K|X|Y|Z|N|F)\d{1,6}[A-Z]?\b", RegexOptions.IgnoreCase);
        // The first designator match is upper-cased. For example, "bias r31 pull-up" gives "R31".
        var comp = cm.Success ? cm.Value.ToUpperInvariant() : null;
        // Boardview sessions are looked up only when a designator was found, and this relies on
        // srcC being non-null.
        var cekBv = comp == null ? new List<DocSess>() : BvTaut(srcC!);
        // This branch runs only when some other session has Link set. Choosing TANYAKAN, or a
        // boardview search that finds nothing, falls through to the steps below.
        if (AllSes().Any(x => x != srcC && x.Link))
        {
            var dsLinks = AllSes().Where(x => x != srcC && x.Link && x.Doc?.Type == "DATASHEET").ToList();
            var linOpts = new List<string>();
            if (dsLinks.Count > 0) linOpts.Add("JELASKAN ISTILAH INI DI DATASHEET (pengertian + terjemah)");
            // Insert(0) puts the boardview search first in the list. That option appears only when
            // comp exists and linked boardviews were found.
            if (cekBv.Count > 0) linOpts.Insert(0, "CARI LETAK " + comp + " DI BOARDVIEW (kolom LNK aktif)");
            linOpts.Add("CARI DI KOLOM COMBINE LAIN (strict-match ke semua kolom LNK)");
            linOpts.Add("TANYAKAN / TELUSURI JALUR (lanjut ke tab TANYA)");
            var pc = AskChoice(t + " — ada kolom link aktif. Pilih aksi:", linOpts, "Istilah " + t);
            // A null choice means the user cancelled, so nothing else happens.
            if (pc == null) return;
            if (pc.StartsWith("JELASKAN")) { _srcPdf!.FocusTerm(t); foreach (var ds in dsLinks) ShowMatchPicker(ds, t, true, true); BackToSesTab(srcC!); return; }
            if (pc.StartsWith("CARI LETAK"))
            {
                // A non-zero result ends the flow here. Zero continues to the next steps.
                if (await CariLetakBvAsync(comp, cekBv) != 0)
                {
                    return;
                }
                // TIDAK ditemukan di boardview → lanjut ke langkah berikutnya (TANYA) seperti biasa.
            }
            if (pc.StartsWith("CARI DI KOLOM")) { _srcPdf!.FocusTerm(t); PropagateLinks(t, srcC!); BackToSesTab(srcC!); return; }
        }
        // Suffix/aturan bukan komponen (contoh: "C_BST"/"R_BST" = bootstrap/BAT54, bukan R/C biasa) → tanya dulu.
        if (comp == null && t.Length >= 3 && t.Any(char.IsLetter) && t.All(c => char.IsUpper(c) || char.IsDigit(c) || "_+-#@![]".Contains(c)))
        {
            // This check catches selections with no designator, at least three characters, at
            // least one letter, and only uppercase letters, digits or "_+-#@![]". For example,
            // "VCC_3V3" passes.
            if (MessageBox.Show(this, t + " — apakah ini nama jalur?", "Konfirmasi jalur", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { _pendingNetTrace = t; _pendingNetPage = _srcPdf!.Page;
              // The net and its page are kept in _pendingNetTrace and _pendingNetPage, and the
              // question is prefilled for the user to send.
              _tabs.SelectedTab = _tabTanya; _q.Text = "In " + _curDoc.Name + ": explain net " + t + " — where it goes, connected components, and its role in the circuit."; _q.Focus(); _q.SelectAll(); }
            return;
        }
        if (comp == null)
        {
            _tabs.SelectedTab = _tabTanya;
            // Quotes are replaced with spaces so the term does not break the quoted prompt.
            _q.Text = "In " + _curDoc.Name + ": explain \"" + t.Replace("\"", " ") + "\" — function, related nets/components, and normal measurement values.";
            _q.Focus(); _q.SelectAll();
            return;
        }
        // Test order matters. "TP" is checked before any single-letter rule, and the PR/PC/PL/PD/PQ/PU
        // tests come before the generic "P" connector test. Otherwise "PQ5" would be classed as a
        // connector.
        var kind = comp.StartsWith("TP") ? "TESTPOINT (1 sisi)"
            : comp.StartsWith("R") || comp.StartsWith("PR") ? "RESISTOR (2 sisi)"
            : comp.StartsWith("C") || comp.StartsWith("PC") ? "KAPASITOR (2 sisi)"
            : comp.StartsWith("L") || comp.StartsWith("PL") ? "INDUKTOR (2 sisi)"
            : comp.StartsWith("D") || comp.StartsWith("PD") ? "DIODA (2 sisi)"
            : comp.StartsWith("F") ? "FUSE (2 sisi)"
            : comp.StartsWith("Q") || comp.StartsWith("T") || comp.StartsWith("PQ") ? "TRANSISTOR/MOSFET (3 sisi)"
            : comp.StartsWith("U") || comp.StartsWith("PU") ? "IC (banyak pin)"
            : comp.StartsWith("J") || comp.StartsWith("P") || comp.StartsWith("K") || comp.StartsWith("X") ? "KONEKTOR"
            : "komponen";
        var confirm = MessageBox.Show(this, comp + " terdeteksi sebagai " + kind + ".\n\nBenar?", "Konfirmasi komponen", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // The designator is put into the Komponen box whatever the answer, so a wrong guess can be
        // edited there and traced again.
        _compQ.Text = comp; // nama komponen (tunggal) di batang toolbar — jalur bisa lebih dari satu
        BackToSesTab(srcC!);
        if (confirm != DialogResult.Yes) { _resBox.AppendText("⚠ " + comp + " bukan " + kind + " — perbaiki nama di batang Komponen lalu klik TELUSURI JALUR." + Environment.NewLine); _compQ.Focus(); _compQ.SelectAll(); return; }
        PropagateLinks(comp, srcC!);
        // Nets connected to the component are detected before the picker opens. The user can still
        // type a net that is not in the list.
        var nets = await DetectNetsAsync(_curDoc, comp);
        BackToSesTab(srcC!);
        var net = AskChoice("Jalur terhubung yang terdeteksi — pilih yang hendak ditelusuri,\natau ketik manual bila jalurnya tidak ada di pilihan:", nets, "Cari jalur " + comp);
        // An empty or blank choice cancels and is logged. Otherwise the net is trimmed and
        // upper-cased before it is linked and stored.
        if (string.IsNullOrWhiteSpace(net)) { _resBox.AppendText("(batal memilih jalur untuk " + comp + ")" + Environment.NewLine); return; }
        net = net.Trim().ToUpperInvariant();
        PropagateLinks(net, srcC!);
        _pendingNetTrace = net; _pendingNetPage = _srcPdf!.Page;
        _tabs.SelectedTab = _tabTanya;
        _q.Text = "In " + _curDoc.Name + ": explain component " + comp + " — function, connected nets (" + net + "), and normal measurement values.";
        _q.Focus(); _q.SelectAll();
    }
    async Task OcrTampilanAsync(TextBox res)
    {
        if (_curDoc == null) { res.AppendText("Buka dulu dokumen di viewer (klik 2x daftar)." + Environment.NewLine); return; }
        res.AppendText("OCR tampilan " + _curDoc.Name + " ..." + Environment.NewLine);
        // The capture comes from the board viewer host when it is visible, and from the PDF view
        // otherwise.
        var target = _bvHost.Visible ? (Control)_bvHost : _pdfView;
        var txt = await OcrView.CaptureAndOcrAsync(target);
        // Text with fewer than three non-space characters is not saved.
        if (txt.Trim().Length < 3) { res.AppendText("OCR tidak menemukan teks di tampilan." + Environment.NewLine); return; }
        // The OCR text is stored as a new page of the current document, and the returned page
        // number is shown in the log.
        var page = Db.AppendOcrPage(_curDoc.Id, txt);
        // The log shows at most 600 characters. A 1500-character result shows only its first 600.
        res.AppendText("Tersimpan sebagai hal." + page + " (" + txt.Trim().Length + " karakter):" + Environment.NewLine + txt.Substring(0, Math.Min(600, txt.Trim().Length)) + Environment.NewLine + Environment.NewLine);
    }
    private void PasangMouseHook()
    {
        // The hook is installed at most once, because the method returns while _mouseHook is
        // non-zero.
        if (_mouseHook != IntPtr.Zero) return;
        _hookProc = MouseHookProc; // simpan referensi delegate agar tidak di-GC
        _mouseHook = Win32MouseHook.SetHook(_hookProc);
    }
    /// <summary>
    /// Reads the user's current selection, from the embedded board viewer if it is showing or from
    /// the web viewer otherwise. It then builds a question in the TANYA tab.
    /// </summary>
    private async void TanyakanPilihan()
    {
        if (_curDoc == null) return;
        string? parts = null; string? nets = null;
        // In the board viewer, both component and net are read from the window handle.
        if (_bvHwnd != IntPtr.Zero && _bvHost.Visible)
        {
            // Board Viewer aktif: ambil pilihan komponen + jalur dari tampilan
            var (t, nm) = BoardViewerLauncher.TryReadSelectionBoth(_bvHwnd);
            parts = t; nets = nm;
        }
        else if (_viewer.Visible)
        {
            try
            {
                // ExecuteScriptAsync returns a JSON-encoded string, so it is deserialized and then
                // cut to 60 characters.
                var raw = await _viewer.CoreWebView2.ExecuteScriptAsync("window.getSelection().toString()");
                parts = System.Text.Json.JsonSerializer.Deserialize<string>(raw ?? "\"\"")?.Trim();
                if (parts != null && parts.Length > 60) parts = parts.Substring(0, 60);
            }
            catch { }
            // Tidak ada blok (drag kiri) → pakai Ctrl+C (klipboard) sebagai teks seleksi
            if (string.IsNullOrWhiteSpace(parts))
            {
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        var clip = Clipboard.GetText().Trim();
                        // Clipboard text is used only if it is 2 to 120 characters long and on a
                        // single line, so a pasted paragraph is ignored.
                        if (clip.Length >= 2 && clip.Length <= 120 && !clip.Contains('\n')) parts = clip;
                    }
                }
                catch { }
            }
        }
        // If neither a part nor a net was found, the user is told how to make a selection and the
        // method stops.
        if (string.IsNullOrWhiteSpace(parts) && string.IsNullOrWhiteSpace(nets))
        {
            MessageBox.Show("Untuk PDF: blok teks yang ingin ditanyakan, tekan Ctrl+C (atau klik kanan > Salin), lalu klik TANYAKAN PILIHAN.\nUntuk boardview: pilih komponen/net dulu di Board Viewer.", "Tidak ada pilihan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _tabs.SelectedTab = _tabTanya;
        // Each part appears only if it is present. With parts "U7201" and no net, the prompt
        // reads: explain "U7201" — function, related nets/components, and normal measurement
        // values.
        _q.Text = "In " + _curDoc.Name + ": explain " + (string.IsNullOrWhiteSpace(parts) ? "" : "\"" + parts + "\" ") + (string.IsNullOrWhiteSpace(nets) ? "" : "on net " + nets + " ") + "— function, related nets/components, and normal measurement values.";
        _q.Focus(); _q.SelectAll();
    }
}
