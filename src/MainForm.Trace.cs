using ZENTATIA_MANAGEMENT.Forms;

namespace ObriTro;

// Telusur jalur komponen, menu klik-kanan viewer, OCR seluruh halaman (PDF hasil scan).
public partial class MainForm
{
    // Sisi yang terakhir diisi deteksi (OnSidesReady): isi kotak Sisi yang sama persis bukan ketikan user.
    string _sidesAuto = "";

    void DoTelusuri()
    {
        var comp = _compQ.Text.Trim().ToUpperInvariant();
        if (_curDoc == null) { _resBox.AppendText("Buka dulu dokumen di viewer (klik 2x daftar), lalu TELUSURI JALUR." + Environment.NewLine); return; }
        if (comp == "") { _resBox.AppendText("Ketik nama komponen di kotak Komponen (mis. R31), lalu TELUSURI JALUR." + Environment.NewLine); _compQ.Focus(); return; }
        // "kiri=NET; kanan=NET" → NET, NET (sisi "?"/kosong dilewati); hanya bila diketik user
        var nets = _sidesQ.Text.Trim() == _sidesAuto ? new List<string>() : _sidesQ.Text.Split(';')
            .Select(s => s.Substring(s.IndexOf('=') + 1).Trim().ToUpperInvariant()).Where(s => s != "" && s != "?").Distinct().ToList();
        _trace.Visible = true; _trace.ResetTrail();
        if (BoardViewerLauncher.IsCadFile(_curDoc.Path)) _trace.ShowComp(_curDoc.Id, comp);
        else if (nets.Count > 0) _trace.ShowCompNets(_curDoc.Id, comp, nets);
        else _trace.ShowCompPdf(_curDoc.Id, comp);
    }

    // Sisi hasil deteksi ShowCompPdf → kotak Sisi, untuk dikoreksi lalu Enter (TracePanel.Redraw).
    void ApplySidesAndTrace(string sides) { _sidesQ.Text = sides; _sidesAuto = sides.Trim(); }

    // Menu klik-kanan viewer: aksi tab FILE untuk dokumen yang tampil.
    void AddContextMenu(ContextMenuStrip m)
    {
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("TELUSURI JALUR", null, (_, _) => DoTelusuri());
        m.Items.Add("TANYAKAN PILIHAN", null, (_, _) => TanyakanPilihan());
        m.Items.Add("OCR TAMPILAN", null, async (_, _) => await OcrTampilanAsync(_resBox));
    }

    // PDF hasil scan: tiap halaman di-OCR (di luar UI thread) dan teksnya disimpan di halaman itu.
    async Task OcrAllPagesAsync(Db.DocRec d)
    {
        int n = 0, total = d.Pages;
        _resBox.AppendText(Environment.NewLine);
        try
        {
            for (int pg = 1; pg <= total; pg++)
            {
                int p = pg;
                // thread sendiri: OcrPage menunggu (blocking) render + OCR, jangan menahan thread pool
                var txt = await Task.Factory.StartNew(() => PdfOcr.OcrPage(d.Path, p), TaskCreationOptions.LongRunning);
                // Halaman yang teks aslinya sudah lebih banyak dibiarkan.
                if (txt.Trim().Length < 3 || txt.Trim().Length <= Db.PageText(d.Id, p).Trim().Length) continue;
                Db.SetPageText(d.Id, p, txt); n++;
                _resBox.AppendText($"  OCR hal {p}/{total}: {txt.Trim().Length} karakter" + Environment.NewLine);
            }
            _resBox.AppendText($"OCR {d.Name} selesai: {n} dari {total} halaman terbaca." + Environment.NewLine);
        }
        catch (Exception ex) { _resBox.AppendText("OCR " + d.Name + " gagal: " + ex.Message + Environment.NewLine); }
    }
}
