/*
 * A Windows Forms window collects disc paths, language packs, display, graphics, gameplay and
 * developer options, saves them to settings.xml in the data directory, and launches the selected
 * renderer as a child process. Play reads the form into a Settings value, validates the discs and
 * packs asynchronously and saves. StartGame then starts a Godot or companion session if one is
 * needed, and StartNativeGame spawns the process with its output piped into a timestamped log. A
 * 400 ms timer watches for exit, stops the session, reloads display settings and relaunches on
 * exit code 75 unless quick exits keep repeating. The game, validating and mods.Busy flags
 * together gate the Play button, the tabs and closing the window.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrimeRia
{
    public sealed class Launcher : Form
    {
        /// <summary>
        /// Root for settings.xml, the logs folder, the lock file, the renderers folder and
        /// smoke-test screenshots; passed to every helper that needs a working directory.
        /// </summary>
        readonly string dataDirectory;
        readonly string settingsPath;
        readonly TextBox discOne = new TextBox();
        readonly TextBox discTwo = new TextBox();
        readonly TextBox textPack = new TextBox();
        readonly TextBox voicePack = new TextBox();
        readonly ComboBox resolution = new ComboBox();
        readonly ComboBox mantis = new ComboBox();
        readonly CheckBox wide = new CheckBox();
        readonly CheckBox fullscreen = new CheckBox();
        readonly CheckBox textureCorrection = new CheckBox();
        readonly CheckBox geometryPrecision = new CheckBox();
        readonly CheckBox depthBuffer = new CheckBox();
        readonly CheckBox bonus = new CheckBox();
        readonly CheckBox invulnerable = new CheckBox();
        readonly CheckBox autoCard = new CheckBox();
        readonly CheckBox overlay = new CheckBox();
        readonly CheckBox fastLoading = new CheckBox();
        readonly CheckBox codecTurbo = new CheckBox();
        readonly TextBox stage = new TextBox();
        readonly TextBox frames = new TextBox();
        readonly TextBox advanced = new TextBox();
        readonly Button play = new Button();
        readonly Label status = new Label();
        readonly Timer timer = new Timer();
        readonly object logLock = new object();
        readonly TabControl tabs = new TabControl();
        /// <summary>
        /// Held open for the launcher's whole lifetime and released only in the FormClosed handler.
        /// </summary>
        readonly FileStream instanceLock;
        ModsPanel mods;
        /// <summary>
        /// Non-null only while a Godot or companion session is running; StopSession disposes it and
        /// clears the field.
        /// </summary>
        IRendererSession session;
        /// <summary>
        /// Settings captured when Play validated them; automatic restarts reuse this value, with
        /// only the display fields refreshed by ReloadDisplaySettings.
        /// </summary>
        Settings activeSettings;
        Process game;
        StreamWriter log;
        /// <summary>
        /// Argument string for the running or next launch, built from activeSettings and rebuilt
        /// after each exit.
        /// </summary>
        string activeArguments;
        /// <summary>
        /// UTC start time of the current process, compared at exit to decide whether a restart
        /// counts as rapid.
        /// </summary>
        DateTime started;
        /// <summary>
        /// Count of consecutive exit-75 restarts that each came within five seconds of launch; Play
        /// resets it to zero.
        /// </summary>
        int rapidRestarts;
        bool smoke;
        /// <summary>
        /// True while Play validates or an automatic restart is starting; keeps Play disabled and
        /// blocks closing the form.
        /// </summary>
        bool validating;
        readonly ComboBox rendererChoice = new ComboBox();
        readonly Label rendererDetails = new Label();
        readonly ComboBox godotMode = new ComboBox();
        readonly CheckBox sharpText = new CheckBox();
        readonly CheckBox nativeDithering = new CheckBox();
        readonly NumericUpDown ditherScale = new NumericUpDown();
        /// <summary>
        /// Renderer fixed at Play time, so changing the drop-down while a game runs does not affect
        /// that run or its restarts.
        /// </summary>
        RendererPackage activeRenderer;
        readonly ProgressBar startupBar = new ProgressBar();
        /// <summary>
        /// Incremented by each BeginStartupProgress; reporters from an older generation drop their
        /// messages.
        /// </summary>
        int startupGeneration;
        /// <summary>
        /// True from BeginStartupProgress until FinishStartupProgress; decides whether progress
        /// messages drive the bar.
        /// </summary>
        bool startupActive;

        public Launcher(string directory, bool smokeTest)
        {
            dataDirectory = directory; smoke = smokeTest;
            // Both folders are created before anything opens files inside them; CreateDirectory
            // does nothing if they already exist.
            Directory.CreateDirectory(dataDirectory);
            Directory.CreateDirectory(Path.Combine(dataDirectory, "logs"));
            // If another process already holds this file open or locked, the open or the Lock call
            // throws and the form is never built.
            instanceLock = new FileStream(Path.Combine(dataDirectory, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Mono enforces FileShare only within one process, so a byte-range lock, which other
            // processes see, keeps a second launcher out there too.
            instanceLock.Lock(0, 1);
            settingsPath = Path.Combine(dataDirectory, "settings.xml");
            Text = "RE:INTEGRAL — " + BuildInfo.Version; Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 665); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            // BuildLayout must run first because LoadSettings writes into the mods panel that
            // BuildLayout creates.
            BuildLayout(); LoadSettings(Settings.Load(settingsPath));
            // Mod edits are written at once through SaveMods, which replaces only the mod list in
            // the file and leaves other unsaved form edits out.
            mods.Changed += delegate { Guard(SaveMods); };
            // Same condition used everywhere else: Play is enabled only with no mod work, no
            // running game and no validation in progress.
            mods.BusyChanged += delegate { play.Enabled = !mods.Busy && game == null && !validating; };
            // The timer drives TickGame, which handles both the one-time smoke test and exit
            // polling.
            timer.Interval = 400; timer.Tick += TickGame; timer.Start();
            FormClosing += ClosingLauncher;
            FormClosed += delegate { timer.Dispose(); instanceLock.Dispose(); };
        }

        /// <summary>
        /// Tabs are appended in call order, giving indices 0 Discs and display, 1 Graphics, 2
        /// Gameplay, 3 Languages, 4 Mods and 5 Developer options; the smoke test relies on index 4.
        /// </summary>
        void BuildLayout()
        {
            BuildBanner();
            tabs.SetBounds(16, 202, 688, 365);
            Controls.Add(tabs);
            BuildDisplay();
            BuildGraphics();
            BuildGameplay();
            // The mods panel is created here, after the Graphics tab, and must exist before
            // LoadSettings runs.
            BuildLanguages(); mods = new ModsPanel(dataDirectory, true); Page("Mods").Controls.Add(mods);
            BuildAdvanced();
            play.Text = "Save and play"; play.SetBounds(550, 580, 154, 34);
            // Play catches and reports its own exceptions, so the awaited task is not wrapped in
            // Guard.
            play.Click += async delegate { await Play(); }; Controls.Add(play);
            AddButton(Controls, "Save settings", 16, 580, delegate { Guard(Save); });
            AddButton(Controls, "Open logs", 154, 580, delegate { Guard(delegate { OpenFolder("logs"); }); });
            // An empty name opens the data directory itself.
            AddButton(Controls, "Open save folder", 292, 580, delegate { Guard(delegate { OpenFolder(""); }); });
            var unofficial = new Label { Text = "Unofficial project; not affiliated with or endorsed by Konami", Left = 16, Top = 642, Width = 688 };
            Controls.Add(unofficial);
        }
        /// <summary>
        /// Each call adds a new tab at the end, so the order of calls fixes the tab indices.
        /// </summary>
        TabPage Page(string title)
        {
            var page = new TabPage(title) { Padding = new Padding(12), UseVisualStyleBackColor = true };
            tabs.TabPages.Add(page); return page;
        }
        /// <summary>
        /// Shared label helper with a fixed left edge, width and height; only the vertical position
        /// varies.
        /// </summary>
        internal static void LabelAt(Control parent, string text, int y)
        {
            parent.Controls.Add(new Label { Text = text, Left = 16, Top = y, Width = 640, Height = 24 });
        }
        internal static void AddButton(Control.ControlCollection controls, string text, int x, int y, EventHandler action)
        {
            var button = new Button { Text = text, Left = x, Top = y, Width = 130, Height = 34 };
            button.Click += action; controls.Add(button);
        }
        /// <summary>
        /// Disc 1 gets the first serial in its label and any other number gets the second. The text
        /// box sits 27 pixels below the label and the Browse button 23 pixels below it.
        /// </summary>
        void DiscRow(TabPage page, TextBox field, int number, int y)
        {
            LabelAt(page, "Integral Japan — Disc " + number + (number == 1 ? " (SLPM-86247)" : " (SLPM-86248)"), y);
            field.SetBounds(16, y + 27, 505, 26); page.Controls.Add(field);
            AddButton(page.Controls, "Browse…", 532, y + 23, delegate {
                using (var dialog = new OpenFileDialog { Filter = "PlayStation disc cues (*.cue)|*.cue", CheckFileExists = true, Title = "Select Integral Disc " + number })
                    if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.FileName;
            });
        }
        void BuildDisplay()
        {
            var page = Page("Discs and display");
            DiscRow(page, discOne, 1, 16); DiscRow(page, discTwo, 2, 85);
            LabelAt(page, "Keep each CUE beside its matching BIN. No extraction or VR disc is needed.", 151);
            LabelAt(page, "Output resolution", 173); resolution.SetBounds(16, 200, 220, 28);
            // The combo box keeps the default editable style, so a typed resolution is kept;
            // ReadSettings trims it.
            resolution.Items.AddRange(DisplaySettings.Resolutions); page.Controls.Add(resolution);
            CheckAt(page, wide, "Widescreen (expand the scene view)", 237);
            CheckAt(page, fullscreen, "Fullscreen", 267);
            LabelAt(page, "Widescreen uses the selected resolution's aspect. Turn it off for original 4:3.", 297);
        }
        static void CheckAt(Control parent, CheckBox field, string text, int y)
        { field.Text = text; field.SetBounds(16, y, 630, 26); parent.Controls.Add(field); }
        void BuildGameplay()
        {
            var page = Page("Gameplay");
            CheckAt(page, bonus, "Start with Stealth Camouflage and Bandana", 18);
            CheckAt(page, invulnerable, "Invulnerability (testing; scripted deaths still apply)", 58);
            CheckAt(page, autoCard, "Use owned access cards without equipping them", 98);
            CheckAt(page, fastLoading, "Faster map loading (experimental)", 138);
            LabelAt(page, "Psycho Mantis memory reading: off, random, or a numeric seed", 185);
            // Editable, so beyond the two listed items the user can type a numeric seed, which
            // ReadSettings trims and stores as text.
            mantis.SetBounds(16, 214, 280, 28); mantis.Items.AddRange(new object[] { "off", "random" }); page.Controls.Add(mantis);
            LabelAt(page, "Controller-port swap: F2 or press both sticks (L3 + R3).", 260);
            CheckAt(page, codecTurbo, "Hold Triangle to fast-forward Codec dialogue", 295);
            LabelAt(page, "Bonus items persist in ordinary saves. Other options apply to this launch.", 335);
        }
        void BuildAdvanced()
        {
            var page = Page("Developer options");
            CheckAt(page, overlay, "Show debug overlay", 12);
            LabelAt(page, "Startup stage (normally title)                 Frame limit (0 = unlimited)", 52);
            stage.SetBounds(16, 80, 260, 26); frames.SetBounds(320, 80, 260, 26);
            page.Controls.Add(stage); page.Controls.Add(frames);
            LabelAt(page, "Additional engine arguments (applied after the options above)", 124);
            // Multiline entry; ReadSettings turns its line breaks into spaces so the arguments
            // form one line.
            advanced.SetBounds(16, 155, 646, 82); advanced.Multiline = true; advanced.ScrollBars = ScrollBars.Vertical; page.Controls.Add(advanced);
            AddButton(page.Controls, "Show command", 16, 252, delegate { Guard(ShowCommand); });
            AddButton(page.Controls, "Argument help", 160, 252, delegate { Guard(ShowHelp); });
            LabelAt(page, "Quote paths containing spaces. Direct stage entry does not set campaign state.", 297);
        }

        /// <summary>
        /// Same layout as DiscRow, but without a per-field dialog title.
        /// </summary>
        void LanguageRow(TabPage page, TextBox field, string label, int y)
        {
            LabelAt(page, label, y);
            field.SetBounds(16, y + 27, 505, 26); page.Controls.Add(field);
            AddButton(page.Controls, "Browse…", 532, y + 23, delegate {
                using (var dialog = new OpenFileDialog { Filter = "Language packs (*.mgslang)|*.mgslang", CheckFileExists = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.FileName;
            });
        }
        void BuildLanguages()
        {
            var page = Page("Languages");
            LanguageRow(page, textPack, "Text pack — inventory and matched dialogue", 16);
            LanguageRow(page, voicePack, "Speech pack — voices with their timed subtitles", 94);
            LabelAt(page, "Leave a field empty to use Integral. Packs are imported from your own discs.", 180);
            LabelAt(page, "Coverage is partial: unmatched dialogue and movies retain Integral English.", 216);
            LabelAt(page, "Integral stages, models and game scripts remain in use.", 252);
            // Clearing both fields means both are saved as empty strings, which the launch then
            // treats as using no pack.
            AddButton(page.Controls, "Use Integral", 16, 282, delegate { textPack.Clear(); voicePack.Clear(); });
            AddButton(page.Controls, "Import from discs…", 164, 282, delegate { Guard(ImportLanguage); });
        }
        /// <summary>
        /// On OK, both the text and the speech field point to the single imported pack. Saving the
        /// whole form then also stores any other unsaved edits. Cancel leaves the fields unchanged.
        /// </summary>
        void ImportLanguage()
        {
            using (var dialog = new LanguageImportDialog(dataDirectory, discOne.Text, discTwo.Text))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                textPack.Text = dialog.PackPath; voicePack.Text = dialog.PackPath;
                Save();
                status.Text = "Language imported and selected for text and speech.";
            }
        }
        /// <summary>
        /// The dither scale must lie within the 0.25 to 4.0 range set in BuildGraphics, or
        /// assigning it to the NumericUpDown throws.
        /// </summary>
        void LoadSettings(Settings value)
        {
            discOne.Text = value.DiscOne; discTwo.Text = value.DiscTwo; textPack.Text = value.TextPack; voicePack.Text = value.VoicePack;
            resolution.Text = value.Resolution; wide.Checked = value.Widescreen; fullscreen.Checked = value.Fullscreen; bonus.Checked = value.BonusItems;
            textureCorrection.Checked = value.TextureCorrection; geometryPrecision.Checked = value.GeometryPrecision; depthBuffer.Checked = value.DepthBuffer;
            invulnerable.Checked = value.Invulnerable; autoCard.Checked = value.AutoCard; fastLoading.Checked = value.FastLoading; codecTurbo.Checked = value.CodecTurbo; overlay.Checked = value.DebugOverlay;
            mantis.Text = value.MantisMemory; stage.Text = value.Stage; frames.Text = value.Frames; advanced.Text = value.Advanced;
            mods.LoadMods(value.Mods);
            // Index 1 is the legacy entry and index 0 is scene rendering, matching the item order
            // in BuildGraphics and the test in ReadSettings.
            godotMode.SelectedIndex = value.GodotLegacyRendering ? 1 : 0;
            sharpText.Checked = value.GodotSharpText;
            nativeDithering.Checked = value.GodotDithering;
            ditherScale.Value = value.GodotDitherScale;
            // Done last so the renderer's SelectedIndexChanged runs ShowRenderer after the Godot
            // controls already hold their loaded values.
            LoadRenderers(value.RendererId);
        }
        /// <summary>
        /// Paths become absolute, with blank ones stored as empty. Text fields are trimmed. In the
        /// advanced box each CR and LF becomes a space, so "a\r\nb" becomes "a  b". The renderer id
        /// comes from the current drop-down selection.
        /// </summary>
        Settings ReadSettings()
        {
            return new Settings {
                DiscOne = AbsolutePath(discOne.Text), DiscTwo = AbsolutePath(discTwo.Text), TextPack = AbsolutePath(textPack.Text), VoicePack = AbsolutePath(voicePack.Text),
                Resolution = resolution.Text.Trim(), Widescreen = wide.Checked, Fullscreen = fullscreen.Checked, TextureCorrection = textureCorrection.Checked, GeometryPrecision = geometryPrecision.Checked, DepthBuffer = depthBuffer.Checked, BonusItems = bonus.Checked, Invulnerable = invulnerable.Checked, AutoCard = autoCard.Checked, FastLoading = fastLoading.Checked, CodecTurbo = codecTurbo.Checked, DebugOverlay = overlay.Checked,
                MantisMemory = mantis.Text.Trim(), Stage = stage.Text.Trim(), Frames = frames.Text.Trim(), Advanced = advanced.Text.Replace("\r", " ").Replace("\n", " "),
                RendererId = SelectedRenderer.Id, GodotLegacyRendering = godotMode.SelectedIndex == 1, GodotSharpText = sharpText.Checked, GodotDithering = nativeDithering.Checked, GodotDitherScale = ditherScale.Value, Mods = mods.ReadMods()
            };
        }
        /// <summary>
        /// Relative paths resolve against the process working directory, so " disc1.cue " becomes a
        /// full path under that directory.
        /// </summary>
        static string AbsolutePath(string value) { return String.IsNullOrWhiteSpace(value) ? "" : Path.GetFullPath(value.Trim()); }
        /// <summary>
        /// The argument string is built before writing, so any exception it raises stops the save
        /// and Guard shows it; the string itself is discarded.
        /// </summary>
        void Save() { var value = ReadSettings(); SelectedRenderer.Arguments(value); value.Save(settingsPath); status.Text = "Settings saved in " + dataDirectory; }
        /// <summary>
        /// Read, modify, write: the file's current contents are kept and only Mods is replaced with
        /// the panel's list.
        /// </summary>
        void SaveMods() { var value = Settings.Load(settingsPath); value.Mods = mods.ReadMods(); value.Save(settingsPath); }
        /// <summary>
        /// Shows the command that the current, possibly unsaved, form would produce. It checks only
        /// that the renderer is available, not that the discs are valid.
        /// </summary>
        void ShowCommand()
        {
            var renderer = SelectedRenderer;
            renderer.RequireAvailable();
            MessageBox.Show(this, GameLaunch.Quote(renderer.Executable) + " " + renderer.Arguments(ReadSettings()), "Launch command");
        }
        /// <summary>
        /// Runs the engine with --help in the data directory and reads all of stdout, then all of
        /// stderr. A non-zero exit becomes an IOException carrying stderr, which Guard displays.
        /// </summary>
        void ShowHelp()
        {
            var renderer = SelectedRenderer;
            renderer.RequireAvailable();
            using (var process = Process.Start(GameLaunch.StartInfo(renderer.Executable, "--help", dataDirectory)))
            {
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException(error);
                MessageBox.Show(this, output, "Engine arguments");
            }
        }
        /// <summary>
        /// Mono's shell execute cannot open a folder, so on Linux the folder is handed to
        /// xdg-open, the desktop's file opener.
        /// </summary>
        void OpenFolder(string name) { var folder = Path.Combine(dataDirectory, name); if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", GameLaunch.Quote(folder)); else Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        /// <summary>
        /// Any exception becomes an error box owned by the launcher; whatever the action did before
        /// throwing stays done.
        /// </summary>
        void Guard(Action action) { try { action(); } catch (Exception exception) { MessageBox.Show(this, exception.Message, "RE:INTEGRAL", MessageBoxButtons.OK, MessageBoxIcon.Error); } }
        async Task Play()
        {
        // Controls are disabled before the first await, so a second click cannot start a parallel
        // validation, and validating also blocks closing the form.
        validating = true; play.Enabled = false; tabs.Enabled = false; ShowStartupProgress("Validating your discs and language packs…");
            try
            {
                // The renderer and settings are captured once here; later edits to the form do not
                // affect this launch or its automatic restarts.
                var value = ReadSettings(); activeRenderer = SelectedRenderer; activeRenderer.RequireAvailable(value);
                var executable = activeRenderer.Executable; activeArguments = activeRenderer.Arguments(value); activeSettings = value;
                // Discs are checked one after the other; the first failure skips the rest and goes
                // to the catch, where its message is shown.
                await GameLaunch.ValidateDisc(executable, value.DiscOne, 1, dataDirectory); await GameLaunch.ValidateDisc(executable, value.DiscTwo, 2, dataDirectory);
                await GameLaunch.ValidateLanguage(executable, value.TextPack, dataDirectory);
                // The speech pack is checked only when it differs from the text pack, so after an
                // import the shared pack is validated once.
                if (value.VoicePack != value.TextPack) await GameLaunch.ValidateLanguage(executable, value.VoicePack, dataDirectory);
                // Settings reach disk only after every check passes, and a user-started launch
                // resets the rapid-restart count.
                value.Save(settingsPath); rapidRestarts = 0;
                await StartGame();
            }
            catch (Exception exception) { status.Text = "Setup needs attention."; MessageBox.Show(this, exception.Message, "RE:INTEGRAL", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { FinishStartupProgress(); validating = false; play.Enabled = game == null; tabs.Enabled = game == null; }
        }
        /// <summary>
        /// Shared by Play and by the exit-75 restart in TickGame; the caller reports any exception
        /// it rethrows.
        /// </summary>
        async Task StartGame()
        {
            var progress = BeginStartupProgress();
            try
            {
                // Checked again here because automatic restarts reach this method without going
                // through Play's checks.
                activeRenderer.RequireAvailable(activeSettings);
                // Godot and companion renderers get a session object; any other renderer leaves
                // session null and runs natively alone.
                if (activeRenderer.IsGodot) session = new GodotSession(activeRenderer.GodotExecutable, activeRenderer.GodotProject, activeRenderer.GodotAssets, dataDirectory);
                else if (activeRenderer.IsCompanion) session = new PresentationSession(activeRenderer, dataDirectory);
                if (session != null)
                {
                    // The session is fully started, reporting progress to the banner, before the
                    // game process is spawned.
                    await session.Start(activeSettings, progress);
                }
                StartNativeGame();
            }
            catch { StopSession(); throw; }
            finally { FinishStartupProgress(); }
        }
        /// <summary>
        /// Safe to call repeatedly: after the first call, session is null and the method returns at
        /// once.
        /// </summary>
        void StopSession()
        {
            if (session == null) return;
            session.Dispose(); session = null;
        }
        void StartNativeGame()
        {
            // Each launch gets its own log named from the UTC time in yyyyMMdd-HHmmss-fff form, so
            // names sort by start time; the file is opened in append mode.
            var path = Path.Combine(dataDirectory, "logs", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".log");
            log = new StreamWriter(path, true) { AutoFlush = true };
            // If anything up to and including Start fails, game and log are cleared before
            // rethrowing, so TickGame and the Play button logic see no running game.
            try
            {
                // The header records the launcher build, the renderer and the exact arguments
                // before any game output.
                log.WriteLine("RE:INTEGRAL " + BuildInfo.Version + " (" + BuildInfo.Commit + ")");
                log.WriteLine("Renderer " + activeRenderer.Id + " " + activeRenderer.Version + " — " + activeRenderer.Executable);
                log.WriteLine(activeArguments);
                game = new Process { StartInfo = GameLaunch.StartInfo(activeRenderer.Executable, activeArguments, dataDirectory) };
                // Codec turbo reaches the game through an environment variable set to "1" or "0"
                // rather than through the argument string.
                game.StartInfo.EnvironmentVariables["REI_CODEC_TURBO"] = activeSettings.CodecTurbo ? "1" : "0";
                // The session may adjust the start info before Start, after the launcher's own
                // settings are in place.
                if (session != null) session.Configure(game.StartInfo);
                // Both streams go to the same handler, which serialises writes into the one log.
                game.OutputDataReceived += WriteLog; game.ErrorDataReceived += WriteLog;
                game.Start();
            }
            catch { if (game != null) game.Dispose(); game = null; log.Dispose(); log = null; throw; }
            // Asynchronous reading can begin only after Start. The start time taken here is what
            // TickGame compares against the five-second rapid-restart window.
            game.BeginOutputReadLine(); game.BeginErrorReadLine(); started = DateTime.UtcNow;
            play.Enabled = false; tabs.Enabled = false; status.Text = "Game running. Saves and logs are stored outside the installation folder.";
        }
        /// <summary>
        /// Runs on thread-pool threads for stdout and stderr at once, so the lock keeps lines from
        /// interleaving in the single writer; null Data marks end of stream and is skipped.
        /// </summary>
        void WriteLog(object sender, DataReceivedEventArgs args) { if (args.Data != null) lock (logLock) log.WriteLine(args.Data); }
        /// <summary>
        /// Timer handler on the UI thread. Because it awaits, further ticks can arrive before it
        /// finishes, so the flags it checks are changed before each await.
        /// </summary>
        async void TickGame(object sender, EventArgs args)
        {
            if (smoke)
            {
                // Cleared first so ticks arriving during the awaits below do not start the capture
                // sequence again.
                smoke = false;
                // Checks the generation guard: a reporter is created and finished, and a report
                // posted afterwards must neither show the bar nor put "stale progress" in the
                // status once the 100 ms delay lets it run.
                var staleProgress = BeginStartupProgress();
                FinishStartupProgress();
                status.Text = "Ready. Your original disc images remain read-only.";
                staleProgress.Report("Importing scene — stale progress");
                await Task.Delay(100);
                if (startupBar.Visible || status.Text.Contains("stale progress")) throw new InvalidOperationException("Finished startup accepted a delayed loading message.");
                using (var capture = new Bitmap(Width, Height))
                {
                    // Each tab is selected in turn and the whole form is saved as
                    // launcher-<index>.png.
                    for (int index = 0; index < tabs.TabCount; index++)
                    {
                        tabs.SelectedIndex = index;
                        DrawToBitmap(capture, new Rectangle(0, 0, Width, Height));
                        capture.Save(Path.Combine(dataDirectory, "launcher-" + index + ".png"));
                    }
                    // The Mods tab serves as the backdrop for the two progress screenshots.
                    tabs.SelectedIndex = 4;
                    // The bar uses continuous style when StartupProgress.Percentage yields a value
                    // for the message and marquee style otherwise; the two captures record
                    // whichever each message gives.
                    ShowStartupProgress("Importing scene — Importing Scene... [46s elapsed]");
                    DrawToBitmap(capture, new Rectangle(0, 0, Width, Height));
                    capture.Save(Path.Combine(dataDirectory, "launcher-progress-busy.png"));
                    ShowStartupProgress("Preparing mod files: 25 / 100");
                    await Task.Delay(400);
                    DrawToBitmap(capture, new Rectangle(0, 0, Width, Height));
                    capture.Save(Path.Combine(dataDirectory, "launcher-progress-measured.png"));
                    FinishStartupProgress();
                }
                // The import dialog is shown modeless so it can be drawn to a bitmap and closed
                // without waiting for user input.
                using (var dialog = new LanguageImportDialog(dataDirectory, discOne.Text, discTwo.Text))
                {
                    dialog.Show(this);
                    using (var importCapture = new Bitmap(dialog.Width, dialog.Height))
                    {
                        dialog.DrawToBitmap(importCapture, new Rectangle(0, 0, dialog.Width, dialog.Height));
                        importCapture.Save(Path.Combine(dataDirectory, "launcher-import.png"));
                    }
                    dialog.Close();
                }
                // ClosingLauncher allows this close when no game, validation or mod work is
                // active.
                Close();
                return;
            }
            // WaitForExit without a timeout also waits for the redirected output to drain, so no
            // WriteLog call runs after the log is disposed below.
            if (game != null && game.HasExited)
            {
                game.WaitForExit(); var code = game.ExitCode;
                // The code is written in decimal and as eight hex digits, for example 75 as
                // 0x0000004B.
                log.WriteLine("Native process exited with code " + code + " (0x" + code.ToString("X8") + ").");
                game.Dispose(); game = null;
                // Keep a reference to the session before StopSession nulls the field, so
                // diagnostics can still be written from it.
                IRendererSession finishedRenderer = session; Guard(StopSession);
                // Diagnostics are written only for a failing exit other than 75 when a session
                // existed, and they go into the log before it is closed.
                if (code != 0 && code != 75 && finishedRenderer != null) Guard(delegate { finishedRenderer.WriteDiagnostics(log); });
                log.Dispose(); log = null;
                Guard(ReloadDisplaySettings);
                // Re-enabled before any restart decision; the restart branch disables them again
                // at once.
                play.Enabled = true; tabs.Enabled = true;
                if (code == 75)
                {
                    // A run longer than five seconds resets the count to zero and otherwise adds
                    // one. Starting from zero, quick exits give 1 and 2, which restart, while a
                    // third in a row gives 3 and falls through to the exit message.
                    rapidRestarts = (DateTime.UtcNow - started).TotalSeconds > 5.0 ? 0 : rapidRestarts + 1;
                    if (rapidRestarts < 3)
                    {
                        // Setting validating keeps Play disabled and the form open while the
                        // restart awaits, since BusyChanged and ClosingLauncher both check it.
                        validating = true; play.Enabled = false; tabs.Enabled = false;
                        try { await StartGame(); }
                        catch (Exception exception)
                        { status.Text = "Game restart failed: " + exception.Message; MessageBox.Show(this, status.Text, "RE:INTEGRAL", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        finally { validating = false; play.Enabled = game == null; tabs.Enabled = game == null; }
                        // Returning here skips the exit status message; a later exit of the
                        // restarted game comes back through this method.
                        return;
                    }
                }
                status.Text = code == 0 ? "Game closed. Ready to play again." : "Game exited with code " + code + ". Open logs for details.";
                if (code != 0) MessageBox.Show(this, status.Text, "RE:INTEGRAL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Cancels closing while a game runs, validation or a restart is in progress, or the mods
        /// panel is busy, and explains why.
        /// </summary>
        void ClosingLauncher(object sender, FormClosingEventArgs args)
        {
            if (game == null && !validating && !mods.Busy) return;
            args.Cancel = true;
            MessageBox.Show(this, "Close the game before closing the launcher.", "RE:INTEGRAL");
        }
        /// <summary>
        /// Reads resolution, widescreen and fullscreen back from the settings file and copies them
        /// into activeSettings and the form. It then rebuilds activeArguments so the next automatic
        /// restart uses those values.
        /// </summary>
        void ReloadDisplaySettings()
        {
            var saved = Settings.Load(settingsPath);
            DisplaySettings.Assign(activeSettings, DisplaySettings.Values(saved));
            resolution.Text = saved.Resolution; wide.Checked = saved.Widescreen; fullscreen.Checked = saved.Fullscreen;
            activeArguments = activeRenderer.Arguments(activeSettings);
        }
        /// <summary>
        /// The drop-down holds RendererPackage objects directly; the result is null when nothing is
        /// selected.
        /// </summary>
        RendererPackage SelectedRenderer { get { return (RendererPackage)rendererChoice.SelectedItem; } }

        /// <summary>
        /// Controls run down to about y 444 while the tab control is 365 pixels tall, so the page
        /// scrolls.
        /// </summary>
        void BuildGraphics()
        {
            var page = Page("Graphics");
            page.AutoScroll = true;
            LabelAt(page, "Renderer (applies when starting a new game session)", 12);
            rendererChoice.SetBounds(16, 42, 630, 28); rendererChoice.DropDownStyle = ComboBoxStyle.DropDownList;
            rendererChoice.SelectedIndexChanged += delegate { ShowRenderer(); }; page.Controls.Add(rendererChoice);
            rendererDetails.SetBounds(16, 78, 630, 44); page.Controls.Add(rendererDetails);
            godotMode.SetBounds(16, 128, 630, 28); godotMode.DropDownStyle = ComboBoxStyle.DropDownList;
            // The index is set before the handler below is attached, so this assignment does not
            // call ShowRenderer.
            godotMode.Items.AddRange(new object[] { "Godot scene rendering", "Legacy through Godot" }); godotMode.SelectedIndex = 0;
            godotMode.SelectedIndexChanged += delegate { ShowRenderer(); }; page.Controls.Add(godotMode);
            CheckAt(page, textureCorrection, "Perspective-correct textures", 166);
            CheckAt(page, geometryPrecision, "Subpixel geometry (reduce polygon jitter)", 200);
            CheckAt(page, depthBuffer, "Depth buffer (per-pixel surface visibility)", 234);
            CheckAt(page, sharpText, "High-quality text (Godot scene rendering)", 268);
            // Toggling dithering re-runs ShowRenderer so the scale box follows the checkbox.
            CheckAt(page, nativeDithering, "Native dithering (Godot)", 302); nativeDithering.CheckedChanged += delegate { ShowRenderer(); };
            LabelAt(page, "Dithering pattern scale (1.0 = original)", 338);
            ditherScale.SetBounds(310, 334, 100, 26); ditherScale.DecimalPlaces = 2;
            // Values step by 0.05 between 0.25 and 4.0 with two decimals shown.
            ditherScale.Minimum = 0.25M; ditherScale.Maximum = 4.0M; ditherScale.Increment = 0.05M;
            // The label at y 338 is 640 pixels wide and overlaps this box at x 310, so the box is
            // raised above it.
            page.Controls.Add(ditherScale); ditherScale.BringToFront();
            LabelAt(page, "Original-color primitives and materials; custom/PBR materials keep their colors.", 372);
            // The folder is created before opening so the opener has something to show, even
            // before any renderer was installed.
            AddButton(page.Controls, "Renderer folder", 16, 410, delegate { Directory.CreateDirectory(Path.Combine(dataDirectory, "renderers")); Guard(delegate { OpenFolder("renderers"); }); });
            // Refreshing rediscovers renderers and keeps the current selection's id as the
            // preferred choice.
            AddButton(page.Controls, "Refresh", 158, 410, delegate { Guard(delegate { LoadRenderers(SelectedRenderer.Id); }); });
        }
        /// <summary>
        /// Discovers renderers under both the program folder and the data directory, then lets
        /// RendererCatalog.Select pick one from the saved id and the build default. Setting
        /// SelectedItem fires ShowRenderer.
        /// </summary>
        void LoadRenderers(string savedId)
        {
            var renderers = RendererCatalog.Discover(AppDomain.CurrentDomain.BaseDirectory, dataDirectory);
            var selected = RendererCatalog.Select(renderers, savedId, BuildInfo.DefaultRenderer);
            rendererChoice.Items.Clear(); rendererChoice.Items.AddRange(renderers.ToArray()); rendererChoice.SelectedItem = selected;
        }
        /// <summary>
        /// Enables only the options the chosen renderer can use. For example, Godot with the legacy
        /// entry enables the mode box but disables high-quality text, and tells the mods panel that
        /// scene mode is off. The details line checks, in order: unavailable, companion, Godot
        /// legacy, Godot scene, then native.
        /// </summary>
        void ShowRenderer()
        {
            var renderer = SelectedRenderer; if (renderer == null) return;
            godotMode.Enabled = renderer.IsGodot;
            bool sceneMode = renderer.IsGodot && godotMode.SelectedIndex == 0;
            sharpText.Enabled = sceneMode;
            nativeDithering.Enabled = renderer.Available && renderer.IsGodot; ditherScale.Enabled = nativeDithering.Enabled && nativeDithering.Checked;
            textureCorrection.Enabled = geometryPrecision.Enabled = depthBuffer.Enabled = renderer.Available && renderer.NativeGraphicsOptions;
            rendererDetails.Text = !renderer.Available ? renderer.Error : renderer.IsCompanion ? "Community presentation renderer. Godot visual mod ZIPs are not loaded; their selections are preserved." : renderer.IsGodot && !sceneMode ? "Native visuals presented through Godot. Scene lighting, PBR and Godot visual mod ZIPs are disabled." : renderer.IsGodot ? "Godot lighting, shadows and materials. Enabled visual mod ZIPs are loaded from the Mods tab." : "Native renderer. Godot visual mod ZIPs are not loaded; their selections are preserved.";
            // The Graphics tab is built before the mods panel exists, so this guard covers calls
            // made before it is created.
            if (mods != null) mods.SetRenderer(sceneMode);
        }

        /// <summary>
        /// The logo is zoomed into a 190-pixel box shifted up by 28 inside a 126-pixel clip panel,
        /// cropping its top and bottom. The status line and the hidden progress bar sit in the dark
        /// strip below it.
        /// </summary>
        void BuildBanner()
        {
            var banner = new Panel { Left = 16, Top = 0, Width = 688, Height = 190, BackColor = Color.FromArgb(25, 28, 30) };
            var clip = new Panel { Left = 0, Top = 0, Width = 688, Height = 126 };
            var logo = new PictureBox { Left = 0, Top = -28, Width = 688, Height = 190, SizeMode = PictureBoxSizeMode.Zoom };
            Bitmap picture;
            // Image.FromStream needs its stream for the image's lifetime, so a separate Bitmap
            // copy is taken and both the stream and the source can be closed at once.
            using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream("logo.png"))
            using (var source = Image.FromStream(stream)) logo.Image = picture = new Bitmap(source);
            // The copied bitmap is owned by the picture box and disposed with it. It is held in a
            // local because Mono's PictureBox drops its Image before Disposed fires.
            logo.Disposed += delegate { picture.Dispose(); };
            // The clip panel sits inside the banner, and its fixed height is what hides the lower
            // part of the logo.
            clip.Controls.Add(logo); banner.Controls.Add(clip);
            status.SetBounds(16, 126, 656, 36); status.ForeColor = Color.WhiteSmoke;
            status.TextAlign = ContentAlignment.MiddleCenter; status.AutoEllipsis = true;
            status.Text = "Ready. Your original disc images remain read-only.";
            banner.Controls.Add(status); status.BringToFront();
            startupBar.SetBounds(24, 170, 640, 12); startupBar.MarqueeAnimationSpeed = 25; startupBar.Visible = false;
            banner.Controls.Add(startupBar);
            Controls.Add(banner);
        }
        /// <summary>
        /// A message for which Percentage returns null shows a marquee and sets Value to 0;
        /// otherwise the bar shows that value in continuous style.
        /// </summary>
        void ShowStartupProgress(string message)
        {
            status.Text = message;
            var value = StartupProgress.Percentage(message);
            startupBar.Style = value.HasValue ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            startupBar.Value = value ?? 0;
            startupBar.Visible = true;
        }
        /// <summary>
        /// The first call returns a generation-1 reporter; a restart's call makes generation 2,
        /// after which the old reporter's messages are ignored. Progress&lt;T&gt; posts callbacks
        /// to the UI thread. After FinishStartupProgress, only messages starting with "Settings "
        /// still reach the status line, and only while a game runs.
        /// </summary>
        IProgress<string> BeginStartupProgress()
        {
            int generation = ++startupGeneration; startupActive = true;
            ShowStartupProgress("Starting renderer…");
            return new Progress<string>(delegate(string message) {
                if (generation != startupGeneration) return;
                if (startupActive) ShowStartupProgress(message);
                else if (game != null && message.StartsWith("Settings ", System.StringComparison.Ordinal)) status.Text = message;
            });
        }
        /// <summary>
        /// The generation is not changed here, so the current reporter stays live, but only for the
        /// "Settings " status messages.
        /// </summary>
        void FinishStartupProgress()
        {
            startupActive = false;
            startupBar.Visible = false;
        }
    }
}
