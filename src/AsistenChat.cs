/*
 * Provides a chat window for questions about the documents currently in scope, plus a local name
 * search that shows preview cards. Kirim snapshots the history and sends the question to
 * Asisten.AskAsync. Say appends the answer to the RichTextBox log, and then TandaiTautan and
 * TandaiSumber record clickable character ranges in _tautan, which the mouse handlers resolve
 * through TautanDi. Cari runs Asisten.CariSemua on a worker thread over the checked documents, and
 * TulisHasil splits the results into cards and overflow links. Rendered images pass through the
 * shared _render semaphore and are tracked so they can be disposed on rebuild or close. Toggle
 * keeps one open instance in the static _open.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ObriTro;

/// <summary>
/// One chat and search window per process, opened through Toggle; all UI state lives on the UI
/// thread, and worker threads only run search or lookup lambdas.
/// </summary>
public sealed class AsistenChat : Form
{
    private readonly RichTextBox _log;
    private readonly TextBox _in;
    private readonly Label _scopeLbl, _status;
    private readonly CheckBox _cloud, _top;
    private readonly Button _send, _stop;
    private readonly TextBox _cariQ;
    private readonly Button _cariBtn, _berkasBtn;
    private readonly FlowLayoutPanel _berkas;
    private readonly Label _akses;
    private readonly Button _akunBtn;
    /// <summary>
    /// Ids of documents checked in the file panel; Cari treats an empty set as every document in
    /// scope.
    /// </summary>
    private readonly HashSet<long> _dipilih = new();
    private Panel? _cariBar;
    private readonly TextBox _ringkas;
    private readonly FlowLayoutPanel _hasil;
    /// <summary>
    /// Enlarged page images passed to PreviewForm; they are kept here so they are disposed when
    /// this window closes.
    /// </summary>
    private readonly List<Image> _gambar = new();
    /// <summary>
    /// Card thumbnail images; they are disposed whenever the cards are rebuilt and when the window
    /// closes.
    /// </summary>
    private readonly List<Image> _kartu = new();
    /// <summary>
    /// The card currently highlighted by PilihKartu, or null after a rebuild.
    /// </summary>
    private Panel? _kartuAktif;
    /// <summary>
    /// Per document id, whether it has pages to render: the file exists and is not a CAD file;
    /// rebuilt on each search and read by AdaHalaman.
    /// </summary>
    private readonly Dictionary<long, bool> _pdf = new();
    /// <summary>
    /// Conversation so far as (role, text) pairs with roles "user" and "assistant"; Kirim sends a
    /// copy with each question.
    /// </summary>
    private readonly List<(string peran, string isi)> _hist = new();
    private readonly Func<IReadOnlyList<Db.DocRec>> _scope;
    /// <summary>
    /// Cancellation source for the question in flight; Kirim replaces it for each question, and
    /// both HENTIKAN and closing the window cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Clickable ranges in the log, stored as character offsets; searched in reverse so the latest
    /// added range wins where ranges overlap.
    /// </summary>
    private readonly List<Tautan> _tautan = new();
    /// <summary>
    /// Ticks once per second while a question runs, driving the elapsed-time status text.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    private int _detik;

    /// <summary>
    /// The scope delegate is evaluated again on every _scope() call, so the window follows
    /// documents that are opened or closed later.
    /// </summary>
    public AsistenChat(IWin32Window? owner, Func<IEnumerable<Db.DocRec>> scope)
    {
        _log = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.FromArgb(12, 16, 24),
            ForeColor = Color.FromArgb(225, 232, 244),
            BorderStyle = BorderStyle.None
        };
        _in = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Font = new Font("Segoe UI", 11f),
            BackColor = Color.FromArgb(20, 26, 38),
            ForeColor = Color.White
        };
        _scopeLbl = new Label { Dock = DockStyle.Top, Height = 40, ForeColor = Color.FromArgb(150, 190, 240), Font = new Font("Segoe UI", 8.5f), Padding = new Padding(8, 4, 8, 0) };
        _status = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.FromArgb(255, 210, 120), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Padding = new Padding(8, 4, 8, 0) };
        _cloud = new CheckBox { Text = "☁ isi berkas boleh ke cloud (sesi ini saja)", AutoSize = true, ForeColor = Color.FromArgb(200, 210, 225), Font = new Font("Segoe UI", 8.5f) };
        _top = new CheckBox { Text = "📌 selalu di depan", AutoSize = true, ForeColor = Color.FromArgb(200, 210, 225), Font = new Font("Segoe UI", 8.5f) };
        _send = new Button
        {
            Text = "KIRIM",
            Dock = DockStyle.Right,
            Width = 92,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(120, 255, 160),
            ForeColor = Color.Black,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _stop = new Button
        {
            Text = "HENTIKAN",
            Dock = DockStyle.Right,
            Width = 92,
            Visible = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(255, 120, 120),
            ForeColor = Color.Black,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        _cariQ = new TextBox
        {
            Width = 190,
            Height = 26,
            BackColor = Color.FromArgb(20, 26, 38),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f),
            BorderStyle = BorderStyle.FixedSingle
        };
        _cariBtn = new Button
        {
            Text = "🔎 CARI",
            Width = 78,
            Height = 26,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(255, 210, 120),
            ForeColor = Color.Black,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        _berkasBtn = new Button
        {
            Text = "📁 berkas ▾",
            Width = 96,
            Height = 26,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(42, 54, 78),
            ForeColor = Color.FromArgb(210, 224, 244),
            Font = new Font("Segoe UI", 8.5f)
        };
        _berkas = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 26,
            Visible = false,
            WrapContents = true,
            BackColor = Color.FromArgb(14, 18, 28),
            AutoScroll = true
        };
        _akses = new Label { AutoSize = false, Height = 26, Width = 210, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(255, 180, 120), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
        _akunBtn = new Button
        {
            Text = "🔑 MASUK",
            Width = 88,
            Height = 26,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(150, 210, 255),
            ForeColor = Color.Black,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        _ringkas = new TextBox
        {
            Dock = DockStyle.Top,
            Height = 64,
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            Visible = false,
            BackColor = Color.FromArgb(14, 18, 28),
            ForeColor = Color.FromArgb(160, 230, 160),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        _hasil = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 272,
            Visible = false,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.FromArgb(14, 18, 28)
        };
        // A null delegate or a null result becomes an empty sequence before Asisten.Scope turns it
        // into the list used everywhere else.
        _scope = () => Asisten.Scope(scope?.Invoke() ?? Enumerable.Empty<Db.DocRec>());
        Text = "ASISTEN SKEMA, BOARDVIEW DAN DATASHEET";
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(700, 400);
        Size = new Size(780, 680);
        BackColor = Color.FromArgb(10, 14, 22);
        // Places the window near the owner's right edge; a failure here only leaves the default
        // position.
        try
        {
            if (owner is Form f) Location = new Point(f.Right - Width - 24, f.Top + 60);
        }
        catch { }
        // Saved bounds override the default placement only if they parse and still overlap a
        // screen, see TryParseBounds.
        var boundsSimpan = Db.Get("asisten_bounds");
        if (boundsSimpan != "" && TryParseBounds(boundsSimpan, out var reco)) Bounds = reco;
        var panelCakupan = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.FromArgb(14, 18, 28) };
        panelCakupan.Controls.Add(_scopeLbl);
        var barOpsi = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 26, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.FromArgb(14, 18, 28) };
        barOpsi.Controls.Add(_cloud);
        barOpsi.Controls.Add(_top);
        panelCakupan.Controls.Add(barOpsi);
        // CARI SEMUA — baris terpisah dari input chat, ketik nama → 🔎
        var barCari = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = Color.FromArgb(14, 18, 28) };
        // Kept in a field so LetakAkses can right-align the account button and access label when
        // the bar resizes.
        _cariBar = barCari;
        _cariQ.Location = new Point(8, 4);
        _cariBtn.Location = new Point(202, 3);
        _berkasBtn.Location = new Point(284, 3);
        _akunBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _akses.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        barCari.Controls.Add(_cariQ);
        barCari.Controls.Add(_cariBtn);
        barCari.Controls.Add(_berkasBtn);
        barCari.Controls.Add(_akunBtn);
        barCari.Controls.Add(_akses);
        barCari.Resize += (_, _) => LetakAkses();
        _cariBtn.Click += (_, _) => Cari();
        // Enter starts a search; suppressing the key press stops the default beep.
        _cariQ.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Cari(); e.SuppressKeyPress = true; } };
        // Rebuilding the list each time the panel opens picks up scope changes while keeping the
        // previous selection.
        _berkasBtn.Click += (_, _) =>
        {
            _berkas.Visible = !_berkas.Visible;
            _berkasBtn.Text = _berkas.Visible ? "📁 berkas ▴" : "📁 berkas ▾";
            if (_berkas.Visible) BangunBerkas();
        };
        _akunBtn.Click += (_, _) => AiLogin.Buka(this);
        // The access event is static, so the handler is removed on close; otherwise the event
        // would keep a closed window alive and update it.
        AiAccess.Changed += OnAksesBerubah;
        FormClosed += (_, _) => AiAccess.Changed -= OnAksesBerubah;
        var bawah = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Color.FromArgb(10, 14, 22) };
        var tombolBaris = new Panel { Dock = DockStyle.Bottom, Height = 32 };
        tombolBaris.Controls.Add(_send);
        tombolBaris.Controls.Add(_stop);
        bawah.Controls.Add(_in);
        bawah.Controls.Add(tombolBaris);
        _top.CheckedChanged += (_, _) => TopMost = _top.Checked;
        // Status wording depends on whether cloud is allowed, but the counter itself is just
        // seconds since Kirim reset _detik.
        _tick.Tick += (_, _) =>
        {
            _detik++;
            _status.Text = _cloud.Checked
                ? $"menanya... {_detik} dtk (cloud dulu, max 90 dtk; baru 7b ±6 menit kalau cloud gagal) · HENTIKAN bisa ditekan"
                : $"menanya... {_detik / 60} m {_detik % 60} dtk dari ±6 menit (7b, CPU penuh) · HENTIKAN bisa ditekan";
        };
        _send.Click += (_, _) => Kirim();
        // Cancelling only signals the token; Kirim's finally block restores the buttons once
        // AskAsync returns or throws.
        _stop.Click += (_, _) => { try { _cts?.Cancel(); } catch { } };
        _log.MouseDown += (_, e) => KlikTautan(e);
        _log.MouseMove += (_, e) => _log.Cursor = TautanDi(e.Location) != null ? Cursors.Hand : Cursors.Default;
        // Enter sends the question; Shift+Enter falls through and inserts a newline in the
        // multiline box.
        _in.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.SuppressKeyPress = true;
                Kirim();
            }
        };
        // WinForms docks controls in reverse order of addition, so the panel added last takes the
        // very top edge, the bottom panels stack from the bottom, and _log, added first, fills
        // whatever space remains.
        Controls.Add(_log);
        Controls.Add(bawah);
        Controls.Add(_status);
        Controls.Add(_hasil);
        Controls.Add(_ringkas);
        Controls.Add(_berkas);
        Controls.Add(_cariBar);
        Controls.Add(panelCakupan);
        // Saves X,Y,width,height in the format TryParseBounds reads back.
        FormClosing += (_, _) => Db.Set("asisten_bounds", $"{Bounds.X},{Bounds.Y},{Width},{Height}");
        FormClosed += (_, _) =>
        {
            // Clears the singleton only if it still points here, so Toggle creates a fresh window
            // next time.
            if (ReferenceEquals(_open, this)) _open = null;
            // Pertanyaan yang masih berjalan dibatalkan; jawabannya tak punya jendela lagi.
            try { _cts?.Cancel(); } catch { }
            // Disposes every image this window rendered; the controls that showed them are being
            // destroyed with the form.
            foreach (var g in _gambar) { try { g.Dispose(); } catch { } }
            _gambar.Clear();
            foreach (var k in _kartu) { try { k.Dispose(); } catch { } }
            _kartu.Clear();
        };
        // Deferred to Shown so the labels and log are filled once the window exists and _cariBar
        // has its real width.
        Shown += (_, _) =>
        {
            TulisScope();
            BangunBerkas();
            OnAksesBerubah();
            Sapa();
        };
    }

    /// <summary>
    /// Parses "x,y,w,h" into a rectangle, raising width to at least 430 and height to at least 400;
    /// for example "100,50,300,900" gives (100,50,430,900). Anything other than four integers, or a
    /// box that misses every screen's working area, returns false.
    /// </summary>
    private static bool TryParseBounds(string s, out Rectangle r)
    {
        r = default;
        var parts = s.Split(',');
        if (parts.Length != 4
            || !int.TryParse(parts[0], out var x)
            || !int.TryParse(parts[1], out var y)
            || !int.TryParse(parts[2], out var w)
            || !int.TryParse(parts[3], out var h))
            return false;
        var box = new Rectangle(x, y, Math.Max(430, w), Math.Max(400, h));
        if (!Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(box))) return false;
        r = box;
        return true;
    }

    /// <summary>
    /// Shows the scope as "type name" pairs, or a hint to open files when the scope is empty.
    /// </summary>
    private void TulisScope()
    {
        var docs = _scope();
        _scopeLbl.Text = "CAKUPAN: " + (docs.Count == 0
            ? "kosong — buka skematik/datasheet/boardview dulu (combine 2-3 kolom supaya lintas berkas)"
            : string.Join("  ·  ", docs.Select(x => x.Type + " " + x.Name)));
    }

    /// <summary>
    /// Greeting text that explains questions, privacy, links, search and access; it is shown once
    /// when the window appears.
    /// </summary>
    private void Sapa()
    {
        Say("ASISTEN", Color.FromArgb(120, 255, 160),
            "Tanyakan isi berkas di cakupan: fungsi rangkaian, jalur (net), pin komponen, sumber tegangan, atau data IC dari datasheet.\n" +
            "Contoh: \"asal tegangan VIN di PQ27 dari mana?\" · \"jelaskan rail +3V_S5\" · \"U1 pin 8 fungsinya apa?\"\n" +
            "Privat: tanpa centang ☁ jawaban disusun dari data lokal (Ollama 7b/offline) — isi berkas tidak keluar PC.\n" +
            "Centang ☁ = boleh ke cloud (Groq/Gemini yang kuncinya tersimpan): jawaban ±10-30 detik, kalau cloud gagal atau macet 90 detik baru pindah ke 7b lokal.\n" +
            "Satu pertanyaan baru TANPA cloud butuh ±6 menit (7b di CPU ini terukur 7,4 tok/s); pertanyaan yang sama dibaca ulang dari cache.\n" +
            "TAUTAN: istilah biru bergaris (U12, PQ27, +1.1V_HWPG) dan entri 📎 sumber bisa DIKLIK — berkasnya terbuka di JENDELA SENDIRI, jendela utama tidak berubah. Beberapa jendela bisa dibuka bersamaan, satu per berkas.\n" +
            "🔎 SEARCH (baris di atas): ketik nama → 📁 berkas ▾ untuk memilih berkas yang dibuka → CARI. Jawabannya kalimat lebih dulu: berapa kemunculan nama persis itu dan di halaman mana saja, lalu di bawahnya kartu preview — ⤢ memperbesar halamannya (semua kemunculan dikotak merah), 🗗 membuka berkasnya di jendela sendiri. SEARCH murni baca pustaka lokal, jadi TETAP HIDUP walau AI belum diaktifkan.\n" +
            "🔑 AKSES: fitur AI (7b lokal, cloud, tab TANYA) terbuka hanya untuk email + HWID yang didaftarkan admin; status terlihat di kanan atas. Tanpa akses, pertanyaan dijawab dari data lokal mentah — bukan karangan model.");
    }

    /// <summary>
    /// Appends a bold speaker line and then the body, and returns the log offset where the body
    /// starts. For example, with 500 characters already in the log, "ASISTEN\n" adds 8, so it
    /// returns 508. TandaiTautan adds this offset to match positions inside the body.
    /// </summary>
    private int Say(string who, Color c, string text)
    {
        _log.SelectionStart = _log.TextLength;
        _log.SelectionLength = 0;
        _log.SelectionColor = c;
        _log.SelectionFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _log.AppendText(who + "\n");
        var mulai = _log.TextLength;
        _log.SelectionColor = Color.FromArgb(225, 232, 244);
        _log.SelectionFont = new Font("Segoe UI", 10f);
        _log.AppendText(text + "\n\n");
        _log.SelectionColor = c;
        _log.ScrollToCaret();
        return mulai;
    }

    /// <summary>
    /// Converts the mouse point to a character index and returns the link whose half-open range
    /// [Start, Start+Len) contains it, or null.
    /// </summary>
    private Tautan? TautanDi(Point p)
    {
        var i = _log.GetCharIndexFromPosition(p);
        return _tautan.LastOrDefault(x => i >= x.Start && i < x.Start + x.Len);
    }

    /// <summary>
    /// Only left clicks open links; the target opens in its own window through MainForm.Inst, and
    /// the status names the term, or the page when the term is empty.
    /// </summary>
    private void KlikTautan(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var t = TautanDi(e.Location);
        if (t == null) return;
        MainForm.Inst?.BukaTautan(t.DocId, t.Term, t.Page, t.Occ);
        _status.Text = "membuka " + (t.Term != "" ? t.Term : "halaman " + t.Page) + " di jendela sendiri · jendela utama tidak diubah";
    }

    /// <summary>
    /// Finds link-pattern matches in an answer body that starts at log offset mulai, resolves each
    /// one to a document and page off the UI thread, then underlines and registers the ones that
    /// resolved.
    /// </summary>
    private async Task TandaiTautan(int mulai, string body)
    {
        var docs = _scope();
        var cand = new List<(int idx, int len, string val)>();
        // Matching runs on the UI thread; only the per-term lookups go to the worker, because they
        // take the scope list captured above.
        foreach (Match m in Asisten.TautanPat.Matches(body))
            cand.Add((m.Index, m.Length, m.Value));
        if (cand.Count == 0) return;
        // The continuation after this await resumes on the UI thread, which is required for the
        // RichTextBox calls below.
        var temuan = await Task.Run(() =>
        {
            var list = new List<Tautan>();
            foreach (var c in cand)
            {
                var hit = Asisten.CariIstilah(c.val, docs);
                if (hit.HasValue)
                    list.Add(new Tautan(mulai + c.idx, c.len, hit.Value.Item1, c.val, hit.Value.Item2));
            }
            return list;
        });
        foreach (var t in temuan)
        {
            _log.Select(t.Start, t.Len);
            _log.SelectionColor = TautanWarna;
            _log.SelectionFont = new Font("Segoe UI", 10f, FontStyle.Underline);
            _tautan.Add(t);
        }
        // Moves the caret back to the end and resets the style so later appends do not inherit the
        // link colour or underline.
        _log.Select(_log.TextLength, 0);
        _log.SelectionColor = Color.FromArgb(225, 232, 244);
        _log.SelectionFont = new Font("Segoe UI", 10f);
    }

    /// <summary>
    /// Appends up to 8 distinct source links after an answer. Only hits with a page, or boardview
    /// hits whose snippet has more than one character, qualify, and duplicates by document, page
    /// and snippet collapse to the first one.
    /// </summary>
    private void TandaiSumber(IReadOnlyList<Hit> hits)
    {
        var sumber = hits
            .Where(h => h.Page > 0 || h.Type == "BOARDVIEW" && h.Snippet.Length > 1)
            .GroupBy(h => h.DocId + "|" + h.Page + "|" + h.Snippet)
            .Select(g => g.First())
            .Take(8)
            .ToList();

        void App(string s, Color warna, bool bold)
        {
            _log.SelectionStart = _log.TextLength;
            _log.SelectionLength = 0;
            _log.SelectionColor = warna;
            _log.SelectionFont = new Font("Segoe UI", 9.5f, bold ? FontStyle.Bold : FontStyle.Regular);
            _log.AppendText(s);
        }

        // With no qualifying hits nothing is written, not even the header.
        if (sumber.Count == 0) return;
        App("\n📎 sumber (klik untuk membuka di jendela sendiri): ", Color.FromArgb(150, 190, 240), true);
        foreach (var h in sumber)
        {
            var label = h.Type + " " + h.Doc + (h.Page > 0 ? " p." + h.Page : " · " + h.Snippet.Trim());
            // Labels longer than 54 characters become the first 53 plus an ellipsis, so the link
            // range stays exactly as long as the text written.
            if (label.Length > 54) label = label.Substring(0, 53) + "…";
            var start = _log.TextLength;
            App(label, TautanWarna, false);
            // Page sources open by page with an empty term; boardview sources have no page, so the
            // trimmed snippet becomes the search term.
            var term = h.Page > 0 ? "" : h.Snippet.Trim();
            _tautan.Add(new Tautan(start, label.Length, h.DocId, term, h.Page));
            App(",  ", Color.FromArgb(150, 190, 240), false);
        }
        _log.Select(_log.TextLength, 0);
        _log.SelectionColor = Color.FromArgb(225, 232, 244);
        _log.SelectionFont = new Font("Segoe UI", 10f);
    }

    /// <summary>
    /// Refreshes every access-dependent control after AiAccess changes: the label text and colour,
    /// the account button caption, the cloud checkbox and the status line.
    /// </summary>
    private void OnAksesBerubah()
    {
        var penuh = AiAccess.PenuhAktif;
        var sisa = AiAccess.SisaAkses();
        _akses.Text = penuh
            ? "AKSES PENUH · " + Ringkas(AiAccess.Email, 22) + (sisa == "" ? "" : " · " + sisa)
            : "AKSES UMUM · AI mati";
        _akses.ForeColor = penuh ? Color.FromArgb(120, 255, 160) : Color.FromArgb(255, 170, 120);
        _akunBtn.Text = AiAccess.Email == "" ? "🔑 MASUK" : "🔑 GANTI";
        _cloud.Enabled = AiAccess.Boleh("cloud");
        // Clears the cloud box when cloud is not allowed, so Kirim never passes true while the
        // option is disabled.
        if (!_cloud.Enabled) _cloud.Checked = false;
        _cloud.ForeColor = _cloud.Enabled ? Color.FromArgb(200, 210, 225) : Color.FromArgb(120, 130, 145);
        _status.Text = penuh
            ? "siap · AI aktif (" + AiAccess.Email + ")"
            : "AI belum aktif: " + AiAccess.Alasan + " · 🔎 SEARCH tetap jalan";
        LetakAkses();
    }

    /// <summary>
    /// Pins the account button 8px from the bar's right edge and the access label 10px to its left;
    /// this does nothing before the bar is assigned.
    /// </summary>
    private void LetakAkses()
    {
        if (_cariBar == null) return;
        _akunBtn.Location = new Point(_cariBar.Width - _akunBtn.Width - 8, 3);
        _akses.Location = new Point(_akunBtn.Left - _akses.Width - 10, 6);
    }

    /// <summary>
    /// Rebuilds the file checkboxes from the current scope. Previously checked ids stay checked,
    /// and if nothing was checked before, every document starts checked, including after the user
    /// unchecked them all. Documents that left the scope drop out of _dipilih.
    /// </summary>
    private void BangunBerkas()
    {
        var lama = _dipilih.ToHashSet();
        foreach (var c in _berkas.Controls.Cast<Control>().ToList()) c.Dispose();   // kotak lama dilepas, bukan hanya dikeluarkan
        _berkas.Controls.Clear();
        _dipilih.Clear();
        var docs = _scope();
        if (docs.Count == 0)
        {
            _berkas.Controls.Add(new Label
            {
                Text = "belum ada berkas terbuka — combine skematik + boardview + datasheet dulu",
                AutoSize = true,
                ForeColor = Color.FromArgb(180, 190, 205),
                Font = new Font("Segoe UI", 8.5f),
                Padding = new Padding(6, 5, 0, 0)
            });
            return;
        }
        foreach (var d in docs)
        {
            // A document is checked when there was no earlier selection or when it was selected
            // before.
            var pilih = lama.Count == 0 || lama.Contains(d.Id);
            var cb = new CheckBox
            {
                Text = IconType(d.Type) + " " + Ringkas(d.Name, 34),
                Tag = d.Id,
                AutoSize = true,
                Checked = pilih,
                ForeColor = Color.FromArgb(210, 224, 244),
                Font = new Font("Segoe UI", 8.5f),
                Padding = new Padding(6, 5, 6, 0)
            };
            // Keeps _dipilih in step with the box; the lambda captures this iteration's d, so each
            // box updates its own id.
            cb.CheckedChanged += (_, _) =>
            {
                if (cb.Checked) _dipilih.Add(d.Id);
                else _dipilih.Remove(d.Id);
            };
            _berkas.Controls.Add(cb);
            // Seeds _dipilih directly, because setting Checked in the initializer runs before the
            // handler is attached.
            if (pilih) _dipilih.Add(d.Id);
        }
    }

    private static string IconType(string t) => t switch
    {
        "SCHEMATIC" => "📐",
        "BOARDVIEW" => "🔧",
        "DATASHEET" => "📘",
        _ => "📄"
    };

    /// <summary>
    /// Null becomes empty; longer strings are cut to max-1 characters plus an ellipsis, so the
    /// result is never longer than max. For example, "ABCDEFG" with max 5 gives "ABCD…".
    /// </summary>
    private static string Ringkas(string s, int max = 40)
    {
        if (s == null) return "";
        return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
    }

    /// <summary>
    /// Search entry point for both the button and Enter; async void, so every failure is caught
    /// here and shown in the status line.
    /// </summary>
    private async void Cari()
    {
        // Enter di kotak CARI tidak memulai pencarian kedua selagi yang pertama berjalan.
        if (!_cariBtn.Enabled) return;
        var term = _cariQ.Text.Trim();
        if (term == "")
        {
            _status.Text = "tulis nama komponen / jalur / IC di kotak CARI dulu, lalu pilih berkasnya (📁)";
            return;
        }
        // An empty selection means every document in scope; otherwise only checked documents that
        // are still in scope are searched.
        var dipilih = _scope().Where(d => _dipilih.Count == 0 || _dipilih.Contains(d.Id)).ToList();
        if (dipilih.Count == 0)
        {
            _status.Text = "tidak ada berkas di cakupan — buka berkasnya lebih dulu";
            return;
        }
        // Disabling the button doubles as the re-entry guard checked at the top; the finally block
        // enables it again even on error.
        _cariBtn.Enabled = false;
        _status.Text = "mencari \"" + term + "\" di " + dipilih.Count + " berkas...";
        List<Asisten.Temuan> hasil;
        try
        {
            // Runs the search on a worker thread with a limit of 40, and TulisHasil then runs back
            // on the UI thread.
            hasil = await Task.Run(() => Asisten.CariSemua(term, dipilih, 40));
        }
        catch (Exception ex)
        {
            _status.Text = "SEARCH gagal: " + ex.Message;
            return;
        }
        finally
        {
            _cariBtn.Enabled = true;
        }
        TulisHasil(term, hasil, dipilih.Count);
    }

    /// <summary>
    /// Shows the first KartuMax results as cards and the summary above the log, then lists any
    /// remaining results as link lines in the log. For example, 30 results give 24 cards, a note
    /// that more exist, and 6 link lines.
    /// </summary>
    private void TulisHasil(string term, List<Asisten.Temuan> hasil, int nBerkas)
    {
        void App(string s, Color warna, bool bold)
        {
            _log.SelectionStart = _log.TextLength;
            _log.SelectionLength = 0;
            _log.SelectionColor = warna;
            _log.SelectionFont = new Font("Segoe UI", 9.5f, bold ? FontStyle.Bold : FontStyle.Regular);
            _log.AppendText(s);
        }

        var tampil = hasil.Take(KartuMax).ToList();
        BangunKartu(tampil, term);
        var sisa = hasil.Count - tampil.Count;
        _ringkas.Text = Asisten.Ringkasan(term, hasil, nBerkas)
            + (sisa > 0 ? "\n   (kartu " + tampil.Count + " pertama yang dipajang — sisanya ada di daftar di bawah)" : "")
            + (hasil.Count > 0 ? "\n   ⤢ = perbesar halaman · 🗗 = buka berkasnya di jendela sendiri" : "");
        TinggiRingkas();
        _ringkas.Visible = true;
        // Each result counts at least one occurrence even when its Hits is 0, so the total is
        // never less than the number of results.
        App("🔎 SEARCH \"" + term + "\" — " + hasil.Sum(x => Math.Max(1, x.Hits)) + " kemunculan, "
            + hasil.Select(x => x.DocId).Distinct().Count() + " berkas. Kartu preview di atas bilik ini.\n",
            hasil.Count > 0 ? Color.FromArgb(120, 255, 160) : Color.FromArgb(255, 190, 120), true);
        foreach (var t in hasil.Skip(KartuMax))
        {
            var label = IconType(t.Type) + " " + Ringkas(t.Doc, 30) + (AdaHalaman(t) ? " p." + t.Page : " · netlist") + " (" + Math.Max(1, t.Hits) + "×)";
            var start = _log.TextLength;
            App("    " + label, TautanWarna, false);
            // The link starts 4 characters after the line start, skipping the indentation, so only
            // the label is clickable.
            _tautan.Add(new Tautan(start + 4, label.Length, t.DocId, term, t.Page, t.Occ));
            App("\n", Color.FromArgb(195, 205, 220), false);
        }
        _log.Select(_log.TextLength, 0);
        _log.SelectionColor = Color.FromArgb(225, 232, 244);
        _log.SelectionFont = new Font("Segoe UI", 10f);
        _log.ScrollToCaret();
        _status.Text = "SEARCH \"" + term + "\" · " + hasil.Sum(x => Math.Max(1, x.Hits)) + " kemunculan (nama persis) — pakai tombol kartu untuk membuka";
    }

    /// <summary>
    /// Sizes the summary box at 20px per line plus 14, clamped to 44–150; 3 lines give 74, and 1
    /// line gives 34, raised to 44.
    /// </summary>
    private void TinggiRingkas()
    {
        var baris = _ringkas.Text.Split('\n').Length;
        _ringkas.Height = Math.Clamp(baris * 20 + 14, 44, 150);
    }

    /// <summary>
    /// Replaces all cards: it disposes the old panels and their images, resets the highlight, and
    /// works out per document whether pages can be rendered before any card is built, because Kartu
    /// reads that through AdaHalaman.
    /// </summary>
    private void BangunKartu(List<Asisten.Temuan> tampil, string term)
    {
        _hasil.SuspendLayout();
        foreach (var c in _hasil.Controls.Cast<Control>().ToList()) c.Dispose();
        _hasil.Controls.Clear();
        foreach (var k in _kartu) { try { k.Dispose(); } catch { } }
        _kartu.Clear();
        _kartuAktif = null;
        _pdf.Clear();
        foreach (var t in tampil)
        {
            // Each document is checked once, however many results share it.
            if (_pdf.ContainsKey(t.DocId)) continue;
            var d = Db.GetDoc(t.DocId);
            _pdf[t.DocId] = d != null && File.Exists(d.Path) && !ZENTATIA_MANAGEMENT.Forms.BoardViewerLauncher.IsCadFile(d.Path);
        }
        foreach (var t in tampil.Take(KartuMax))
            _hasil.Controls.Add(Kartu(t, term));
        _hasil.Visible = tampil.Count > 0;
        _hasil.ResumeLayout();
    }

    /// <summary>
    /// True only for a positive page in a document flagged as renderable; a document missing from
    /// _pdf counts as not renderable.
    /// </summary>
    private bool AdaHalaman(Asisten.Temuan t) =>
        t.Page > 0 && _pdf.TryGetValue(t.DocId, out var pdf) && pdf;

    /// <summary>
    /// Builds one result card. Page results get a thumbnail rendered in the background plus enlarge
    /// and open buttons; netlist or boardview results get a text panel and only an open button.
    /// </summary>
    private Panel Kartu(Asisten.Temuan t, string term)
    {
        var halaman = AdaHalaman(t);
        var judul = IconType(t.Type) + " " + term + " · " + Ringkas(t.Doc, 26)
            + (halaman ? " p." + t.Page : " · netlist")
            + " · " + Math.Max(1, t.Hits) + "×";
        var p = new Panel { Width = 292, Height = 244, Margin = new Padding(6), BackColor = Color.FromArgb(22, 30, 46) };
        var lblJudul = new Label { Dock = DockStyle.Top, Height = 40, Text = judul, ForeColor = Color.FromArgb(160, 230, 160), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Padding = new Padding(6, 4, 4, 0) };
        var lblInfo = new Label { Dock = DockStyle.Bottom, Height = 34, Text = Ringkas(t.Info, 78), ForeColor = Color.FromArgb(195, 205, 220), Font = new Font("Segoe UI", 8f), Padding = new Padding(6, 2, 4, 0) };
        var pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(10, 14, 22) };
        var barisTombol = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Color.FromArgb(22, 30, 46) };
        var bBesar = new Button
        {
            Text = "⤢ PERBESAR",
            Dock = DockStyle.Left,
            Width = 140,
            Height = 24,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(42, 54, 78),
            ForeColor = Color.FromArgb(210, 224, 244),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold)
        };
        var bBuka = new Button
        {
            Text = "🗗 BUKA JENDELA",
            Dock = DockStyle.Right,
            Width = 142,
            Height = 24,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(120, 255, 160),
            ForeColor = Color.Black,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold)
        };
        foreach (var b in new[] { bBesar, bBuka }) b.FlatAppearance.BorderSize = 0;
        bBesar.Click += (_, _) =>
        {
            PilihKartu(p);
            _ = Perbesar(t, term, judul);
        };
        bBuka.Click += (_, _) =>
        {
            PilihKartu(p);
            MainForm.Inst?.BukaTautan(t.DocId, term, t.Page, t.Occ);
            _status.Text = "membuka " + Ringkas(t.Doc, 30) + (halaman ? " halaman " + t.Page : " di Board Viewer") + " di jendela sendiri";
        };
        barisTombol.Controls.Add(bBesar);
        barisTombol.Controls.Add(bBuka);
        // The Fill picture box is added before the edge-docked children so that it is laid out
        // last and takes the space left between them.
        p.Controls.Add(pic);
        p.Controls.Add(lblInfo);
        p.Controls.Add(barisTombol);
        p.Controls.Add(lblJudul);
        // Double-click on the picture, title or info enlarges the page; a single click only
        // highlights the card.
        EventHandler besar = (_, _) =>
        {
            PilihKartu(p);
            _ = Perbesar(t, term, judul);
        };
        foreach (var c in new Control[] { pic, lblJudul, lblInfo })
        {
            c.Cursor = Cursors.Hand;
            c.Click += (_, _) => PilihKartu(p);
            c.DoubleClick += besar;
        }
        if (!halaman)
        {
            bBesar.Visible = false;
            bBuka.Text = "🗗 BUKA BOARD VIEWER";
            var net = new Label
            {
                Dock = DockStyle.Fill,
                Text = IconType(t.Type) + " " + Ringkas(t.Doc, 24)
                    + (t.Page <= 0 ? " · netlist" : " · baris " + t.Page)
                    + "\r\n" + Ringkas(t.Info, 150),
                ForeColor = Color.FromArgb(150, 190, 240),
                Font = new Font("Segoe UI", 8.5f),
                BackColor = Color.FromArgb(10, 14, 22),
                Padding = new Padding(6)
            };
            // The unused picture box is disposed, and SetChildIndex(0) moves the text label to the
            // front so it fills the space between the docked edges.
            p.Controls.Remove(pic);
            pic.Dispose();
            p.Controls.Add(net);
            p.Controls.SetChildIndex(net, 0);
            net.Cursor = Cursors.Hand;
            net.Click += (_, _) => PilihKartu(p);
            // Double-clicking the text panel acts like the open button, since there is no page to
            // enlarge.
            net.DoubleClick += (_, _) => bBuka.PerformClick();
        }
        else
        {
            // Fire-and-forget: the card appears at once and its thumbnail fills in when rendering
            // finishes.
            _ = GambarKartuAsync(p, pic, t, term);
        }
        return p;
    }

    /// <summary>
    /// Restores the previous card's colour and highlights p; clicking the same card again only
    /// reapplies the highlight.
    /// </summary>
    private void PilihKartu(Panel p)
    {
        if (_kartuAktif != null && _kartuAktif != p) _kartuAktif.BackColor = Color.FromArgb(22, 30, 46);
        _kartuAktif = p;
        p.BackColor = Color.FromArgb(44, 66, 104);
    }

    /// <summary>
    /// Renders a thumbnail for a card while holding one of the shared render slots. It first tries
    /// a crop around the term and falls back to the whole page; failures or a card disposed in the
    /// meantime discard the image.
    /// </summary>
    private async Task GambarKartuAsync(Panel p, PictureBox pic, Asisten.Temuan t, string term)
    {
        Image? img = null;
        try
        {
            await _render.WaitAsync();
            try
            {
                // Checked after waiting for a slot, because a newer search may have disposed this
                // card while it waited.
                if (p.IsDisposed) return;
                var d = Db.GetDoc(t.DocId);
                if (d == null || !File.Exists(d.Path)) return;
                img = await PdfRegion.CropAroundAsync(d.Path, t.Page, term, 1200, 600, 340);
                if (img == null) img = await PdfRegion.RenderPageAsync(d.Path, t.Page, 600);
            }
            finally
            {
                _render.Release();
            }
        }
        catch
        {
            img?.Dispose();
            return;
        }
        // Continuations resume on the UI thread, so the card can be checked and given its image
        // directly; the image is tracked in _kartu for disposal.
        if (img == null || p.IsDisposed || pic.IsDisposed)
        {
            img?.Dispose();
            return;
        }
        _kartu.Add(img);
        pic.Image = img;
    }

    /// <summary>
    /// Opens a large preview of the result's page in a PreviewForm owned by this window. Results
    /// without a renderable page open in the external viewer instead.
    /// </summary>
    private async Task Perbesar(Asisten.Temuan t, string term, string judul)
    {
        if (!AdaHalaman(t))
        {
            _status.Text = "boardview tidak punya halaman raster — dibuka di jendela Board Viewer sendiri";
            MainForm.Inst?.BukaTautan(t.DocId, term, t.Page, t.Occ);
            return;
        }
        var d = Db.GetDoc(t.DocId);
        if (d == null || !File.Exists(d.Path))
        {
            _status.Text = "berkas tidak ditemukan: " + t.Doc;
            return;
        }
        _status.Text = "merender halaman " + t.Page + " ...";
        Image? img = null;
        try
        {
            await _render.WaitAsync();
            try
            {
                // Occ is passed reduced by one, so the default -1 becomes -2.
                img = await MainForm.PreviewHalaman(d.Path, t.Page, term, t.Occ - 1, 1800);
            }
            finally
            {
                _render.Release();
            }
        }
        catch { }
        finally
        {
            // Clears the status only if it still shows the rendering message, so a newer message
            // from elsewhere is not erased.
            if (_status.Text.StartsWith("merender")) _status.Text = "";
        }
        if (img == null)
        {
            _status.Text = "halaman " + t.Page + " tidak bisa dirender";
            return;
        }
        _gambar.Add(img);
        // The PreviewForm callback reopens the same document, term, page and occurrence through
        // MainForm.Inst.
        new PreviewForm(judul, d.Path, t.Page, term, img, () => MainForm.Inst?.BukaTautan(t.DocId, term, t.Page, t.Occ)).Show(this);
    }

    /// <summary>
    /// Sends one question and shows the answer. Disabling KIRIM guards against a second question
    /// while one is running, and the finally block restores the buttons and focus whether the call
    /// succeeds, fails or is cancelled.
    /// </summary>
    private async void Kirim()
    {
        var q = _in.Text.Trim();
        if (q == "" || !_send.Enabled) return;
        var docs = _scope();
        // History is copied before the current question is added, so AskAsync receives earlier
        // turns only, with q passed separately.
        var hist = _hist.ToList();
        _in.Clear();
        Say("ANDA", Color.FromArgb(150, 190, 240), q);
        _hist.Add(("user", q));
        _send.Enabled = false;
        _stop.Visible = true;
        _detik = 0;
        _tick.Start();
        _status.Text = "menanya... 0 m 0 dtk dari ±6 menit (7b, CPU penuh) · " + (_cloud.Checked ? "boleh cloud" : "Privat: tanpa cloud");
        _cts = new CancellationTokenSource();
        try
        {
            var r = await Asisten.AskAsync(q, docs, hist, _cloud.Checked, _cts.Token);
            // Jendela ditutup selagi menunggu (pertanyaannya dibatalkan saat tutup): log sudah dilepas.
            if (IsDisposed) return;
            // An empty answer means no stage succeeded, and each note is listed on its own line
            // instead.
            if (r.Answer == "")
            {
                Say("ASISTEN", Color.FromArgb(255, 140, 140), "Tidak ada tahap yang berhasil:\n- " + string.Join("\n- ", r.Notes));
                _status.Text = "gagal — lihat catatan di atas";
                return;
            }
            var sb = new StringBuilder(r.Answer);
            sb.Append("\n\n— dijawab oleh: " + r.Via);
            foreach (var n in r.Notes) sb.AppendLine("\n⚠ " + n);
            if (r.Cached) sb.AppendLine("\n↻ teks ini bacaan ulang dari cache, bukan jawaban baru.");
            var teks = sb.ToString();
            // Say returns where the body begins, so TandaiTautan can map regex positions in teks
            // to log offsets.
            var mulai = Say("ASISTEN", Color.FromArgb(120, 255, 160), teks);
            await TandaiTautan(mulai, teks);
            TandaiSumber(r.Hits);
            // Only the bare answer goes into history, not the appended via line, warnings or cache
            // note.
            _hist.Add(("assistant", r.Answer));
            _status.Text = "dijawab oleh " + r.Via;
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            Say("ASISTEN", Color.FromArgb(255, 140, 140), "ERROR: " + ex.Message);
            _status.Text = "berhenti karena galat";
        }
        finally
        {
            _tick.Stop();
            _send.Enabled = true;
            _stop.Visible = false;
            _in.Focus();
        }
    }

    /// <summary>
    /// Upper bound on cards built per search; further results appear as link lines in the log.
    /// </summary>
    private const int KartuMax = 24;                 // kartu preview yang dipajang
    /// <summary>
    /// Static, so the limit of two heavy renders at a time is shared by thumbnails and enlargements
    /// across windows.
    /// </summary>
    private static readonly SemaphoreSlim _render = new(2); // batas render berat bersamaan
    private static readonly Color TautanWarna = Color.FromArgb(120, 200, 255);

    /// <summary>
    /// Link target: Start and Len are a character range in the log, and an empty Term means open by
    /// Page alone.
    /// </summary>
    private sealed record Tautan(int Start, int Len, long DocId, string Term, int Page, int Occ = -1);

    /// <summary>
    /// Shows the single chat window: an open one is restored if minimized and brought forward,
    /// otherwise a new one is created and shown owned by owner when it is a Form.
    /// </summary>
    public static void Toggle(IWin32Window? owner, Func<IEnumerable<Db.DocRec>> scope)
    {
        if (_open != null && !_open.IsDisposed)
        {
            if (_open.WindowState == FormWindowState.Minimized) _open.WindowState = FormWindowState.Normal;
            _open.BringToFront();
            _open.Activate();
            return;
        }
        _open = new AsistenChat(owner, scope);
        _open.Show(owner as Form);
    }

    /// <summary>
    /// Cleared by the instance's FormClosed handler; Toggle also treats a disposed instance as
    /// absent.
    /// </summary>
    private static AsistenChat? _open;
}
