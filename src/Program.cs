using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ObriTro;

/// <summary>Titik masuk. Hanya satu instance yang berjalan: proses kedua menyerahkan path berkasnya ke proses yang sudah berjalan lewat QueueFile, membawanya ke depan, lalu keluar.</summary>
internal static class Program
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Antrean sederhana antarproses: path berkas yang diminta dibuka.</summary>
    public static string QueueFile => Path.Combine(Path.GetTempPath(), "atlas-sbr-open.txt");
    public static string NotaFile => Path.Combine(Path.GetTempPath(), "atlas-sbr-nota.txt");

    [STAThread]
    private static void Main(string[] args)
    {
        // Only paths that exist at launch are passed on or opened; other arguments are dropped.
        var files = args.Where(File.Exists).ToList();
        // Named mutex shared by all sessions' launches of this program; createdNew false means
        // another instance already holds it.
        var once = new Mutex(true, @"SCHEMATIC-BV-READER-SINGLE-INSTANCE", out bool createdNew);
        try
        {
            if (!createdNew)
            {
                // Sudah ada. Bawa ke depan proses YANG ADA-JENDELA-NYA, berikan listnya (kalau ada), lalu berhenti.
                var others = Process.GetProcessesByName("SchematicBoardviewReader").Where(x => x.Id != Environment.ProcessId).ToList();
                // Proses lama bisa saja baru start dan belum punya jendela.
                // Tunggu hingga ~8 detik selama ada proses lama yang masih dalam tahap start.

                var deadline = Environment.TickCount64 + 8000;

                Process? target;

                do
                {
                    // A process counts as usable only once it has a main window to bring forward.
                    target = others.FirstOrDefault(x =>

                    {
                        try
                        {
                            return x.MainWindowHandle != IntPtr.Zero;
                        }
                        catch { return false; } // proses lama sudah mati / akses ditolak
                    });

                    if (target != null) // ketemu
                    {
                        if (files.Count > 0) // kalau ada arg, kasih tahu dulu
                        {
                            // The running instance reads paths from this temp file; appending
                            // keeps paths queued by earlier launches.
                            try { File.AppendAllLines(QueueFile, files); } catch { }
                        }

                        try { SetForegroundWindow(target.MainWindowHandle); } catch { }
                        return;
                    }

                    // Waiting only makes sense while some other process started under 8 s ago and
                    // may still be creating its window.
                    if (!others.Any(x =>
                    {
                        try
                        {
                            return (DateTime.Now - x.StartTime).TotalSeconds < 8;
                        }
                        catch { return false; }
                    })) break; // semua proses lama sudah lewat tahap start → tidak perlu ditunggu

                    if (Environment.TickCount64 > deadline) break; // terlalu lama juga tidak wajar

                    Thread.Sleep(400); // masih dalam tahap start → nunggu & cari ulang berikutnya
                    others = Process.GetProcessesByName("SchematicBoardviewReader").Where(x => x.Id != Environment.ProcessId && !x.HasExited).ToList();
                }
                while(others.Count > 0);

                // Processes that never showed a window are ended so this launch can take over as
                // the running instance.
                foreach (var old in others)
                { 
                    try { old.Kill(); old.WaitForExit(5000); } catch { }
                }
                // Anything still alive after the kill attempt could not be ended from here, so
                // this launch gives up.
                var noVisual = others.Where(x => { try { return !x.HasExited; } catch { return false; } }).ToList();
                if (noVisual.Count > 0)
                {
                    MessageBox.Show($"SBR masih jalan di latar belakang tanpa jendela (PID {string.Join(", ", noVisual.Select(x => x.Id))}) dan prosesnya tidak bisa ditutup dari sini — biasanya karena jalankan dengan hak Administrator.\n\nTutup proses itu di Task Manager → tab Detail, lalu buka SBR lagi.", "SBR tidak bisa dibuka", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // This launch becomes the running instance but still queues its paths; they are
                // also passed to MainForm directly.
                if (files.Count > 0)
                    try { File.AppendAllLines(QueueFile, files); } catch { }
            }

            ApplicationConfiguration.Initialize();
            Db.Init();
            AiAccess.Pulihkan();
            Application.Run(new MainForm(files));
        }
        finally
        {
            // Disposing releases the handle; the mutex was created owned, so the next launch sees
            // it free once this process ends.
            once?.Dispose(); // lepas mutex supaya launch berikutnya normal
        }
    }
}
