/*
 * Helpers for running a separate renderer process: a random token and a free loopback port to hand
 * it, copying its output streams to log files, and a report of how it ended with the tail of those
 * logs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace BrimeRia {
    internal static class RendererSession {
        /// <summary>
        /// A null prefix means no renderer was started, and a null exit code means cleanup stopped
        /// it; codes are also shown as eight hex digits, so -1 prints as 0xFFFFFFFF.
        /// </summary>
        internal static void WriteDiagnostics(TextWriter writer, string name, string prefix, int? exitCode) {
            if (prefix == null) { writer.WriteLine(name + " renderer was not started."); return; }
            writer.WriteLine(name + (exitCode.HasValue ? " renderer exited with code " + exitCode.Value + " (0x" + exitCode.Value.ToString("X8") + ")." : " renderer was stopped by launcher cleanup."));
            WriteLogTail(writer, prefix + ".log", 40); WriteLogTail(writer, prefix + ".err", 80);
        }
        private static void WriteLogTail(TextWriter writer, string path, int limit) {
            writer.WriteLine("Renderer log: " + path);
            if (!File.Exists(path)) { writer.WriteLine("Log file is unavailable."); return; }
            var lines = new System.Collections.Generic.Queue<string>();
            // The queue keeps only the newest limit lines while streaming, so a large log is never
            // held whole.
            foreach (var line in File.ReadLines(path)) { lines.Enqueue(line); if (lines.Count > limit) lines.Dequeue(); }
            foreach (var line in lines) writer.WriteLine("[renderer] " + line);
        }
        /// <summary>
        /// 16 random bytes give a 32-character lowercase hex string.
        /// </summary>
        internal static string NewToken() { var bytes=new byte[16]; using(var rng=RandomNumberGenerator.Create())rng.GetBytes(bytes); return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// Port 0 lets the system pick a free loopback port; the listener is stopped before
        /// returning, which releases the port for another socket to bind.
        /// </summary>
        internal static string ReservePort() { var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();try{return((IPEndPoint)listener.LocalEndpoint).Port.ToString();}finally{listener.Stop();} }
        internal static async Task CopyLog(StreamReader reader, string path, Action<string> onLine = null) {
            // AutoFlush keeps the file current while the stream is still open, and an existing
            // file at path is overwritten; the callback sees each line after it is written.
            using (var writer = new StreamWriter(path) { AutoFlush = true }) { string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null) { await writer.WriteLineAsync(line).ConfigureAwait(false); if (onLine != null) onLine(line); }
            }
        }
    }
}
