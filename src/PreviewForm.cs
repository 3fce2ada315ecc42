/*
 * Shows an image built by the caller in a scrollable panel, where the mouse wheel zooms, left-drag
 * pans, and toolbar buttons fit the image to the width, reset it to 1:1, or run the caller's
 * open-file callback. Every size change goes through Muat, which clamps the zoom factor and
 * resizes the PictureBox; the panel's AutoScroll then supplies the scrollbars. The _ikutLebar flag
 * records fit-to-width mode: resizing the panel recomputes the fit while it is set, and wheel zoom
 * or 1:1 clears it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ObriTro;

/// <summary>Pratinjau gambar yang bisa di-zoom — roda mouse memperbesar, tarik untuk menggeser, Esc menutup. Gambarnya dibuat di pemanggil (halaman PDF terkecil yang memuat istilah, atau anotasi boardview); di sini cuma ditampilkan.</summary>
public sealed class PreviewForm : Form
{
    private readonly PictureBox _pic;
    private readonly Panel _scroll;
    private readonly Label _head;
    private readonly Label _zoomLbl;
    private readonly ToolTip _tip = new();
    /// <summary>
    /// Current scale factor, where 1.0 is the image's own pixel size; Muat keeps it within 0.2 to
    /// 8.0.
    /// </summary>
    private double _zoom = 1.0;
    /// <summary>true = sedang "ikut lebar layar" — saat jendela diperbesar/dikecilkan, ikut diukur ulang agar selalu muat lebar.</summary>
    private bool _ikutLebar;
    /// <summary>
    /// Mouse-down point in PictureBox coordinates; _menarik stays true from a left press until any
    /// button is released.
    /// </summary>
    private Point _tarik;
    private bool _menarik;

    public PreviewForm(string judul, string path, int page, string term, Image img, Action bukaBerkas)
    {
        Text = "PREVIEW · " + judul;
        BackColor = Color.FromArgb(10, 14, 22);
        ForeColor = Color.FromArgb(225, 232, 244);
        Font = new Font("Segoe UI", 9.5f);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 760);
        MinimumSize = new Size(520, 380);
        ShowInTaskbar = false;
        // If the icon can't be read, the form still opens without it.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var bar = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(14, 18, 28) };
        _zoomLbl = new Label { Text = "100%", Dock = DockStyle.Left, Width = 90, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(150, 190, 240), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Padding = new Padding(8, 0, 0, 0) };
        var bukaBtn = new Button { Text = "🗗 BUKA BERKAS", Dock = DockStyle.Right, Width = 150, Height = 26, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(120, 255, 160), ForeColor = Color.Black, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
        bukaBtn.FlatAppearance.BorderSize = 0;
        // The callback may be null, and any exception it throws is swallowed so the preview stays
        // open.
        bukaBtn.Click += (_, _) => { try { bukaBerkas?.Invoke(); } catch { } };
        _tip.SetToolTip(bukaBtn, "buka berkas aslinya di jendela sendiri — PDF menuju halaman ini, boardview mencari namanya di daftar komponen/jalur");
        var lebarBtn = new Button { Text = "⇤ LEBAR LAYAR", Dock = DockStyle.Right, Width = 130, Height = 26, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(42, 54, 78), ForeColor = Color.FromArgb(210, 224, 244), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
        lebarBtn.FlatAppearance.BorderSize = 0;
        lebarBtn.Click += (_, _) => LebarLayar();
        var asliBtn = new Button { Text = "1:1", Dock = DockStyle.Right, Width = 60, Height = 26, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(42, 54, 78), ForeColor = Color.FromArgb(210, 224, 244), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
        asliBtn.FlatAppearance.BorderSize = 0;
        asliBtn.Click += (_, _) => { _ikutLebar = false; Muat(1.0); };
        // WinForms docks the last-added control first, so from the far right the buttons read 1:1,
        // LEBAR LAYAR, then BUKA BERKAS.
        bar.Controls.Add(_zoomLbl);
        bar.Controls.Add(bukaBtn);
        bar.Controls.Add(lebarBtn);
        bar.Controls.Add(asliBtn);

        _head = new Label
        {
            Dock = DockStyle.Top,
            Height = 40,
            Text = $"{judul}\r\n{Path.GetFileName(path)} · halaman {page} · istilah \"{term}\" · tarik untuk menggeser, roda mouse untuk zoom",
            ForeColor = Color.FromArgb(160, 230, 160),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            BackColor = Color.FromArgb(20, 26, 38),
            Padding = new Padding(8, 2, 8, 0)
        };
        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(8, 12, 20) };
        _pic = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = Color.White,
            Image = img,
            Cursor = Cursors.SizeAll
        };
        _scroll.Controls.Add(_pic);
        _pic.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { _menarik = true; _tarik = e.Location; } };
        _pic.MouseMove += (_, e) =>
        {
            if (!_menarik) return;
            var pos = _scroll.AutoScrollPosition;
            // The AutoScrollPosition getter returns negative offsets but the setter takes positive
            // ones, hence the negation. _tarik is never updated: the picture moves with the
            // scroll, so a mouse moved 10 pixels left of the anchor keeps the content shifted by
            // 10.
            _scroll.AutoScrollPosition = new Point(-pos.X + (_tarik.X - e.X), -pos.Y + (_tarik.Y - e.Y));
        };
        _pic.MouseUp += (_, _) => _menarik = false;
        // roda mouse di mana saja (form, gambar, panel gulir): zoom
        MouseWheel += (_, e) => Zoom(e.Delta);
        _pic.MouseWheel += (_, e) => Zoom(e.Delta);
        _scroll.MouseWheel += (_, e) => Zoom(e.Delta);
        KeyPreview = true;
        // KeyPreview lets Escape reach the form even when a child control has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        FormClosed += (_, _) =>
        {
            try { _pic.Image = null; } catch { }
            _tip.Dispose();
        };
        // The bar is added last, so it docks topmost, _head sits below it, and _scroll fills the
        // rest.
        Controls.Add(_scroll);
        Controls.Add(_head);
        Controls.Add(bar);
        // Pertama kali terbuka: muat lebarnya ke jendela — dihitung SETELAH form tampil, karena sebelum itu ukuran kliennya belum pasti.
        Shown += (_, _) => { try { _scroll.Select(); } catch { } LebarLayar(); };
        // Only fit-to-width mode follows window resizes; a manual zoom stays fixed.
        _scroll.Resize += (_, _) => { if (_ikutLebar) LebarLayar(); };
    }

    private void Zoom(int delta)
    {
        _ikutLebar = false;
        // Only the sign of delta counts, so each notch multiplies or divides by 1.2, for example
        // 100% to 120% to 144%.
        Muat(_zoom * (delta > 0 ? 1.2 : 1 / 1.2));
    }
    private void LebarLayar()
    {
        var img = _pic.Image;
        _ikutLebar = true;
        // Leaves 24 pixels of the client width unused, and Max guards against a zero-width image.
        // A client width of 1060 and a 2072-pixel image give 1036/2072 = 0.5. Muat still clamps,
        // so very wide images stop at 20%.
        if (img != null) Muat((_scroll.ClientSize.Width - 24) / (double)Math.Max(1, img.Width));
    }
    private void Muat(double z)
    {
        // The zoom is clamped and stored before the null check, so it updates even when there is
        // no image.
        _zoom = Math.Clamp(z, 0.2, 8.0);
        var img = _pic.Image;
        if (img == null) return;
        // Sizes are truncated and never below 20 pixels, so the picture stays visible and
        // draggable.
        _pic.Width = Math.Max(20, (int)(img.Width * _zoom));
        _pic.Height = Math.Max(20, (int)(img.Height * _zoom));
        // The percentage is truncated, for example 0.8333 shows as 83%.
        _zoomLbl.Text = ((int)(_zoom * 100)) + "%";
    }
}
