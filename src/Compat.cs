// net48 lacks these APIs; each supplies the modern .NET behaviour so the call sites stay as written.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class ApplicationConfiguration
{
    /// <summary>As the generated one: visual styles on, GDI+ text rendering off by default.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// Extension blocks give net48 types the member names the call sites use; static extensions such as
/// Math.Clamp resolve on the type itself.
/// </summary>
internal static class Compat
{
    /// <summary>
    /// Placeholder text per TextBox is held in a weak table, so an entry goes away with its
    /// TextBox; this class only stores it and returns it.
    /// </summary>
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox t)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(t, out var s) ? s : "";
            // Remove comes before Add because ConditionalWeakTable.Add throws on an existing key;
            // null is stored as empty.
            set { Placeholders.Remove(t); Placeholders.Add(t, value ?? ""); }
        }
    }

    extension(Environment)
    {
        // The Process object is disposed right after its id is read.
        public static int ProcessId { get { using var p = System.Diagnostics.Process.GetCurrentProcess(); return p.Id; } }
        // Converts the high-resolution timestamp to milliseconds by multiplying before dividing,
        // e.g. 5,000,000 ticks at 10 MHz gives 500 ms.
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        // Returns null when the main module is unavailable.
        public static string? ProcessPath { get { using var p = System.Diagnostics.Process.GetCurrentProcess(); return p.MainModule?.FileName; } }
    }

    extension(Math)
    {
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static long Clamp(long v, long min, long max) => v < min ? min : v > max ? max : v;
    }

    extension(Convert)
    {
        // Gives upper-case hex without separators, e.g. bytes 0x0A, 0xFF become "0AFF".
        public static string ToHexString(byte[] b) => BitConverter.ToString(b).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] b) { using var h = SHA256.Create(); return h.ComputeHash(b); }
    }

    extension(Encoding)
    {
        // Code page 28591 is ISO-8859-1.
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(Stream s)
    {
        public void ReadExactly(byte[] buf)
        {
            // Loops because Read may return fewer bytes than asked; a zero return before the
            // buffer is full throws EndOfStreamException.
            for (int n = 0; n < buf.Length;)
            {
                int r = s.Read(buf, n, buf.Length - n);
                if (r <= 0) throw new EndOfStreamException();
                n += r;
            }
        }
        public Task<int> ReadAsync(Memory<byte> buf, CancellationToken ct = default)
        {
            // Only array-backed memory is supported; any other memory throws
            // NotSupportedException.
            if (!System.Runtime.InteropServices.MemoryMarshal.TryGetArray<byte>(buf, out var a)) throw new NotSupportedException();
            return s.ReadAsync(a.Array!, a.Offset, a.Count, ct);
        }
        public Task WriteAsync(ReadOnlyMemory<byte> buf, CancellationToken ct = default)
        {
            if (!System.Runtime.InteropServices.MemoryMarshal.TryGetArray(buf, out var a)) throw new NotSupportedException();
            return s.WriteAsync(a.Array!, a.Offset, a.Count, ct);
        }
    }

    extension(HttpContent c)
    {
        // The token is checked only once before the read begins; the read that follows does not
        // receive it.
        public Task<string> ReadAsStringAsync(CancellationToken ct) { ct.ThrowIfCancellationRequested(); return c.ReadAsStringAsync(); }
        public Task<Stream> ReadAsStreamAsync(CancellationToken ct) { ct.ThrowIfCancellationRequested(); return c.ReadAsStreamAsync(); }
    }

    extension(string s)
    {
        public bool Contains(string v, StringComparison cmp) => s.IndexOf(v, cmp) >= 0;
        public bool Contains(char c) => s.IndexOf(c) >= 0;
        // Splits on the whole separator string and keeps empty entries.
        public string[] Split(string sep) => s.Split(new[] { sep }, StringSplitOptions.None);
        public string[] Split(char sep, int count) => s.Split(new[] { sep }, count);
        public string[] Split(char sep, StringSplitOptions o) => s.Split(new[] { sep }, o);
        public static string Join(char sep, IEnumerable<string> v) => string.Join(sep.ToString(), v);
        public static string Join(char sep, params string[] v) => string.Join(sep.ToString(), v);
    }

    extension(MatchCollection m)
    {
        public IEnumerable<TR> Select<TR>(Func<Match, TR> f) => m.Cast<Match>().Select(f);
    }

    extension(Graphics g)
    {
        public void DrawRectangle(Pen p, RectangleF r) => g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
    }
}
