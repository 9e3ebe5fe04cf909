/*
 * Starts a companion renderer process for a package whose descriptor declares a presentation
 * protocol, waits for it to signal readiness, and later stops it. Start obtains a port, builds a
 * per-run log prefix, and passes the port, session token, ready-file and stop-file paths and
 * display settings to the companion through environment variables, alongside a settings bridge.
 * WaitReady polls for the ready file, then checks its renderer id and protocol against the package
 * descriptor. Configure gives the same port and token to the native game process, so Start must
 * run first. Dispose signals through the stop file, waits, kills the process if needed and drains
 * the logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrimeRia
{
    /// <summary>
    /// Protocol terms that a descriptor declares and a running companion reports; Validate checks
    /// the declared terms alone, and Match requires the reported terms to equal them field for
    /// field.
    /// </summary>
    public sealed class PresentationContract
    {
        public int major;
        public int minor;
        public uint capabilities;
        public string mode;

        public void Validate()
        {
            // Only major 15 with minor 30, 31 or 32 passes, so 15.33 or 16.30 is rejected.
            if (major != 15 || minor < 30 || minor > 32)
            {
                throw new InvalidDataException(
                    "Presentation host requires protocol 15.30–15.32; install a matching renderer package.");
            }
            if (mode != "commands" && mode != "scene")
            {
                throw new InvalidDataException("Presentation mode must be commands or scene.");
            }
            // Every bit of the mode's required mask must be set. Example: commands mode with
            // capabilities 0x0F leaves 0x1D & ~0x0F = 0x10 missing, which the message reports as
            // 0x00000010.
            uint required = mode == "scene" ? 0x1FFFFFFFu : 0x1Du;
            if ((capabilities & required) != required)
            {
                throw new InvalidDataException(
                    "Presentation renderer lacks required " + mode + " capabilities: 0x"
                    + (required & ~capabilities).ToString("x8"));
            }
        }

        public void Match(PresentationContract actual)
        {
            // This is exact equality, not compatibility: a companion reporting 15.31 against a
            // descriptor declaring 15.30 fails here, even though both pass Validate.
            if (actual == null || actual.major != major || actual.minor != minor
                || actual.capabilities != capabilities || actual.mode != mode)
            {
                throw new InvalidDataException(
                    "Renderer startup capabilities differ from its descriptor; install a matching package.");
            }
        }
    }

    public sealed class PresentationReady
    {
        public int schema;
        public string rendererId;
        public PresentationContract protocol;
    }

    public sealed class PresentationSession : IRendererSession
    {
        readonly RendererPackage package;
        readonly string directory;
        /// <summary>
        /// One token per session, shared by the companion, the settings bridge and, through
        /// Configure, the native process.
        /// </summary>
        readonly string token = RendererSession.NewToken();
        string port;
        string stop;
        string prefix;
        Process renderer;
        Task logs;
        SettingsBridge settingsBridge;
        int? rendererExitCode;

        public PresentationSession(RendererPackage package, string directory)
        {
            this.package = package;
            this.directory = directory;
        }

        public async Task Start(Settings settings, IProgress<string> progress)
        {
            package.RequireAvailable();
            port = RendererSession.ReservePort();
            // A new GUID on each run keeps the log, ready and stop files of separate sessions
            // apart.
            prefix = Path.Combine(directory, "logs", "renderer-" + package.Id
                                  + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            string ready = prefix + ".ready.json";
            stop = prefix + ".stop";
            ProcessStartInfo start = GameLaunch.StartInfo(package.CompanionExecutable,
                string.Join(" ", package.CompanionArguments.Select(GameLaunch.Quote)),
                directory);
            // This runs before the settings bridge exists, so the settings port variable is added
            // separately afterwards.
            ConfigureCompanion(start, settings, ready);
            settingsBridge = new SettingsBridge(
                new SettingsRegistry(Path.Combine(directory, "settings.xml"), settings), token,
                message => progress.Report(message));
            start.EnvironmentVariables["MGS_SETTINGS_PORT"] =
                settingsBridge.Port.ToString();
            progress.Report("Starting " + package.Name + "…");
            renderer = Process.Start(start);
            // Both output streams are copied at the same time, and Dispose waits on this task
            // after the process ends so that the logs are complete.
            logs = Task.WhenAll(
                RendererSession.CopyLog(renderer.StandardOutput, prefix + ".log"),
                RendererSession.CopyLog(renderer.StandardError, prefix + ".err"));
            await WaitReady(ready);
        }

        void ConfigureCompanion(ProcessStartInfo start, Settings settings, string ready)
        {
            start.EnvironmentVariables["MGS_PRESENTATION_PORT"] = port;
            start.EnvironmentVariables["MGS_PRESENTATION_TOKEN"] = token;
            start.EnvironmentVariables["MGS_PRESENTATION_READY_FILE"] = ready;
            start.EnvironmentVariables["MGS_PRESENTATION_STOP_FILE"] = stop;
            start.EnvironmentVariables["MGS_PRESENTATION_RENDERER_ID"] = package.Id;
            start.EnvironmentVariables["MGS_PRESENTATION_RESOLUTION"] = settings.Resolution;
            start.EnvironmentVariables["MGS_PRESENTATION_FULLSCREEN"] =
                settings.Fullscreen ? "1" : "0";
            start.EnvironmentVariables["MGS_PRESENTATION_ASSETS"] = package.PresentationAssets ?? "";
        }

        async Task WaitReady(string ready)
        {
            Stopwatch timer = Stopwatch.StartNew();
            // Polls every 50 ms and gives up when the process has exited or 30 seconds have
            // passed, whichever comes first.
            while (!File.Exists(ready))
            {
                if (renderer.HasExited || timer.Elapsed.TotalSeconds > 30)
                {
                    throw new IOException(package.Name + " did not start. See "
                                          + prefix + ".err");
                }
                await Task.Delay(50);
            }
            PresentationReady value = new JavaScriptSerializer().Deserialize<PresentationReady>(
                File.ReadAllText(ready));
            if (value == null || value.schema != 1 || value.rendererId != package.Id)
            {
                throw new InvalidDataException("Invalid presentation readiness record: " + ready);
            }
            package.Protocol.Match(value.protocol);
            // The ready file can appear just before the process dies, so the exit is checked again
            // after validation.
            if (renderer.HasExited)
            {
                throw new IOException(package.Name + " exited during startup. See "
                                      + prefix + ".err");
            }
        }

        public void Configure(ProcessStartInfo native)
        {
            // Relies on Start having set the port, so Start must run before this.
            native.EnvironmentVariables["MGS_GODOT_PORT"] = port;
            native.EnvironmentVariables["MGS_GODOT_SESSION_TOKEN"] = token;
            native.EnvironmentVariables["MGS_GODOT_SCENE_VIEW"] =
                package.Protocol.mode == "scene" ? "1" : "0";
            native.EnvironmentVariables["MGS_PRESENTATION_MINOR"] =
                package.Protocol.minor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            try
            {
                if (renderer != null)
                {
                    // The exit code is recorded only when the renderer had already exited by
                    // itself before Dispose.
                    if (renderer.HasExited)
                    {
                        rendererExitCode = renderer.ExitCode;
                    }
                    else
                    {
                        // The stop file is the graceful signal; if the process has not exited
                        // after 2 seconds, it is killed.
                        File.WriteAllText(stop, "stop\n");
                        if (!renderer.WaitForExit(2000))
                        {
                            renderer.Kill();
                        }
                    }
                    renderer.WaitForExit();
                    if (logs != null)
                    {
                        // Blocks until both log copies finish and rethrows any copy failure; the
                        // finally block still disposes the bridge.
                        logs.GetAwaiter().GetResult();
                    }
                    renderer.Dispose();
                    renderer = null;
                }
            }
            finally
            {
                if (settingsBridge != null)
                {
                    settingsBridge.Dispose();
                }
                settingsBridge = null;
            }
        }

        public void WriteDiagnostics(TextWriter writer)
        {
            RendererSession.WriteDiagnostics(writer, package.Name, prefix, rendererExitCode);
        }
    }
}
