/*
 * Builds and runs the document column sessions of the main window. Each session gets a header
 * strip with select, close, maximize, full-combine, swap and link controls. Selecting a session
 * copies its viewer handles into the form's active-document fields. Relayout sizes each group's
 * three-column grid from the group's session list and MaxIdx, and ToggleMax, KeluarkanSes and
 * MoveSess keep those two in step. A term searched in one session is passed on to the sessions
 * flagged LNK: a boardview window gets the part marked through BoardViewerLauncher, and a document
 * session opens the match picker. The rest opens link targets, caches a name-match score between
 * boardview components and PDF text, and translates datasheet excerpts through the configured AI
 * provider, with a rule-based fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ZENTATIA_MANAGEMENT.Forms;
using UglyToad.PdfPig;

namespace ObriTro;

public partial class MainForm : Form
{
    /// <summary>
    /// Builds the header strip for a session and stores it in ses.Head, which SetActiveCtx later
    /// recolors. The label is added first, so WinForms docks it last and its Fill takes only the
    /// width the right-docked buttons leave.
    /// </summary>
    void AddTabButton(DocSess ses)
    {
        var btn = new Panel { Dock = DockStyle.Top, Height = 26, BackColor = Color.FromArgb(30, 40, 60) };
        // Names longer than 30 characters are cut to 29 plus an ellipsis. For example, a
        // 40-character name shows its first 29 characters and then "…".
        string lbl = ses.Doc.Name; if (lbl.Length > 30) lbl = lbl[..29] + "…";
        var txt = new Label { Text = " " + lbl, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(200, 210, 230),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0), Cursor = Cursors.Hand };
        var btnX = new Button { Text = "✕", Dock = DockStyle.Right, Width = 26, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(220, 100, 100), BackColor = Color.FromArgb(30, 40, 60),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold), Cursor = Cursors.Hand };
        btnX.FlatAppearance.BorderSize = 0;
        var btnMax = new Button { Text = "⛶", Dock = DockStyle.Right, Width = 26, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(160, 230, 160), BackColor = Color.FromArgb(30, 40, 60),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
        btnMax.FlatAppearance.BorderSize = 0;
        txt.Click += (_, __) => SetActiveCtx(ses);
        btn.Click += (_, __) => SetActiveCtx(ses);
        btnX.Click += (_, __) => CloseSess(ses);
        var btnFull = new Button { Text = "⤢", Dock = DockStyle.Right, Width = 26, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(160, 200, 255), BackColor = Color.FromArgb(30, 40, 60),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
        btnFull.FlatAppearance.BorderSize = 0;
        var btnFC = new Button { Text = "⇄", Dock = DockStyle.Right, Width = 26, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(255, 200, 120), BackColor = Color.FromArgb(30, 40, 60),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
        btnFC.FlatAppearance.BorderSize = 0;
        btnMax.Click += (_, __) => ToggleMax(ses);
        btnFull.Click += (_, __) => ToggleFullCombine(ses);
        var btnLink = new Button { Text = "LNK", Dock = DockStyle.Right, Width = 34, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(120, 220, 255), BackColor = Color.FromArgb(45, 70, 100),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), Cursor = Cursors.Hand };
        btnLink.FlatAppearance.BorderSize = 0;
        // Flips the session's link flag, which PropagateLinks and BvTaut read, and repaints the
        // button so its bright or dim colors follow the new ses.Link value.
        btnLink.Click += (_, __) => { ses.Link = !ses.Link;
            btnLink.BackColor = ses.Link ? Color.FromArgb(45, 70, 100) : Color.FromArgb(30, 40, 60);
            btnLink.ForeColor = ses.Link ? Color.FromArgb(120, 220, 255) : Color.FromArgb(90, 96, 110); };
        btnFC.Click += (_, __) => SwapSess(ses);
        btn.Controls.Add(txt); btn.Controls.Add(btnX); btn.Controls.Add(btnMax); btn.Controls.Add(btnFull); btn.Controls.Add(btnFC); btn.Controls.Add(btnLink);
        ses.Head = btn;
    }

    /// <summary>
    /// Makes ses the session the rest of the form works on by copying its document, PDF view,
    /// boardview host, message label, window handle and process into the shared fields. _selSes
    /// becomes -1 if ses is not in _sesL. Only the chosen header is highlighted.
    /// </summary>
    void SetActiveCtx(DocSess ses)
    {
        _selSes = _sesL.IndexOf(ses);
        _curDoc = ses.Doc; _pdfView = ses.Pv; _bvHost = ses.Bv; _bvMsg = ses.BvMsg;
        _bvHwnd = ses.Hwnd; _bvProc = ses.Proc;
        foreach (var d in AllSes())
            if (d.Head != null) d.Head.BackColor = (d == ses) ? Color.FromArgb(70, 110, 190)
                                                              : Color.FromArgb(30, 40, 60);
    }

    /// <summary>
    /// A session without a group is treated as part of the first group. Clicking the maximized
    /// column again clears MaxIdx to -1. For example, with MaxIdx 1, clicking index 1 restores all
    /// columns, while clicking index 0 maximizes column 0.
    /// </summary>
    void ToggleMax(DocSess ses)
    {
        var g = ses.Grp ?? _grps[0];
        int i = g.Ses.IndexOf(ses);
        g.MaxIdx = g.MaxIdx == i ? -1 : i;
        // Only the main group controls the left panel. The panel is hidden while a column is
        // maximized or full-combine is on.
        if (g == _grps[0] && _leftPanel != null) _leftPanel.Visible = (g.MaxIdx < 0) && !_fullCombine;
        Relayout(g);
        SetActiveCtx(ses);
    }
    /// <summary>
    /// Entering full-combine clears the main group's maximize so every column is shown. Only the
    /// main group is laid out again.
    /// </summary>
    void ToggleFullCombine(DocSess ses)
    {
        _fullCombine = !_fullCombine;
        if (_fullCombine && _grps.Count > 0) _grps[0].MaxIdx = -1;
        if (_leftPanel != null) _leftPanel.Visible = !_fullCombine;
        Relayout(_grps[0]);
        SetActiveCtx(ses);
    }

    /// <summary>
    /// Looks the document up by id and opens it in LinkForm at the given page and occurrence, with
    /// a null term passed as empty text. Because the method is async void, any failure is caught
    /// here and reported in _resBox rather than thrown.
    /// </summary>
    public async void BukaTautan(long docId, string term, int page = 0, int occ = -1)
    {
        var d = Db.GetDoc(docId);
        if (d == null)
        {
            if (_resBox != null) _resBox.AppendText("Tautan: dokumen #" + docId + " tidak ada di pustaka.\r\n");
            return;
        }
        try { await LinkForm.TampilkanAsync(d, term ?? "", page, occ); }
        catch (Exception ex)
        {
            if (_resBox != null) _resBox.AppendText("Tautan gagal dibuka: " + ex.Message + "\r\n");
        }
    }

    /// <summary>
    /// The grid is cleared and refilled in list order, so each session's cell column matches its
    /// index in Ses, which is what MaxIdx refers to. The loop sets exactly three column styles.
    /// </summary>
    void Relayout(CombGroup g)
    {
        g.Grid.Controls.Clear();
        int n = g.Ses.Count;
        for (int c = 0; c < 3; c++)
            g.Grid.ColumnStyles[c].Width = g.MaxIdx >= 0 ? (c == g.MaxIdx ? 100f : 0f) : (c < n ? 100f / n : 0f);
        for (int i = 0; i < n; i++) g.Grid.Controls.Add(g.Ses[i].Col, i, 0);
    }

    /// <summary>
    /// Needs ses.Grp to be set. Relayout(ses.Grp) runs before ses.Grp is reassigned, so it redraws
    /// the old group. The session is then appended as the last column of g.
    /// </summary>
    void MoveSess(DocSess ses, CombGroup g)
    {
        KeluarkanSes(ses.Grp!, ses); Relayout(ses.Grp);
        g.Ses.Add(ses); ses.Grp = g; Relayout(g);
    }

    /// <summary>Sesi keluar dari grupnya. Kolom yang dimaksimalkan tetap pada sesinya; bila sesi itu
    /// yang keluar, maksimal berakhir dan panel kiri grup utama tampil lagi.</summary>
    void KeluarkanSes(CombGroup g, DocSess ses)
    {
        int i = g.Ses.IndexOf(ses); g.Ses.Remove(ses);
        // Shifts MaxIdx so it keeps pointing at the same session. For example, with MaxIdx 2,
        // removing index 1 gives MaxIdx 1; removing index 2 gives -1; removing index 3 leaves it
        // at 2.
        if (g.MaxIdx >= i) g.MaxIdx = g.MaxIdx == i ? -1 : g.MaxIdx - 1;
        if (g == _grps[0] && _leftPanel != null) _leftPanel.Visible = g.MaxIdx < 0 && !_fullCombine;
    }

    // Nama komponen utama ic dokumen — nama file biasanya memuatnya
    // (UC324I3R.pdf, LD3985M33.pdf): kata pertama yang panjangnya minimal 3.
    static string IcNameOf(Db.DocRec? d)
    {
        // A null document gives an empty base name.
        string b = Path.GetFileNameWithoutExtension(d?.Name ?? "") ?? "";
        // Splits the base name and takes the first piece of at least three characters, or else the
        // whole trimmed name. For example, "IC (QFN) v2.pdf" yields "QFN" and "LD3985M33.pdf"
        // yields "LD3985M33".
        string k = b.Split(' ', '-', '_', '.', '(', ')').FirstOrDefault(w => w.Length >= 3) ?? b.Trim();
        return k.ToUpperInvariant();
    }

    /// <summary>
    /// Switches to the tab page of the session's group, or to the first tab when the session has no
    /// page.
    /// </summary>
    void BackToSesTab(DocSess ses)
    {
        if (ses?.Grp?.Page != null) _tabs.SelectedTab = ses.Grp.Page;
        else if (_tabs.TabPages.Count > 0) _tabs.SelectedIndex = 0;
    }

    // Sesi bertaut (LNK): istilah yang sama diteruskan ke tiap sesi bertaut.
    // Sesi boardview → part ditandai di jendelanya; sesi dokumen →
    // pemilih kecocokan.
    void PropagateLinks(string term, DocSess src)
    {
        // Skips the source session and every session without LNK. A non-zero Hwnd marks a session
        // with a boardview window, and that session takes the marking branch.
        foreach (var d in AllSes().Where(x => x != src && x.Link))
        {
            if (d.Hwnd != IntPtr.Zero)
            {
                _bvWriteAt = DateTime.Now; // jaga clipboard-sub tak mengintip term ini
                // The marking task is not awaited, so each linked window is handled without
                // waiting for the one before it.
                _ = TandaiDiBvIntiAsync(d, term);
            }
            else if (d.Doc != null)
            {
                // Datasheet hanya ikut bila nama IC-nya sama dengan istilah.
                if (d.Doc.Type == "DATASHEET" &&
                    !string.Equals(IcNameOf(d.Doc), term, StringComparison.OrdinalIgnoreCase)) continue;
                ShowMatchPicker(d, term, true, true);
            }
        }
    }

    /// <summary>
    /// Linked sessions other than src that have a boardview window and whose file
    /// BoardViewerLauncher.IsCadFile accepts.
    /// </summary>
    List<DocSess> BvTaut(DocSess src)
        => AllSes().Where(x => x != src && x.Link && x.Hwnd != IntPtr.Zero
                               && x.Doc != null && BoardViewerLauncher.IsCadFile(x.Doc.Path)).ToList();

    /// <summary>
    /// Counts how many of the boardview's component names, in any spelling variant, appear as
    /// tokens in the PDF's text, and returns that count with the total number of components.
    /// Results are cached per "bvId|pdfId" key. A failure returns (0, 0) and is not cached.
    /// </summary>
    async Task<(int Found, int Total)> KecocokanNamaAsync(long bvDoc, long pdfDoc)
    {
        var key = bvDoc + "|" + pdfDoc;
        if (_kecocokanCache.TryGetValue(key, out var hc)) return hc;
        try
        {
            return await Task.Run(() =>
            {
                var comps = Db.CompComps(bvDoc);
                string teks = Db.AllPageText(pdfDoc, 4_000_000);
                // Tokens are 1–4 letters, 1–6 digits and up to 2 trailing letters, such as "R12",
                // "U5A" or "PQ1001". They are collected into a case-insensitive set.
                var tok = new HashSet<string>(System.Text.RegularExpressions
                    .Regex.Matches(teks, @"[A-Za-z]{1,4}\d{1,6}[A-Za-z]{0,2}")
                    .Select(mm => mm.Value.ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
                int hit = comps.Count(n => BoardViewerLauncher.NamaVarian(n).Any(v => tok.Contains(v)));
                _kecocokanCache[key] = (hit, comps.Count);
                return _kecocokanCache[key];
            });
        }
        catch { return (0, 0); }
    }

    // Cari letak komponen di boardview bertaut.
    // 1 = ditandai, 2 = dibatalkan pengguna, 0 = lanjut jalur.
    async Task<int> CariLetakBvAsync(string comp, List<DocSess> bvs)
    {
        // With a single boardview the dialog is skipped and index 0 is used. BvPilih returns -2
        // for cancel and -1 for continuing the route.
        int pilih = bvs.Count == 1 ? 0 : BvPilih(comp, bvs);
        if (pilih == -2) return 2;            // pengguna BATAL
        if (pilih < 0) return 0;              // lanjut jalur
        await TandaiDiBvAsync(bvs[pilih], comp);
        return 1;
    }
    /// <summary>
    /// Returns the chosen list index, -1 for LANJUT JALUR (DialogResult.No), or -2 for BATAL or
    /// closing the window. A double-click on the list counts as TANDAI.
    /// </summary>
    int BvPilih(string comp, List<DocSess> bvs)
    {
        using var f = new Form
        {
            Text = "Cari letak " + comp + " di boardview", Width = 560, Height = 320,
            StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false
        };
        var lbl = new Label { Dock = DockStyle.Top, Height = 44, Font = new Font("Segoe UI", 9f),
            Padding = new Padding(10, 8, 8, 0), Text = comp + " — pilih kolom boardview (LNK aktif) tempat mencari letaknya:" };
        var lb = new ListBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 11f) };
        foreach (var bv in bvs)
            lb.Items.Add(bv.Doc.Name + "   [kolom " + (bv.Grp?.Utama == true ? "VIEWER" : "COMBINE") + "]");
        if (bvs.Count > 0) lb.SelectedIndex = 0;
        var tombol = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        var batal = new Button { Text = "BATAL", DialogResult = DialogResult.Cancel, Width = 90, Dock = DockStyle.Right };
        var lanjut = new Button { Text = "LANJUT JALUR", DialogResult = DialogResult.No, Width = 130, Dock = DockStyle.Right };
        var ok = new Button { Text = "TANDAI", DialogResult = DialogResult.OK, Width = 140, Dock = DockStyle.Right,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        tombol.Controls.Add(batal); tombol.Controls.Add(lanjut); tombol.Controls.Add(ok);
        lb.MouseDoubleClick += (_, __) => { f.DialogResult = DialogResult.OK; f.Close(); };
        f.Controls.Add(lb); f.Controls.Add(tombol); f.Controls.Add(lbl);
        f.AcceptButton = ok; f.CancelButton = batal;
        var hsl = f.ShowDialog(this);
        // Math.Max keeps the result non-negative when OK comes with no list item selected.
        if (hsl == DialogResult.OK) return Math.Max(0, lb.SelectedIndex);
        return hsl == DialogResult.No ? -1 : -2;
    }

    /// <summary>
    /// Marks the part, then makes that session active, shows its tab and logs ✓ or ⚠ in _resBox. On
    /// failure the log line carries the session's message text.
    /// </summary>
    async Task TandaiDiBvAsync(DocSess bv, string comp)
    {
        bool ok = await TandaiDiBvIntiAsync(bv, comp);
        SetActiveCtx(bv);
        BackToSesTab(bv);
        _resBox?.AppendText((ok ? "✓ " : "⚠ ") + comp + " @ " + bv.Doc.Name + (ok ? "" : " — " + bv.BvMsg.Text) + "\r\n");
    }

    async Task<bool> TandaiDiBvIntiAsync(DocSess bv, string comp)
    {
        // NamaVarian supplies spellings in preference order, and the first one found in this
        // boardview's own component list is the one written.
        var varian = BoardViewerLauncher.NamaVarian(comp);
        // Ejaan yang ditulis: varian yang TERCATAT di daftar komponen
        // boardview ini. Bila daftar ada tapi tak satu pun cocok, jangan
        // tulis apa pun ke jendela boardview.
        var nama = await Task.Run(() => Db.CompComps(bv.Doc.Id));
        string? tulis = varian.FirstOrDefault(v => nama.Any(x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase)));
        // A non-empty list with no matching spelling stops here, and the pending marker fields are
        // reset. An empty list means no component data, so a spelling is still tried.
        if (nama.Count > 0 && tulis == null)
        {
            bv.BvMsg.Text = comp + " tidak tercatat di berkas " + bv.Doc.Name + " (" + nama.Count +
                " komponen ditelusuri; ejaan dicoba: " + string.Join(", ", varian) + ")";
            bv.LastCorr = ""; bv.PendSig = ""; bv.PendN = 0; // jangan tulis ke jendela boardview
            return false;
        }
        // Without a list match, the first variant is used, or the raw name if there are no
        // variants.
        tulis ??= varian.Count > 0 ? varian[0] : comp;
        bv.BvMsg.Text = "Mencari " + tulis + " di " + bv.Doc.Name + " ...";
        string sebab = "";
        // Runs off the UI thread. sebab holds the reason from whichever of the two calls ran last.
        bool ok = await Task.Run(() =>
        {
            // Fokus senyap dulu; bila gagal, pencarian biasa.
            if (BoardViewerLauncher.QuietFocusPart(bv.Hwnd, tulis, out sebab)) return true;
            return BoardViewerLauncher.TrySearch(bv.Hwnd, tulis, out sebab);
        });
        // The note "(ejaan boardview)" is added when the written spelling differs from the
        // requested name, ignoring case.
        bv.BvMsg.Text = ok ? tulis + " ditandai di kolom ini" +
                             (string.Equals(tulis, comp, StringComparison.OrdinalIgnoreCase) ? "" : " (ejaan boardview)")
                           : comp + " — " + (sebab == "" ? "tidak ada di daftar komponen boardview ini" : sebab);
        // Berhasil: catat ejaan terakhir yang ditandai. Gagal: reset penanda.
        if (ok) { bv.LastCorr = tulis; }
        else { bv.LastCorr = ""; bv.PendSig = ""; bv.PendN = 0; }
        return ok;
    }

    // Hasil terjemahan di jendela terpisah non-modal; klik ganda menutupnya.
    void ShowTranslateForm(string text, string? term)
    {
        // The window is non-modal and owned by the main form, and it closes on a double-click in
        // the text.
        var tf = new Form
        {
            Width = 720, Height = 560, Text = "TERJEMAH — " + (term ?? "istilah"),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.FromArgb(16, 22, 34), ForeColor = Color.FromArgb(190, 235, 190)
        };
        var tb = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, WordWrap = true,
            BackColor = Color.FromArgb(16, 22, 34), ForeColor = Color.FromArgb(200, 240, 200),
            Font = new Font("Segoe UI", 13f), BorderStyle = BorderStyle.None,
            Text = text
        };
        var hint = new Label
        {
            Dock = DockStyle.Bottom, Height = 30, Text = "  klik ganda teks untuk menutup",
            ForeColor = Color.FromArgb(120, 130, 150), TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8.5f)
        };
        tb.DoubleClick += (_, __) => tf.Close();
        tf.Controls.Add(tb);
        tf.Controls.Add(hint);
        tf.Show(this);
    }

    // Terjemahan INLINE di kotak terjemahan sesi datasheet — tiap sesi
    // membawa area terjemahannya sendiri.
    async Task TranslateTermAsync(DocSess ps, string term, int pg)
    {
        // Does nothing when the session has no translation box or no document.
        if (ps.Tr == null || ps.Doc == null) return;
        try
        {
            // Takes up to 8 pages that match the term in full-text search. The requested page
            // comes first, because true sorts above false, and the rest follow in page order.
            var r = Db.PagesWithFts(ps.Doc.Id, term, 8)
                .OrderByDescending(x => x.Item1 == pg).ThenBy(x => x.Item1).ToList();
            var src = new System.Text.StringBuilder();
            foreach (var (pNo, full) in r)
            {
                // Once some text has been collected, pages other than pg are skipped. When pg is
                // 0, every page can add text.
                if (pg > 0 && pNo != pg && src.Length > 0) continue;
                int start = 0;
                // Takes at most three hits per page, and stops once 1200 characters have been
                // collected.
                for (int k = 0; src.Length < 1200 && k < 3; k++)
                {
                    int i = full.IndexOf(term, start, StringComparison.OrdinalIgnoreCase);
                    if (i < 0) break;
                    // Each excerpt runs from 250 characters before a hit to 700 after its start.
                    // For example, a hit at 100 in a 2000-character page gives characters 0–800.
                    int s = Math.Max(0, i - 250), e = Math.Min(full.Length, i + 700);
                    src.AppendLine(full[s..e].Trim());
                    // The next search starts just past this hit, so excerpts can overlap.
                    start = i + term.Length;
                }
                if (src.Length >= 1200) break;
            }
            var wanted = src.ToString().Trim();
            if (wanted.Length == 0) return;
            // A single excerpt can push the text past 1200 characters, so it is cut to 1500
            // characters before translation.
            if (wanted.Length > 1500) wanted = wanted[..1500];
            var shown = ps.Tr;
            // The term stored in Tag is checked again when the result arrives.
            shown.Tag = term;
            shown.Text = term + " — menerjemahkan...";
            // Mesin terjemah dipilih di pengaturan AI; bila gagal, terjemah
            // aturan. Provider offline hanya menampilkan pesan.
            var cfg = AiSettings.Load();
            string id;
            // The offline provider only gets an explanatory message instead of a translation.
            if (cfg.Provider == "Offline (tanpa AI)")
                id = "(provider OFFLINE — pilih provider AI di PENGATURAN untuk terjemah rapi)";
            else
                try
                {
                    var raw = await HttpProvider.Create(cfg).AskAsync(
                        "You are a professional electronics-repair translator. Translate the datasheet excerpt below into clear, natural Indonesian for technicians (bahasa teknis baku, istilah umum seperti resistor/voltage boleh tetap Inggris). Output ONLY the translation — no notes.",
                        wanted, CancellationToken.None);
                    id = raw.Trim();
                }
                catch { id = await Translator.ToIndonesianAsync(wanted); }
            // BeginInvoke writes the result on the UI thread. Exceptions there and in the whole
            // method are swallowed.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    // Hanya bila kotak masih memegang istilah ini: hasil lambat istilah lama tak menimpa yang baru.
                    if (Equals(shown.Tag, term)) shown.Text = term + "\n" + id;
                }
                catch { }
            }));
        }
        catch { }
    }
}
