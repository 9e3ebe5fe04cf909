/*
 * Checks launcher logic: a smoke run of the launcher UI, settings persistence and validation,
 * command-line construction, renderer discovery and selection, and mod installation. The smoke
 * test runs the launcher with --smoke-ui and expects one screenshot per view. The discovery tests
 * build renderer descriptors in separate installation and data folders and check that each faulty
 * one is still listed, with its error. The mod tests check that installs are keyed by content
 * hash, reused on repeat, and that a refused zip leaves no mods folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static BrimeRia.Tests.Helpers;

namespace BrimeRia.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void SmokeRunCapturesEveryViewAndExits()
        {
            string data = Folder();
            // Quote keeps a data path that contains spaces as a single argument.
            var start = new ProcessStartInfo(Path.Combine(Installation, "BRIMERIA.exe"), "--smoke-ui --data-dir " + GameLaunch.Quote(data)) { UseShellExecute = false };
            using (var launcher = Process.Start(start))
            {
                Assert.True(launcher.WaitForExit(120000));
                Assert.Equal(0, launcher.ExitCode);
            }
            // Views 0 to 5, the two progress screens and the import screen must each leave
            // launcher-NAME.png in the data folder.
            foreach (string name in new[] { "0", "1", "2", "3", "4", "5", "progress-busy", "progress-measured", "import" })
                Assert.True(File.Exists(Path.Combine(data, "launcher-" + name + ".png")), name);
        }

        [Fact]
        public void SettingsKeepTheirValuesAndRefuseBadFiles()
        {
            string path = Path.Combine(Folder(), "settings.xml");
            // Non-default values of several kinds, including a disabled mod with a 64-character
            // package, check that the XML round trip keeps them.
            new Settings { Resolution = "1920x1080", DiscOne = "/discs/one.cue", GodotDitherScale = 0.25M, Mods = { new VisualMod { Id = "grass", Package = new string('a', 64), Enabled = false } } }.Save(path);
            var loaded = Settings.Load(path);
            Assert.Equal("1920x1080", loaded.Resolution);
            Assert.Equal("/discs/one.cue", loaded.DiscOne);
            Assert.Equal(0.25M, loaded.GodotDitherScale);
            Assert.False(loaded.Mods.Single().Enabled);
            // A dither scale of 4.05 is refused at Save with ArgumentException, so it never
            // reaches the file.
            Assert.Throws<ArgumentException>(() => new Settings { GodotDitherScale = 4.05M }.Save(path));
            // Changing the version tag makes Load refuse the file with InvalidDataException.
            File.WriteAllText(path, File.ReadAllText(path).Replace("<Version>1</Version>", "<Version>2</Version>"));
            Assert.Throws<InvalidDataException>(() => Settings.Load(path));
        }

        [Fact]
        public void ArgumentsFollowTheSettings()
        {
            var settings = new Settings { DiscOne = "/discs/disc one.cue", DiscTwo = "C:\\dir one\\", Fullscreen = true, TextureCorrection = true, BonusItems = true, Frames = "60", MantisMemory = "7", Advanced = " --exit-code 3 " };
            // Paths with spaces are quoted, and the trailing backslash is doubled before the
            // closing quote. Defaults supply 1280x720, stage title and widescreen, and the
            // advanced text is trimmed and appended last.
            Assert.Equal("--disc \"/discs/disc one.cue\" --disc-two \"C:\\dir one\\\\\" --resolution 1280x720 --stage title --widescreen --texture-correction --fullscreen --bonus-items 1 --frames 60 --mantis-memory 7 --exit-code 3", GameLaunch.Arguments(settings));
            // Native graphics options and fullscreen are left to the renderer under Godot.
            Assert.DoesNotContain("--fullscreen", GameLaunch.Arguments(settings, godot: true));
            // With native graphics off, texture correction is left out.
            Assert.DoesNotContain("--texture-correction", GameLaunch.Arguments(settings, nativeGraphics: false));
        }

        [Fact]
        public void ArgumentsRefuseBadValues()
        {
            // Each settings object breaks one rule: negative frames, a capitalised stage, zero
            // mantis memory, or one of two rejected resolutions.
            foreach (var settings in new[] { new Settings { Frames = "-1" }, new Settings { Stage = "Title" }, new Settings { MantisMemory = "0" }, new Settings { Resolution = "3000x1080" }, new Settings { Resolution = "1280x1024" } })
                Assert.Throws<ArgumentException>(() => GameLaunch.Arguments(settings));
            // 1280x1024 is refused only as widescreen, whose aspect must be 4:3 to 4:1.
            DisplaySettings.Validate(new Settings { Resolution = "1280x1024", Widescreen = false });
        }

        /// <summary>
        /// Builds a minimal renderer.json for a native x86 renderer, in which the tests vary the
        /// id, the launchApi and the executable path.
        /// </summary>
        static string Descriptor(string id, int launchApi, string executable) =>
            "{\"schema\":1,\"launchApi\":" + launchApi + ",\"id\":\"" + id + "\",\"version\":\"1\",\"backend\":\"native\",\"nativeArchitecture\":\"x86\",\"executable\":\"" + executable + "\"}";

        [Fact]
        public void DiscoverListsEveryDescriptorWithItsError()
        {
            string installation = Folder(), data = Folder();
            // Both roots get renderers/native/engine.exe, so descriptors that point at
            // ../native/engine.exe resolve from either root.
            foreach (string root in new[] { installation, data }) Write(root, "renderers/native/engine.exe", "");
            Write(installation, "renderers/native/renderer.json", Descriptor("native", 1, "engine.exe"));
            Write(installation, "renderers/api/renderer.json", Descriptor("api", 2, "engine.exe"));
            // Each of the following descriptors trips one check: an absolute executable, an absent
            // executable, and an id repeated across roots that differs only in case.
            Write(data, "renderers/rooted/renderer.json", Descriptor("rooted", 1, "/bin/sh"));
            Write(data, "renderers/missing/renderer.json", Descriptor("missing", 1, "engine.exe"));
            Write(installation, "renderers/alpha/renderer.json", Descriptor("alpha", 1, "../native/engine.exe"));
            Write(data, "renderers/ALPHA/renderer.json", Descriptor("ALPHA", 1, "../native/engine.exe"));
            // Discovery scans both roots into one list, which is why alpha and ALPHA collide
            // although they sit in different roots.
            var packages = RendererCatalog.Discover(installation, data);
            RendererPackage Find(string id) => packages.Single(package => package.Id == id);
            Assert.True(Find("native").Available, Find("native").Error);
            Assert.Contains("launch API", Find("api").Error);
            Assert.Contains("relative", Find("rooted").Error);
            Assert.Contains("is missing", Find("missing").Error);
            Assert.StartsWith("Duplicate renderer id", Find("alpha").Error);
            Assert.StartsWith("Duplicate renderer id", Find("ALPHA").Error);
            // legacy and godot are still listed, as unavailable, when no descriptor for them
            // exists.
            Assert.False(Find("legacy").Available);
            Assert.False(Find("godot").Available);
        }

        [Fact]
        public void SelectFallsBackAndRequireAvailableSeesEdits()
        {
            var packages = RendererCatalog.Discover(Folder(), Folder());
            // An empty id selects the fallback. An unknown id returns an unavailable package that
            // is one of the listed ones.
            Assert.Equal("godot", RendererCatalog.Select(packages, "", "godot").Id);
            var unknown = RendererCatalog.Select(packages, "gone", "godot");
            Assert.False(unknown.Available);
            Assert.Contains(unknown, packages);
            string folder = Folder();
            Write(folder, "engine.exe", "");
            var package = RendererPackage.Read(Write(folder, "renderer.json", Descriptor("native", 1, "engine.exe")));
            package.RequireAvailable();
            // Appending a space to the manifest after it was read makes RequireAvailable throw, so
            // the check looks at the file again rather than trusting the earlier read.
            File.AppendAllText(package.ManifestPath, " ");
            Assert.Throws<InvalidOperationException>(() => package.RequireAvailable());
        }

        [Fact]
        public void InstallPlacesTheModUnderItsHashAndReusesIt()
        {
            string data = Folder(), zip = ModZip(), hash;
            var mod = ModPackage.Install(zip, data);
            // The expected package name is the hash of the zip's own bytes.
            using (var stream = File.OpenRead(zip)) hash = ModPackage.Hash(stream);
            Assert.Equal(hash, mod.Package);
            Assert.Equal("Grass", mod.Name);
            Assert.True(File.Exists(Path.Combine(data, "mods", hash, "textures", "grass.png")));
            // Installing the same zip again gives the same hash and creates no second folder.
            Assert.Equal(hash, ModPackage.Install(zip, data).Package);
            Assert.Single(Directory.GetDirectories(Path.Combine(data, "mods")));
            var project = Path.Combine(Installation, "renderers", "godot", "project");
            // Prepare refuses the same mod passed twice.
            Assert.Contains("enabled twice", Assert.Throws<InvalidDataException>(() => GodotProject.Prepare(project, data, new[] { mod, mod })).Message);
        }

        [Fact]
        public void InstallRefusesUnsafeOrIncompleteZips()
        {
            const string manifest = "{\"schema\":1,\"id\":\"grass\"}";
            // Each zip breaks one rule: an entry escaping through ../, a repeated entry name, a
            // stage scene absent from the zip, or a manifest that is not an object.
            foreach (var entries in new[] {
                new[] { ("mod.json", manifest), ("../escape.txt", "x") },
                new[] { ("mod.json", manifest), ("a.txt", "x"), ("a.txt", "y") },
                new[] { ("mod.json", "{\"schema\":1,\"id\":\"grass\",\"stages\":{\"s\":{\"scene\":\"missing.tscn\"}}}") },
                new[] { ("mod.json", "[1]") } })
            {
                string data = Folder();
                Assert.Throws<InvalidDataException>(() => ModPackage.Install(Zip(entries), data));
                // A refused install must leave no mods folder behind.
                Assert.False(Directory.Exists(Path.Combine(data, "mods")));
            }
        }
    }
}
