/*
 * Exercises the settings bridge, which answers length-prefixed JSON requests on a local TCP port,
 * both in process and through the settings-host executable, and checks how renderer progress lines
 * are parsed. BridgeReadsSavesAndRefuses drives one SettingsBridge through a read, a save, a stale
 * save, a wrong token, bad frame lengths and an unsupported settings file.
 * HostServesTheBridgeUntilTheStopFile starts the host, finds its port in the ready file, and stops
 * it by creating the stop file. A host given a bad token must exit with code 1. The last test pins
 * how GodotSession and StartupProgress turn console lines into messages and percentages.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using static BrimeRia.Tests.Helpers;

namespace BrimeRia.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void BridgeReadsSavesAndRefuses()
        {
            string path = Path.Combine(Folder(), "settings.xml");
            var launched = new Settings();
            // Writing default settings first gives the bridge a file to read and the later save a
            // file to update.
            launched.Save(path);
            // The empty delegate ignores the bridge's callback, and disposing the bridge at the
            // end of the block ends its worker.
            using (var bridge = new SettingsBridge(new SettingsRegistry(path, launched), Token, delegate { }))
            {
                var read = Ask(bridge.Port, new { schema = 1, id = 1, token = Token, action = "read" });
                Assert.Equal(1, read["id"]);
                // Saves must quote this revision. A save that quotes it succeeds once, and
                // afterwards the revision no longer matches.
                string revision = (string)Snapshot(read)["revision"];
                var values = new Dictionary<string, object> { { "display.resolution", "1920x1080" } };
                var saved = Ask(bridge.Port, new { schema = 1, id = 2, token = Token, action = "save", revision, values });
                Assert.Equal("", saved["error"]);
                // The resolution change is reported as needing a restart, and reloading the file
                // shows it was written to disk.
                Assert.Equal(new object[] { "display.resolution" }, Snapshot(saved)["restart_required"]);
                Assert.Equal("1920x1080", Settings.Load(path).Resolution);
                // Reusing the first revision after a successful save must fail, because that save
                // changed the stored revision.
                var stale = Ask(bridge.Port, new { schema = 1, id = 3, token = Token, action = "save", revision, values });
                Assert.Contains("changed since they were read", (string)stale["error"]);
                var stranger = Ask(bridge.Port, new { schema = 1, id = 4, token = new string('f', 32), action = "read" });
                // A refused token gets id 0 in the reply rather than the request's id 4.
                Assert.Equal(0, stranger["id"]);
                Assert.Contains("token", (string)stranger["error"]);
                // Lengths 1 and 4097 are sent as prefixes with no body. A Read that returns 0
                // means the bridge closed the connection without replying.
                foreach (int length in new[] { 1, 4097 })
                    using (var client = new TcpClient("127.0.0.1", bridge.Port))
                    {
                        var stream = client.GetStream();
                        new BinaryWriter(stream).Write(length);
                        // The connection ends with no reply.
                        Assert.Equal(0, stream.Read(new byte[4], 0, 4));
                    }
                // A file of another version is answered as an error; the worker keeps serving, so
                // Dispose does not throw.
                File.WriteAllText(path, File.ReadAllText(path).Replace("<Version>1<", "<Version>2<"));
                // The same bridge still answers after the bad frames and now reports the edited
                // version.
                Assert.Contains("Unsupported settings version", (string)Ask(bridge.Port, new { schema = 1, id = 5, token = Token, action = "read" })["error"]);
            }
        }

        /// <summary>
        /// Starts settings-host.exe with quoted paths for the settings file, the ready record and
        /// the stop file, then the literal arguments "1920x1080 1 0". Passing the token in an
        /// environment variable requires UseShellExecute to be off.
        /// </summary>
        static Process StartHost(string folder, string token)
        {
            var start = new ProcessStartInfo(Path.Combine(Installation, "settings-host.exe"), string.Join(" ", GameLaunch.Quote(Path.Combine(folder, "settings.xml")), GameLaunch.Quote(Path.Combine(folder, "ready.json")), GameLaunch.Quote(Path.Combine(folder, "stop")), "1920x1080 1 0")) { UseShellExecute = false };
            start.EnvironmentVariables["MGS_GODOT_SESSION_TOKEN"] = token;
            return Process.Start(start);
        }

        [Fact]
        public void HostServesTheBridgeUntilTheStopFile()
        {
            string folder = Folder(), ready = Path.Combine(folder, "ready.json");
            using (var host = StartHost(folder, Token))
            {
                // Polls up to 300 times at 100 ms, about 30 seconds, for the ready record. If it
                // never appears, the read below throws.
                for (int wait = 0; !File.Exists(ready) && wait < 300; wait++) Thread.Sleep(100);
                // The ready record is JSON whose port field gives the bridge's listening port.
                var record = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ready));
                var read = Ask((int)record["port"], new { schema = 1, id = 7, token = Token, action = "read" });
                Assert.Equal(7, read["id"]);
                // The folder is new and holds no settings file, so the launch resolution comes
                // from the host's command line.
                Assert.Equal("1920x1080", ((Dictionary<string, object>)Snapshot(read)["launch"])["display.resolution"]);
                // An empty stop file is enough to make the host exit, and it must exit with code 0
                // within 20 seconds.
                File.WriteAllText(Path.Combine(folder, "stop"), "");
                Assert.True(host.WaitForExit(20000));
                Assert.Equal(0, host.ExitCode);
            }
            // A token that fails the host's check must make it exit with code 1.
            using (var refused = StartHost(Folder(), "not-a-token"))
            {
                Assert.True(refused.WaitForExit(20000));
                Assert.Equal(1, refused.ExitCode);
            }
        }

        [Fact]
        public void ProgressLinesBecomeMessagesAndPercentages()
        {
            // Escape sequences are removed, the bracketed 42% becomes "(42%)", and reimport maps
            // to Importing assets followed by the resource path.
            Assert.Equal("Importing assets (42%) — res://a.png", GodotSession.ProgressMessage("\u001b[1m[ 42% ] reimport | res://a.png\u001b[0m"));
            Assert.Equal("Importing scene — Importing Scene...", GodotSession.ProgressMessage("[ 10% ] import | Importing Scene..."));
            Assert.Equal("Loading stage s00a", GodotSession.ProgressMessage("MGS_LOAD_PROGRESS Loading stage s00a"));
            // An unrecognised stage name and a line with no progress marker both give null, so
            // callers can skip such lines.
            Assert.Null(GodotSession.ProgressMessage("[ 10% ] unlisted_stage | x"));
            Assert.Null(GodotSession.ProgressMessage("plain output"));
            Assert.Equal(42, StartupProgress.Percentage("Importing assets (42%) — res://a.png"));
            // Percentages above 100 are clamped. An "n / m" count becomes n*100/m, so 25 of 100
            // gives 25, and 12 of 3 is clamped to 100.
            Assert.Equal(100, StartupProgress.Percentage("Scanning resources (120%) — x"));
            Assert.Equal(25, StartupProgress.Percentage("Preparing mod files: 25 / 100"));
            Assert.Equal(100, StartupProgress.Percentage("Checking renderer and mod files: 12 / 3"));
            // A zero total gives null, and so does a message with neither a percentage nor a
            // count.
            Assert.Null(StartupProgress.Percentage("Preparing mod files: 1 / 0"));
            Assert.Null(StartupProgress.Percentage("Importing scene — Importing Scene... [46s elapsed]"));
        }
    }
}
