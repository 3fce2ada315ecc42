/*
 * Wraps user32 calls for a desktop-wide low-level mouse hook, synthetic wheel input and an
 * emoji-drawn cursor. SetHook installs a callback, CallNext passes an event on, and Unhook removes
 * the hook. The caller must keep the delegate given to SetHook referenced while the hook is
 * installed, because afterwards only native code holds it. Wheel events come from two routes:
 * WheelTo posts a wheel message straight to a window found with FindDescendantByClass, or Wheel
 * injects desktop input tagged with InjectedTag, which a hook callback can test for in the event's
 * extra-info field.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ObriTro;

public static class Win32MouseHook
{
    /// <summary>
    /// Win32 id for a low-level mouse hook, which sees mouse input for the whole desktop rather
    /// than one thread.
    /// </summary>
    private const int WH_MOUSE_LL = 14;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook,
        HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk,
        int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Marker written into dwExtraInfo of every event Wheel injects, so the hook can tell those
    /// events from real mouse input.
    /// </summary>
    public static readonly IntPtr InjectedTag = unchecked((nint)0xA715C0DEu);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumWinProc cb, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    private delegate bool EnumWinProc(IntPtr h, IntPtr l);

    // Cari handle anak (rekursif) dengan prefix nama kelas, mis. "Chrome_Widget".
    // Ini container internal DOM — PostMessage WM_MOUSEWHEEL langsung ke sini
    // tanpa menggerakkan kursor fisik.
    public static IntPtr FindDescendantByClass(IntPtr parent, string prefix)
    {
        IntPtr found = IntPtr.Zero;
        // EnumChildWindows visits descendants at every depth, and returning false stops it, so the
        // first match in enumeration order wins; Zero means no match.
        EnumChildWindows(parent, (h, _) =>
        {
            // A 64-char buffer holds at most 63 characters of the class name, so only a prefix up
            // to that length can match.
            var cls = new StringBuilder(64); GetClassName(h, cls, 64);
            if (cls.ToString().StartsWith(prefix, StringComparison.Ordinal)) { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    // PostMessage WM_MOUSEWHEEL (horizontal: WM_MOUSEHWHEEL) ke hwnd dengan posisi kursor di screenPt
    // (koordinat layar). Mouse fisik TIDAK bergerak. Kalau hwnd kosong,
    // fallback ke SendInput.
    public static void WheelTo(IntPtr hwnd, int delta, System.Drawing.Point screenPt, bool horizontal = false)
    {
        // With no target window, this falls back to SendInput, which goes to whatever window is
        // under the real cursor.
        if (hwnd == IntPtr.Zero) { Wheel(delta, horizontal); return; }
        // Delta goes in the high word and the key-state low word stays zero, e.g. delta 120 gives
        // wParam 0x00780000.
        IntPtr wp = (IntPtr)((delta & 0xFFFF) << 16);           // wheel_delta di HIWORD
        // Screen point (300, 200) packs to 0x00C8012C: x 0x12C in the low word, y 0xC8 in the high
        // word.
        IntPtr lp = (IntPtr)((screenPt.Y << 16) | (screenPt.X & 0xFFFF)); // x=LOWORD, y=HIWORD
        // PostMessage queues the message and returns without waiting, and its result is ignored,
        // so delivery is not confirmed.
        PostMessage(hwnd, horizontal ? 0x020Eu /*WM_MOUSEHWHEEL*/ : 0x020A /*WM_MOUSEWHEEL*/, wp, lp);
    }
    /// <summary>
    /// Raw GetAsyncKeyState result; the high bit (a negative short) means the key is down now.
    /// </summary>
    public static short KeyState(int vKey) => GetAsyncKeyState(vKey);

    public static IntPtr SetHook(HookProc proc)
    {
        using var p = Process.GetCurrentProcess();
        using ProcessModule m = p.MainModule!;
        // The main module's handle serves as hMod, and thread id 0 hooks every thread on the
        // desktop. Low-level hook callbacks run on the installing thread, so that thread must pump
        // messages.
        var h = GetModuleHandle(m.ModuleName);
        return SetWindowsHookEx(WH_MOUSE_LL, proc, h, 0);
    }

    /// <summary>
    /// A callback that wants the event to reach other hooks and windows returns this call's result.
    /// </summary>
    public static IntPtr CallNext(IntPtr hook, int nCode, IntPtr w, IntPtr l) =>
        CallNextHookEx(hook, nCode, w, l);

    public static bool Unhook(IntPtr hook) => UnhookWindowsHookEx(hook);

    // Win32 SendInput: wheel di level desktop, diterima jendela di bawah kursor.
    public static void Wheel(int delta, bool horizontal = false)
    {
        // type 0 is mouse input. dx and dy stay zero and no move flag is set, so the cursor does
        // not move. A negative delta keeps its bit pattern through the uint cast, and Windows
        // reads it as signed.
        var inputs = new[] {
            new INPUT {
                type = 0, mi = new MOUSEINPUT {
                    mouseData = (uint)delta,
                    dwFlags = horizontal ? 0x1000u /*HWHEEL*/ : 0x0800u /*WHEEL*/,
                    dwExtraInfo = InjectedTag
                }
            }
        };
        // SendInput rejects the call unless cbSize matches its own INPUT size, so the struct
        // layout must match.
        SendInput(1, inputs, Marshal.SizeOf<INPUT>());
    }

    // Hard guard: apakah event ini event yang KITA suntik?
    public static bool IsOurs(IntPtr l) => Marshal.ReadIntPtr(l, IntPtr.Size == 8 ? 24 : 20) == InjectedTag;  // MSLLHOOKSTRUCT.dwExtraInfo=+24(x64)/+20(x86)

    /// <summary>
    /// Sequential layout so the marshalled bytes follow the native INPUT field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public MOUSEINPUT mi; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy; public uint mouseData;
        public uint dwFlags, time; public IntPtr dwExtraInfo;
    }

    // Kursor emoji: bitmap→Cursor dengan hotspot di tengah.
    public static Cursor EmojiCursor(string emoji, int size = 28)
    {
        // Size 28 draws the glyph at 17.36 pt (28 × 0.62) and puts the hotspot at (14, 14).
        using var bmp = new System.Drawing.Bitmap(size, size);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            using var f = new System.Drawing.Font("Segoe UI Emoji", size * 0.62f);
            g.DrawString(emoji, f, System.Drawing.Brushes.Black, -1, -2);
        }
        // Mask and colour bitmaps both come from the same drawn image.
        var hbmAnd = bmp.GetHbitmap(); var hbmXor = bmp.GetHbitmap();
        var ii = new ICONINFO { fIcon = false, xHotspot = size / 2, yHotspot = size / 2,
                                hbmMask = hbmAnd, hbmColor = hbmXor };
        return new Cursor(CreateIconIndirect(ref ii));
    }

    /// <summary>
    /// fIcon = false makes CreateIconIndirect build a cursor that uses the given hotspot instead of
    /// an icon.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr CreateIconIndirect(ref ICONINFO icon);
    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot;
        public IntPtr hbmMask, hbmColor; }
}
