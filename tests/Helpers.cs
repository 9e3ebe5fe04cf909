/*
 * Shared fixtures for the tests: fresh temporary folders, file writers, CUE and zip builders, and
 * a client for the settings bridge's wire format. Folder gives each caller its own unique
 * directory, and the other builders write into directories like these. Ask opens one TCP
 * connection per request and reads exactly one length-prefixed reply, and Snapshot pulls out its
 * snapshot object. Recorder collects progress reports under a lock, so reports arriving from other
 * threads are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace BrimeRia.Tests
{
    static class Helpers
    {
        /// <summary>
        /// The test output folder, where tests/run installs the stand-in renderers under renderers/.
        /// </summary>
        public static string Installation => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Native executable of the legacy renderer in the test output, used for the disc and
        /// language checks.
        /// </summary>
        public static string Engine => Path.Combine(Installation, "renderers", "legacy", "native-engine.exe");
        /// <summary>
        /// Fixed 32-character session token given to the bridge and the host in these tests.
        /// </summary>
        public const string Token = "0123456789abcdef0123456789abcdef";

        public static string Folder()
        {
            // A new GUID in N form for each call keeps tests apart. Nothing here deletes these
            // folders.
            string folder = Path.Combine(Path.GetTempPath(), "brimeria-tests", Guid.NewGuid().ToString("N"));
            // Creating logs also creates the folder itself.
            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            return folder;
        }

        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Creating parent folders first lets one call write names such as
            // renderers/native/renderer.json.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A CUE that names NAME.bin, with the BIN beside it only when asked.
        /// </summary>
        public static string Disc(string folder, string name, bool withBin)
        {
            if (withBin) Write(folder, name + ".bin", name);
            // The CUE always names NAME.bin as a MODE2/2352 track, so when withBin is false it
            // points at an absent file. The BIN's content is just its name.
            return Write(folder, name + ".cue", "FILE \"" + name + ".bin\" BINARY\n  TRACK 01 MODE2/2352\n");
        }

        public static string Zip(params (string Name, string Text)[] entries)
        {
            // Each archive gets its own folder, so the fixed name mod.zip never collides. Entries
            // are written in the given order, duplicate names included.
            string path = Path.Combine(Folder(), "mod.zip");
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(entry.Name).Open())) writer.Write(entry.Text);
            return path;
        }

        /// <summary>
        /// A small mod with id grass whose one replacement points at a texture entry that is
        /// present in the same zip.
        /// </summary>
        public static string ModZip() => Zip(("mod.json", "{\"schema\":1,\"id\":\"grass\",\"name\":\"Grass\",\"replacements\":{\"a\":{\"path\":\"textures/grass.png\"}}}"), ("textures/grass.png", "png"));

        /// <summary>
        /// One settings bridge exchange: a 4-byte little-endian length, then UTF-8 JSON, both ways.
        /// </summary>
        public static Dictionary<string, object> Ask(int port, object request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request));
                // BinaryWriter writes the Int32 length little-endian, as the protocol requires,
                // and Flush sends the request before the blocking read.
                var writer = new BinaryWriter(stream); writer.Write(body.Length); writer.Write(body); writer.Flush();
                var reader = new BinaryReader(stream);
                // ReadInt32 followed by ReadBytes consumes exactly the body length the reply
                // announces.
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
            }
        }

        public static Dictionary<string, object> Snapshot(Dictionary<string, object> reply) => (Dictionary<string, object>)reply["snapshot"];
    }

    sealed class Recorder : IProgress<string>
    {
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// The lock keeps concurrent Report calls from interleaving inside List.Add, and the tests
        /// copy the list with ToArray before reading it.
        /// </summary>
        public void Report(string message) { lock (Messages) Messages.Add(message); }
    }
}
