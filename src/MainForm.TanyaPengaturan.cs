/*
 * Builds two tabs. The TANYA tab sends the question box to the library search and shows the answer
 * beside an Indonesian translation. The PENGATURAN tab holds the AI provider, local API and AI
 * access settings. AskNow reads the box at once and runs the search and header lookup off the UI
 * thread; the _askN counter lets only the newest question write its answer or translation.
 * Settings are written through AiSettings.Save and Db.Set, and the message shown says the API
 * binding and token apply on the next start.
 */
namespace ObriTro;

/// <summary>Tab TANYA (jawaban dari pustaka lokal + terjemahan) dan tab PENGATURAN (provider AI, API lokal, akses AI).</summary>
public partial class MainForm
{
    int _askN;   // nomor pertanyaan terakhir: jawaban lama yang datang telat tidak menimpa yang baru

    TabPage Tanya()
    {
        var page = new TabPage("TANYA"); _tabTanya = page;
        var top = new Panel { Dock = DockStyle.Top, Height = 30 };
        top.Controls.Add(_q);
        var tanya = new Button { Text = "TANYA", Dock = DockStyle.Right, Width = 90, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        tanya.Click += (_, _) => AskNow();
        top.Controls.Add(tanya);
        // Enter mengirim; teks pertanyaan yang diketik tetap di kotak untuk diubah lalu ditanya lagi.
        _q.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && !_q.DroppedDown) { e.SuppressKeyPress = true; AskNow(); } };

        // Two equal columns, the answer on the left and its translation on the right, under a
        // fixed 20 px header row.
        _ansRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        _ansRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); _ansRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _ansRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 20)); _ansRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _ansRow.Controls.Add(new Label { Text = "JAWABAN", AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) }, 0, 0);
        _ansRow.Controls.Add(new Label { Text = "BAHASA INDONESIA", AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 90, 40) }, 1, 0);
        _ansRow.Controls.Add(_ans, 0, 1); _ansRow.Controls.Add(_ansId, 1, 1);

        var kasus = new Panel { Dock = DockStyle.Bottom, Height = 190 };
        kasus.Controls.Add(_cases);
        kasus.Controls.Add(new Label { Text = "KASUS SERVIS", Dock = DockStyle.Top, Height = 18, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) });
        // The Fill row is added before the bottom and top panels, so docking gives it the space
        // left over.
        page.Controls.Add(_ansRow); page.Controls.Add(kasus); page.Controls.Add(top);
        // The case list is reloaded each time the tab is entered.
        page.Enter += (_, _) => RefreshCases();
        return page;
    }

    /// <summary>Tanya pustaka lokal (Rag) dengan isi kotak tanya — di latar, UI tetap jalan.</summary>
    async void AskNow()
    {
        // Teks dibaca sekarang: pemanggil (trail) mengosongkan kotak tepat setelah AskNow kembali.
        var q = _q.Text.Trim();
        // An empty question returns before _askN changes, so an answer already in flight can still
        // land.
        if (q == "") { _ans.Text = "Tulis pertanyaan dulu — mis. nama komponen (U12), net, atau istilah di dokumen."; _ansId.Text = ""; return; }
        // Trail yang baru dikirim ikut sekali ke pertanyaan lanjutan (pertanyaan trail itu sendiri sudah memuatnya).
        if (_trailJustDone && !string.IsNullOrEmpty(_trailContext) && !q.Contains(_trailContext))
        { q = "Exploration trail on the boardview:\n" + _trailContext + "\n\n" + q; _trailJustDone = false; }
        // History stores the text as typed, not the trail-prefixed q, newest first, and skips
        // duplicates.
        if (!_q.Items.Contains(_q.Text)) _q.Items.Insert(0, _q.Text);
        // The counter is incremented before any await, and each later write checks it, so a slower
        // earlier question is discarded.
        int n = ++_askN;
        // 0 when no document is current.
        long docId = _curDoc?.Id ?? 0;
        _ans.Text = "Mencari di pustaka…"; _ansId.Text = "";
        try
        {
            // Only the first item of the returned tuple is used.
            var (en, _) = await Task.Run(() => Rag.AskAsync(q, default, docId));
            var hdr = await Task.Run(SearchHdr);
            if (n != _askN || IsDisposed) return;
            // Line breaks are normalised so both "\n" and "\r\n" become "\r\n" for the TextBox.
            _ans.Text = (hdr + StripOldHdr(en)).Replace("\r\n", "\n").Replace("\n", "\r\n");
            _ansId.Text = "menerjemahkan…";
            // The translation runs on the displayed text, header included.
            var id = await Translator.ToIndonesianAsync(_ans.Text);
            if (n == _askN && !IsDisposed) _ansId.Text = id.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
        catch (Exception e) { if (n == _askN && !IsDisposed) _ans.Text = "Gagal menjawab: " + e.Message; }
    }

    TabPage Pengaturan()
    {
        var page = new TabPage("PENGATURAN") { AutoScroll = true };
        var s = AiSettings.Load();

        var ai = new GroupBox { Text = "  PROVIDER AI  ", Dock = DockStyle.Top, Height = 178, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        var prov = new ComboBox { Location = new Point(150, 24), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
        prov.Items.AddRange(AiSettings.Providers);
        var key = new TextBox { Location = new Point(150, 54), Width = 430, UseSystemPasswordChar = true };
        var model = new TextBox { Location = new Point(150, 84), Width = 250, Text = s.Model };
        var url = new TextBox { Location = new Point(150, 114), Width = 250, Text = s.BaseUrl };
        Label defModel = Lbl("", 410, 87), defUrl = Lbl("", 410, 117);
        defModel.ForeColor = defUrl.ForeColor = Color.FromArgb(120, 140, 170);
        var info = new Label { Location = new Point(150, 146), AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(30, 90, 40) };
        // Kosong = bawaan provider (ditunjukkan di sebelah kotaknya).
        Action bawaan = () => { var (b, m) = AiSettings.Defaults((string)prov.SelectedItem!); defModel.Text = "kosong = " + m; defUrl.Text = "kosong = " + b; };
        // Falls back to the first provider if the saved name is not in the list.
        prov.SelectedItem = AiSettings.Providers.Contains(s.Provider) ? s.Provider : AiSettings.Providers[0];
        // The change handler is attached only after this, so the initial display uses the saved
        // s.ApiKey rather than a KeyFor lookup.
        key.Text = s.ApiKey; bawaan();
        // Tiap provider menyimpan kuncinya sendiri: ganti provider = tampilkan kunci milik provider itu.
        prov.SelectedIndexChanged += (_, _) => { key.Text = AiSettings.KeyFor((string)prov.SelectedItem!); bawaan(); info.Text = ""; };
        var simpan = new Button { Text = "SIMPAN", Location = new Point(14, 142), Size = new Size(120, 28) };
        simpan.Click += (_, _) =>
        {
            // Model and URL are saved trimmed; empty values mean the provider default shown beside
            // each box.
            new AiSettings { Provider = (string)prov.SelectedItem!, ApiKey = key.Text.Trim(), Model = model.Text.Trim(), BaseUrl = url.Text.Trim() }.Save();
            info.Text = "Tersimpan: " + prov.SelectedItem + " · " + DateTime.Now.ToString("HH:mm:ss");
        };
        ai.Controls.AddRange(new Control[] { Lbl("provider", 14, 27), prov, Lbl("API key", 14, 57), key, Lbl("model", 14, 87), model,
            Lbl("base URL", 14, 117), url, defModel, defUrl, simpan, info });

        var api = new GroupBox { Text = "  API LOKAL  ", Dock = DockStyle.Top, Height = 120, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        // LAN mode is stored as "lan", or as empty for localhost, under api_bind.
        var lan = new CheckBox { Text = "mode LAN — PC lain di jaringan boleh memakai API (wajib token)", Location = new Point(14, 24), AutoSize = true, Checked = Db.Get("api_bind") == "lan" };
        var tok = new TextBox { Location = new Point(150, 52), Width = 300, Text = Db.Get("apitoken"), PlaceholderText = "header X-Atlas-Key" };
        var apiInfo = new Label { Location = new Point(150, 88), AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(120, 140, 170) };
        // API baru dinyalakan sesudah tab dibuat: statusnya dibaca saat tab dibuka.
        page.Enter += (_, _) => apiInfo.Text = "API sekarang: " + (_api.Running ? _api.BoundPrefix : "mati — " + LocalApi.LastError);
        var simpanApi = new Button { Text = "SIMPAN", Location = new Point(14, 84), Size = new Size(120, 28) };
        simpanApi.Click += (_, _) =>
        {
            Db.Set("api_bind", lan.Checked ? "lan" : ""); Db.Set("apitoken", tok.Text.Trim());
            // In LAN mode without a token, the message says the API stays localhost-only.
            apiInfo.Text = lan.Checked && tok.Text.Trim() == "" ? "Mode LAN butuh token — tanpa token API tetap hanya localhost."
                : "Tersimpan — mode LAN & token berlaku saat program dibuka lagi.";
        };
        api.Controls.AddRange(new Control[] { lan, Lbl("token", 14, 55), tok, simpanApi, apiInfo });

        // Dock Top: yang terakhir ditambahkan berada paling atas.
        page.Controls.Add(PanelAkses()); page.Controls.Add(api); page.Controls.Add(ai);
        return page;
    }
}
