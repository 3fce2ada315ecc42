using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Text.Json;
using ZENTATIA_MANAGEMENT.Forms;

namespace ObriTro {
    partial class MainForm {
        /// <summary>
        /// Replaces any viewer already shown in the right-hand host with a new process for this
        /// document; each failure leaves a status message instead of throwing.
        /// </summary>
        private async System.Threading.Tasks.Task OpenBvPageAsync(Db.DocRec d) {
            _pdfViewR.Visible = false; _bvHostR.Visible = true;
            _bvMsgR.Text = "Membuka " + d.Name + " di Board Viewer...";
            try {
                // tutup Board Viewer lama (exe) — bersih
                try { if (_bvHwndR != IntPtr.Zero) BoardViewerLauncher.DetachChild(_bvHwndR); } catch { }
                try { _bvProcR?.Kill(); } catch { }
                // Cleared even if detach or kill failed, so a failed start below leaves no stale
                // handle for the next call.
                _bvHwndR = IntPtr.Zero;
                string exe = BoardViewerLauncher.FindExe() ?? BoardViewerLauncher.PromptPickExe(this);
                if (exe == null) { _bvMsgR.Text = "Board Viewer tidak ditemukan — pilih exe lewat dialog."; return; }
                _bvProcR = BoardViewerLauncher.Start(d.Path, exe);
                if (_bvProcR == null) { _bvMsgR.Text = "Board Viewer gagal dijalankan."; return; }
                // Waiting for the window blocks for up to 15000 ms, so it runs off the UI thread;
                // embedding afterwards resumes on the form's context.
                IntPtr hwnd = await System.Threading.Tasks.Task.Run(() => BoardViewerLauncher.WaitForMainWindow(_bvProcR, 15000));
                if (hwnd == IntPtr.Zero) { _bvMsgR.Text = "Jendela Board Viewer tidak ditemukan."; return; }
                BoardViewerLauncher.EmbedChild(hwnd, _bvHostR);
                // The handle is stored only after a successful embed, so the next call detaches
                // only a window that was actually embedded.
                _bvHwndR = hwnd; _bvMsgR.Text = "";
            } catch (Exception ex) { _bvMsgR.Text = "Gagal membuka boardview: " + ex.Message; }
        }

        
        /// <summary>Arahkan host Board Viewer ke dokumen ini + tanam jendelanya bila sudah siap.
        /// Instance yg sama dipakai ulang; begitu dokumennya diganti, exe
        /// di-restart dengan file baru.</summary>
        private async System.Threading.Tasks.Task EnsureBvLoadedAsync(Db.DocRec d, Control host) {
            try {
                string? exe = BoardViewerLauncher.SavedExePath() ?? BoardViewerLauncher.FindExe()
                              ?? BoardViewerLauncher.PromptPickExe(this);
                if (exe == null) return;
                // Restarts the viewer when no process exists, it has exited, its window was never
                // found, or a different document is requested; the same live document is only
                // re-embedded.
                if (_bvProc == null || _bvProc.HasExited || _bvHwnd == IntPtr.Zero || _curDoc == null || _curDoc.Id != d.Id) {
                    try { _bvProc?.Kill(); } catch { }
                    _bvProc = null; _bvHwnd = IntPtr.Zero;
                }
                if (_bvProc == null) {
                    // Set before the window wait; a window that never appears leaves _bvHwnd zero,
                    // so the next call for this document restarts the viewer instead of reusing it.
                    _curDoc = d;
                    _bvProc = BoardViewerLauncher.Start(d.Path, exe);
                    _bvHwnd = _bvProc == null ? IntPtr.Zero
                        : await System.Threading.Tasks.Task.Run(() => BoardViewerLauncher.WaitForMainWindow(_bvProc, 15000));
                    if (_bvHwnd == IntPtr.Zero) return;
                    // Installed only after a fresh window is found, not on a re-embed of the
                    // running viewer.
                    PasangMouseHook();
                }
                // Also runs for an already running viewer, so switching hosts moves the same
                // window.
                BoardViewerLauncher.EmbedChild(_bvHwnd, host);
            } catch { /* biarkan host kosong kalau gagal */ }
        }
    }
}
