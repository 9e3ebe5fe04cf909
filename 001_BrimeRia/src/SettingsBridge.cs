/*
 * Serves settings requests over a loopback TCP listener on a port picked by the system, handling
 * one connection at a time on a background thread. Each connection carries one length-prefixed
 * UTF-8 JSON request. The bridge checks its session token, passes it to the SettingsRegistry, and
 * writes back a length-prefixed JSON reply holding either a snapshot or an error message. Dispose
 * sets a stopping flag under the shared lock, stops the listener and closes any open client so a
 * blocked accept or read fails. It then joins the worker and rethrows any unexpected failure the
 * worker recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrimeRia
{
    // Loopback-only broker.
    public sealed class SettingsBridge : System.IDisposable
    {
        /// <summary>
        /// Port 0 makes the system choose a free port, read back into Port once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly SettingsRegistry registry;
        private readonly string token;
        private readonly Action<string> report;
        private readonly Thread worker;
        private readonly object gate = new object();
        private System.Exception failure;
        private TcpClient client;
        private bool stopping;

        public int Port { get; private set; }

        public SettingsBridge(SettingsRegistry provider, string sessionToken,
                              Action<string> reportError)
        {
            // An empty token is refused before any socket is opened.
            if (string.IsNullOrEmpty(sessionToken))
                throw new ArgumentException("Settings bridge requires a session token.");
            registry = provider;
            token = sessionToken;
            report = reportError;
            // Up to 4 connections may wait in the backlog; accepted ones are served strictly one
            // after another.
            listener.Start(4);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            worker = new Thread(Run) { IsBackground = true, Name = "MGS settings provider" };
            worker.Start();
        }

        private void Run()
        {
            try { Serve(); }
            catch (System.Exception exception)
            {
                // Kept for Dispose, which rethrows it after joining this thread.
                failure = exception;
                report.Invoke("Settings provider stopped: " + exception.Message);
            }
        }

        private void Serve()
        {
            while (true)
            {
                try
                {
                    TcpClient accepted = listener.AcceptTcpClient();
                    lock (gate)
                    {
                        // Dispose ran between the accept and this check, so the new client is
                        // dropped and the loop ends.
                        if (stopping) { accepted.Close(); break; }
                        // Published under gate so Dispose can close it and unblock a pending read.
                        client = accepted;
                    }
                    using (accepted)
                    {
                        // 3000 ms limits bound how long one slow peer can hold the single serving
                        // thread.
                        accepted.ReceiveTimeout = accepted.SendTimeout = 3000;
                        accepted.NoDelay = true;
                        Exchange(accepted.GetStream());
                    }
                }
                catch (System.Exception exception)
                {
                    // Only network and disposal errors keep the loop alive; anything else leaves
                    // Serve and is recorded by Run.
                    if (!(exception is IOException) &&
                        !(exception is SocketException) &&
                        !(exception is ObjectDisposedException)) throw;
                    // Errors caused by Dispose closing the listener or client end the loop without
                    // being reported.
                    lock (gate) if (stopping) break;
                    report.Invoke("Settings connection failed: " + exception.Message);
                }
                finally { lock (gate) client = null; }
            }
        }

        private void Exchange(NetworkStream stream)
        {
            BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
            int size = reader.ReadInt32();
            // The prefix is a little-endian Int32 from BinaryReader; a value such as 5000 or 1 is
            // rejected before any body bytes are read.
            if (size < 2 || size > 4096) throw new IOException("Invalid settings request length.");
            byte[] bytes = reader.ReadBytes(size);
            // ReadBytes returns a shorter array when the stream ends early.
            if (bytes.Length != size) throw new IOException("Truncated settings request.");
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 12 };
            // Every reply has these keys; when the request fails before the token check, id stays
            // 0 and error holds the message.
            Dictionary<string, object> reply = new Dictionary<string, object>
            {
                { "schema", 1 }, { "id", 0 }, { "error", "" }
            };
            try
            {
                SettingsRequest request = json.Deserialize<SettingsRequest>(
                    new UTF8Encoding(false, true).GetString(bytes));
                // The token is checked before the registry sees the request, and the id is echoed
                // only after it passes.
                if (request == null || request.token != token)
                    throw new ArgumentException("Settings session token mismatch.");
                reply["id"] = request.id;
                reply["snapshot"] = registry.Execute(request);
            }
            catch (System.Exception exception)
            {
                // Expected request faults become an error reply; any other exception leaves
                // Exchange and stops the server through Serve's rethrow.
                if (!(exception is ArgumentException) &&
                    !(exception is InvalidOperationException) &&
                    !(exception is IOException) &&
                    !(exception is InvalidDataException) &&
                    !(exception is UnauthorizedAccessException)) throw;
                reply["error"] = exception.Message;
            }
            byte[] output = Encoding.UTF8.GetBytes(json.Serialize(reply));
            BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
            // The reply is framed like the request: an Int32 byte count, then the UTF-8 JSON
            // bytes.
            writer.Write(output.Length);
            writer.Write(output);
            writer.Flush();
        }

        public void Dispose()
        {
            lock (gate)
            {
                // A second call returns without joining or rethrowing.
                if (stopping) return;
                stopping = true;
                listener.Stop();
                if (client != null) client.Close();
            }
            // Join happens outside the lock because the worker's finally block takes gate; holding
            // the lock here would deadlock.
            worker.Join();
            if (failure != null)
                throw new InvalidOperationException("Settings provider failed.", failure);
        }
    }
}
