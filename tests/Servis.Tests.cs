/*
 * Exercises the SERVIS tab end to end. A lazily built SQLite archive is created once from an SQL
 * script and its path written into Db.Dir; each UI test then opens a MainForm on that tab, reads
 * its private fields and calls its private methods by reflection, and clicks grid rows through the
 * DataGridView's protected handlers. The theories at the end call the ServisLocal rules directly:
 * stage from status and payload, match level against merk and tipe, nota context parsing and the
 * link key choice.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace ObriTro.Tests;

/// <summary>SERVIS tab: stages from the stand-in archive (stubs/servis), a job's files, links, the AMS nota.</summary>
public class ServisTests
{
    /// <summary>
    /// Reading Arsip.Value makes the archive and its path file exist before any test builds a
    /// MainForm.
    /// </summary>
    public ServisTests() { TestEnv.Init(); _ = Arsip.Value; }

    /// <summary>The stand-in archive built from stubs/servis/program-servis-local.sql, pointed at by ms_servis_db.txt.</summary>
    static readonly Lazy<string> Arsip = new(() =>
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "servis", "program-servis-local.sql"))) dir = Path.GetDirectoryName(dir)!;
        var db = Path.Combine(TestEnv.NewDir("servis"), "program-servis-local.db");
        // Pooling is off, so disposing the connection really closes the database file instead of
        // keeping it in a pool.
        using (var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db, Pooling = false }.ToString()))
        {
            cn.Open();
            using var c = cn.CreateCommand();
            // The whole script runs as one command; Microsoft.Data.Sqlite executes its statements
            // in turn.
            c.CommandText = File.ReadAllText(Path.Combine(dir, "stubs", "servis", "program-servis-local.sql"));
            c.ExecuteNonQuery();
        }
        File.WriteAllText(Path.Combine(Db.Dir, "ms_servis_db.txt"), db);
        return db;
    });

    /// <summary>
    /// Reads a private MainForm field by name and casts it; the tab controls, grids and the
    /// selected job are all reached this way.
    /// </summary>
    static T F<T>(MainForm f, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
    static void M(MainForm f, string name) =>
        typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)!.Invoke(f, null);
    /// <summary>Program.NotaFile / Program.QueueFile (Program is internal).</summary>
    static string ProgramFile(string name) =>
        (string)typeof(MainForm).Assembly.GetType("ObriTro.Program")!.GetProperty(name)!.GetValue(null)!;
    static ServisBuka? Sel(MainForm f) => F<ServisBuka?>(f, "_servisSel");

    /// <summary>The user opens the job's stage tab and clicks its row with the mouse.</summary>
    static void Klik(MainForm f, string nota)
    {
        var tabs = F<TabControl>(f, "_tahapTabs");
        foreach (var tab in tabs.TabPages.Cast<TabPage>())
            foreach (DataGridViewRow r in ((DataGridView)tab.Tag).Rows)
                if (r.Tag is ServisBuka sb && sb.Nota == nota)
                {
                    // Selecting the tab and pumping once lets the grid lay out, so
                    // GetCellDisplayRectangle gives the cell's on-screen place and the click lands
                    // inside it.
                    tabs.SelectedTab = tab; Application.DoEvents();
                    var g = r.DataGridView;
                    var c = g.GetCellDisplayRectangle(0, r.Index, false);
                    var e = new MouseEventArgs(MouseButtons.Left, 1, c.X + 5, c.Y + 5, 0);
                    // Replays down, up, click and mouse-click as a real click raises them; OnClick
                    // takes EventArgs, so the same MouseEventArgs is passed as its base type.
                    foreach (var m in new[] { "OnMouseDown", "OnMouseUp", "OnClick", "OnMouseClick" })
                        typeof(DataGridView).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance, null,
                            new[] { m == "OnClick" ? typeof(EventArgs) : typeof(MouseEventArgs) }, null)!.Invoke(g, new object[] { e });
                    Application.DoEvents();
                    return;
                }
        throw new Exception(nota + " tidak ada di grid");
    }

    /// <summary>Rows of the job's file grid as (KECOCOKAN, NAMA FILE, PATH).</summary>
    static List<(string Level, string Name, string Path)> Files(MainForm f) =>
        F<DataGridView>(f, "_servisDocs").Rows.Cast<DataGridViewRow>()
            .Select(r => ((string)r.Cells[1].Value, (string)r.Cells[2].Value, (string)r.Cells[5].Value)).ToList();

    static Db.DocRec Impor(string path)
    {
        // Imports with type AUTO, then looks the record up by its path; First throws if no record
        // has that path.
        Db.ImportFile(path, "AUTO", "");
        return Db.Docs().First(d => d.Path == path);
    }

    /// <summary>The program's window, shown on its SERVIS tab.</summary>
    static MainForm Form()
    {
        var f = new MainForm();
        // Stops the LocalApi the form started once the test's using block disposes the form.
        f.Disposed += (_, _) => F<LocalApi>(f, "_api").Stop();
        f.Show();
        // Index 1 is SERVIS in the tab order FILE, SERVIS, TANYA, PENGATURAN that StartTests
        // checks.
        F<TabControl>(f, "_tabs").SelectedIndex = 1;
        Application.DoEvents();
        return f;
    }

    [Fact]
    public void Tab_servis_membagi_nota_terbuka_ke_tiga_tahap() => TestEnv.Ui(() =>
    {
        using var f = Form();
        // The counts come from the archive script: 3 + 5 + 2 = 10 open notas, the 10 of 14 the
        // info label reports.
        Assert.Equal(new[] { "SERVIS MASUK (3)", "ANALISA KERUSAKAN (5)", "PENGERJAAN (2)" },
            F<TabControl>(f, "_tahapTabs").TabPages.Cast<TabPage>().Select(t => t.Text));
        var info = F<Label>(f, "_servisInfo").Text;
        Assert.Contains("Servis belum selesai: 10 dari 14 nota", info);
        Assert.Contains(Arsip.Value, info);
    });

    [Fact]
    public void Servis_terpilih_menampilkan_tautan_lalu_yang_cocok_merk_tipe() => TestEnv.Ui(() =>
    {
        var dir = TestEnv.NewDir("t480");
        var taut = Impor(TestEnv.MakePdf(Path.Combine(dir, "catatan bengkel.pdf"), "catatan"));
        var tepat = Impor(TestEnv.MakePdf(Path.Combine(dir, "Lenovo", "ThinkPad T480", "NM-B501 schematic.pdf"), "PU301"));
        var mungkin = Impor(TestEnv.MakePdf(Path.Combine(dir, "ThinkPad T480 boardview.pdf"), "PU301"));
        var hilang = Impor(TestEnv.MakePdf(Path.Combine(dir, "Lenovo T480 lama", "ThinkPad T480 r1.pdf"), "PU301"));
        // The record stays after the file is deleted, so the grid lists it with a marker in place
        // of its path.
        File.Delete(hilang.Path);
        // Binding makes this file the nota's TAUTAN, listed ahead of the files matched by merk and
        // tipe.
        Db.BindServis("SRV-2405-001", taut.Id);
        using var f = Form();
        Klik(f, "SRV-2405-001");
        Assert.Equal("SRV-2405-001", Sel(f)!.Nota);
        var mine = Files(f).Where(x => x.Path.Contains(dir)).ToList();
        // Bound file first, then two TEPAT files whose folders and names carry both merk and tipe,
        // then the KEMUNGKINAN file named with the tipe alone.
        Assert.Equal(new[] { "TAUTAN", "TEPAT", "TEPAT", "KEMUNGKINAN" }, mine.Select(x => x.Level));
        Assert.Equal(taut.Name, mine[0].Name);
        Assert.Equal(mungkin.Name, mine[3].Name);
        Assert.Equal("FILE DI MANA?  " + hilang.Path, mine.Single(x => x.Name == hilang.Name).Path);

        // Turning on the exact filter reloads the list; the nota must stay selected while
        // KEMUNGKINAN rows drop out.
        F<CheckBox>(f, "_servisExact").Checked = true;
        Assert.Equal("SRV-2405-001", Sel(f)!.Nota);
        Assert.DoesNotContain(Files(f), x => x.Level == "KEMUNGKINAN");
        Assert.Contains(Files(f), x => x.Name == tepat.Name);
    });

    [Fact]
    public void Klik_baris_yang_sudah_current_memilih_notanya() => TestEnv.Ui(() =>
    {
        using var f = Form();
        var tabs = F<TabControl>(f, "_tahapTabs");
        // The row is already current in its grid when clicked the second time, so no current-cell
        // change fires; the click itself must still select the nota.
        Klik(f, "SRV-2405-001"); Application.DoEvents();
        tabs.SelectedIndex = 1; Application.DoEvents();
        tabs.SelectedIndex = 0; Application.DoEvents();
        Klik(f, "SRV-2405-001");
        Assert.Equal("SRV-2405-001", Sel(f)!.Nota);
    });

    [Fact]
    public void Lepas_tautan_melepas_file_dari_nota() => TestEnv.Ui(() =>
    {
        var doc = Impor(TestEnv.MakePdf(Path.Combine(TestEnv.NewDir("taut"), "lembar ukur.pdf"), "19V"));
        Db.BindServis("SRV-2405-008", doc.Id);
        using var f = Form();
        Klik(f, "SRV-2405-008");
        var g = F<DataGridView>(f, "_servisDocs");
        var row = g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[5].Value == doc.Path);
        Assert.Equal("TAUTAN", row.Cells[1].Value);
        // LepasTautan acts on the grid's current row, so the bound file's row is made current
        // first.
        g.CurrentCell = row.Cells[0];
        M(f, "LepasTautan");
        Assert.DoesNotContain(doc.Id, Db.DocsOfServis("SRV-2405-008"));
        Assert.DoesNotContain(Files(f), x => x.Path == doc.Path);
    });

    [Fact]
    public void Nota_dari_AMS_memilih_servis_dan_file_antrean_tertaut_ke_nota() => TestEnv.Ui(() =>
    {
        using var f = Form();
        // A JSON context from NotaFile: the nota goes into the title and is selected in its stage,
        // which the last assert expects at index 1.
        File.WriteAllText(ProgramFile("NotaFile"), "{\"nota\":\"SRV-2405-006\",\"merk\":\"HP\",\"type\":\"14-bs0xx\",\"jenis\":\"LAPTOP\"}");
        M(f, "DrainOpenQueue");
        Assert.Contains("NOTA SRV-2405-006 · HP 14-bs0xx", f.Text);
        Assert.Equal("SRV-2405-006", Sel(f)!.Nota);
        Assert.Equal(1, F<TabControl>(f, "_tahapTabs").SelectedIndex);

        var pdf = TestEnv.MakePdf(Path.Combine(TestEnv.NewDir("ams"), "skema kiriman.pdf"), "BQ24780");
        // A queued PDF path; import and binding finish later, so the test pumps messages for up to
        // 20 seconds until the file is in the library and bound to the nota.
        File.WriteAllLines(ProgramFile("QueueFile"), new[] { pdf });
        M(f, "DrainOpenQueue");
        var until = DateTime.Now.AddSeconds(20);
        while (!Db.Docs().Any(d => d.Path == pdf && Db.DocsOfServis("SRV-2405-006").Contains(d.Id)) && DateTime.Now < until)
        { Application.DoEvents(); Thread.Sleep(50); }
        Assert.Contains(Db.Docs().Single(d => d.Path == pdf).Id, Db.DocsOfServis("SRV-2405-006"));
    });

    [Fact]
    public void Nota_AMS_di_luar_arsip_tampil_sebagai_dikirim_AMS() => TestEnv.Ui(() =>
    {
        using var f = Form();
        // Plain text not in the archive: the part before " · " becomes the nota, added as a fourth
        // SERVIS MASUK entry.
        File.WriteAllText(ProgramFile("NotaFile"), "NT-LUAR-77 · Asus X550");
        M(f, "DrainOpenQueue");
        Assert.Equal("NT-LUAR-77", Sel(f)!.Nota);
        Assert.Equal("(dikirim AMS)", Sel(f)!.Label);
        Assert.StartsWith("SERVIS MASUK (4)", F<TabControl>(f, "_tahapTabs").TabPages[0].Text);
        // A lone dash parses to an empty nota, which clears the nota from the title.
        File.WriteAllText(ProgramFile("NotaFile"), "-");
        M(f, "DrainOpenQueue");
        Assert.DoesNotContain("NOTA", f.Text);
    });

    /// <summary>
    /// Payloads reused by several rows below, so rows can show which of them outweighs the status.
    /// </summary>
    const string Tolak = "{\"konsumenKonfirmasiStatus\":\"tolak\"}";
    const string Kerja = "{\"pengerjaanTeknisi\":\"Ganti IC power PU301\"}";

    /// <summary>
    /// Each row is status, payload JSON and kerusakan text with the stage TahapDari must return
    /// first; a payload that is not JSON still yields a stage, here MASUK.
    /// </summary>
    [Theory]
    [InlineData("LUNAS", Tolak, "", "SELESAI")]             // lunas mendahului penolakan
    [InlineData("berhasil", "", "", "SELESAI")]
    [InlineData("", Tolak, "", "GAGAL")]
    [InlineData("GAGAL", Kerja, "", "GAGAL")]
    [InlineData("KOMPLAIN", Kerja, "", "PENGERJAAN")]       // pengerjaan nyata mendahului komplain
    [InlineData("KOMPLAIN", "", "", "ANALISA")]
    [InlineData("", "{\"pengerjaanItemsJson\":\"[{}]\"}", "", "PENGERJAAN")]
    [InlineData("", "{\"pengerjaanTeknisi\":\"Pengerjaan sesuai analisa\"}", "", "MASUK")]   // baris otomatis saja
    [InlineData("", "{\"pengerjaanTeknisi\":\"Pengerjaan sesuai analisa\\nDokumentasi pengerjaan:\\nCatat langkah pengerjaan\"}", "", "MASUK")]   // templat saja
    [InlineData("", "{\"konsumenKonfirmasiStatus\":\"pending\"}", "", "ANALISA")]
    [InlineData("", "{\"menungguKonfirmasiBiayaAdmin\":true}", "", "ANALISA")]
    [InlineData("DISETUJUI", "", "Mati total", "ANALISA")]
    [InlineData("DISETUJUI", "", "Lem LCD", "MASUK")]       // hanya lem LCD tidak naik
    [InlineData("PENGERJAAN", "", "", "ANALISA")]           // status saja tanpa pengerjaan
    [InlineData("", "{\"analisaTeknisi\":\"IC charger short\"}", "", "ANALISA")]
    [InlineData("", "{\"pengukuranAnalisa\":{\"PP3V3\":\"0,2 V\"}}", "", "ANALISA")]
    [InlineData("", "{\"pengukuranAnalisa\":{\"updatedAt\":\"2024\",\"PP3V3\":\"\"}}", "", "MASUK")]
    [InlineData("DRAFT", "bukan json", "", "MASUK")]
    public void TahapDari_urutan_tahap(string status, string payload, string kerusakan, string tahap) =>
        Assert.Equal(tahap, ServisLocal.TahapDari(status, payload, kerusakan).Item1);

    /// <summary>
    /// Matched from file name, folders or part text: merk and tipe both give TEPAT, tipe alone
    /// KEMUNGKINAN even written without spaces, merk alone or empty merk and tipe give null.
    /// </summary>
    [Theory]
    [InlineData("/lib/Lenovo ThinkPad T480.pdf", "", "Lenovo", "ThinkPad T480", "TEPAT")]
    [InlineData("/lib/Lenovo/ThinkPad T480/NM-B501.pdf", "", "Lenovo", "ThinkPad T480", "TEPAT")]   // dari folder
    [InlineData("/lib/x/NM-B501.pdf", "Lenovo T480 ThinkPad", "Lenovo", "ThinkPad T480", "TEPAT")]  // dari part
    [InlineData("/lib/Downloads/ThinkPad T480 bv.pdf", "", "Lenovo", "ThinkPad T480", "KEMUNGKINAN")]
    [InlineData("/lib/x/redminote8.pdf", "", "Xiaomi", "Redmi Note 8", "KEMUNGKINAN")]          // tipe tergabung
    [InlineData("/lib/x/Lenovo IdeaPad 330.pdf", "", "Lenovo", "ThinkPad T480", null)]          // merk saja
    [InlineData("/lib/x/Lenovo T480.pdf", "", "", "", null)]
    public void Kecocokan_tingkat(string path, string part, string merk, string tipe, string? level) =>
        Assert.Equal(level, ServisLocal.Kecocokan(new Db.DocRec(1, Path.GetFileName(path), path, "SCHEMATIC", part, 1, "APPROVED"), merk, tipe));

    /// <summary>
    /// JSON with nota, merk and type, or text whose part before " · " is the nota; JSON with an
    /// empty nota and broken JSON fall back to the raw text, and a dash or null give an empty nota.
    /// </summary>
    [Theory]
    [InlineData("{\"nota\":\"SRV-1\",\"merk\":\"Lenovo\",\"type\":\"T480\",\"jenis\":\"LAPTOP\"}", "SRV-1", "Lenovo", "T480")]
    [InlineData("SRV-2 · Lenovo T480", "SRV-2", "", "")]
    [InlineData("{\"nota\":\"\"}", "{\"nota\":\"\"}", "", "")]   // JSON tanpa isi: teks mentah
    [InlineData("{rusak", "{rusak", "", "")]
    [InlineData(" - ", "", "", "")]
    [InlineData(null, "", "", "")]
    public void KonteksNota_Baca_bentuk(string? teks, string nota, string merk, string tipe)
    {
        var k = ServisLocal.KonteksNota.Baca(teks);
        Assert.Equal((nota, merk, tipe), (k.Nota, k.Merk, k.Tipe));
    }

    /// <summary>
    /// The selected nota wins when not blank, else the trimmed context nota; with ikut false the
    /// key is empty even with a nota selected.
    /// </summary>
    [Theory]
    [InlineData("SRV-1", "SRV-9", true, "SRV-1")]
    [InlineData(null, " SRV-9 ", true, "SRV-9")]
    [InlineData(" ", "SRV-9", true, "SRV-9")]
    [InlineData("SRV-1", "SRV-9", false, "")]
    public void KunciTaut_nota_terpilih_lalu_konteks(string? sel, string konteks, bool ikut, string kunci) =>
        Assert.Equal(kunci, ServisLocal.KunciTaut(sel == null ? null : new ServisBuka(sel, "", "", "", "", "", "", ""), konteks, ikut));
}
