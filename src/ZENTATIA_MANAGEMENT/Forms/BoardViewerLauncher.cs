/*
 * Finds an external boardview program, launches it on a CAD file, docks its window into a WinForms
 * control, and reads or drives which part or net the viewer has selected. FindExe looks in several
 * places in a fixed order and saves each hit it finds to a small JSON settings file. Start
 * launches the program and WaitForMainWindow polls for its window. Embed or EmbedChild then docks
 * that window, and Fit, Detach and DetachChild keep it placed or release it. Selection is read and
 * set through Win32 combo box messages, with UI Automation as a fallback. The static OwnedDock
 * flag and the ChildFit map hold docking state across calls.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;
using ZENTATIA_MANAGEMENT.Services;

namespace ZENTATIA_MANAGEMENT.Forms
{
    /// <summary>
    /// Static helper with no instance state. Members that touch WinForms controls, and EmbedChild's
    /// Forms.Timer, must run on the thread that owns the host control.
    /// </summary>
    internal static class BoardViewerLauncher
    {
        /// <summary>
        /// Shape of the settings JSON. Only ExePath is stored, and JsonOpt reads it in any letter
        /// case.
        /// </summary>
        private sealed class Settings
        {
            public string ExePath { get; set; }
        }

        /// <summary>
        /// Lower-case extensions with their leading dot. IsCadFile compares them exactly and
        /// IsFilePathTitle looks for them as substrings. CadOpenFilter is a separate string, so
        /// editing this array does not change the dialog filter.
        /// </summary>
        internal static readonly string[] CadExt =
        {
            ".brd", ".cad", ".bdv", ".fz", ".fvx", ".fvb", ".bvr", ".bv", ".asc", ".pcb", ".cae", ".xzz", ".tvw", ".cst", ".gr", ".bd2", ".brd2"
        };
        /// <summary>
        /// Executable file names tried in each candidate folder, in this order. The recursive
        /// search also matches them ignoring case.
        /// </summary>
        private static readonly string[] ExeNames =
        {
            "BoardViewer.exe", "openboardview.exe", "OpenBoardView.exe", "FlexBV.exe"
        };
        /// <summary>
        /// Indented output keeps the settings file readable. Case-insensitive names let "exepath"
        /// or "ExePath" both load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpt = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// SaveExePath creates this file's folder under AppDataPaths.Root when it is missing.
        /// </summary>
        private static readonly string SettingsPath = System.IO.Path.Combine(
            AppDataPaths.Root, "ZentaTia", "MANAJEMEN SERVIS", "board-viewer.json");
        /// <summary>
        /// Fixed install folder. FindExe checks it before the saved setting, and SearchRoots and
        /// the pick dialog also use it.
        /// </summary>
        private const string KnownInstallDir = @"F:\BOARDVIEW LAPTOP\BoardViewer 2.1.0.8";
        /// <summary>
        /// Fixed executable path inside KnownInstallDir. When it exists, FindExe returns it and
        /// saves it over any earlier choice.
        /// </summary>
        private const string KnownExe = @"F:\BOARDVIEW LAPTOP\BoardViewer 2.1.0.8\BoardViewer.exe";
        /// <summary>
        /// Set by Embed and cleared by Detach. IsEmbedded reads it to accept an unparented window
        /// that only sits over the host as docked.
        /// </summary>
        private static bool OwnedDock;
        // Releases the refit handlers and guard timer of each window EmbedChild placed; run by
        // DetachChild and by the next EmbedChild of the same window.
        private static readonly Dictionary<IntPtr, Action> ChildFit = new Dictionary<IntPtr, Action>();

        /// <summary>
        /// Matches a word of 1–3 letters, 1–4 digits and 0–2 trailing letters in either case, e.g.
        /// "u7501" or "PC12A". The \b anchors stop it from matching inside a longer word.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DesignatorRx =
            new System.Text.RegularExpressions.Regex(
                @"\b([A-Za-z]{1,3}\d{1,4}[A-Za-z]{0,2})\b",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Same shape as DesignatorRx but upper-case only and anchored to the whole string. It is
        /// applied to designators that were already upper-cased, and RankDesignator gives a match
        /// rank 1.
        /// </summary>
        private static readonly Regex GoodPartRx = new Regex(
            @"^[A-Z]{1,3}\d{1,4}[A-Z]{0,2}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// "N" followed by four or more digits, e.g. "N1234". RankDesignator gives it the worst
        /// rank, 30.
        /// </summary>
        private static readonly Regex NetIdRx = new Regex(
            @"^N\d{4,}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// "V", up to three letters and up to three digits, e.g. "VDD3" or "V5". RankDesignator
        /// checks this before GoodPartRx, so such names get rank 20 rather than 1.
        /// </summary>
        private static readonly Regex PowerNetRx = new Regex(
            @"^V[A-Z]{0,3}\d{0,3}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Index values for Get/SetWindowLongPtr. GwlHwndParent on a top-level window sets its
        /// owner, not its parent.
        /// </summary>
        private const int GwlStyle = -16;
        private const int GwlExStyle = -20;
        private const int GwlHwndParent = -8;
        /// <summary>
        /// WS_ style bits that Embed, EmbedChild and DetachChild add or strip. WsPopup needs an
        /// unchecked cast because its high bit is set.
        /// </summary>
        private const int WsCaption = 0x00C00000;
        private const int WsSysMenu = 0x00080000;
        private const int WsThickFrame = 0x00040000;
        private const int WsMinimizeBox = 0x00020000;
        private const int WsMaximizeBox = 0x00010000;
        private const int WsMaximize = 0x01000000;
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipSiblings = 0x04000000;
        private const int WsClipChildren = 0x02000000;
        private const int WsPopup = unchecked((int)0x80000000);
        /// <summary>
        /// Extended style bits. WsExAppWindow gives a taskbar button, and WsExControlParent lets
        /// dialog keyboard navigation enter a child window's controls.
        /// </summary>
        private const int WsExAppWindow = 0x00040000;
        private const int WsExDlgModalFrame = 0x00000001;
        private const int WsExControlParent = 0x00010000;
        /// <summary>
        /// Z-order targets for SetWindowPos: the top of the order, or the bottom (used by
        /// HideOverlay).
        /// </summary>
        private static readonly IntPtr HwndTop = IntPtr.Zero;
        private static readonly IntPtr HwndBottom = new IntPtr(1);
        /// <summary>
        /// ShowWindow commands. SwRestore un-minimizes and un-maximizes a window before it is
        /// restyled or resized.
        /// </summary>
        private const int SwRestore = 9;
        private const int SwShowNormal = 1;
        private const int SwShow = 5;
        private const int SwHide = 0;
        /// <summary>
        /// SetWindowPos flags. SwpFrameChanged makes Windows apply style bits changed through
        /// SetWindowLongPtr.
        /// </summary>
        private const uint SwpNoCopyBits = 0x0100;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;
        private const uint SwpHideWindow = 0x0080;
        private const uint SwpFrameChanged = 0x0020;
        /// <summary>
        /// GwOwner is used with GetWindow to skip owned windows. GaRoot is used with GetAncestor to
        /// reach the top-level window.
        /// </summary>
        private const uint GwOwner = 4;
        private const uint GaRoot = 2;

        /// <summary>
        /// user32 imports for window enumeration, geometry, styles, reparenting and focus.
        /// EnumWindows and EnumChildWindows call back synchronously on the calling thread.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out Rect lpRect);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetDlgCtrlID(IntPtr hWnd);

        /// <summary>
        /// Combo box messages and notification codes. A WM_COMMAND wParam carries the notification
        /// code in its high word and the control id in its low word.
        /// </summary>
        private const int CbGetCount = 0x0146;
        private const int CbGetLbText = 0x0148;
        private const int CbGetCurSel = 0x0147;
        private const int CbFindString = 0x014C;
        private const int CbFindStringExact = 0x0158;
        private const int CbSetCurSel = 0x014E;
        private const int CbShowDropDown = 0x014F;
        private const int WmCommand = 0x0111;
        private const int CbnSelChange = 1;
        private const int CbnSelEndOk = 9;
        private const int BmClick = 0x00F5;

        /// <summary>
        /// Three SendMessageW bindings. They pass lParam as a raw pointer, as a Unicode string, or
        /// as a writable StringBuilder that receives item text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessagePtr(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SendMessageStr(IntPtr hWnd, int msg, int wParam, string lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SendMessageSb(IntPtr hWnd, int msg, int wParam, System.Text.StringBuilder lParam);

        /// <summary>
        /// Same layout as Win32 RECT. GetWindowRect fills it in screen coordinates.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Callback for EnumWindows and EnumChildWindows. Returning false stops the enumeration
        /// early.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// A null path becomes "", which has no extension and gives false. For example,
        /// "job\Board.BRD" gives ".brd" and true, while "notes.txt" gives false.
        /// </summary>
        public static bool IsCadFile(string path)
        {
            var ext = System.IO.Path.GetExtension(path ?? "").ToLowerInvariant();
            return Array.Exists(CadExt, e => e == ext);
        }

        /// <summary>
        /// Filter for an open-file dialog, written as label|patterns pairs: CAD formats, PDF,
        /// images, then all files.
        /// </summary>
        public static string CadOpenFilter
        {
            get
            {
                return "Boardview CAD|*.brd;*.cad;*.bdv;*.fz;*.fvx;*.fvb;*.bvr;*.bv;*.asc;*.pcb;*.cae;*.xzz;*.tvw|"
                     + "PDF|*.pdf|"
                     + "Gambar|*.jpg;*.jpeg;*.png;*.webp;*.bmp|"
                     + "Semua|*.*";
            }
        }

        /// <summary>
        /// Returns the stored path only if the file still exists. A missing settings file, bad
        /// JSON, a blank value or a path that no longer exists all give null.
        /// </summary>
        public static string SavedExePath()
        {
            try
            {
                if (!System.IO.File.Exists(SettingsPath)) return null;
                var cfg = JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(SettingsPath), JsonOpt);
                var p = cfg?.ExePath?.Trim();
                return !string.IsNullOrWhiteSpace(p) && System.IO.File.Exists(p) ? p : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Replaces the whole settings file with the single given path. Any I/O or serialization
        /// error is swallowed, so nothing is persisted and nothing is thrown.
        /// </summary>
        public static void SaveExePath(string exe)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath));
                System.IO.File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings { ExePath = exe }, JsonOpt));
            }
            catch { }
        }

        /// <summary>
        /// Collects the app base directory, the WinForms startup path and the process folder, then
        /// removes case-insensitive duplicates in first-seen order. Each lookup is guarded because
        /// it can throw in some hosting setups.
        /// </summary>
        private static IEnumerable<string> AppDirs()
        {
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory)) list.Add(AppContext.BaseDirectory);
            try
            {
                if (!string.IsNullOrWhiteSpace(System.Windows.Forms.Application.StartupPath))
                    list.Add(System.Windows.Forms.Application.StartupPath);
            }
            catch { }
            try
            {
                var pd = System.IO.Path.GetDirectoryName(Environment.ProcessPath);
                if (!string.IsNullOrWhiteSpace(pd)) list.Add(pd);
            }
            catch { }
            return list.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields candidate paths in priority order without checking that they exist;
        /// FindExe checks each one. Paths can repeat, e.g. the bundled path can appear again from
        /// the "BoardViewer" folder under the base directory.
        /// </summary>
        private static IEnumerable<string> CandidateExes()
        {
            var bundled = BundledExePath();
            if (bundled != null) yield return bundled;
            yield return KnownExe;
            foreach (var e in ExeNames) yield return System.IO.Path.Combine(KnownInstallDir, e);

            var local = AppDataPaths.Root;
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var dirs = new[]
            {
                System.IO.Path.Combine(AppContext.BaseDirectory, "BoardViewer"),
                @"F:\BOARDVIEW LAPTOP",
                System.IO.Path.Combine(local, "BoardViewer"),
                System.IO.Path.Combine(pf, "BoardViewer"),
                System.IO.Path.Combine(pf86, "BoardViewer"),
                System.IO.Path.Combine(pf, "OpenBoardView"),
                System.IO.Path.Combine(pf86, "OpenBoardView"),
                System.IO.Path.Combine(local, "Programs", "OpenBoardView"),
                desk
            };
            foreach (var d in dirs)
                foreach (var e in ExeNames)
                    yield return System.IO.Path.Combine(d, e);
        }

        /// <summary>
        /// Roots that FindExe searches recursively once every direct candidate has missed. Roots
        /// that do not exist are skipped there.
        /// </summary>
        private static IEnumerable<string> SearchRoots()
        {
            foreach (var b in AppDirs())
                yield return System.IO.Path.Combine(b, "BoardViewer");
            yield return KnownInstallDir;
            yield return @"F:\BOARDVIEW LAPTOP";
            var local = AppDataPaths.Root;
            yield return System.IO.Path.Combine(local, "BoardViewer");
            yield return System.IO.Path.Combine(local, "Apps");
            yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            yield return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
        }

        /// <summary>
        /// Returns the first app folder that holds BoardViewer\BoardViewer.exe, or null.
        /// PromptPickExe and CandidateExes also use it.
        /// </summary>
        public static string BundledExePath()
        {
            foreach (var baseDir in AppDirs())
            {
                var p = System.IO.Path.Combine(baseDir, "BoardViewer", "BoardViewer.exe");
                if (System.IO.File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Search order: bundled executable, fixed known path, saved setting, candidate list, then
        /// a recursive scan of SearchRoots. Every hit except the saved one is written back through
        /// SaveExePath, so a bundled or fixed executable replaces an earlier user pick. Returns
        /// null when nothing is found, and the caller can then use PromptPickExe.
        /// </summary>
        public static string FindExe()
        {
            var bundled = BundledExePath();
            if (bundled != null)
            {
                SaveExePath(bundled);
                return bundled;
            }
            if (System.IO.File.Exists(KnownExe))
            {
                SaveExePath(KnownExe);
                return KnownExe;
            }
            var saved = SavedExePath();
            if (saved != null) return saved;
            foreach (var c in CandidateExes())
            {
                if (System.IO.File.Exists(c))
                {
                    SaveExePath(c);
                    return c;
                }
            }
            foreach (var root in SearchRoots())
            {
                if (!System.IO.Directory.Exists(root)) continue;
                // A recursive scan that reaches an inaccessible subfolder throws. The catch
                // abandons that root only and moves on to the next one.
                try
                {
                    // The enumeration is lazy, so the scan stops at the first file whose name
                    // matches an ExeNames entry ignoring case.
                    var hit = System.IO.Directory.EnumerateFiles(root, "*.exe", System.IO.SearchOption.AllDirectories)
                        .Where(f =>
                        {
                            var n = System.IO.Path.GetFileName(f);
                            return ExeNames.Any(e => string.Equals(e, n, StringComparison.OrdinalIgnoreCase));
                        })
                        .Take(1)
                        .FirstOrDefault();
                    if (hit != null)
                    {
                        SaveExePath(hit);
                        return hit;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Lets the user choose the executable and saves the choice. Cancelling returns null and
        /// leaves the settings file unchanged.
        /// </summary>
        public static string PromptPickExe(System.Windows.Forms.IWin32Window owner)
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Pilih Board Viewer (BoardViewer.exe / OpenBoardView.exe)",
                Filter = "Board Viewer|BoardViewer.exe;openboardview.exe;OpenBoardView.exe;FlexBV.exe|Program (*.exe)|*.exe",
                CheckFileExists = true,
                InitialDirectory = System.IO.Path.GetDirectoryName(BundledExePath()) ?? (System.IO.Directory.Exists(KnownInstallDir)
                    ? KnownInstallDir
                    : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
            };
            if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
            SaveExePath(dlg.FileName);
            return dlg.FileName;
        }

        /// <summary>
        /// Returns null without starting anything when the CAD file is missing. With a usable
        /// exePath, the program runs directly with the quoted CAD path as its only argument and its
        /// own folder as the working directory.
        /// </summary>
        public static Process Start(string cadPath, string exePath)
        {
            if (string.IsNullOrWhiteSpace(cadPath) || !System.IO.File.Exists(cadPath)) return null;
            if (!string.IsNullOrWhiteSpace(exePath) && System.IO.File.Exists(exePath))
            {
                return Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "\"" + cadPath + "\"",
                    UseShellExecute = false,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? ""
                });
            }
            // Without a usable executable, the CAD file opens through its shell file association.
            // Process.Start can return null here when no new process is created.
            return Process.Start(new ProcessStartInfo
            {
                FileName = cadPath,
                UseShellExecute = true,
                WorkingDirectory = System.IO.Path.GetDirectoryName(cadPath) ?? ""
            });
        }

        /// <summary>
        /// Polls every 150 ms until timeoutMs runs out, then makes one last scan. With the default
        /// 15000 ms that is about 100 polls. An exited process or any exception gives IntPtr.Zero.
        /// </summary>
        public static IntPtr WaitForMainWindow(Process proc, int timeoutMs = 15000)
        {
            var start = Environment.TickCount64;
            while (Environment.TickCount64 - start < timeoutMs)
            {
                try
                {
                    proc.Refresh();
                    if (proc.HasExited) return IntPtr.Zero;
                    // Enumerated windows come first because MainWindowHandle may point at a small
                    // or transient window; it is only a fallback.
                    var h = FindLargestWindow(proc.Id);
                    if (h != IntPtr.Zero) return h;
                    if (proc.MainWindowHandle != IntPtr.Zero) return proc.MainWindowHandle;
                }
                catch { return IntPtr.Zero; }
                System.Threading.Thread.Sleep(150);
            }
            try { return FindLargestWindow(proc.Id); }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Scans all top-level windows of pid that are visible and unowned. It tracks the largest
        /// one overall and the largest whose title contains the viewer's name text, and prefers the
        /// titled one. For example, a titled window of area 120000 wins over an untitled one of
        /// 960000.
        /// </summary>
        private static IntPtr FindLargestWindow(int pid)
        {
            IntPtr best = IntPtr.Zero;
            int bestArea = 0;
            IntPtr named = IntPtr.Zero;
            int namedArea = 0;
            var buf = new System.Text.StringBuilder(512);
            EnumWindows((h, _) =>
            {
                uint wpid;
                GetWindowThreadProcessId(h, out wpid);
                if ((int)wpid != pid) return true;
                if (!IsWindowVisible(h)) return true;
                if (GetWindow(h, GwOwner) != IntPtr.Zero) return true;
                Rect r;
                if (!GetWindowRect(h, out r)) return true;
                // Negative widths or heights count as 0, so a degenerate rect never becomes the
                // best candidate.
                int area = Math.Max(0, r.Right - r.Left) * Math.Max(0, r.Bottom - r.Top);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = h;
                }
                buf.Clear();
                GetWindowText(h, buf, buf.Capacity);
                if (buf.ToString().IndexOf("Board Viewer", StringComparison.OrdinalIgnoreCase) >= 0 && area > namedArea)
                {
                    namedArea = area;
                    named = h;
                }
                return true;
            }, IntPtr.Zero);
            // Returns IntPtr.Zero when pid has no visible, unowned top-level window.
            return named != IntPtr.Zero ? named : best;
        }

        /// <summary>
        /// Docks the viewer as a borderless popup laid over the host rather than a true child. When
        /// ownedByHostForm is true it is owned by the host's form, so it stays above that form. No
        /// resize handler is attached, so callers must call Fit again whenever the host moves or
        /// resizes.
        /// </summary>
        public static void Embed(IntPtr hwnd, System.Windows.Forms.Control host, bool ownedByHostForm = true)
        {
            if (hwnd == IntPtr.Zero || host == null) return;
            // Reading Handle forces the host's handle to be created, so FindForm().Handle and the
            // screen-coordinate math in Fit work.
            if (!host.IsHandleCreated) _ = host.Handle;

            host.Visible = true;
            host.BringToFront();
            host.Update();

            // Restore and ShowNormal clear a minimized or maximized state before restyling.
            // EnableWindow re-enables a window that was left disabled.
            ShowWindow(hwnd, SwRestore);
            ShowWindow(hwnd, SwShowNormal);
            EnableWindow(hwnd, true);

            var style = GetWindowLongPtr(hwnd, GwlStyle).ToInt64();
            // Removes the caption, frame, system menu and min/max boxes, and the child bit.
            // WS_POPUP is added so the window stays top-level but frameless.
            style &= ~(WsCaption | WsSysMenu | WsThickFrame | WsMinimizeBox | WsMaximizeBox | WsMaximize | WsChild);
            style |= WsPopup | WsClipSiblings | WsClipChildren | WsVisible;
            SetWindowLongPtr(hwnd, GwlStyle, (IntPtr)style);

            var exStyle = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
            exStyle &= ~(WsExAppWindow | WsExDlgModalFrame);
            // An unowned window keeps WS_EX_APPWINDOW, so it still has its own taskbar button.
            if (!ownedByHostForm) exStyle |= WsExAppWindow;
            SetWindowLongPtr(hwnd, GwlExStyle, (IntPtr)exStyle);

            if (ownedByHostForm)
            {
                var tlw = host.FindForm();
                if (tlw != null)
                    SetWindowLongPtr(hwnd, GwlHwndParent, tlw.Handle);
                OwnedDock = true;
            }
            else
            {
                try { SetWindowLongPtr(hwnd, GwlHwndParent, IntPtr.Zero); }
                catch { }
                OwnedDock = true;
            }

            // Fit is called with activate set so the viewer takes focus. Fit does nothing while
            // the host is smaller than 40 px in either direction.
            Fit(hwnd, host, activate: true);
            ShowWindow(hwnd, SwShow);
        }

        /// <summary>
        /// Reparents the viewer as a real WS_CHILD of host, so its position is relative to the
        /// host's client area and it moves with the host. Any earlier registration for the same
        /// hwnd is released first, through lama, so handlers and timers do not pile up. The new
        /// release action is stored in ChildFit.
        /// </summary>
        public static void EmbedChild(IntPtr hwnd, System.Windows.Forms.Control host)
        {
            if (hwnd == IntPtr.Zero || host == null) return;
            if (ChildFit.TryGetValue(hwnd, out var lama)) lama();
            if (!host.IsHandleCreated) _ = host.Handle;

            host.Visible = true;
            host.BringToFront();
            host.Update();

            var style = GetWindowLongPtr(hwnd, GwlStyle).ToInt64();
            // The popup bit is cleared and the child bit set before SetParent, so the window is a
            // proper child when it is reparented.
            style &= ~(long)(WsCaption | WsSysMenu | WsThickFrame | WsMinimizeBox | WsMaximizeBox | WsMaximize | WsPopup);
            style |= WsChild | WsClipSiblings | WsClipChildren | WsVisible;
            SetWindowLongPtr(hwnd, GwlStyle, (IntPtr)style);

            var exStyle = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
            exStyle &= ~(WsExAppWindow | WsExDlgModalFrame);
            exStyle |= WsExControlParent;
            SetWindowLongPtr(hwnd, GwlExStyle, (IntPtr)exStyle);

            SetParent(hwnd, host.Handle);
            // fit fills the host's client area from (0,0). SetWindowPos with SwpFrameChanged
            // applies the new styles, then MoveWindow repaints.
            void fit()
            {
                var r = host.ClientRectangle;
                SetWindowPos(hwnd, HwndTop, 0, 0, r.Width, r.Height, SwpNoCopyBits | SwpShowWindow | SwpFrameChanged);
                MoveWindow(hwnd, 0, 0, r.Width, r.Height, true);
            }
            fit();
            // Refits on resize and visibility changes. Errors are swallowed so a failing refit
            // never throws into the host's event dispatch.
            EventHandler refit = (_, __) => { try { fit(); } catch { } };
            host.Resize += refit;
            host.VisibleChanged += refit;
            ShowWindow(hwnd, SwShow);

            // Guard ticks on the UI thread every 1.5 s. It restores the viewer if it was minimized
            // or hidden and refits it if it shrank, and it stops for good once the host is
            // disposed.
            var guard = new System.Windows.Forms.Timer { Interval = 1500 };
            guard.Tick += (_, __) =>
            {
                try
                {
                    if (host.IsDisposed)
                    {
                        guard.Stop();
                        return;
                    }
                    if (!host.Visible) return;
                    if (IsIconic(hwnd) || !IsWindowVisible(hwnd))
                        ShowWindow(hwnd, SwRestore);
                    Rect r;
                    if (GetWindowRect(hwnd, out r))
                    {
                        var cr = host.ClientRectangle;
                        // Refits only when the window is more than 40 px smaller than the client
                        // area. With an 800×600 host, a 700×600 window is refitted (700 < 760) and
                        // a 780×600 window is left alone.
                        if (r.Right - r.Left < cr.Width - 40 || r.Bottom - r.Top < cr.Height - 40)
                            fit();
                    }
                }
                catch { }
            };
            guard.Start();
            // Release action that detaches both handlers, stops and disposes the timer, and
            // removes its own ChildFit entry. Both DetachChild and the next EmbedChild of the same
            // window run it.
            ChildFit[hwnd] = () => { host.Resize -= refit; host.VisibleChanged -= refit; guard.Stop(); guard.Dispose(); ChildFit.Remove(hwnd); };
            // Stops and disposes the guard timer when the host control is disposed.
            host.Disposed += (_, __) =>
            {
                try { guard.Stop(); guard.Dispose(); } catch { }
            };
        }

        /// <summary>
        /// Undoes EmbedChild. It runs the release action, puts back the popup, caption, frame and
        /// min/max bits, makes the window a desktop top-level window again and restores it. Every
        /// error is swallowed.
        /// </summary>
        public static void DetachChild(IntPtr hwnd)
        {
            try
            {
                if (ChildFit.TryGetValue(hwnd, out var lepas)) lepas();
                var style = GetWindowLongPtr(hwnd, GwlStyle).ToInt64();
                style &= ~WsChild;
                style |= WsPopup | WsVisible | WsCaption | WsSysMenu | WsThickFrame | WsMinimizeBox | WsMaximizeBox;
                SetWindowLongPtr(hwnd, GwlStyle, (IntPtr)style);
                SetParent(hwnd, IntPtr.Zero);
                ShowWindow(hwnd, SwRestore);
            }
            catch { }
        }

        /// <summary>
        /// Places the window over the host's client area in screen coordinates, at the top of the
        /// z-order. It does nothing while the host is smaller than 40 px in either direction, e.g.
        /// collapsed or minimized. Without activate it adds SwpNoActivate, so keyboard focus stays
        /// where it is.
        /// </summary>
        public static void Fit(IntPtr hwnd, System.Windows.Forms.Control host, bool activate = false)
        {
            if (hwnd == IntPtr.Zero || host == null || !host.IsHandleCreated) return;
            var r = host.RectangleToScreen(host.ClientRectangle);
            if (r.Width < 40 || r.Height < 40) return;
            var flags = SwpNoCopyBits | SwpShowWindow | SwpFrameChanged | (activate ? 0u : SwpNoActivate);
            SetWindowPos(hwnd, HwndTop, r.X, r.Y, r.Width, r.Height, flags);
        }

        /// <summary>
        /// Hides the window, then moves it to (-32000, -32000) at 8×8 at the bottom of the z-order,
        /// so it is out of sight even if something shows it again.
        /// </summary>
        public static void HideOverlay(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            try { ShowWindow(hwnd, SwHide); }
            catch { }
            try { SetWindowPos(hwnd, HwndBottom, -32000, -32000, 8, 8, SwpNoCopyBits | SwpNoActivate | SwpHideWindow | SwpFrameChanged); }
            catch { }
        }

        /// <summary>
        /// True when the host is the window's Win32 parent, which is the EmbedChild case.
        /// Otherwise, and only while OwnedDock is set, it is true when the window's top-left corner
        /// is within 80 px of the host client's top-left and the window is larger than 80×80. For a
        /// host at (100,200), a 900×600 window at (150,230) counts, and one at (200,200) does not.
        /// </summary>
        public static bool IsEmbedded(IntPtr hwnd, System.Windows.Forms.Control host)
        {
            if (hwnd == IntPtr.Zero || host == null || !host.IsHandleCreated) return false;
            try
            {
                if (GetParent(hwnd) == host.Handle) return true;
                if (!OwnedDock) return false;

                var r = host.RectangleToScreen(host.ClientRectangle);
                if (!GetWindowRect(hwnd, out var wr)) return false;
                return Math.Abs(wr.Left - r.Left) < 80 && Math.Abs(wr.Top - r.Top) < 80
                    && (wr.Right - wr.Left) > 80 && (wr.Bottom - wr.Top) > 80;
            }
            catch { return false; }
        }

        /// <summary>
        /// Clears OwnedDock, then removes both the owner and any parent. Each step is guarded
        /// separately, so one failing does not skip the other.
        /// </summary>
        public static void Detach(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            OwnedDock = false;
            try { SetWindowLongPtr(hwnd, GwlHwndParent, IntPtr.Zero); }
            catch { }
            try { SetParent(hwnd, IntPtr.Zero); }
            catch { }
        }

        public static void SetVisible(IntPtr hwnd, bool visible)
        {
            if (hwnd == IntPtr.Zero) return;
            ShowWindow(hwnd, visible ? SwShow : SwHide);
        }

        /// <summary>
        /// Restore, show and enable each run in their own try, so a failure in one does not stop
        /// the rest.
        /// </summary>
        public static void ShowRestored(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            try { ShowWindow(hwnd, SwRestore); }
            catch { }
            try { ShowWindow(hwnd, SwShow); }
            catch { }
            try { EnableWindow(hwnd, true); }
            catch { }
        }

        /// <summary>
        /// Reads only the combo boxes. It returns the Parts text, or the Nets text when Parts is
        /// blank, or null.
        /// </summary>
        public static string TryReadSelection(IntPtr hwnd)
        {
            var combo = TryReadBothCombos(hwnd);
            if (string.IsNullOrWhiteSpace(combo.parts))
                return combo.nets;
            return combo.parts;
        }

        /// <summary>
        /// Works in stages. First the combo boxes: if either combo yields text, both values are
        /// returned. Next the window title and child window texts, keeping the designator with the
        /// lowest rank. Last, a UI Automation scan, only if nothing was found. The later stages
        /// only fill the first value, and nets is always null there.
        /// </summary>
        public static (string parts, string nets) TryReadSelectionBoth(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return (null, null);
            var debug = new List<string>();

            try
            {
                var combo = TryReadBothCombos(hwnd);
                debug.AddRange(combo.debug);
                if (!string.IsNullOrWhiteSpace(combo.parts) || !string.IsNullOrWhiteSpace(combo.nets))
                {
                    debug.Add("== result: Parts=" + (combo.parts ?? "(null)") + " Nets=" + (combo.nets ?? "(null)"));
                    DumpDebugLog(debug);
                    return (combo.parts, combo.nets);
                }
            }
            catch { }

            // bestRank starts at int.MaxValue, so the first candidate always wins. The comparison
            // is strict, so an equal rank keeps the earlier candidate.
            string best = null;
            int bestRank = int.MaxValue;
            string boardFileName = "";

            try
            {
                var title = WindowText(hwnd);
                debug.Add("[title] " + title);
                if (!string.IsNullOrWhiteSpace(title))
                {
                    // A title that looks like a path supplies the board's file name, so a child
                    // showing that name is not taken as a part. A title that does not look like a
                    // path becomes the first candidate.
                    if (IsFilePathTitle(title))
                    {
                        boardFileName = System.IO.Path.GetFileNameWithoutExtension(title);
                        debug.Add("[title] boardFileName=" + boardFileName);
                    }
                    else
                    {
                        var d = ExtractDesignator(title);
                        if (d != null)
                        {
                            best = d;
                            bestRank = RankDesignator(d, title);
                            debug.Add("  → pick: " + d + " (rank " + bestRank + ")");
                        }
                    }
                }
            }
            catch { }

            try
            {
                EnumChildWindows(hwnd, (h, _) =>
                {
                    var t = WindowText(h);
                    if (string.IsNullOrWhiteSpace(t)) return true;
                    debug.Add("[child] " + t);

                    if (IsFilePathTitle(t)) return true;
                    // For example, a title "D:\jobs\MB123.brd" gives boardFileName "MB123". A
                    // child showing "MB123" would otherwise pass DesignatorRx and win with rank 1.
                    if (boardFileName.Length > 0 && string.Equals(t, boardFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        debug.Add("  → skip (board filename)");
                        return true;
                    }

                    var d = ExtractDesignator(t);
                    if (d == null) return true;
                    int r = RankDesignator(d, t);
                    debug.Add("  → cand: " + d + " (rank " + r + ") from '" + t + "'");
                    if (r < bestRank)
                    {
                        bestRank = r;
                        best = d;
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch { }

            // The UI Automation scan is slower, so it runs only when neither the title nor any
            // child window gave a designator.
            if (best == null)
            {
                try
                {
                    var flaUi = TryReadSelectionFlaUi(hwnd);
                    best = flaUi.part;
                    debug.AddRange(flaUi.debug);
                }
                catch { }
            }

            debug.Add("== result: " + (best ?? "(null)"));
            DumpDebugLog(debug);
            return (best, null);
        }

        private static string TryReadPartsComboSelection(IntPtr hwnd, List<string> debug)
        {
            var combos = TryReadBothCombos(hwnd);
            debug.AddRange(combos.debug);
            if (!string.IsNullOrWhiteSpace(combos.parts))
            {
                debug.Add("[combo] return Parts: " + combos.parts);
                return combos.parts;
            }
            return null;
        }

        private static string TryReadNetsComboSelection(IntPtr hwnd, List<string> debug)
        {
            var combos = TryReadBothCombos(hwnd);
            debug.AddRange(combos.debug);
            if (!string.IsNullOrWhiteSpace(combos.nets))
            {
                debug.Add("[combo] return Nets: " + combos.nets);
                return combos.nets;
            }
            return null;
        }

        /// <summary>
        /// Finds every descendant combo box, hidden ones included, with its item count and screen
        /// rect. Combos are sorted by left edge; the leftmost is read as Parts and the rightmost as
        /// Nets. With one combo, only Parts is read. Each step is appended to the returned debug
        /// list.
        /// </summary>
        private static (string parts, string nets, List<string> debug) TryReadBothCombos(IntPtr hwnd)
        {
            var debug = new List<string>();
            var combos = new List<(IntPtr, int, Rect)>();
            try
            {
                EnumChildWindows(hwnd, (h, _) =>
                {
                    var cls = ClassName(h);
                    if (cls.IndexOf("ComboBox", StringComparison.OrdinalIgnoreCase) < 0) return true;
                    var cnt = SendMessagePtr(h, CbGetCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
                    Rect r;
                    GetWindowRect(h, out r);
                    debug.Add("[combo] class=" + cls + " count=" + cnt + " pos=(" + r.Left + "," + r.Top + ")");
                    combos.Add((h, cnt, r));
                    return true;
                }, IntPtr.Zero);
            }
            catch { }

            if (combos.Count == 0) return (null, null, debug);

            combos.Sort((a, b) => a.Item3.Left.CompareTo(b.Item3.Left));

            var leftCombo = combos[0];
            // ^1 is the last element, i.e. the combo furthest to the right.
            var rightCombo = combos.Count > 1 ? combos[^1] : leftCombo;

            // Returns null for an empty combo. With no selection (curSel −1) it falls back to the
            // combo's own window text, which holds typed text in an editable combo. Otherwise it
            // reads the selected item through CB_GETLBTEXT into a 256-character buffer.
            string ReadComboText(IntPtr handle, int count, string label)
            {
                if (handle == IntPtr.Zero || count <= 0) return null;
                int cur = SendMessagePtr(handle, CbGetCurSel, IntPtr.Zero, IntPtr.Zero).ToInt32();
                debug.Add("[combo:" + label + "] curSel=" + cur + " (count=" + count + ")");
                if (cur < 0)
                {
                    var text = WindowText(handle);
                    debug.Add("[combo:" + label + "] curSel=-1, text=" + text);
                    if (!string.IsNullOrWhiteSpace(text))
                        return text.Trim();
                    return null;
                }
                var buf = new System.Text.StringBuilder(256);
                SendMessageSb(handle, CbGetLbText, cur, buf);
                var item = buf.ToString().Trim();
                debug.Add("[combo:" + label + "] item=" + item);
                return item.Length > 0 ? item : null;
            }

            var parts = ReadComboText(leftCombo.Item1, leftCombo.Item2, "Parts");
            // When only one combo exists, left and right are the same handle, so Nets stays null
            // instead of repeating Parts.
            string nets = leftCombo.Item1 != rightCombo.Item1
                ? ReadComboText(rightCombo.Item1, rightCombo.Item2, "Nets")
                : null;

            return (parts, nets, debug);
        }

        private static (IntPtr handle, List<string> debug) TryFindPartsComboFlaUi(IntPtr hwnd, List<(IntPtr, int, Rect)> combos, List<string> debug)
        {
            using var automation = new UIA3Automation();
            var root = automation.FromHandle(hwnd);
            if (root == null) return (IntPtr.Zero, new List<string>());
            var cf = root.ConditionFactory;
            var dbg = new List<string>();

            try
            {
                foreach (var el in root.FindAllDescendants(cf.ByControlType(ControlType.ComboBox)))
                {
                    var name = (el.Name ?? "").Trim();
                    var autoId = (el.AutomationId ?? "").Trim();
                    dbg.Add("[flaui-combo] name='" + name + "' autoId='" + autoId + "'");
                    if (name.IndexOf("Parts", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        autoId.IndexOf("Parts", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try
                        {
                            var rect = el.BoundingRectangle;
                            dbg.Add("[flaui-combo] rect=" + rect.X + "," + rect.Y + "," + rect.Width + "," + rect.Height);
                            foreach (var w in combos)
                            {
                                var wRect = w.Item3;
                                var wHwnd = w.Item1;
                                if (Math.Abs(wRect.Left - rect.X) < 20 && Math.Abs(wRect.Top - rect.Y) < 20)
                                {
                                    dbg.Add("[flaui-combo] → matched Win32 handle: " + wHwnd);
                                    return (wHwnd, dbg);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return (IntPtr.Zero, dbg);
        }

        /// <summary>
        /// Writes only when the debug flag file exists in the temp folder. WriteAllText replaces
        /// the log each time, so it only ever holds the latest read, stamped with its time. Any I/O
        /// error is ignored.
        /// </summary>
        private static void DumpDebugLog(List<string> lines)
        {
            try
            {
                var flag = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "soldarix-debug.flag");
                if (!System.IO.File.Exists(flag)) return;
                var log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "soldarix-poll.log");
                System.IO.File.WriteAllText(log,
                    DateTime.Now.ToString("HH:mm:ss.fff") + "\r\n" +
                    string.Join("\r\n", lines) + "\r\n\r\n");
            }
            catch { }
        }

        /// <summary>
        /// True if the text contains any CadExt entry anywhere (ignoring case), a backslash or a
        /// colon. "C:\jobs\a.brd" and "Net: GND" both count, while "U7501" does not.
        /// </summary>
        private static bool IsFilePathTitle(string title)
        {
            var lower = title.ToLowerInvariant();
            foreach (var ext in CadExt)
                if (lower.Contains(ext)) return true;
            if (title.Contains('\\') || title.Contains(':')) return true;
            return false;
        }

        /// <summary>
        /// Fallback scan through UI Automation over six control types, in order. Each element's
        /// text is its Name, else its HelpText, else its text-box value. The lowest-ranked
        /// designator wins, and ties keep the one seen first, so earlier control types win ties. A
        /// failure inside one type skips only that type.
        /// </summary>
        private static (string part, List<string> debug) TryReadSelectionFlaUi(IntPtr hwnd)
        {
            var debug = new List<string>();
            using var automation = new UIA3Automation();
            var root = automation.FromHandle(hwnd);
            if (root == null) return (null, debug);

            string best = null;
            int bestRank = int.MaxValue;
            var cf = root.ConditionFactory;

            foreach (var types in new[] { ControlType.Text, ControlType.Edit, ControlType.StatusBar, ControlType.Button, ControlType.MenuItem, ControlType.ListItem })
            {
                try
                {
                    foreach (var el in root.FindAllDescendants(cf.ByControlType(types)))
                    {
                        var t = (el.Name ?? "").Trim();
                        if (t.Length == 0) t = (el.HelpText ?? "").Trim();
                        if (t.Length == 0)
                        {
                            // AsTextBox can throw on elements without a value pattern. The catch
                            // leaves t empty, so the element is skipped.
                            try { t = (el.AsTextBox()?.Text ?? "").Trim(); }
                            catch { }
                        }
                        if (t.Length == 0) continue;
                        debug.Add("[flaui:" + types + "] " + t);
                        var d = ExtractDesignator(t);
                        if (d == null) continue;
                        int r = RankDesignator(d, t);
                        debug.Add("  → cand: " + d + " (rank " + r + ") from '" + t + "'");
                        if (r < bestRank)
                        {
                            bestRank = r;
                            best = d;
                        }
                    }
                }
                catch { }
            }
            return (best, debug);
        }

        /// <summary>
        /// Class names are read into a 256-character buffer. Callers only test whether the result
        /// contains "ComboBox" or "Static".
        /// </summary>
        private static string ClassName(IntPtr h)
        {
            var sb = new System.Text.StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>
        /// The window or control caption, trimmed. It is empty when the window has no text.
        /// </summary>
        private static string WindowText(IntPtr h)
        {
            var sb = new System.Text.StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Public entry point to the same extraction used when reading selections and matching
        /// combo items.
        /// </summary>
        public static string NormalizePart(string text)
        {
            return ExtractDesignator(text);
        }

        /// <summary>
        /// Text shorter than 2 characters, exact toolbar labels, and any text containing "Device"
        /// give null. Text over 48 characters takes the last match, assuming the part comes at the
        /// end of a long line. Shorter text takes the first match. The result is upper-cased, e.g.
        /// "r12 near U5" gives "R12".
        /// </summary>
        private static string ExtractDesignator(string text)
        {
            var t = (text ?? "").Trim();
            if (t.Length < 2) return null;
            if (SkipLabel(t)) return null;
            if (t.IndexOf("Device", StringComparison.OrdinalIgnoreCase) >= 0) return null;

            if (t.Length > 48)
            {
                var mm = DesignatorRx.Matches(t);
                if (mm.Count == 0) return null;
                return mm[^1].Groups[1].Value.ToUpperInvariant();
            }

            var m = DesignatorRx.Match(t);
            if (!m.Success) return null;
            return m.Groups[1].Value.ToUpperInvariant();
        }

        /// <summary>
        /// Lower is better: 1 for a normal designator, 20 for a power-rail-like name, 30 for a net
        /// id, 10 otherwise. The checks run in this order, so "VR1" fits both PowerNetRx and
        /// GoodPartRx but ranks 20.
        /// </summary>
        private static int RankDesignator(string part, string source)
        {
            if (NetIdRx.IsMatch(part)) return 30;
            if (PowerNetRx.IsMatch(part)) return 20;
            if (GoodPartRx.IsMatch(part)) return 1;
            return 10;
        }

        /// <summary>
        /// Only whole-text matches, ignoring case. "Part" is skipped but "Part U5" is not.
        /// </summary>
        private static bool SkipLabel(string t)
        {
            return t.Equals("File", StringComparison.OrdinalIgnoreCase)
                || t.Equals("View", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Options", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Help", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Top", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Bottom", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Part", StringComparison.OrdinalIgnoreCase)
                || t.Equals("Device", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds spellings to try, without case-insensitive duplicates, starting with the
        /// upper-cased input. A "P" prefix on R, C, L, Q, D or U designators is removed or added:
        /// "PR12" gives [PR12, R12], "c5a" gives [C5A, PC5A], "GND" gives [GND], and blank input
        /// gives an empty list.
        /// </summary>
        public static List<string> NamaVarian(string q)
        {
            var r = new List<string>();
            var t = (q ?? "").Trim();
            if (t.Length == 0) return r;
            Tambah(t.ToUpperInvariant());

            var m = Rx(t, @"^P([RCLQDU])(\d{1,6}[A-Z]?)$");
            if (m != null) Tambah(m.Item1 + m.Item2);

            m = Rx(t, @"^([RCLQDU])(\d{1,6}[A-Z]?)$");
            if (m != null) Tambah("P" + m.Item1 + m.Item2);
            return r;

            // Returns both capture groups upper-cased, or null when the pattern does not match.
            // Matching ignores case.
            System.Tuple<string, string> Rx(string x, string pola) =>
                System.Text.RegularExpressions.Regex.Match(x, pola, System.Text.RegularExpressions.RegexOptions.IgnoreCase) is var mm && mm.Success
                    ? System.Tuple.Create(mm.Groups[1].Value.ToUpperInvariant(), mm.Groups[2].Value.ToUpperInvariant())
                    : null;
            void Tambah(string s) { if (!r.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase))) r.Add(s); }
        }

        public static bool QuietFocusPart(IntPtr hwnd, string q) => QuietFocusPart(hwnd, q, out _);

        /// <summary>
        /// Selects a matching combo item without restoring, activating or clicking the viewer
        /// window. Combos are sorted left to right, and each combo is tried with every variant
        /// before the next combo. The first success returns true. On failure, sebab gets a readable
        /// reason that names the tried spellings. Hidden combos are included, unlike in TrySearch.
        /// </summary>
        public static bool QuietFocusPart(IntPtr hwnd, string q, out string sebab)
        {
            sebab = "";
            if (hwnd == IntPtr.Zero) { sebab = "kolom boardview belum terbuka"; return false; }
            var varian = NamaVarian(q);
            if (varian.Count == 0) { sebab = "istilah kosong"; return false; }
            try
            {
                // Combos are searched from the viewer's top-level window, so a handle to an inner
                // pane still finds its lists.
                var outer = ViewerRoot(hwnd);
                var combos = new List<System.Tuple<IntPtr, int>>();
                EnumChildWindows(outer, (h, _) =>
                {
                    if (ClassName(h).IndexOf("ComboBox", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Rect rc; GetWindowRect(h, out rc);
                        combos.Add(System.Tuple.Create(h, rc.Left));
                    }
                    return true;
                }, IntPtr.Zero);
                if (combos.Count == 0) { sebab = "viewer ini tidak punya kotak daftar komponen"; return false; }
                combos.Sort((a, b) => a.Item2.CompareTo(b.Item2));
                foreach (var c in combos)
                    foreach (var v in varian)
                        if (SelectComboQuiet(c.Item1, v, out _)) return true;
                sebab = "\"" + varian[0] + "\" tidak ada di daftar komponen/jalur viewer ini"
                      + (varian.Count > 1 ? " (ejaan lain yang dicoba: " + string.Join(", ", varian.Skip(1)) + ")" : "");
                return false;
            }
            catch (Exception ex)
            {
                sebab = "viewer menolak dicari: " + ex.Message;
                return false;
            }
        }

        // The top-level window above hwnd, or hwnd itself when that window belongs to another
        // process: the host form of a viewer embedded by EmbedChild.
        private static IntPtr ViewerRoot(IntPtr hwnd)
        {
            var outer = GetAncestor(hwnd, GaRoot);
            GetWindowThreadProcessId(hwnd, out var pid); GetWindowThreadProcessId(outer, out var rootPid);
            return outer == IntPtr.Zero || pid != rootPid ? hwnd : outer;
        }

        /// <summary>
        /// Looks at up to 60000 items for one whose text, or its extracted designator, equals q
        /// ignoring case. It clears the selection, selects the match, then sends the notifications
        /// that CB_SETCURSEL does not send. It succeeds only if the selection is still on the match
        /// afterwards, with non-empty text in itemTerpilih.
        /// </summary>
        private static bool SelectComboQuiet(IntPtr combo, string q, out string itemTerpilih)
        {
            itemTerpilih = "";
            int count = SendMessagePtr(combo, CbGetCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
            int match = -1;
            for (int i = 0; i < count && i < 60000; i++)
            {
                var item = ComboItemText(combo, i);
                if (item.Length == 0) continue;
                if (string.Equals(item, q, StringComparison.OrdinalIgnoreCase)) { match = i; break; }
                var d = ExtractDesignator(item);
                if (d != null && string.Equals(d, q, StringComparison.OrdinalIgnoreCase)) { match = i; break; }
            }
            if (match < 0) return false;
            SendMessagePtr(combo, CbSetCurSel, new IntPtr(-1), IntPtr.Zero);
            SendMessagePtr(combo, CbSetCurSel, new IntPtr(match), IntPtr.Zero);
            var parent = GetParent(combo);
            // The id is masked to 16 bits for the low word of wParam. For id 1001 and CBN_SELENDOK
            // (9), wParam is 0x000903E9.
            int id = GetDlgCtrlID(combo) & 0xFFFF;
            if (parent != IntPtr.Zero)
            {
                SendMessagePtr(parent, WmCommand, new IntPtr((CbnSelChange << 16) | id), combo);
                SendMessagePtr(parent, WmCommand, new IntPtr((CbnSelEndOk << 16) | id), combo);
            }
            int cur = SendMessagePtr(combo, CbGetCurSel, IntPtr.Zero, IntPtr.Zero).ToInt32();
            if (cur != match) return false;
            itemTerpilih = ComboItemText(combo, cur);
            return itemTerpilih.Length > 0;
        }

        public static bool TrySearch(IntPtr hwnd, string query) => TrySearch(hwnd, query, out _);

        /// <summary>
        /// The active version of QuietFocusPart. With no handle given, it uses the main window of
        /// the first running process with a known viewer name. It may bring a top-level viewer
        /// forward and click its "Part" control, and waits up to 25 s for a list to fill. It then
        /// tries visible combos with each variant, and finally UI Automation with the query as
        /// typed. sebab explains any failure.
        /// </summary>
        public static bool TrySearch(IntPtr hwnd, string query, out string sebab)
        {
            sebab = "";
            var q = (query ?? "").Trim();
            if (q.Length == 0) { sebab = "istilah kosong"; return false; }

            var viewer = hwnd;
            if (viewer == IntPtr.Zero)
            {
                try
                {
                    foreach (var name in new[] { "BoardViewer", "openboardview", "OpenBoardView", "FlexBV" })
                    {
                        var proc = Process.GetProcessesByName(name).FirstOrDefault();
                        var h = proc?.MainWindowHandle ?? IntPtr.Zero;
                        if (h != IntPtr.Zero) { viewer = h; break; }
                    }
                }
                catch { }
            }
            if (viewer == IntPtr.Zero) { sebab = "jendela Board Viewer tidak ditemukan"; return false; }

            try
            {
                var outer = ViewerRoot(viewer);
                // Skipped for child-embedded windows, and for a popup with an owner, because
                // GetParent also returns a popup's owner. Those stay where they are and are not
                // raised.
                if (GetParent(viewer) == IntPtr.Zero)
                {
                    ShowWindow(outer, SwRestore);
                    SetForegroundWindow(outer);
                    ClickNamedControl(outer, "Part");
                }
                // Without any filled combo, the file is taken as still loading. Searching an empty
                // list would only report the part as missing.
                if (!WaitReady(outer, 25000))
                {
                    sebab = "Board Viewer belum juga memuat daftar komponen/jalur (25 dtk) — berkasnya mungkin belum selesai dibuka";
                    return false;
                }

                foreach (var combo in VisibleCombos(outer))
                    foreach (var v in NamaVarian(q))
                        if (TrySelectComboItem(combo, v)) return true;
                if (SelectPartWithFlaUi(outer, q)) return true;
                var varian = NamaVarian(q);
                sebab = "\"" + q + "\" tidak ada di daftar komponen maupun jalur Board Viewer ini"
                      + (varian.Count > 1 ? " (ejaan lain yang dicoba: " + string.Join(", ", varian.Skip(1)) + ")" : "");
                return false;
            }
            catch (Exception ex)
            {
                sebab = "Board Viewer menolak dicari: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// True as soon as any visible combo under hwnd has at least one item. It polls every 250
        /// ms, and a negative timeout counts as 0, which means one check and no wait. The default
        /// of 25000 ms allows about 100 checks.
        /// </summary>
        public static bool WaitReady(IntPtr hwnd, int timeoutMs = 25000)
        {
            long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            for (; ; )
            {
                foreach (var combo in VisibleCombos(hwnd))
                    if (SendMessagePtr(combo, CbGetCount, IntPtr.Zero, IntPtr.Zero).ToInt32() > 0) return true;
                if (Environment.TickCount64 >= deadline) return false;
                System.Threading.Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Visible combo box descendants of root, sorted left to right by screen position. If
        /// enumeration throws, it returns whatever was collected so far.
        /// </summary>
        private static List<IntPtr> VisibleCombos(IntPtr root)
        {
            var list = new List<IntPtr>();
            try
            {
                EnumChildWindows(root, (h, _) =>
                {
                    if (!IsWindowVisible(h)) return true;
                    if (ClassName(h).IndexOf("ComboBox", StringComparison.OrdinalIgnoreCase) < 0) return true;
                    list.Add(h);
                    return true;
                }, IntPtr.Zero);
                list.Sort((a, b) =>
                {
                    Rect ra, rb;
                    GetWindowRect(a, out ra);
                    GetWindowRect(b, out rb);
                    return ra.Left.CompareTo(rb.Left);
                });
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns "" when the message fails. CB_GETLBTEXT fills a 512-character buffer, and the
        /// text is trimmed.
        /// </summary>
        private static string ComboItemText(IntPtr combo, int i)
        {
            var sb = new System.Text.StringBuilder(512);
            try { SendMessageSb(combo, CbGetLbText, i, sb); }
            catch { return ""; }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Sends BM_CLICK to the first visible window whose text equals name and whose class is not
        /// a Static label. Returning false then ends the enumeration, so at most one control is
        /// clicked.
        /// </summary>
        private static void ClickNamedControl(IntPtr root, string name)
        {
            EnumChildWindows(root, (h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                if (!WindowText(h).Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
                if (ClassName(h).IndexOf("Static", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                SendMessagePtr(h, BmClick, IntPtr.Zero, IntPtr.Zero);
                return false;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Like SelectComboQuiet, but if the scan finds nothing it also asks the combo for an exact
        /// whole-item match (search start −1 means from the top). It does not clear the selection
        /// first. Success is checked by comparing the selected item's text or designator with q,
        /// not its index.
        /// </summary>
        private static bool TrySelectComboItem(IntPtr combo, string q)
        {
            int count = SendMessagePtr(combo, CbGetCount, IntPtr.Zero, IntPtr.Zero).ToInt32();
            int match = -1;
            for (int i = 0; i < count && i < 60000; i++)
            {
                var item = ComboItemText(combo, i);
                if (item.Length == 0) continue;
                if (string.Equals(item, q, StringComparison.OrdinalIgnoreCase)) { match = i; break; }
                var d = ExtractDesignator(item);
                if (d != null && string.Equals(d, q, StringComparison.OrdinalIgnoreCase)) { match = i; break; }
            }
            if (match < 0)
                match = SendMessageStr(combo, CbFindStringExact, -1, q);
            if (match < 0) return false;
            SendMessagePtr(combo, CbSetCurSel, new IntPtr(match), IntPtr.Zero);
            var parent = GetParent(combo);
            int id = GetDlgCtrlID(combo) & 0xFFFF;
            if (parent != IntPtr.Zero)
            {
                SendMessagePtr(parent, WmCommand, new IntPtr((CbnSelChange << 16) | id), combo);
                SendMessagePtr(parent, WmCommand, new IntPtr((CbnSelEndOk << 16) | id), combo);
            }
            int cur = SendMessagePtr(combo, CbGetCurSel, IntPtr.Zero, IntPtr.Zero).ToInt32();
            if (cur < 0) return false;
            var selected = ComboItemText(combo, cur);
            return string.Equals(selected, q, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ExtractDesignator(selected), q, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Last resort in TrySearch through UI Automation. Each combo is expanded so its items are
        /// available. The first item whose text, or extracted designator, equals q is selected, and
        /// the combo is collapsed again. Any failure gives false.
        /// </summary>
        private static bool SelectPartWithFlaUi(IntPtr hwnd, string q)
        {
            try
            {
                using var automation = new UIA3Automation();
                var root = automation.FromHandle(hwnd);
                if (root == null) return false;
                var cf = root.ConditionFactory;
                foreach (var el in root.FindAllDescendants(cf.ByControlType(ControlType.ComboBox)))
                {
                    var combo = el.AsComboBox();
                    if (combo == null) continue;
                    try { combo.Expand(); }
                    catch { }
                    // A short pause after expanding gives the drop-down list time to fill before
                    // its items are read.
                    System.Threading.Thread.Sleep(30);
                    foreach (var item in combo.Items)
                    {
                        var text = (item.Text ?? "").Trim();
                        if (string.Equals(text, q, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(ExtractDesignator(text), q, StringComparison.OrdinalIgnoreCase))
                        {
                            item.Select();
                            try { combo.Collapse(); }
                            catch { }
                            return true;
                        }
                    }
                    try { combo.Collapse(); }
                    catch { }
                }
            }
            catch { }
            return false;
        }
    }
}
