/*
 * Handles the FILE tab's library work and reports progress and results in the shared result box
 * _resBox. It imports files or whole folders one at a time off the UI thread and runs full-text
 * search filtered by document type. It also shows a preview dialog that approves a pending
 * document before opening it, and fills the right-click menu for the selected tree node. Imports
 * and changes to status, group or type go through Db and then call RefreshDocs, so the tree shows
 * the database state. Mouse selection and find navigation work on the open sessions returned by
 * AllSes.
 */
namespace ObriTro;

using System.Diagnostics;
using System.Text.RegularExpressions;
using ZENTATIA_MANAGEMENT.Forms;

// Tab FILE: impor, cari, pratinjau sebelum disetujui, menu klik-kanan, kolom aktif, web datasheet.
public partial class MainForm
{
    const string WebKihongCom = "https://www.kihong.com";
    static readonly Font DocNodeFont = new("Segoe UI", 9F, FontStyle.Bold);

    void ImportFiles(string type, string part)
    {
        using var dlg = new OpenFileDialog { Multiselect = true, Title = "Impor file ke pustaka",
            Filter = "Dokumen|*.pdf;*.brd;*.bdv;*.fz;*.bv;*.asc;*.cad;*.cst;*.gr;*.tvw;*.bd2;*.bvr;*.brd2|Semua|*.*" };
        // The import is started without being awaited; errors for each file are reported inside
        // ImportPathsAsync.
        if (dlg.ShowDialog(this) == DialogResult.OK) _ = ImportPathsAsync(dlg.FileNames, type, part);
    }

    async Task ImportFolderAsync(string type, string part)
    {
        using var dlg = new FolderBrowserDialog { Description = "Folder berisi schematic / datasheet / boardview" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // PDF + semua ekstensi boardview, termasuk subfolder; daftar disusun di luar UI thread.
        var files = await Task.Run(() => Directory.EnumerateFiles(dlg.SelectedPath, "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || BoardViewerLauncher.IsCadFile(f)).ToList());
        // With no matching files the method stops after a message, and nothing is imported.
        if (files.Count == 0) { _resBox.AppendText("Tidak ada PDF/boardview di " + dlg.SelectedPath + "\r\n"); return; }
        await ImportPathsAsync(files, type, part);
    }

    /// <summary>Impor berurutan (di luar UI thread), progres per file ke kotak hasil, lalu pohon dimuat ulang.</summary>
    async Task ImportPathsAsync(IList<string> files, string type, string part)
    {
        // Files are imported one after another, and a failure is reported while the loop
        // continues, so ok counts successes only, e.g. 3 of 5.
        int ok = 0;
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            _resBox.AppendText($"Impor {i + 1}/{files.Count}: {Path.GetFileName(f)} ... ");
            try { await Task.Run(() => Db.ImportFile(f, type, part)); ok++; _resBox.AppendText("OK\r\n"); }
            catch (Exception ex) { _resBox.AppendText("GAGAL: " + ex.Message + "\r\n"); }
        }
        _resBox.AppendText($"Impor selesai: {ok} dari {files.Count} file.\r\n");
        // The tree is refreshed once, after the whole batch.
        RefreshDocs();
    }

    void SearchDocs(string type, string q)
    {
        if (q == "") { _resBox.AppendText("Ketik kata yang dicari di kotak Cari, lalu klik Cari.\r\n"); return; }
        // Filter selain SEMUA membatasi hasil ke tipe dokumen itu.
        var hits = Db.Search(q, 200, 0).Where(h => type == "SEMUA" || string.Equals(h.Type, type, StringComparison.OrdinalIgnoreCase)).Take(50).ToList();
        _resBox.AppendText($"CARI \"{q}\"{(type == "SEMUA" ? "" : " di " + type)}: {hits.Count} hasil\r\n");
        // Halaman 0 = hit netlist boardview; potongan teks dijadikan satu baris.
        foreach (var h in hits) _resBox.AppendText($"  {h.Doc}  {(h.Page > 0 ? "hal " + h.Page : "netlist")}: {Regex.Replace(h.Snippet, @"\s+", " ")}\r\n");
    }

    void PreviewBeforeApproval(Db.DocRec d)
    {
        // A missing file ends the preview without changing the status.
        if (!File.Exists(d.Path)) { _resBox.AppendText("File tidak ditemukan: " + d.Path + "\r\n"); return; }
        using var f = new Form { Text = "PRATINJAU · " + d.Name, Size = new Size(620, 760), StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.FromArgb(10, 14, 22) };
        var info = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 8, 0, 0), ForeColor = Color.FromArgb(255, 210, 120),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), Text = "[" + d.Type + "] " + d.Name + " — PENDING, belum disetujui" };
        var pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(14, 18, 26) };
        var setuju = new Button { Text = "SETUJUI DAN BUKA", Dock = DockStyle.Bottom, Height = 34, DialogResult = DialogResult.OK,
            BackColor = Color.FromArgb(120, 255, 160), ForeColor = Color.Black, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        var batal = new Button { Text = "TUTUP (tetap PENDING)", Dock = DockStyle.Bottom, Height = 28, DialogResult = DialogResult.Cancel,
            BackColor = Color.FromArgb(30, 40, 60), ForeColor = Color.FromArgb(200, 210, 230) };
        // The Fill picture box is added first, so docking lays it out last and it takes the space
        // left by the label and buttons.
        f.Controls.Add(pic); f.Controls.Add(info); f.Controls.Add(setuju); f.Controls.Add(batal);
        f.AcceptButton = setuju; f.CancelButton = batal;
        // Boardview tak punya halaman: cukup nama + tipe. PDF: halaman pertama dirender setelah dialog tampil.
        if (BoardViewerLauncher.IsCadFile(d.Path))
            pic.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(200, 210, 230),
                Font = new Font("Segoe UI", 12f, FontStyle.Bold), Text = d.Name + "\r\nTipe: " + d.Type + (d.Part == "" ? "" : "\r\nPart: " + d.Part) });
        else f.Shown += async (_, _) => { var bmp = await PdfRegion.RenderPageAsync(d.Path, 1, 900); if (f.IsDisposed) bmp?.Dispose(); else if (bmp != null) pic.Image = bmp; else info.Text += " — halaman 1 tak bisa dirender"; };
        // Any close other than the approve button leaves the document pending.
        if (f.ShowDialog(this) != DialogResult.OK) return;
        Db.SetStatus(d.Id, "APPROVED");
        RefreshDocs();
        // Opens a copy with Status APPROVED, matching what was just stored.
        _ = BukaDocAsync(d with { Status = "APPROVED" });
    }

    /// <summary>true = menu tak punya sasaran (tak ada node dokumen terpilih) → dibatalkan; selain itu submenu diisi.</summary>
    bool MenuTanpaSasaran()
    {
        // The submenus are rebuilt each time the menu opens and rely on the fixed positions 1, 2
        // and 3 in the context menu.
        if (SelDoc() is not Db.DocRec d) return true;
        var items = _docs.ContextMenuStrip!.Items;
        var (miCombine, miGrp, miType) = ((ToolStripMenuItem)items[1], (ToolStripMenuItem)items[2], (ToolStripMenuItem)items[3]);
        miCombine.DropDownItems.Clear();
        // Combine targets are the other open sessions; the submenu is disabled when there are
        // none.
        foreach (var s in AllSes().Where(s => s.Doc.Id != d.Id).ToList())
            miCombine.DropDownItems.Add("[" + s.Doc.Type + "] " + s.Doc.Name, null, (_, _) => CombineInto(s, d));
        miCombine.Enabled = miCombine.DropDownItems.Count > 0;
        miGrp.DropDownItems.Clear();
        // Grup = node induk di pohon; kunci grup dibaca dari dokumen pertama tiap grup.
        foreach (var g in _docs.Nodes.Cast<TreeNode>().Select(n => DocGroup((Db.DocRec)n.Nodes[0].Tag)))
            miGrp.DropDownItems.Add(new ToolStripMenuItem(g, null, (_, _) => { Db.SetPart(d.Id, g); RefreshDocs(); }) { Checked = g == DocGroup(d) });
        miGrp.DropDownItems.Add("Grup baru...", null, (_, _) =>
        {
            // Cancelled or blank input changes nothing.
            var g = AskInput("Nama grup baru untuk " + d.Name + ":", "Ubah grup")?.Trim();
            if (!string.IsNullOrEmpty(g)) { Db.SetPart(d.Id, g!); RefreshDocs(); }
        });
        miType.DropDownItems.Clear();
        foreach (var t in DocTypes.All)
            miType.DropDownItems.Add(new ToolStripMenuItem(t, null, (_, _) => { Db.SetType(d.Id, t); RefreshDocs(); }) { Checked = t == d.Type });
        return false;
    }

    void SelectByMouse(object? s, MouseEventArgs e)
    {
        // The clicked control is matched by reference against each session's PDF viewer and
        // boardview.
        var ses = AllSes().FirstOrDefault(x => x.Pv == s || x.Bv == s);
        if (ses == null) return;
        SetActiveCtx(ses);
        // _srcPdf is set to the session's PDF viewer even when the click came from its boardview.
        _srcPdf = ses.Pv;
    }

    void JumpFind(DocSess ses, string term)
    {
        // An index out of range, e.g. no find hits, does nothing.
        if (ses.FindIdx < 0 || ses.FindIdx >= ses.FindHits.Count) return;
        var pg = ses.FindHits[ses.FindIdx].Page;
        ses.Pv.GoToPage(pg);
        ses.Pv.FocusTerm(term);
        _resBox.AppendText($"Cari \"{term}\" di {ses.Doc.Name}: {ses.FindIdx + 1}/{ses.FindHits.Count} — hal {pg}\r\n");
    }

    void OpenWeb(string url)
    {
        // Opens through the shell so the system's default handler takes the URL; failures are
        // reported in the result box.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { _resBox.AppendText("Gagal membuka " + url + ": " + ex.Message + "\r\n"); }
    }
}
