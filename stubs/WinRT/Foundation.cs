// Stand-in for the Windows Runtime (WinRT) types that the program's page rendering and OCR call.
// WinRT exists only on Windows; here the same types hand the work on to Debian's poppler-utils
// (pdftoppm) and tesseract-ocr. Only the members the program calls are present.
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    /// <summary>An awaitable WinRT operation (IAsyncOperation / IAsyncAction stand-in).</summary>
    public sealed class AsyncOp<T>
    {
        readonly Task<T> _t;
        internal AsyncOp(Task<T> t) { _t = t; }
        public Task<T> AsTask() => _t;
        public TaskAwaiter<T> GetAwaiter() => _t.GetAwaiter();
    }

    public struct Rect
    {
        public Rect(double x, double y, double w, double h) { X = x; Y = y; Width = w; Height = h; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Size
    {
        public Size(double w, double h) { Width = w; Height = h; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    internal static class Tool
    {
        /// <summary>Runs a command line tool and returns its standard output as bytes; throws on a non-zero exit.</summary>
        public static byte[] Run(string exe, string args, byte[]? stdin = null)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = stdin != null, CreateNoWindow = true
            };
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            if (stdin != null) { p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length); p.StandardInput.Close(); }
            using var ms = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(ms);
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(exe + ": " + err.Result.Trim());
            return ms.ToArray();
        }

        public static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
