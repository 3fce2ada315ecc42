/*
 * Shows one PDF page as a bitmap rendered 2000 pixels wide, drawn at a zoom and offset that map
 * image pixels to screen pixels. LoadPdfAsync reads the page count. TampilkanAsync then takes the
 * page from a small cache of render tasks, swaps it in on the UI thread and preloads the next
 * page. A generation counter, raised by each load and by Dispose, makes late results drop out. A
 * term from FocusTerm waits with its page and is marked once that page is shown. A right-drag area
 * passes its words to OnRegionAsk, from the text layer or from OCR when there is none.
 */
using System.Drawing.Drawing2D;

namespace ObriTro;

/// <summary>
/// Penampil PDF satu halaman: drag kiri = geser, roda = zoom di sekitar mouse, drag kanan = seleksi
/// area → teksnya lewat OnRegionAsk, klik kanan = menu (Salin + item pemilik). Halaman dirender
/// PdfRegion.RenderPageAsync dan digambar sendiri di OnPaint, supaya event mouse sampai ke control ini.
/// </summary>
public sealed class PdfView : Control
{
    /// <summary>
    /// RenderW is the pixel width every page is rendered at; CacheMax is the number of page renders
    /// Render keeps before it drops the oldest.
    /// </summary>
    const int RenderW = 2000, CacheMax = 5;
    string? _berkas;
    int _jml, _hal = 1, _gen;                        // _gen naik tiap muat berkas: render lama dibuang
    Bitmap? _gbr; int _gbrHal;                       // gambar yang tampil dan halamannya
    /// <summary>
    /// Maps each page number to its render task, so repeated requests share one render; _urut keeps
    /// the pages in the order they were added, oldest first, for eviction.
    /// </summary>
    readonly Dictionary<int, Task<Bitmap?>> _cache = new(); readonly List<int> _urut = new();
    /// <summary>
    /// _z is screen pixels per image pixel and _off is the screen position of the image's top-left
    /// corner; _pas makes new pages and resizes refit the whole page.
    /// </summary>
    float _z = 1; PointF _off; bool _pas = true;     // skala layar/gambar, posisi gambar, ikut muat halaman
    /// <summary>
    /// _istilahHal ties the pending term to a page; it becomes 0 once the term is applied, so the
    /// term is not applied twice.
    /// </summary>
    string? _istilah; int _occ = -1, _istilahHal; bool _jaga;   // istilah yang menunggu halamannya
    readonly List<RectangleF> _tanda = new(); int _tandaSel = -1;   // kotak istilah (px gambar)
    Point _tekan, _akhir; bool _geser, _seleksi; Rectangle _pita;
    RectangleF? _area; string _pilihan = "";          // seleksi terakhir (px gambar) dan teksnya

    public PdfView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Color.FromArgb(10, 14, 22); TabStop = true;
    }

    public int Page => _hal;
    public int CurPage => _hal;
    public int PageCount => _jml;
    public int TotalCount => _jml;
    bool _hand;
    /// <summary>Mode tangan (jendela penuh): kursor tangan, halaman "dipegang" dan digeser dengan drag kiri.</summary>
    public bool HandMode { get => _hand; set { _hand = value; Cursor = value ? Cursors.Hand : Cursors.Default; } }
    public event Action<string>? OnStatus;
    public event Action<string>? OnRegionAsk;
    public Action<ContextMenuStrip>? OnBuildMenu;

    // Lanjutan async bisa jalan di luar thread UI: ubah tampilan lewat thread UI.
    void Ui(Action a) { if (IsHandleCreated && InvokeRequired) BeginInvoke(a); else a(); }
    void Status(string m) => Ui(() => OnStatus?.Invoke(m));

    public async Task LoadPdfAsync(string path, int page)
    {
        // Raising _gen makes a render still pending for the previous file discard its result in
        // TampilkanAsync.
        int gen = ++_gen; _berkas = path; _jml = 0; _hal = Math.Max(1, page); _pas = true;
        // The shown bitmap and every finished cached render are disposed, and the old file's marks
        // and selection are dropped.
        var lama = _gbr; _gbr = null; BuangCache(); lama?.Dispose(); _gbrHal = 0; _tanda.Clear(); _area = null; Invalidate();
        Status("Memuat " + Path.GetFileName(path) + " …");
        int n = 0;
        // Any failure to open the file or count its pages leaves n at 0, which is reported below
        // as a failed open.
        try { n = (int)(await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path))).PageCount; }
        catch { }
        if (gen != _gen) return;
        if (n == 0) { Status("Gagal membuka " + Path.GetFileName(path)); return; }
        // Halaman/istilah yang diminta selama memuat (GoToPage, FocusTerm) dipakai sekarang.
        _jml = n; _hal = Math.Min(_hal, n);
        // Clamped together with the page so a term asked for during loading still matches: a
        // request for page 12 of a 9-page file becomes page 9 for both.
        _istilahHal = Math.Min(_istilahHal, n);
        await TampilkanAsync();
    }

    public void GoToPage(int page)
    {
        // During loading only the page is stored, and LoadPdfAsync clamps it later; otherwise page
        // 0 becomes 1 and page 20 of 9 becomes 9.
        _hal = _jml > 0 ? Math.Clamp(page, 1, _jml) : Math.Max(1, page);
        if (_jml > 0) _ = TampilkanAsync();
    }
    public void SetPage(int index) => GoToPage(index + 1);
    public void PreloadPage(int page) { if (_berkas != null && _jml > 0 && page >= 1 && page <= _jml) _ = Render(page); }
    public void FitPage() { _pas = true; Pas(); Invalidate(); }

    /// <summary>
    /// Tandai istilah di halaman yang tampil; kemunculan ke-occ (0-based, urutan ShowMatchPicker) diberi bingkai
    /// dan dibawa ke layar, -1 = yang pertama. protect = true: zoom sekarang dijaga (cuma digeser bila tak terlihat);
    /// false: zoom diperbesar sampai istilahnya terbaca. Diminta sebelum halamannya siap → dipakai saat siap.
    /// </summary>
    public void FocusTerm(string term, int occ = -1, bool protect = false)
    {
        if (string.IsNullOrWhiteSpace(term)) return;
        _istilah = term.Trim(); _occ = occ; _jaga = protect; _istilahHal = _hal;
        // If the page is not shown yet, TampilkanAsync applies the term when that page arrives;
        // turning to another page first leaves it unapplied.
        if (_gbr != null && _gbrHal == _hal) TerapkanIstilah();
    }

    async Task TampilkanAsync()
    {
        int hal = _hal, gen = _gen;
        var bmp = await Render(hal);
        Ui(() =>
        {
            if (gen != _gen || hal != _hal) return;           // sudah diminta halaman lain
            if (bmp == null) { Status("Gagal merender hal " + hal); return; }
            // The same cached bitmap is already on screen, as when the current page is asked for
            // again, so marks and view stay.
            if (ReferenceEquals(bmp, _gbr)) return;
            _gbr = bmp; _gbrHal = hal; _tanda.Clear(); _tandaSel = -1; _area = null;
            if (_pas) Pas(); else Batasi();
            Status($"Hal {hal} / {_jml}");
            if (_istilah != null && _istilahHal == hal) TerapkanIstilah();
            Invalidate();
            if (hal < _jml) PreloadPage(hal + 1);
        });
    }

    Task<Bitmap?> Render(int hal)
    {
        lock (_cache)
        {
            if (_cache.TryGetValue(hal, out var t)) return t;
            t = PdfRegion.RenderPageAsync(_berkas!, hal, RenderW);
            // Eviction goes oldest first and stops at CacheMax entries: with pages 1 to 5 cached,
            // page 5 shown and page 6 requested, page 1 is removed.
            _cache[hal] = t; _urut.Add(hal);
            // Cache kecil: buang yang tertua, kecuali halaman yang tampil/diminta.
            foreach (var k in _urut.Where(k => k != hal && k != _hal && k != _gbrHal).ToList())
            {
                if (_cache.Count <= CacheMax) break;
                var lama = _cache[k]; _cache.Remove(k); _urut.Remove(k);
                if (lama.IsCompleted && !ReferenceEquals(lama.Result, _gbr)) lama.Result?.Dispose();
            }
            return t;
        }
    }
    void BuangCache()
    {
        lock (_cache)
        {
            foreach (var t in _cache.Values) if (t.IsCompleted && !ReferenceEquals(t.Result, _gbr)) t.Result?.Dispose();
            _cache.Clear(); _urut.Clear();
        }
    }

    // ---- skala & posisi ----
    float SkalaPas => _gbr == null ? 1 : Math.Min(ClientSize.Width / (float)_gbr.Width, ClientSize.Height / (float)_gbr.Height);
    void Pas()
    {
        // SkalaPas is the smaller of the width and height ratios, so a 2000x2828 page in an
        // 800x600 client gives min(0.4, 0.212) = 0.212.
        if (_gbr == null || ClientSize.Width < 2 || ClientSize.Height < 2) return;
        _z = SkalaPas; Batasi();
    }
    // Gambar lebih kecil dari layar → di tengah; lebih besar → tepinya tak boleh masuk ke dalam layar.
    void Batasi()
    {
        if (_gbr == null) return;
        float w = _gbr.Width * _z, h = _gbr.Height * _z;
        // For a client 800 wide, an image 1200 wide on screen gets X in [-400, 0]; an image 600
        // wide gets X = 100.
        _off.X = w <= ClientSize.Width ? (ClientSize.Width - w) / 2 : (float)Math.Clamp(_off.X, ClientSize.Width - w, 0);
        _off.Y = h <= ClientSize.Height ? (ClientSize.Height - h) / 2 : (float)Math.Clamp(_off.Y, ClientSize.Height - h, 0);
    }
    void ZoomDi(float z, PointF p)
    {
        if (_gbr == null) return;
        // Zoom stays between half of the smaller of the fit scale and 1, and 6; with a fit scale
        // of 0.212 the lower bound is 0.106.
        z = (float)Math.Clamp(z, Math.Min(SkalaPas, 1) * 0.5f, 6f);
        // Titik gambar di bawah p tetap di bawah p.
        _off = new PointF(p.X - (p.X - _off.X) * z / _z, p.Y - (p.Y - _off.Y) * z / _z);
        // Example: p.X 400, _off.X 100 and zoom going from 0.2 to 0.24 give _off.X 40, and image x
        // 1500 stays under the mouse before and after.
        _z = z; _pas = false; Batasi(); Invalidate();
    }
    RectangleF KeLayar(RectangleF r) => new(_off.X + r.X * _z, _off.Y + r.Y * _z, r.Width * _z, r.Height * _z);
    RectangleF KeGambar(Rectangle r) => new((r.X - _off.X) / _z, (r.Y - _off.Y) / _z, r.Width / _z, r.Height / _z);

    protected override void OnResize(EventArgs e) { base.OnResize(e); if (_pas) Pas(); else Batasi(); }

    // ---- istilah ----
    void TerapkanIstilah()
    {
        var bmp = _gbr!; var term = _istilah!; _istilahHal = 0; _tanda.Clear(); _tandaSel = -1;
        var kata = PdfTextMap.Words(_berkas!, _gbrHal, bmp.Width, bmp.Height);
        // Kemunculan dihitung seperti ShowMatchPicker: kata persis (tanpa beda huruf besar), beda posisi
        // (koordinat halaman 0..1 dibulatkan 2 desimal).
        var satu = PdfTextMap.Words(_berkas!, _gbrHal, 1, 1); var sudah = new HashSet<string>();
        // The two word lists are read by the same index, one in image pixels and one in page
        // fractions; a word repeated at the same rounded position counts once.
        for (int i = 0; i < kata.Count && i < satu.Count; i++)
            if (string.Equals(kata[i].text, term, StringComparison.OrdinalIgnoreCase)
                && sudah.Add(Math.Round(satu[i].r.X, 2) + "," + Math.Round(satu[i].r.Y, 2))) _tanda.Add(kata[i].r);
        // An occ outside the exact matches falls back to marking all matches and selecting the
        // first.
        if (_occ >= 0 && _occ < _tanda.Count) _tandaSel = _occ;
        else
        {
            // Semua kemunculan: bila tak ada yang persis, kata yang memuatnya, lalu pencarian huruf demi huruf.
            if (_tanda.Count == 0) _tanda.AddRange(kata.Where(k => k.text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).Select(k => k.r));
            if (_tanda.Count == 0 && PdfTextMap.FindTerm(_berkas!, _gbrHal, term, bmp.Width, bmp.Height) is RectangleF f) _tanda.Add(f);
            if (_tanda.Count > 0) _tandaSel = 0;
        }
        if (_tandaSel < 0) { Status($"\"{term}\" tidak ada di hal {_gbrHal}"); Invalidate(); return; }
        var r = _tanda[_tandaSel];
        // Zoom grows until the box is 16 screen pixels tall, at most 4x, and never shrinks: a box
        // 8 pixels tall at zoom 0.3 gives zoom 2, and a box 2 pixels tall is capped at 4.
        if (!_jaga) { float z = Math.Max(_z, Math.Min(4f, 16f / Math.Max(1, r.Height))); if (z > _z) { _z = z; _pas = false; } }
        var s = KeLayar(r);
        // With protect, the view moves only when the box is not wholly visible; the box is then
        // centred, and Batasi may pull it off centre near the image edges.
        if (!_jaga || !ClientRectangle.Contains(Rectangle.Round(s)))
        {
            _off.X += ClientSize.Width / 2f - (s.X + s.Width / 2); _off.Y += ClientSize.Height / 2f - (s.Y + s.Height / 2);
            _pas = false; Batasi();
        }
        Status($"\"{term}\" di hal {_gbrHal}" + (_tanda.Count > 1 ? $" ({_tandaSel + 1} dari {_tanda.Count})" : ""));
        Invalidate();
    }

    // ---- mouse & keyboard ----
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (CanFocus) Focus();
        _tekan = _akhir = e.Location;
        if (e.Button == MouseButtons.Left) { _geser = true; if (!_hand) Cursor = Cursors.SizeAll; }
        else if (e.Button == MouseButtons.Right) { _seleksi = true; _pita = Rectangle.Empty; }
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_geser && _gbr != null)
        {
            _off.X += e.X - _akhir.X; _off.Y += e.Y - _akhir.Y; _akhir = e.Location;
            _pas = false; Batasi(); Invalidate();
        }
        else if (_seleksi)
        {
            _pita = Rectangle.FromLTRB(Math.Min(_tekan.X, e.X), Math.Min(_tekan.Y, e.Y), Math.Max(_tekan.X, e.X), Math.Max(_tekan.Y, e.Y));
            Invalidate();
        }
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_geser) { _geser = false; if (!_hand) Cursor = Cursors.Default; }
        if (!_seleksi) return;
        _seleksi = false; var pita = _pita; _pita = Rectangle.Empty; Invalidate();
        // Only a band under 5 pixels in both width and height counts as a click, so a 3 by 40 band
        // is still a selection.
        if (pita.Width < 5 && pita.Height < 5) { Menu(e.Location); return; }   // klik kanan biasa
        _ = SeleksiAsync(pita);
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        ZoomDi(_z * (e.Delta > 0 ? 1.2f : 1 / 1.2f), e.Location);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Control && e.KeyCode == Keys.C) { Salin(); e.Handled = true; }
    }

    void Menu(Point p)
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Salin", null, (_, _) => Salin()).Enabled = _pilihan != "";
        OnBuildMenu?.Invoke(m);
        m.Show(this, p);
    }
    void Salin()
    {
        if (_pilihan == "") return;
        try { Clipboard.SetText(_pilihan); Status("Disalin: " + _pilihan); } catch { Status("Gagal menyalin"); }
    }

    // Kata dalam area (pusatnya di dalam), urut baca: baris dari atas, dalam baris dari kiri. Halaman tanpa
    // lapisan teks → OCR potongan area.
    async Task SeleksiAsync(Rectangle pita)
    {
        if (_gbr == null || _berkas == null) return;
        var bmp = _gbr; int hal = _gbrHal;
        var r = KeGambar(pita); r.Intersect(new RectangleF(0, 0, bmp.Width, bmp.Height));
        if (r.Width < 2 || r.Height < 2) return;
        _area = r; Invalidate();
        var kata = PdfTextMap.Words(_berkas, hal, bmp.Width, bmp.Height);
        string teks;
        if (kata.Count > 0)
        {
            // A word belongs to the area when its centre lies inside; the words are then sorted by
            // vertical centre.
            var isi = kata.Where(k => r.Contains(k.r.X + k.r.Width / 2, k.r.Y + k.r.Height / 2))
                          .OrderBy(k => k.r.Y + k.r.Height / 2).ToList();
            var baris = new List<List<(string text, RectangleF r)>>();
            foreach (var k in isi)
            {
                var b = baris.LastOrDefault();
                // A word joins the current line when its centre is within half the taller height
                // of the line's first word: centre 100 with height 20, then centre 108 with height
                // 18, gives 8 < 10, so the same line; centre 112 starts a new line.
                if (b != null && Math.Abs(k.r.Y + k.r.Height / 2 - (b[0].r.Y + b[0].r.Height / 2)) < Math.Max(k.r.Height, b[0].r.Height) / 2) b.Add(k);
                else baris.Add(new() { k });
            }
            teks = string.Join(" ", baris.SelectMany(b => b.OrderBy(k => k.r.X)).Select(k => k.text));
        }
        else
        {
            Status("OCR area …");
            // Without a text layer the area is cropped and OCR'd; the rectangle is clipped again
            // because rounding can push it past the image.
            using var pot = bmp.Clone(Rectangle.Intersect(Rectangle.Round(r), new Rectangle(0, 0, bmp.Width, bmp.Height)), bmp.PixelFormat);
            teks = string.Join(" ", (await OcrView.OcrBitmapAsync(pot)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
        Ui(() =>
        {
            if (teks == "") { Status("Tak ada teks di area itu"); return; }
            _pilihan = teks;
            Status("Seleksi: " + (teks.Length > 80 ? teks.Substring(0, 80) + "…" : teks));
            OnRegionAsk?.Invoke(teks);
        });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(BackColor);
        if (_gbr == null)
        {
            if (_berkas != null) TextRenderer.DrawText(g, "Memuat …", Font, ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        g.InterpolationMode = _z < 1 ? InterpolationMode.HighQualityBilinear : InterpolationMode.Bilinear;
        g.DrawImage(_gbr, KeLayar(new RectangleF(0, 0, _gbr.Width, _gbr.Height)));
        using (var isi = new SolidBrush(Color.FromArgb(90, 255, 220, 0)))
        using (var tepi = new Pen(Color.OrangeRed, 2))
            for (int i = 0; i < _tanda.Count; i++)
            {
                var s = KeLayar(_tanda[i]); s.Inflate(3, 2);
                g.FillRectangle(isi, s);
                if (i == _tandaSel) g.DrawRectangle(tepi, s);
            }
        if (_area is RectangleF a)
            using (var p = new Pen(Color.FromArgb(200, 40, 120, 255), 1)) g.DrawRectangle(p, KeLayar(a));
        if (_seleksi && !_pita.IsEmpty)
        {
            using var isi = new SolidBrush(Color.FromArgb(50, 40, 120, 255));
            using var p = new Pen(Color.FromArgb(40, 120, 255), 1) { DashStyle = DashStyle.Dash };
            g.FillRectangle(isi, _pita); g.DrawRectangle(p, _pita);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Raising _gen makes pending render callbacks discard their results instead of touching
        // the disposed control.
        if (disposing) { _gen++; BuangCache(); _gbr?.Dispose(); _gbr = null; }
        base.Dispose(disposing);
    }
}
