/*
 * Builds the SERVIS tab, the AI access panel and the document-tree helpers of the main form.
 * RefreshServis reads open tickets from ServisLocal and sorts them by stage into three grids. When
 * IKUT AMS is checked, it can also add the ticket sent from AMS. It then clears _servisSel so that
 * SelectServisNota or PilihDefault can choose a row from the new data, and RefreshServisDocs lists
 * the files for whatever _servisSel holds. _servisSel is the one piece of state every grid
 * handler, tab switch and refresh reads and writes, so the order of these calls matters.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace ObriTro;

public partial class MainForm : Form
{
    /// <summary>
    /// One tooltip instance shared across refreshes; each RefreshServis call replaces its text for
    /// _servisInfo instead of creating a new tooltip.
    /// </summary>
    private readonly ToolTip _servisInfoTip = new();

    // ============================================================ PANEL AKSES AI (MODULAR)

    private System.Windows.Forms.GroupBox PanelAkses()
    {
        // Every control here is a local captured by the click handlers below, so the returned
        // group box is the only thing that keeps them alive and reachable.
        var g = new GroupBox { Text = "  AKSES AI MODULAR — satu email untuk semua aplikasi ATLAS, terkunci ke PC ini (HWID)  ",
            Dock = DockStyle.Top, Height = 330, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        var lblStatus = new Label { Location = new Point(14, 26), AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        var hw = new TextBox { Location = new Point(150, 52), Width = 430, ReadOnly = true, BackColor = Color.FromArgb(238, 240, 245) };
        var em = new TextBox { Location = new Point(150, 82), Width = 250, Font = new Font("Segoe UI", 9.5f) };
        var tier = new ComboBox { Location = new Point(410, 81), Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        // Index 1 selects PENUH as the default tier; the chosen text is trimmed and uppercased
        // before it is passed to Register.
        tier.Items.AddRange(new object[] { "UMUM", "PENUH" }); tier.SelectedIndex = 1;
        var until = new TextBox { Location = new Point(150, 111), Width = 130, PlaceholderText = "yyyy-mm-dd, kosong = tanpa batas" };
        var note = new TextBox { Location = new Point(290, 111), Width = 290, PlaceholderText = "catatan admin (nama toko / pelanggan)" };
        var btnReg = new Button { Text = "DAFTARKAN / UBAH", Location = new Point(14, 142), Size = new Size(176, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        var btnOwn = new Button { Text = "LEPAS IKATAN HWID", Location = new Point(198, 142), Size = new Size(160, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        var btnDel = new Button { Text = "HAPUS SEAT", Location = new Point(366, 142), Size = new Size(120, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        var btnLogin = new Button { Text = "🔑 MASUK / GANTI EMAIL", Location = new Point(14, 178), Size = new Size(200, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        var btnOut = new Button { Text = "KELUAR", Location = new Point(222, 178), Size = new Size(100, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        var sink = new Button { Text = "🔄 SINKRON SEAT ADMIN", Location = new Point(330, 178), Size = new Size(288, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        var lblSync = new Label { Location = new Point(14, 314), Size = new Size(604, 16), Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(120, 140, 170) };
        var daftar = new ListBox { Location = new Point(14, 214), Size = new Size(604, 96), Font = new Font("Consolas", 9f) };

        btnOut.FlatAppearance.BorderSize = btnReg.FlatAppearance.BorderSize = btnOwn.FlatAppearance.BorderSize =
            btnDel.FlatAppearance.BorderSize = btnLogin.FlatAppearance.BorderSize = sink.FlatAppearance.BorderSize = 0;
        btnReg.BackColor = Color.FromArgb(120, 255, 160); btnReg.ForeColor = Color.Black;
        btnLogin.BackColor = Color.FromArgb(150, 210, 255); btnLogin.ForeColor = Color.Black;

        // A null result from FetchSeats is treated as a fetch failure and leaves the list
        // untouched. An empty list gets a placeholder row starting with "(", which the
        // double-click handler and PilihSeat skip.
        sink.Click += (_, _) =>
        {
            var seats = AiAccess.FetchSeats();
            if (seats == null) { MessageBox.Show(this, "Gagal mengambil daftar seat dari server (periksa koneksi).", "Akses AI Modular", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            daftar.Items.Clear();
            if (seats.Count == 0) daftar.Items.Add("(admin belum mendaftarkan seat apa pun)");
            foreach (var s in seats)
            {
                // Expires of zero or less means no limit; a positive value is read as Unix seconds
                // and shown as a UTC date in yyyy-MM-dd form.
                var exp = s.Expires > 0
                    ? DateTimeOffset.FromUnixTimeSeconds((long)s.Expires).ToString("yyyy-MM-dd")
                    : "tanpa batas";
                // The HWID is cut to at most 8 characters, so "ABCDEF0123" shows as "ABCDEF01…"
                // and a 5-character value shows whole. Fields are separated by three spaces, which
                // the two-space split used on double-click relies on to isolate the email.
                daftar.Items.Add($"{s.Email}   {s.Hwid[..Math.Min(8, s.Hwid.Length)]}…   {s.Tier}   s/d {exp}");
            }
            lblSync.Text = "Sinkron " + DateTime.Now.ToString("dd/MM HH:mm:ss");
        };

        btnReg.Click += (_, _) =>
        {
            // Every field is trimmed first, so an empty limit box sends an empty string. Any
            // result code other than "ok" is shown together with AiAccess.Alasan.
            string kode = AiAccess.Register(em.Text.Trim(), Secret.AdminKey, tier.Text.Trim().ToUpperInvariant(), until.Text.Trim(), note.Text.Trim());
            if (kode != "ok")
                MessageBox.Show(this, "Gagal mendaftarkan (" + kode + "): " + AiAccess.Alasan, "Akses AI Modular", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        btnOwn.Click += (_, _) =>
        {
            // Same call as the register button, with one extra true argument; the failure handling
            // is identical apart from the message text.
            string kode = AiAccess.Register(em.Text.Trim(), Secret.AdminKey, tier.Text.Trim().ToUpperInvariant(), until.Text.Trim(), note.Text.Trim(), true);
            if (kode != "ok")
                MessageBox.Show(this, "Gagal melepas ikatan HWID (" + kode + "): " + AiAccess.Alasan, "Akses AI Modular", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        btnDel.Click += (_, _) =>
        {
            // Deletes by the email in the box only; tier, limit and note play no part here.
            string kode = AiAccess.Delete(em.Text.Trim(), Secret.AdminKey);
            if (kode != "ok")
                MessageBox.Show(this, "Gagal menghapus seat (" + kode + "): " + AiAccess.Alasan, "Akses AI Modular", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        // The login dialog runs first and Pulihkan runs after it returns; logout likewise calls
        // Keluar before Pulihkan.
        btnLogin.Click += (_, _) => { AiLogin.Buka(this); AiAccess.Pulihkan(); };
        btnOut.Click += (_, _) => { AiAccess.Keluar(); AiAccess.Pulihkan(); };
        // Copies the seat's email into the email box so the register, release and delete buttons
        // act on that seat.
        daftar.DoubleClick += (_, _) =>
        {
            string isi = daftar.SelectedItem as string ?? "";
            if (isi.StartsWith("(")) return;
            var baris = isi.Split("  ");
            if (baris.Length > 0) em.Text = baris[0].Trim();
        };
        // The status text checks PenuhAktif first, then a non-empty Email, and otherwise waits for
        // an email. The sync label is re-stamped here only while the list holds just the
        // placeholder row.
        Action segarkan = () =>
        {
            lblStatus.Text = AiAccess.PenuhAktif ? "●  MODE AI ONLINE — bahan terpilih dipakai"
                           : AiAccess.Email != "" ? "●  MENAUTKAN KONEKSI…"
                                                     : "○  MENUNGGU EMAIL";
            hw.Text = AiAccess.Hwid();
            if (daftar.Items.Count > 0 && daftar.Items[0] is string s0 && s0.StartsWith("("))
                lblSync.Text = "Sinkron " + DateTime.Now.ToString("dd/MM HH:mm:ss");
        };
        // Subscribed to the static Changed event and then called once directly, so the panel shows
        // the current state before any event fires.
        AiAccess.Changed += segarkan;
        segarkan();

        g.Controls.AddRange(new Control[] { lblStatus, Lbl("HWID PC ini", 14, 55), hw,
            Lbl("email", 14, 85), em, Lbl("tingkat", 402, 85), tier,
            Lbl("batas", 14, 114), until, Lbl("catatan", 240, 114), note,
            btnReg, btnOwn, btnDel, btnLogin, btnOut, sink, daftar, lblSync });
        return g;
    }

    private static Label Lbl(string t, int x, int y) => new()
    { Text = t, Location = new Point(x, y), AutoSize = true, Font = new Font("Segoe UI", 9f) };

    /// <summary>
    /// Uses the same parsing as the double-click handler. It returns "" for no selection, a
    /// non-string item, or the "(" placeholder row.
    /// </summary>
    private static string PilihSeat(ListBox lb)
    {
        if (lb.SelectedItem is not string s || s.StartsWith("(")) return "";
        var baris = s.Split("  ");
        return baris.Length > 0 ? baris[0].Trim() : "";
    }

    /// <summary>
    /// Group nodes carry no Tag, so this yields null unless a document node is selected.
    /// </summary>
    private Db.DocRec? SelDoc() => _docs.SelectedNode?.Tag as Db.DocRec;

    /// <summary>
    /// A non-blank Part wins, uppercased. Otherwise the parent folder name is used unless it is a
    /// generic folder or has 2 or fewer characters. For example, "...\Downloads\a.pdf" gives
    /// "LAINNYA", while "...\X441UA\a.pdf" gives "X441UA". Any path exception also falls through to
    /// "LAINNYA".
    /// </summary>
    private static string DocGroup(Db.DocRec d)
    {
        if (!string.IsNullOrWhiteSpace(d.Part)) return d.Part.Trim().ToUpperInvariant();
        try
        {
            var folder = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(d.Path) ?? "");
            string[] salah = { "downloads", "desktop", "documents", "compressed", "public",
                               "storage", "boardview laptop", "data schematic dan boardview", "backup download" };
            if (folder != "" && !salah.Contains(folder.ToLowerInvariant()) && folder.Length > 2)
                return folder.ToUpperInvariant();
        }
        catch { }
        return "LAINNYA";
    }

    private void RefreshDocs()
    {
        // The nodes are cleared before BeginUpdate, so only the rebuilt tree is drawn in batch.
        _docs.Nodes.Clear();
        _docs.BeginUpdate();
        // Index 0 of the filter combo means no part filter, which Db.Docs receives as null.
        var filterPart = _filter.SelectedIndex > 0 ? (string)_filter.SelectedItem! : null;
        // Group keys sort case-insensitively, so "asus" and "ASUS" would sit next to each other.
        var groups = Db.Docs(filterPart).GroupBy(DocGroup).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        var order = new[] { "SCHEMATIC", "BOARDVIEW", "DATASHEET" };
        foreach (var g in groups)
        {
            var gn = new TreeNode(g.Key + "  (" + g.Count() + ")") { ForeColor = Color.FromArgb(30, 60, 120) };
            // Array.IndexOf returns -1 for a type outside the list, so such documents sort before
            // SCHEMATIC (0), BOARDVIEW (1) and DATASHEET (2). Ties are ordered by name.
            foreach (var d in g.OrderBy(d => Array.IndexOf(order, d.Type.ToUpperInvariant()))
                               .ThenBy(d => d.Name))
            {
                // DrawNode melukis teks tebal dengan BackColor node (PENDING oranye, selain itu warna per
                // tipe); NodeFont yang sama membuat latar gelapnya selebar teks.
                var nd = new TreeNode("[" + d.Type + "] " + d.Name) { Tag = d, NodeFont = DocNodeFont, BackColor = d.Status == "PENDING" ? Color.FromArgb(255, 170, 70)
                    : d.Type == "SCHEMATIC" ? Color.FromArgb(140, 200, 255) : d.Type == "BOARDVIEW" ? Color.FromArgb(130, 235, 160) : Color.FromArgb(235, 225, 180) };
                gn.Nodes.Add(nd);
            }
            _docs.Nodes.Add(gn);
            // Every group node is expanded as soon as it is added, so all documents are visible
            // after a refresh.
            gn.Expand();
        }
        _docs.EndUpdate();
    }

    private void RefreshCases() => _cases.DataSource = Db.ListCases(null);

    // =============================================================== GRID SERVIS

    private static DataGridView GridServis() => new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        MultiSelect = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        AllowUserToResizeRows = false
    };

    /// <summary>Kolom grid servis: NOMER SERVIS · TGL MASUK · NAMA PEMILIK · PERANGKAT · TEKNISI · STATUS;
    /// grid SERVIS MASUK memakai bobot lebar sendiri.</summary>
    private static void KolomServis(DataGridView g, bool masuk)
    {
        // FillWeight values are relative within the grid. In SERVIS MASUK, NOMER SERVIS gets 40 of
        // 197 parts of the fill width. The first column keeps at least 70 pixels and the others at
        // least 60.
        int[] w = masuk ? new[] { 40, 28, 32, 35, 22, 40 } : new[] { 28, 22, 26, 22, 18, 35 };
        string[] h = { "NOMER SERVIS", "TGL MASUK", "NAMA PEMILIK", "PERANGKAT", "TEKNISI", "STATUS" };
        for (int i = 0; i < h.Length; i++)
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = h[i], FillWeight = w[i], MinimumWidth = i == 0 ? 70 : 60, SortMode = DataGridViewColumnSortMode.NotSortable
            });
    }

    private TabPage ServisTab()
    {
        var page = new TabPage("SERVIS");
        var bar = Bar();
        bar.Controls.Add(Btn("MUAT ULANG", (_, _) => RefreshServis()));
        bar.Controls.Add(_servisIkutAms);
        // Toggling IKUT AMS rebuilds all three grids, while the exact-match box below only
        // refilters the file list of the current ticket.
        _servisIkutAms.CheckedChanged += (_, _) => RefreshServis();
        bar.Controls.Add(_servisExact);
        _servisExact.CheckedChanged += (_, _) => RefreshServisDocs();
        bar.Controls.Add(new Label { Text = "IKUT AMS: nota yang dibuka di AMS ikut terpilih · lepas untuk memilih mandiri.",
            AutoSize = true, Padding = new Padding(14, 8, 0, 0), ForeColor = Color.FromArgb(150, 160, 180) });

        KolomServis(_gridMasuk, masuk: true);
        KolomServis(_gridAnalisa, masuk: false);
        KolomServis(_gridPengerjaan, masuk: false);
        // The order here fixes the tab indexes 0, 1 and 2 that JudulTahap writes to. Each tab's
        // Tag holds its grid, which PilihDefault and SelectServisNota read back.
        var tahapGrids = new[]
        {
            ("SERVIS MASUK", _gridMasuk), ("ANALISA KERUSAKAN", _gridAnalisa), ("PENGERJAAN", _gridPengerjaan)
        };
        foreach (var (nama, g) in tahapGrids)
        {
            EventHandler pilih = (_, _) =>
            {
                // The handler bails out when the nota is unchanged because refilling a grid fires
                // SelectionChanged again. Without this check, every refill would reload the file
                // list for the same ticket. Closing the window clears the grids' selection too (Mono),
                // after the file grid may already be gone.
                if (Disposing || g.CurrentRow?.Tag is not ServisBuka sb || sb.Nota == _servisSel?.Nota) return;
                // Storing the record before the refresh is what lets the unchanged-nota check
                // above skip later repeats.
                _servisSel = sb;
                RefreshServisDocs();
            };
            g.SelectionChanged += pilih;
            // A click on the row that is already current (such as another stage tab's first row)
            // changes no selection, so the click picks the ticket too.
            g.CellClick += (s, e) => pilih(s, e);
            _tahapTabs.TabPages.Add(new TabPage(nama) { Tag = g });
            _tahapTabs.TabPages[^1].Controls.Add(g);
        }
        // PilihDefault returns early while a ticket is selected, so switching stage tabs keeps the
        // current ticket rather than jumping to the new tab's first row.
        _tahapTabs.SelectedIndexChanged += (_, _) => PilihDefault();

        // Panel bawah dapat ditarik-ukur.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
            Panel1MinSize = 40, Panel2MinSize = 40 };
        split.HandleCreated += (_, _) =>
        {
            // The distance is set as soon as the handle exists and again through BeginInvoke. The
            // queued call runs after messages already pending, so a resize that arrives in between
            // cannot leave the first value in place.
            split.SplitterDistance = TinggiHasil.ContentHeight(190);
            split.BeginInvoke((Action)(() => split.SplitterDistance = TinggiHasil.ContentHeight(190)));
        };
        // Every size change of the split goes through TahanHasil.
        split.SizeChanged += (_, _) => TahanHasil();

        split.Panel1.Controls.Add(_tahapTabs);
        split.Panel1.Controls.Add(_servisInfo);

        var docBar = Bar();
        docBar.Controls.Add(Btn("BUKA", (_, _) => BukaServisDoc()));
        docBar.Controls.Add(Btn("TAUTKAN FILE…", async (_, _) => await TautkanFileAsync()));
        docBar.Controls.Add(Btn("LEPAS TAUTAN", (_, _) => LepasTautan()));
        docBar.Controls.Add(Btn("SALIN PATH", (_, _) => SalinNamaServisDoc()));
        // Six file-grid columns as (header, fill weight, minimum width); PATH and NAMA FILE take
        // most of the width.
        foreach (var (txt, w, min) in new[] { ("TIPE", 10f, 80), ("KECOCOKAN", 12f, 90),
                                              ("NAMA FILE", 32f, 140), ("GRUP", 13f, 80),
                                              ("HAL", 6f, 44), ("PATH", 27f, 160) })
            _servisDocs.Columns.Add(new DataGridViewTextBoxColumn
            { HeaderText = txt, FillWeight = w, MinimumWidth = min, SortMode = DataGridViewColumnSortMode.NotSortable });
        // A RowIndex of -1 is the header row, so double-clicking a header opens nothing.
        _servisDocs.CellMouseDoubleClick += (_, e) => { if (e.RowIndex >= 0) BukaServisDoc(); };

        split.Panel2.Controls.Add(_servisDocs);
        split.Panel2.Controls.Add(_servisDocsInfo);
        split.Panel2.Controls.Add(docBar);

        page.Controls.Add(split);
        page.Controls.Add(bar);
        // The grids are filled while the tab is built, so they hold data before the page is first
        // shown.
        RefreshServis();
        return page;
    }

    /// <summary>
    /// Each row's Tag holds its ServisBuka record, which the selection handlers and
    /// SelectServisNota read back. An empty technician shows as "-" and an empty label falls back
    /// to the status.
    /// </summary>
    private static void IsiGrid(DataGridView g, List<ServisBuka> rows)
    {
        g.Rows.Clear();
        foreach (var r in rows)
        {
            var i = g.Rows.Add(r.Nota, r.MasukDisplay, r.Pemilik, r.PerangkatLabel,
                               r.Teknisi == "" ? "-" : r.Teknisi,
                               r.Label == "" ? r.Status : r.Label);
            g.Rows[i].Tag = r;
            // With an empty Kerusakan the tooltip is just Spek; otherwise the damage text comes
            // first on its own line. The same tip goes on every cell so it appears wherever the
            // row is hovered.
            var tip = (r.Kerusakan == "" ? "" : r.Kerusakan + "\n") + r.Spek;
            foreach (DataGridViewCell c in g.Rows[i].Cells) c.ToolTipText = tip;
        }
    }

    private void RefreshServis()
    {
        var open = ServisLocal.Open(300);
        // Records whose Tahap is not one of these three values land in no grid but still count in
        // open.Count in the info line.
        var m = open.Where(x => x.Tahap == "MASUK").ToList();
        var a = open.Where(x => x.Tahap == "ANALISA").ToList();
        var p = open.Where(x => x.Tahap == "PENGERJAAN").ToList();
        var sumber = ServisLocal.DatabasePath;
        // For nota "S12", merk "Asus" and an empty tipe, the result is "S12 Asus"; without a nota
        // it stays "".
        var notaAms = _notaServis == "" ? "" : (_notaServis + " " + (_notaMerk + " " + _notaTipe).Trim()).Trim();
        // The AMS ticket is added only when linking is on, a nota exists, and no open record
        // matches it case-insensitively by Nota or NomerKasus. A stored record is copied with
        // blank Merk and Tipe filled from AMS and its label marked "(nota AMS)". Otherwise a
        // placeholder record in stage MASUK is built.
        if (_servisIkutAms.Checked && notaAms != "" && !open.Any(x => Sama(x.Nota, _notaServis) || Sama(x.NomerKasus, _notaServis)))
        {
            var ada = ServisLocal.ByNota(_notaServis);
            var sb = ada != null
                ? ada with
                {
                    Merk = Isi(ada.Merk, _notaMerk),
                    Tipe = Isi(ada.Tipe, _notaTipe),
                    Label = (ada.Label == "" ? ada.Status : ada.Label) + " (nota AMS)"
                }
                : new ServisBuka(_notaServis, _notaJenis, _notaMerk, _notaTipe, "(dikirim AMS)", "di luar status terbuka",
                                 "", "", "", "", "", "", "MASUK", "(dikirim AMS)", "");
            (sb.Tahap == "ANALISA" ? a : sb.Tahap == "PENGERJAAN" ? p : m).Insert(0, sb);
        }
        IsiGrid(_gridMasuk, m);
        IsiGrid(_gridAnalisa, a);
        IsiGrid(_gridPengerjaan, p);
        // The selection is cleared after the grids refill (refilling a grid selects its first row)
        // so that SelectServisNota or PilihDefault pick a row from the new data. A leftover record
        // would block both.
        _servisSel = null;
        // The counts in the tab titles include the AMS row when it was added.
        JudulTahap(0, "SERVIS MASUK", m.Count);
        JudulTahap(1, "ANALISA KERUSAKAN", a.Count);
        JudulTahap(2, "PENGERJAAN", p.Count);
        // A null DatabasePath is the only case that gets the not-found text and the red colour
        // below.
        var info = sumber == null
            ? "MANAJEMEN SERVIS tidak ditemukan di PC ini — install/aktifkan lebih dulu."
            : $"Servis belum selesai: {open.Count} dari {ServisLocal.Total} nota   ·   sumber: {sumber}";
        // ServisLocal.Pesan is shown only when no open ticket was found. A leading database path
        // is removed since the line already names the source, so with source "C:\d.db" the message
        // "C:\d.db locked" becomes "locked".
        if (open.Count == 0 && ServisLocal.Pesan != "")
        {
            var pesan = ServisLocal.Pesan;
            if (sumber != null && pesan.StartsWith(sumber, StringComparison.OrdinalIgnoreCase))
                pesan = pesan.Substring(sumber.Length).TrimStart();
            if (pesan != "") info += "   ·   " + pesan;
        }
        if (notaAms == "") info += "   ·   AMS: tidak ada nota";
        else info += _servisIkutAms.Checked ? "   ·   AMS: " + notaAms
                                           : "   ·   AMS: " + notaAms + " (link dilepas)";
        _servisInfo.Text = info;
        _servisInfo.ForeColor = sumber == null ? Color.FromArgb(255, 150, 150) : Color.FromArgb(255, 210, 120);
        try { _servisInfoTip.SetToolTip(_servisInfo, info); } catch { }
        // With linking off, the first row of the visible tab is chosen. With linking on,
        // SelectServisNota may already pick the AMS ticket and refresh the files, after which
        // PilihDefault returns early because _servisSel is set.
        if (!_servisIkutAms.Checked)
        {
            PilihDefault();
            RefreshServisDocs();
            return;
        }
        SelectServisNota(_notaServis);
        PilihDefault();
        RefreshServisDocs();
    }

    private void JudulTahap(int i, string nama, int n) =>
        _tahapTabs.TabPages[i].Text = $"{nama} ({n})";

    /// <summary>
    /// Does nothing while a ticket is selected, so it only fills an empty selection. It also loads
    /// no files; RefreshServis calls RefreshServisDocs after it.
    /// </summary>
    private void PilihDefault()
    {
        if (_servisSel != null) return;
        if (_tahapTabs.SelectedTab?.Tag is not DataGridView g || g.Rows.Count == 0) return;
        if (g.Rows[0].Tag is not ServisBuka r) return;
        g.CurrentCell = g.Rows[0].Cells[0];
        _servisSel = r;
    }

    private static bool Sama(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the fallback when the main value is blank: Isi("", "Asus") gives "Asus", and
    /// Isi("Lenovo", "Asus") gives "Lenovo".
    /// </summary>
    private static string Isi(string utama, string cadangan) => string.IsNullOrWhiteSpace(utama) ? cadangan : utama;

    /// <summary>
    /// Scans the stage tabs in order and stops at the first row matching the nota by Nota or
    /// NomerKasus, case-insensitively. With no match, the tab, selection and _servisSel are left as
    /// they were.
    /// </summary>
    private void SelectServisNota(string nota)
    {
        if (string.IsNullOrWhiteSpace(nota)) return;
        foreach (var tab in _tahapTabs.TabPages.Cast<TabPage>())
        {
            if (tab.Tag is not DataGridView g) continue;
            foreach (DataGridViewRow row in g.Rows)
            {
                if (row.Tag is not ServisBuka sb) continue;
                if (!Sama(sb.Nota, nota) && !Sama(sb.NomerKasus, nota)) continue;
                // Switching tabs fires SelectedIndexChanged, and with _servisSel still null
                // PilihDefault may take that tab's first row. Assigning _servisSel below makes the
                // matching record win.
                _tahapTabs.SelectedTab = tab;
                g.ClearSelection();
                row.Selected = true;
                g.CurrentCell = row.Cells[0];
                _servisSel = sb;
                RefreshServisDocs();
                return;
            }
        }
    }

    private void RefreshServisDocs()
    {
        _servisDocs.Rows.Clear();
        var sel = _servisSel;
        if (sel == null)
        {
            _servisDocsInfo.Text = "(pilih satu nota di atas)";
            return;
        }
        // Each entry pairs a document with a match label; the labels counted below are TAUTAN,
        // TEPAT and KEMUNGKINAN.
        var files = ServisLocal.FilesFor(sel.Merk, sel.Tipe, sel.Nota);
        if (_servisExact.Checked)
            files = files.Where(f => f.Item2 != "KEMUNGKINAN").ToList();
        foreach (var (doc, cocok) in files)
        {
            // Existence is checked on disk for every row on each refresh, so moved files show up
            // at once.
            bool hilang = !File.Exists(doc.Path);
            var i = _servisDocs.Rows.Add(doc.Type, cocok, doc.Name,
                                         string.IsNullOrWhiteSpace(doc.Part) ? "-" : doc.Part,
                                         doc.Pages.ToString(),
                                         hilang ? "FILE DI MANA?  " + doc.Path : doc.Path);
            // BukaServisDoc reads the document back from this tag rather than from the cell text,
            // whose PATH cell may carry the missing-file prefix.
            _servisDocs.Rows[i].Tag = new ServisFile(doc, cocok);
            // Missing files are red whatever their match. Otherwise KEMUNGKINAN rows are grey and
            // all other labels green.
            _servisDocs.Rows[i].DefaultCellStyle.ForeColor = hilang
                ? Color.FromArgb(220, 120, 120)
                : cocok == "KEMUNGKINAN" ? Color.FromArgb(180, 180, 180) : Color.FromArgb(120, 220, 140);
        }
        // Only the three known labels are counted, so any other label adds to files.Count but not
        // to this summary.
        var ringkas = files.Count(f => f.Item2 == "TAUTAN") + " tautan · "
                    + files.Count(f => f.Item2 == "TEPAT") + " tepat · "
                    + files.Count(f => f.Item2 == "KEMUNGKINAN") + " kemungkinan";
        var perangkat = (sel.Merk + " " + sel.Tipe).Trim();
        _servisDocsInfo.Text = files.Count == 0
            ? "Belum ada file untuk " + perangkat + " — pakai TAUTKAN FILE… atau impor foldernya di tab FILE."
            : $"{sel.Nota}  {perangkat}   ·   {ringkas}" + (sel.Spek == "" ? "" : "   ·   " + sel.Spek);
    }

    private void BukaServisDoc()
    {
        // Returns when there is no current row or its tag is not a ServisFile.
        if (_servisDocs.CurrentRow?.Tag is not ServisFile f) return;
        // The file is checked again because it may have disappeared after the list was built.
        if (!File.Exists(f.Doc.Path))
        { MessageBox.Show(this, "File tidak ada lagi di:\n" + f.Doc.Path, "Buka", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The call is not awaited, so the tab switch below does not wait for it to finish.
        BukaDocAsync(f.Doc);
        // The viewer stands in the FILE tab.
        _tabs.SelectedIndex = 0;
    }
}
