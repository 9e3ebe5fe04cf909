/*
 * Starts and stops a Godot renderer process for one game session and turns its console output into
 * startup progress text. Start checks the engine and content files, prepares the project through
 * GodotProject.Prepare, runs headless import passes once per prepared project, then launches the
 * renderer with environment variables and polls for a ready file. The session token is passed to
 * the renderer, the SettingsBridge and, through Configure, to other processes; Configure relies on
 * Port, which Start sets. Dispose closes the bridge and then the renderer. DisplaySettings checks
 * and applies display changes as one unit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrimeRia {
  public sealed class GodotSession : IRendererSession, IDisposable {
    private readonly string engineExecutable;
    private readonly string projectSource;
    private readonly string assetsDirectory;
    private readonly string dataDirectory;
    /// <summary>
    /// One token per session, shared by the renderer environment, the settings bridge and
    /// Configure, so all three agree.
    /// </summary>
    private readonly string sessionToken = RendererSession.NewToken();
    private Process renderer;
    private SettingsBridge settingsBridge;
    private Task output;
    private Task errors;
    private string logPrefix;
    private int? rendererExitCode;
    private int captureFrame;
    private string captureFile;
    private bool captureWorld;
    public string Port { get; private set; }
    /// <summary>
    /// Takes effect only if called before Start, which reads these fields when building the
    /// renderer environment; the path is made absolute against the current directory at call time.
    /// </summary>
    public void EnableDiagnosticCapture(int frame, string path, bool includeWorld) {
      if (frame <= 0) throw new ArgumentOutOfRangeException("frame");
      captureFile = Path.GetFullPath(path);
      captureFrame = frame;
      captureWorld = includeWorld;
    }
    /// <summary>
    /// Derives the engine, project and content paths from a root folder; the directory argument
    /// becomes the data directory for logs, settings and project preparation.
    /// </summary>
    public GodotSession(string root, string directory) : this(Path.Combine(root, ".tools", "godot-4.8-beta2", "Godot_v4.8-beta2_win64_console.exe"), Path.Combine(root, "renderers", "godot", "project"), Path.Combine(root, ".local", "godot-content"), directory) { }
    public GodotSession(string executable, string project, string assets, string directory) {
      engineExecutable = executable; projectSource = project; assetsDirectory = assets; dataDirectory = directory;
    }

    /// <summary>
    /// Overwritten by Start from the legacy-rendering setting; Configure reports it to other
    /// processes.
    /// </summary>
    private bool sceneEnabled = true;

    public async Task Start(Settings settings, IProgress<string> progress) {
      var startupClock = Stopwatch.StartNew();
      sceneEnabled = !settings.GodotLegacyRendering;
      // Legacy mode skips the catalog check because it uses no prepared scene content.
      if (!File.Exists(engineExecutable) || (sceneEnabled && !File.Exists(Path.Combine(assetsDirectory, "catalog.json")))) throw new FileNotFoundException("This Godot build needs its renderer and prepared disc content. Run tools/prepare-godot-content.ps1 first.");
      // In legacy mode no mods are prepared or listed in the renderer environment.
      IEnumerable<VisualMod> enabledMods = sceneEnabled ? settings.Mods : (IEnumerable<VisualMod>)new VisualMod[0];
      progress.Report(sceneEnabled ? "Preparing enabled mods…" : "Preparing Legacy through Godot…");
      string project = await Task.Run(() => GodotProject.Prepare(projectSource, dataDirectory, enabledMods, progress));
      // The UTC timestamp down to milliseconds keeps each start's logs apart.
      logPrefix = Path.Combine(dataDirectory, "logs", "godot-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
      string startupLog = logPrefix + "-startup.txt";
      File.WriteAllText(startupLog, "project_ms=" + startupClock.ElapsedMilliseconds + Environment.NewLine);
      startupClock.Restart();
      // The marker file makes import run once per prepared project; it is written only after every
      // pass succeeds, so a failed import is retried on the next start.
      if (!File.Exists(Path.Combine(project, ".import-complete"))) {
        progress.Report("Importing mod resources…");
        await Import(engineExecutable, project, logPrefix + "-import", progress);
        if (sceneEnabled) {
          await Import(engineExecutable, project, logPrefix + "-materials", progress, "--headless --script res://prepare_material_textures.gd");
          // The material pass leaves a JSON string array in the project; only a non-empty list
          // triggers a further editor import.
          string[] changed = new JavaScriptSerializer().Deserialize<string[]>(File.ReadAllText(Path.Combine(project, ".material-textures-changed")));
          if (changed.Length > 0) await Import(engineExecutable, project, logPrefix + "-filtered", progress, "--headless --editor --import");
        }
        File.WriteAllText(Path.Combine(project, ".import-complete"), "complete");
      }
      File.AppendAllText(startupLog, "import_ms=" + startupClock.ElapsedMilliseconds + Environment.NewLine);
      progress.Report(sceneEnabled ? "Starting Godot scene rendering…" : "Starting Legacy through Godot…");
      Port = RendererSession.ReservePort();
      string readyFile = logPrefix + ".ready";
      var start = GameLaunch.StartInfo(engineExecutable, "--path " + GameLaunch.Quote(project) + " --rendering-driver vulkan --resolution " + GameLaunch.Quote(settings.Resolution) + (settings.Fullscreen ? " --fullscreen" : ""), dataDirectory);
      start.EnvironmentVariables["MGS_GODOT_PORT"] = Port;
      start.EnvironmentVariables["MGS_PRESENTATION_MINOR"] = "35";
      start.EnvironmentVariables["MGS_GODOT_SESSION_TOKEN"] = sessionToken;
      start.EnvironmentVariables["MGS_GODOT_READY_FILE"] = readyFile;
      start.EnvironmentVariables["MGS_GODOT_ASSETS"] = assetsDirectory;
      start.EnvironmentVariables["MGS_GODOT_SCENE_VIEW"] = sceneEnabled ? "1" : "0";
      // The setting is inverted: sharp text on gives "0" for pixel fonts.
      start.EnvironmentVariables["MGS_GODOT_PIXEL_FONTS"] = settings.GodotSharpText ? "0" : "1";
      GameLaunch.ConfigureGodotDithering(start, settings);
      start.EnvironmentVariables["MGS_GODOT_RENDER_SIZE"] = settings.Resolution;
      start.EnvironmentVariables["MGS_GODOT_WIDESCREEN"] = settings.Widescreen ? "1" : "0";
      start.EnvironmentVariables["MGS_GODOT_MODS"] = new JavaScriptSerializer().Serialize(GodotProject.Manifests(project, enabledMods));
      // Removed so a profile value inherited from this process's environment does not reach the
      // renderer.
      start.EnvironmentVariables.Remove("MGS_GODOT_PROFILE");
      // captureFrame stays 0 unless EnableDiagnosticCapture ran, so these variables are set only
      // then.
      if (captureFrame > 0) {
        start.EnvironmentVariables["MGS_GODOT_PERFORMANCE_RUN"] = "0";
        start.EnvironmentVariables["MGS_GODOT_DIAGNOSTIC_CAPTURE"] = "1";
        start.EnvironmentVariables["MGS_GODOT_CAPTURE_FRAME"] = captureFrame.ToString(CultureInfo.InvariantCulture);
        start.EnvironmentVariables["MGS_GODOT_CAPTURE_FILE"] = captureFile;
        start.EnvironmentVariables["MGS_GODOT_CAPTURE_WORLD"] = captureWorld ? "1" : "0";
      }
      // The bridge is built before the renderer so its port can be passed in the environment.
      settingsBridge = new SettingsBridge(new SettingsRegistry(Path.Combine(dataDirectory, "settings.xml"), settings), sessionToken, progress.Report);
      start.EnvironmentVariables["MGS_SETTINGS_PORT"] = settingsBridge.Port.ToString();
      renderer = Process.Start(start);
      output = RendererSession.CopyLog(renderer.StandardOutput, logPrefix + ".log", line => ReportProgress(line, progress));
      errors = RendererSession.CopyLog(renderer.StandardError, logPrefix + ".err");
      Stopwatch rendererClock = Stopwatch.StartNew();
      // Polls every 100 ms; fails if the renderer exits or 120 seconds pass before the ready file
      // appears.
      while (!File.Exists(readyFile)) {
        if (renderer.HasExited || rendererClock.Elapsed.TotalSeconds > 120) throw new IOException("Godot could not start. See " + logPrefix + ".err");
        await Task.Delay(100);
      }
      File.AppendAllText(startupLog, "renderer_ms=" + rendererClock.ElapsedMilliseconds + Environment.NewLine);
    }

    /// <summary>
    /// Strips ANSI colour codes, passes MGS_LOAD_PROGRESS text through unchanged, and maps known
    /// editor stages. For example "[ 42% ] reimport | a.png" gives "Importing assets (42%) —
    /// a.png", while an "import" stage gives "Importing scene — …" without a percentage. Unknown
    /// stages and other lines give null.
    /// </summary>
    internal static string ProgressMessage(string line) {
      line = System.Text.RegularExpressions.Regex.Replace(line, "\\x1b\\[[0-9;]*m", "");
      if (line.StartsWith("MGS_LOAD_PROGRESS ", StringComparison.Ordinal)) return line.Substring("MGS_LOAD_PROGRESS ".Length);
      var match = System.Text.RegularExpressions.Regex.Match(line, @"^\[\s*(\d+)%\s*\]\s+(\w+)\s*\|\s*(.+)$");
      if (!match.Success) return null;
      string stage;
      switch (match.Groups[2].Value) {
        case "import": return "Importing scene — " + match.Groups[3].Value;
        case "reimport": stage = "Importing assets"; break;
        case "first_scan_filesystem":
        case "_update_scan_actions": stage = "Scanning resources"; break;
        case "update_scripts_classes": stage = "Registering scripts"; break;
        case "loading_editor_layout": stage = "Finishing import"; break;
        default: return null;
      }
      return stage + " (" + match.Groups[1].Value + "%) — " + match.Groups[3].Value;
    }

    private static void ReportProgress(string line, IProgress<string> progress) {
      string message = ProgressMessage(line);
      if (message != null) progress.Report(message);
    }

    /// <summary>
    /// Runs one headless engine pass over the project, relaying progress and enforcing a 180-second
    /// limit.
    /// </summary>
    private static async Task Import(string executable, string project, string prefix, IProgress<string> progress, string arguments = "--headless --editor --import") {
      using (var process = Process.Start(GameLaunch.StartInfo(executable, arguments + " --path " + GameLaunch.Quote(project), project))) {
        // Remembered so the once-a-second heartbeat can repeat the last stage with the elapsed
        // time.
        string current = "Starting mod resource import…";
        var output = RendererSession.CopyLog(process.StandardOutput, prefix + ".log", line => {
          string message = ProgressMessage(line);
          if (message != null) { current = message; progress.Report(message); }
        });
        var clock = Stopwatch.StartNew();
        var errors = RendererSession.CopyLog(process.StandardError, prefix + ".err");
        var completion = Task.WhenAll(output, errors);
        try {
          // Waits in one-second steps until both log copies finish, which happens once the process
          // closes its streams.
          while (await Task.WhenAny(completion, Task.Delay(1000)) != completion)
            if (clock.Elapsed.TotalSeconds > 180) throw new IOException("Mod resource import timed out. See " + prefix + ".err");
              else progress.Report(current + " [" + clock.Elapsed.TotalSeconds.ToString("0") + "s elapsed]");
          await completion;
          process.WaitForExit();
          // A zero exit code is not enough: any stderr line beginning with "ERROR:" or "SCRIPT
          // ERROR:" also fails the import.
          if (process.ExitCode != 0 || System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(prefix + ".err"), @"(?m)^(SCRIPT ERROR:|ERROR:)")) throw new InvalidDataException("Mod resources could not be imported. See " + prefix + ".err");
        } finally {
          // Kills the process on timeout or error so no headless editor is left running.
          if (!process.HasExited) process.Kill();
          process.WaitForExit();
        }
      }
    }
    /// <summary>
    /// Gives another process the renderer's port, token and scene flag; valid only after Start has
    /// set Port.
    /// </summary>
    public void Configure(ProcessStartInfo start) {
      start.EnvironmentVariables["MGS_GODOT_PORT"] = Port;
      start.EnvironmentVariables["MGS_PRESENTATION_MINOR"] = "35";
      start.EnvironmentVariables["MGS_GODOT_SESSION_TOKEN"] = sessionToken;
      start.EnvironmentVariables["MGS_GODOT_SCENE_VIEW"] = sceneEnabled ? "1" : "0";
    }
    public void Dispose() {
      try {
        if (settingsBridge != null) settingsBridge.Dispose();
      } finally {
        settingsBridge = null;
        StopRenderer();
      }
    }
    public void WriteDiagnostics(TextWriter writer) {
      RendererSession.WriteDiagnostics(writer, "Godot", logPrefix, rendererExitCode);
    }
    private void StopRenderer() {
      if (renderer == null) return;
      // An exit code is kept only when the renderer had already exited on its own; a killed
      // renderer leaves it null for diagnostics.
      if (renderer.HasExited) rendererExitCode = renderer.ExitCode; else renderer.Kill();
      renderer.WaitForExit(); renderer.Dispose(); renderer = null;
      // Waits for the log copies to drain so the log files are complete.
      Task.WaitAll(output, errors);
    }

  }
  internal static class StartupProgress {
    /// <summary>
    /// First looks for "(N%)" preceded by text without dashes or parentheses, clamped to 0–100:
    /// "Importing assets (42%) — a.png" gives 42. Otherwise reads an "a / b" fraction: "Loading 3 /
    /// 12" gives 25, capped at 100, and a zero total is skipped. Returns null when neither form is
    /// found.
    /// </summary>
    internal static int? Percentage(string message) {
      var figure = System.Text.RegularExpressions.Regex.Match(message, @"^[^—()]+\((\d+)%\)");
      int value;
      if (figure.Success && int.TryParse(figure.Groups[1].Value, out value)) return Math.Min(100, Math.Max(0, value));
      var fraction = System.Text.RegularExpressions.Regex.Match(message, @"\b(\d+)\s*/\s*(\d+)\b");
      long current, total;
      if (fraction.Success && long.TryParse(fraction.Groups[1].Value, out current) && long.TryParse(fraction.Groups[2].Value, out total) && total > 0) return (int)Math.Min(100.0, 100.0 * current / total);
      return null;
    }
  }
  public static class DisplaySettings {
    public static readonly string[] Resolutions = {"320x240","640x480","1280x720","1280x960","1600x900","1920x1080","2560x1440"};
    public static void Validate(Settings settings) {
      // A null resolution counts as empty and fails the format check; each side must have 3 or 4
      // digits.
      var match = System.Text.RegularExpressions.Regex.Match(settings.Resolution ?? "", @"^([0-9]{3,4})x([0-9]{3,4})$");
      if (!match.Success) throw new ArgumentException("Resolution must use WIDTHxHEIGHT, such as 1920x1080.");
      int width = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), height = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
      // Widescreen caps the height at 1792, original aspect at 1920; the width range is the same
      // for both.
      if (width < 320 || width > 2560 || height < 240 || height > (settings.Widescreen ? 1792 : 1920)) throw new ArgumentException("This renderer supports up to 2560x1792 widescreen or 2560x1920 original aspect.");
      // Integer cross-multiplication checks 4:3 ≤ width:height ≤ 4:1; 1920x1080 passes since 5760
      // lies between 4320 and 12960, and 640x480 sits exactly on the 4:3 edge.
      if (settings.Widescreen && (width * 3 < height * 4 || width * 3 > height * 12)) throw new ArgumentException("Widescreen aspect ratio must be between 4:3 and 4:1.");
    }
    public static Dictionary<string,object> Values(Settings settings) {
      return new Dictionary<string,object>{
        {"display.resolution",settings.Resolution},
        {"display.widescreen",settings.Widescreen},
        {"display.fullscreen",settings.Fullscreen}
      };
    }
    /// <summary>
    /// Applies changes to a copy first and writes them back only after Validate passes, so any bad
    /// key, wrong type or invalid result leaves the settings untouched.
    /// </summary>
    public static void Assign(Settings settings, IDictionary<string,object> changes) {
      if (changes == null || changes.Count == 0) throw new ArgumentException("No settings changes supplied.");
      var proposed = new Settings{Resolution=settings.Resolution,Widescreen=settings.Widescreen,Fullscreen=settings.Fullscreen};
      foreach (var change in changes) switch (change.Key) {
        case "display.resolution": if (!(change.Value is string)) throw new ArgumentException("Resolution must be a string."); proposed.Resolution=(string)change.Value; break;
        case "display.widescreen": case "display.fullscreen":
          if (!(change.Value is bool)) throw new ArgumentException(change.Key + " must be a boolean.");
          if (change.Key=="display.widescreen") proposed.Widescreen=(bool)change.Value; else proposed.Fullscreen=(bool)change.Value;
          break;
        default: throw new ArgumentException("Unknown setting: "+change.Key);
      }
      Validate(proposed);
      settings.Resolution=proposed.Resolution; settings.Widescreen=proposed.Widescreen; settings.Fullscreen=proposed.Fullscreen;
    }
    /// <summary>
    /// Describes each display setting for clients; the limits mirror those Validate enforces, and
    /// "restart" marks values that apply only on the next start.
    /// </summary>
    public static object[] Describe() {
      return new object[] {
        new {id="display.resolution",label="Resolution",type="string",owner="display",application="restart",format="WIDTHxHEIGHT",minimum=new[] {320,240},maximum=new[] {2560,1920},widescreen_maximum_height=1792,choices=Resolutions},
        new {id="display.widescreen",label="Widescreen",type="boolean",owner="display",application="restart",description="Use the selected resolution's aspect; disabled uses original 4:3.",minimum_aspect=4.0/3.0,maximum_aspect=4.0},
        new {id="display.fullscreen",label="Fullscreen",type="boolean",owner="display",application="restart"}
      };
    }
  }
}
