/*
 * Finds, downloads and starts a newer installer for the running application. CariAsync reads
 * updater.cfg and checks a local feed folder first, then a web feed, returning a Hasil that holds
 * the installer source, and it leaves a reason in the shared Alasan property on every path.
 * CekDanTanyaAsync is the entry point: it searches, asks the user, then UnduhDanPasangAsync copies
 * or downloads the installer into %TEMP% under a progress dialog that can be cancelled.
 * PasangDanBuka then checks the file's Authenticode signature, runs the installer silently,
 * schedules a PowerShell script to reopen the new exe once Setup exits, and closes the
 * application.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ObriTro
{
    // Cek pembaruan untuk aplikasi Windows Forms ini.
    // Sumber dibaca dari updater.cfg di sebelah exe:
    //     DIR=<folder feed lokal>
    //     URL=<feed web>
    // Isi feed: version.txt (versi), notes.txt (catatan rilis, opsional),
    // dan installer <NamaProses>-Setup-<versi>.exe (atau tanpa versi).
    public static class Updater
    {
        /// <summary>
        /// The process name has no ".exe". It is used both for installer file names and for the
        /// path of the exe that is reopened after the update.
        /// </summary>
        private static string ProcName => Process.GetCurrentProcess().ProcessName;
        /// <summary>
        /// Any prerelease or build suffix is cut off before parsing, so "1.4.2-beta+abc" becomes
        /// version 1.4.2.
        /// </summary>
        private static Version? Versi => new(Application.ProductVersion.Split('-', '+')[0]);
        /// <summary>
        /// For a process named App, version 1.5 gives "App-Setup-1.5.exe" and null gives
        /// "App-Setup.exe".
        /// </summary>
        private static string NamaSetup(Version? v) => ProcName + "-Setup" + (v != null ? "-" + v : "") + ".exe";

        // Diagnostik: alasan mengapa "Cari Update" tidak menemukan pembaruan.
        public static string Alasan { get; private set; } = "";


        /// <summary>
        /// Keys match without regard to case, and a later DIR= or URL= line overwrites an earlier
        /// one. A read error keeps whatever was parsed before it. Two empty strings turn off both
        /// feeds in CariAsync.
        /// </summary>
        public static (string Dir, string Url) Konfigurasi()
        {
            string Dir = "", Url = "";
            try
            {
                var cfg = Path.Combine(AppContext.BaseDirectory, "updater.cfg");
                if (!File.Exists(cfg))
                    return ("", "");   // ← TIDAK ADA updater.cfg → jangan mulai update
                foreach (var line in File.ReadAllLines(cfg))
                {
                    var t = line.Trim();
                    if (t.StartsWith("DIR=", StringComparison.OrdinalIgnoreCase)) Dir = t[4..].Trim();
                    if (t.StartsWith("URL=", StringComparison.OrdinalIgnoreCase)) Url = t[4..].Trim();
                }
            }
            catch { }
            return (Dir, Url);
        }


        /// <summary>
        /// Sumber is either a local file path or an http(s) URL of the installer. When Remote is
        /// set but Sumber is empty, a newer version exists but no installer was found, and
        /// AdaPembaruan stays false.
        /// </summary>
        public sealed record Hasil(string Lokal, string Remote, string Sumber, string Catatan)
        {
            public bool AdaPembaruan => Remote != "" && Sumber != "";
        }

        /// <summary>
        /// A local feed that has a newer version and its installer wins at once. In every other
        /// case the search goes on to the web feed when URL is set, and the web step's reason then
        /// replaces the local one in Alasan.
        /// </summary>
        public static async Task<Hasil> CariAsync()
        {
            var (Dir, Url) = Konfigurasi();
            var lokal = Versi!;
            Alasan = "";

            // 1) DIR — folder feed lokal (bisa berupa path bersama / mapped network drive)
            if (Dir != "" && Directory.Exists(Dir))
            {
                // A missing or unreadable version.txt gives null, and so does text that does not
                // parse as a version.
                var ver = VersionOf(BacaBerkas(Path.Combine(Dir, "version.txt")));
                // Versions are compared field by field, so 1.10 counts as newer than 1.9.
                if (ver != null && ver > lokal)
                {
                    var setup = Path.Combine(Dir, NamaSetup(ver));
                    if (!File.Exists(setup))
                        setup = Path.Combine(Dir, NamaSetup(null));   // fallback nama tanpa versi
                    if (File.Exists(setup))
                    {
                        Alasan = "feed lokal v" + ver + " → " + setup;
                        return new Hasil(lokal.ToString(), ver.ToString(), setup, BacaBerkas(Path.Combine(Dir, "notes.txt")) ?? "");
                    }
                    // With no installer found locally, control falls through to the web feed.
                    Alasan = "version.txt lokal v" + ver + " lebih baru, tapi installer " + NamaSetup(ver) + " belum ada di " + Dir;
                }
                else if (ver == null)
                    Alasan = "version.txt lokal tidak terbaca di " + Dir;
                else
                    Alasan = "feed lokal v" + ver + " tidak lebih baru dari " + lokal;
            }
            else if (Dir != "")
                Alasan = "DIR updater.cfg tidak ada: " + Dir;

            // 2) URL    — feed web (JANGAN dipanggil kalau belum dikonfigurasi)
            if (Url == "")
                return new Hasil(lokal.ToString(), "", "", "");
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // Both "…/feed" and "…/feed/" end up as "…/feed/" before the file names are added.
                var baseUrl = Url.TrimEnd('/') + "/";
                // The Unix-time query string makes each request URL different, so an intermediate
                // cache cannot return an older version.txt.
                var text = await BacaAsync(http, baseUrl + "version.txt?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                var ver = VersionOf(text);
                // Non-newer or unreadable web versions return an empty Remote, so the caller sees
                // no update.
                if (ver == null) { Alasan = "version.txt web tidak terbaca dari " + baseUrl; return new Hasil(lokal.ToString(), "", "", ""); }
                if (ver <= lokal) { Alasan = "feed web v" + ver + " = versi yang jalan (" + lokal + ")"; return new Hasil(lokal.ToString(), "", "", ""); }

                string catatan = "";
                // Release notes are optional. A failed request leaves them empty and does not stop
                // the search.
                try
                {
                    text = await BacaAsync(http, baseUrl + "notes.txt");
                    catatan = (text ?? "").Trim();
                }
                catch { }
                // HEAD requests check that the installer exists without downloading it. A network
                // error records its message in Alasan and moves on to the next name.
                foreach (var nama in new[] { NamaSetup(ver), NamaSetup(null) })   // versi dulu, lalu tanpa versi
                {
                    try
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Head, baseUrl + nama);
                        using var resp = await http.SendAsync(req);
                        if (resp.IsSuccessStatusCode)
                        {
                            Alasan = "feed web v" + ver + " → " + baseUrl + nama;
                            return new Hasil(lokal.ToString(), ver.ToString(), baseUrl + nama, catatan);
                        }
                    }
                    catch (Exception ex) { Alasan = "HEAD " + nama + ": " + ex.Message; }
                }
                Alasan = "installer v" + ver + " belum ada di feed web";
                // The version is reported but Sumber is empty, so no download is offered.
                return new Hasil(lokal.ToString(), ver.ToString(), "", catatan);   // informasi: ada versi, belum ada file
            }
            catch (Exception ex)
            {
                // Reached when version.txt cannot be fetched, for example on a timeout or a DNS
                // failure.
                Alasan = ex.GetType().Name + ": " + ex.Message;
                return new Hasil(lokal.ToString(), "", "", "");
            }
        }

        private static string? BacaBerkas(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch { return null; }
        }

        private static Task<string> BacaAsync(HttpClient http, string url)
        {
            return http.GetStringAsync(url);
        }

        private static Version? VersionOf(string? t)
        {
            return Version.TryParse((t ?? "").Trim(), out var v) ? v : null;
        }

        /// <summary>
        /// The temp file is named from the remote version. The download step and Bersihkan both
        /// call this with h.Remote, so they resolve to the same file.
        /// </summary>
        private static string Sementara(string versiBaru)
        {
            return Path.Combine(Path.GetTempPath(), NamaSetup(VersionOf(versiBaru)!));
        }

        public static string Pesan(Hasil h)
        {
            // The release-notes section is added only when Catatan holds more than whitespace.
            return $"Versi baru tersedia.\n\nVersi saat ini: {h.Lokal}\nVersi terbaru: {h.Remote}"
                 + (string.IsNullOrWhiteSpace(h.Catatan) ? "" : "\n\nCatatan rilis:\n" + h.Catatan.Trim())
                 + "\n\nUnduh & pasang sekarang?";
        }

        /// Cek lalu tawarkan pemasangan. Aman dipanggil kapan saja (tidak lempar exception).
        public static async Task CekDanTanyaAsync(Form pemilik)
        {
            // No dialog is shown for an owner form that is already disposed.
            if (pemilik.IsDisposed) return;
            Hasil h;
            // Any error from the search ends the check quietly, with no message shown.
            try { h = await CariAsync(); } catch { return; }

            if (!h.AdaPembaruan) return;

            var ans = MessageBox.Show(pemilik, Pesan(h),
                "Versi baru tersedia", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (ans != DialogResult.Yes) return;

            try
            {
                await UnduhDanPasangAsync(pemilik, h);
            }
            catch (OperationCanceledException)
            {
                // Cancellation deletes the partly written temp installer before the user is told.
                Bersihkan(h);
                MessageBox.Show(pemilik, "Unduhan pembaruan dibatalkan.",
                    "Update dibatalkan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Bersihkan(h);
                Gagal(pemilik, h, ex.Message);
            }
        }

        private static void Bersihkan(Hasil h)
        {
            // Delete errors, such as a locked file, are ignored.
            try { File.Delete(Sementara(h.Remote!)); } catch { }
        }

        // Unduh/salin installer ke %TEMP% sambil menampilkan kemajuan, lalu jalankan.
        private static async Task UnduhDanPasangAsync(Form pemilik, Hasil h)
        {
            // The token is shared by the Batal button, the dialog's close handling and the copy or
            // download loop.
            using var cts = new CancellationTokenSource();
            // While false, any attempt to close the dialog is turned into a cancel. It is set to
            // true just before each close made by the code itself.
            bool bolehTutup = false;
            using var form = new Form
            {
                Text = "Pembaruan SCHEMATIC BOARDVIEW READER BY ZENTATIA",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(460, 140),
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true,
            };
            var lbl = new Label { Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.BottomLeft,
                                  Padding = new Padding(12, 8, 12, 0),
                                  Text = "Menyiapkan unduhan…" };
            var bar = new ProgressBar { Dock = DockStyle.Top, Height = 28, Minimum = 0, Maximum = 100 };
            var batal = new Button { Text = "Batal", Size = new Size(90, 28), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            batal.Location = new Point(form.ClientSize.Width - batal.Width - 12, 100);
            // The button disables itself so a second click cannot cancel twice. The dialog stays
            // open until the copy loop sees the token and the finally block closes it.
            batal.Click += (_, _) => { batal.Enabled = false; lbl.Text = "Membatalkan unduhan..."; cts.Cancel(); };
            form.FormClosing += (_, e) =>
            {
                if (bolehTutup) return;
                // Closing with the window's X button does not close the dialog. It goes through
                // the same cancel path as Batal.
                e.Cancel = true;
                if (!cts.IsCancellationRequested) batal.PerformClick();
            };
            form.Controls.Add(batal);
            form.Controls.Add(bar);
            form.Controls.Add(lbl);
            form.Show(pemilik);

            var tmp = Sementara(h.Remote!);
            // A "http" prefix also matches "https". Any other Sumber is treated as a file path.
            var web = h.Sumber!.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            // The Progress instance is created on the UI thread, so its callback runs there.
            // Reports that arrive after the dialog is gone are dropped.
            var kemajuan = new Progress<int>(pct =>
            {
                if (form.IsDisposed) return;
                bar.Value = Math.Clamp(pct, 0, 100);
                lbl.Text = (web ? "Mengunduh" : "Menyalin") + " pembaruan v" + h.Remote + "… " + pct + "%";
            });

            try
            {
                // Sumber berupa URL → unduh; selain itu path lokal → salin ke %TEMP%.
                if (web)
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                    await UnduhAsync(http, h.Sumber!, tmp, kemajuan, cts.Token);
                }
                else
                    await SalinAsync(h.Sumber!, tmp, kemajuan, cts.Token);

                // Once the file is in place it can no longer be cancelled.
                batal.Enabled = false;
                bar.Style = ProgressBarStyle.Marquee;
                lbl.Text = "Memasang ke folder aplikasi… Izinkan UAC jika Windows meminta. Installer akan menutup aplikasi lalu membuka versi baru.";
                // The short pause lets the user read the install message before the dialog closes.
                await Task.Delay(600);

                // The flag is set first so this Close is not turned into a cancel by FormClosing.
                bolehTutup = true;
                form.Close();
                PasangDanBuka(tmp);
            }
            catch (OperationCanceledException) when (!cts.IsCancellationRequested)
            {
                // Batas waktu HttpClient habis, bukan Batal: dilaporkan sebagai kegagalan (dengan tawaran browser).
                throw new TimeoutException("Unduhan melewati batas waktu (15 menit).");
            }
            finally
            {
                // On cancel or error the dialog is closed here, before the caller's message box is
                // shown.
                if (!form.IsDisposed && !bolehTutup)
                {
                    bolehTutup = true;
                    try { form.Close(); } catch { }
                }
            }
        }

        // Unduh installer ke berkas sementara, laporkan kemajuan dalam persen.
        public static async Task UnduhAsync(HttpClient http, string url, string dst,
                                            IProgress<int> progres, CancellationToken bt)
        {
            // ResponseHeadersRead streams the body instead of buffering all of it, which is what
            // allows progress to be reported while it arrives.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, bt);
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length header, total is -1. Then no percentage is reported until
            // the final 100, and the length check is skipped.
            var total = resp.Content.Headers.ContentLength ?? -1L;
            using var masuk = await resp.Content.ReadAsStreamAsync(bt);
            using var keluar = File.Create(dst);

            // 1 << 18 gives a 262,144-byte buffer.
            var buf = new byte[1 << 18];
            long sudah = 0;
            int n;
            while ((n = await masuk.ReadAsync(buf, bt)) > 0)
            {
                await keluar.WriteAsync(buf.AsMemory(0, n), bt);
                sudah += n;
                if (total > 0)
                    progres.Report((int)Math.Clamp(sudah * 100L / total, 0, 100));
            }
            // A body shorter than the announced length is treated as a failed download rather than
            // a finished one.
            if (total > 0 && sudah != total)
                throw new IOException($"Konten terbaca tidak lengkap ({sudah} dari {total} byte). Coba unduh lagi.");
            progres.Report(100);
        }

        public static async Task SalinAsync(string src, string dst, IProgress<int> progres, CancellationToken bt)
        {
            var total = new FileInfo(src).Length;
            using var masuk = File.OpenRead(src);
            using var keluar = File.Create(dst);

            var buf = new byte[1 << 18];
            long sudah = 0;
            int n;
            while ((n = await masuk.ReadAsync(buf, bt)) > 0)
            {
                await keluar.WriteAsync(buf.AsMemory(0, n), bt);
                sudah += n;
                // Math.Max stops a division by zero. For an empty source the loop never runs, 0
                // equals 0, and only the final 100 is reported.
                progres.Report((int)Math.Clamp(sudah * 100L / Math.Max(1L, total), 0, 100));
            }
            // A copy that ends short of the size read at the start is treated as a failure.
            if (sudah != total)
                throw new IOException($"Menyalin terputus di {sudah}/{total} byte.");
            progres.Report(100);
        }

        private static void Gagal(Form pemilik, Hasil h, string pesan)
        {
            // Only web sources get the browser fallback. A local source only shows an OK message.
            var web = h.Sumber!.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            var msg = web
                ? "Gagal mengunduh update di dalam aplikasi:\n" + pesan +
                  "\n\nBuka unduhan di browser sebagai alternatif?"
                : "Gagal memasang update:\n" + pesan;
            var ans = MessageBox.Show(pemilik, msg, "Update gagal",
                web ? MessageBoxButtons.YesNo : MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (ans != DialogResult.Yes || !web) return;

            try
            {
                // buka URL installer di browser default
                Process.Start(new ProcessStartInfo { FileName = h.Sumber!, UseShellExecute = true });
                MessageBox.Show(pemilik, "Browser akan mengunduh installernya.\n\n" +
                    "Jalankan berkas itu setelah unduhan selesai; aplikasi versi lama tetap bisa dipakai sampai saat itu.",
                    "Unduh update di browser", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(pemilik, "Browser juga gagal dibuka:\n" + ex.Message,
                    "Update gagal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void PasangDanBuka(string path)
        {
            // Jalankan installer secara senyap; /SUPPRESSMSGBOXES melewati kotak pesan installer.
            try
            {
                // This is the current exe in the application folder. The relaunch script waits for
                // it and then starts it.
                var exe = Path.Combine(AppContext.BaseDirectory, ProcName + ".exe");
                // Installer tanpa tanda tangan Authenticode yang sah (mis. diubah di feed atau di jalan) tidak dijalankan.
                if (!TandaTanganSah(path)) throw new InvalidOperationException("tanda tangan digital installer tidak sah atau tidak ada.");
                // UseShellExecute lets Windows show the UAC elevation prompt for the installer.
                var p = Process.Start(new ProcessStartInfo(path, "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES")
                {
                    UseShellExecute = true
                });
                // If no process handle comes back, nothing is scheduled to reopen the app, but it
                // still exits below.
                if (p != null)
                    JadwalkanBukaLagi(p.Id, exe);   // setelah Setup keluar, buka versi baru
            }
            catch (Exception ex)
            {
                MessageBox.Show("Installer update tidak bisa dijalankan:\n" + ex.Message,
                    "AUTO UPDATE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // The application exits only after the installer was started, so that the
                // installer can replace the files.
                Application.Exit();
            }
            catch { }
        }

        // WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2, tanpa UI): 0 = tanda tangan sah dan rantainya dipercaya.
        private static bool TandaTanganSah(string path)
        {
            // The file info is copied to unmanaged memory because WinTrustData holds only a
            // pointer to it. DestroyStructure frees the marshalled path string before FreeHGlobal
            // frees the block.
            var file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
            var pFile = Marshal.AllocHGlobal(file.cbStruct);
            Marshal.StructureToPtr(file, pFile, false);
            try
            {
                // dwUnionChoice 1 makes the call read pFile as file info. Fields left unset,
                // including the revocation checks and dwStateAction, stay zero.
                var data = new WinTrustData { cbStruct = Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                var aksi = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Any nonzero return value, for a bad chain, no signature or a changed file,
                // counts as not valid.
                return WinVerifyTrust(IntPtr.Zero, ref aksi, ref data) == 0;
            }
            catch { return false; }   // wintrust tak ada (bukan Windows): tak terverifikasi
            finally { Marshal.DestroyStructure<WinTrustFileInfo>(pFile); Marshal.FreeHGlobal(pFile); }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

        /// <summary>
        /// Sequential layout with Unicode strings keeps the fields in declared order, so the native
        /// call reads them where it expects them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo { public int cbStruct; public string pcwszFilePath; public IntPtr hFile, pgKnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            /// <summary>
            /// Fields not set in TandaTanganSah stay zero or IntPtr.Zero.
            /// </summary>
            public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
            public int dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
            public int dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
            public int dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
        }

        // Skrip PowerShell: tunggu proses Setup keluar dan exe bisa dibuka, lalu jalankan exe
        // baru dan hapus skrip itu sendiri.
        public static string RelaunchScript(int setupPid, string exe)
        {
            // Single quotes are doubled, so C:\it's\app.exe is written into the script as
            // 'C:\it''s\app.exe'.
            string e = exe.Replace("'", "''");   // escape tanda kutip tunggal dalam string PowerShell
            // The script waits for the Setup process to exit. It then tries up to 40 times, 500 ms
            // apart (about 20 seconds), to open the exe with no sharing, which succeeds only when
            // nothing else holds it. It starts the exe only if one of those tries succeeded.
            return
                $"while (Get-Process -Id {setupPid} -ErrorAction SilentlyContinue) {{ Start-Sleep -Milliseconds 500 }}\n" +
                $"$ok = $false\n" +
                $"for ($i = 0; $i -lt 40; $i++) {{ try {{ $f = [IO.File]::Open('{e}', 'Open', 'ReadWrite', 'None'); $f.Close(); $ok = $true; break }} catch {{ Start-Sleep -Milliseconds 500 }} }}\n" +
                $"if ($ok) {{ Start-Process -FilePath '{e}' }}\n" +
                $"Remove-Item -Path $PSCommandPath -ErrorAction SilentlyContinue";
        }

        private static void JadwalkanBukaLagi(int setupPid, string exe)
        {
            try
            {
                // A fixed file name in %TEMP% means each update overwrites the script from the
                // previous one.
                var script = Path.Combine(Path.GetTempPath(), "atlas-sbr-relaunch.ps1");
                File.WriteAllText(script, RelaunchScript(setupPid, exe));
                // The script runs hidden with the execution policy bypassed. Any failure here is
                // ignored, so the installer still runs and only the automatic reopen is lost.
                Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
                { UseShellExecute = true });
            }
            catch { }
        }
    }
}
