/* Stands in for the Windows desktop API (user32.dll, kernel32.dll) under Mono on Linux.
   Built twice by the build (Directory.Build.targets) into the exe's folder as libuser32.dll.so and
   libkernel32.dll.so, which Mono loads for [DllImport("user32.dll")] / [DllImport("kernel32.dll")].
   Only the functions the sources declare. There are no other Windows here: enumerations find
   nothing, queries answer "no such window" (0 / FALSE), window arranging does nothing; a hook or
   module handle the code only stores is a non-zero token. BOOL = int, LPWSTR = uint16_t*. */
#include <stdint.h>
#include <string.h>
typedef void *H;
typedef int BOOL;

/* kernel32 */
H GetModuleHandle(const uint16_t *name) { return (H)1; }
unsigned GetSystemFirmwareTable(unsigned prov, unsigned id, void *buf, unsigned size) { return 0; }

/* user32: hook — stored, never called back */
H SetWindowsHookEx(int id, void *proc, H mod, unsigned thread) { return (H)1; }
H CallNextHookEx(H hook, int code, H w, H l) { return 0; }
BOOL UnhookWindowsHookEx(H hook) { return 1; }
/* input: nothing injected, no key down */
unsigned SendInput(unsigned n, void *inputs, int size) { return 0; }
short GetAsyncKeyState(int vk) { return 0; }
/* windows: none to enumerate or find */
BOOL EnumWindows(void *proc, H l) { return 1; }
BOOL EnumChildWindows(H parent, void *proc, H l) { return 1; }
int GetClassName(H h, uint16_t *s, int max) { if (max > 0) s[0] = 0; return 0; }
int GetWindowText(H h, uint16_t *s, int max) { if (max > 0) s[0] = 0; return 0; }
unsigned GetWindowThreadProcessId(H h, unsigned *pid) { if (pid) *pid = 0; return 0; }
BOOL GetWindowRect(H h, int *r) { memset(r, 0, 4 * sizeof(int)); return 0; }
BOOL IsWindowVisible(H h) { return 0; }
BOOL IsIconic(H h) { return 0; }
H GetWindow(H h, unsigned cmd) { return 0; }
H GetParent(H h) { return 0; }
H GetAncestor(H h, unsigned flags) { return 0; }
intptr_t GetWindowLongPtr(H h, int index) { return 0; }
intptr_t SetWindowLongPtr(H h, int index, intptr_t v) { return 0; }
int GetDlgCtrlID(H h) { return 0; }
intptr_t SendMessageW(H h, int msg, intptr_t w, intptr_t l) { return 0; }
BOOL PostMessage(H h, unsigned msg, H w, H l) { return 0; }
/* arranging a window that is not there */
H SetParent(H child, H parent) { return 0; }
BOOL MoveWindow(H h, int x, int y, int cx, int cy, BOOL repaint) { return 0; }
BOOL SetWindowPos(H h, H after, int x, int y, int cx, int cy, unsigned flags) { return 0; }
BOOL ShowWindow(H h, int cmd) { return 0; }
BOOL SetForegroundWindow(H h) { return 0; }
H SetFocus(H h) { return 0; }
BOOL EnableWindow(H h, BOOL enable) { return 0; }
/* clipboard notices are not delivered; no icon is made */
BOOL AddClipboardFormatListener(H h) { return 0; }
BOOL RemoveClipboardFormatListener(H h) { return 0; }
H CreateIconIndirect(void *info) { return 0; }
