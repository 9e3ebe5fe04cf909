/*
 * Runs the launcher's validation and session classes against the renderer executables installed in
 * the test output. The disc and language tests call the legacy engine through GameLaunch. The
 * Godot test starts a session with one installed mod, checks the prepared project, the import
 * progress and the ready marker, and reads the diagnostics after disposal. The presentation test
 * starts the companion renderer, then copies its package with a changed contract number to show
 * that a descriptor disagreeing with the renderer's report is refused.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static BrimeRia.Tests.Helpers;

namespace BrimeRia.Tests
{
    /// <summary>
    /// The launcher's classes driving the stand-ins that tests/run installs beside the tests.
    /// </summary>
    public class StandInTests
    {
        [Fact]
        public async Task DiscValidationNeedsTheBinBesideTheCue()
        {
            string folder = Folder();
            // Disc 1 with its BIN present passes. The same check on a CUE without its BIN fails
            // with a message about the missing BIN.
            await GameLaunch.ValidateDisc(Engine, Disc(folder, "good", true), 1, folder);
            var problem = await Assert.ThrowsAsync<InvalidDataException>(() => GameLaunch.ValidateDisc(Engine, Disc(folder, "bad", false), 2, folder));
            Assert.Contains("BIN is missing", problem.Message);
        }

        [Fact]
        public async Task ImportedLanguagePackValidates()
        {
            string folder = Folder(), pack = Path.Combine(folder, "en.mgslang");
            // DiscTwo is given a BIN path directly rather than a CUE, and the three CUEs each have
            // their BIN beside them.
            var request = new LanguageImportRequest { Language = "en", DiscOne = Disc(folder, "one", true), DiscTwo = Path.Combine(folder, "one.bin"), BaseOne = Disc(folder, "base", true), BaseTwo = Disc(folder, "base2", true) };
            using (var process = Process.Start(GameLaunch.StartInfo(Engine, request.Arguments(pack), folder)))
            {
                // Standard error is read asynchronously while standard output is drained, so
                // neither pipe can fill. The awaited error text becomes the assertion message.
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, await error);
            }
            // The pack is a text file that contains a language=en line.
            Assert.Contains("language=en", File.ReadAllLines(pack));
            await GameLaunch.ValidateLanguage(Engine, pack, folder);
            // A CUE passed where a pack is expected is refused.
            await Assert.ThrowsAsync<InvalidDataException>(() => GameLaunch.ValidateLanguage(Engine, request.DiscOne, folder));
        }

        [Fact]
        public async Task GodotSessionPreparesImportsAndStartsTheRenderer()
        {
            string data = Folder();
            // The godot package must be discovered and available in the test output before a
            // session can start.
            var godot = RendererCatalog.Discover(Installation, data).Single(package => package.Id == "godot");
            Assert.True(godot.Available, godot.Error);
            var mod = ModPackage.Install(ModZip(), data);
            var progress = new Recorder();
            var session = new GodotSession(godot.GodotExecutable, godot.GodotProject, godot.GodotAssets, data);
            string project;
            // Disposing the session stops the renderer, and the diagnostics read afterwards
            // include the cleanup message.
            using (session)
            {
                await session.Start(new Settings { Mods = { mod } }, progress);
                // Exactly one project copy is made under godot-projects. It holds the mod under
                // its package hash and a marker showing the import finished.
                project = Directory.GetDirectories(Path.Combine(data, "godot-projects")).Single();
                Assert.True(File.Exists(Path.Combine(project, "mods", mod.Package, "mod.json")));
                Assert.True(File.Exists(Path.Combine(project, ".import-complete")));
                Assert.Contains(progress.Messages.ToArray(), message => message.StartsWith("Importing assets ("));
                // A single ready marker in logs shows the renderer reported readiness once.
                Assert.Single(Directory.GetFiles(Path.Combine(data, "logs"), "*.ready"));
            }
            var diagnostics = new StringWriter();
            session.WriteDiagnostics(diagnostics);
            Assert.Contains("stopped by launcher cleanup", diagnostics.ToString());
            // The renderer was told which mod manifests to load.
            Assert.Contains("MGS_GODOT_MODS=[\"" + project + "/mods/" + mod.Package + "/mod.json\"]", diagnostics.ToString());
        }

        [Fact]
        public async Task PresentationSessionChecksTheReadinessContract()
        {
            string data = Folder();
            var companion = RendererCatalog.Discover(Installation, data).Single(package => package.Id == "companion");
            // Start must pass the readiness check with default settings, and leaving the using
            // block disposes the session.
            using (var session = new PresentationSession(companion, data))
                await session.Start(new Settings(), new Recorder());
            // Dispose asked the companion to stop through its stop file.
            Assert.Contains("Stop file seen; exiting.", File.ReadAllText(Directory.GetFiles(Path.Combine(data, "logs"), "*.log").Single()));
            // A descriptor whose contract differs from what the renderer reports is refused.
            string installation = Folder(), copy = Path.Combine(installation, "renderers", "companion");
            Directory.CreateDirectory(copy);
            // Copying the whole companion folder into a fresh installation root makes the
            // descriptor the only difference.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(companion.ManifestPath))) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            // Raising minor from 31 to 32 makes the descriptor disagree with the contract the
            // renderer reports.
            File.WriteAllText(Path.Combine(copy, "renderer.json"), File.ReadAllText(Path.Combine(copy, "renderer.json")).Replace("\"minor\": 31", "\"minor\": 32"));
            var mismatch = RendererCatalog.Discover(installation, data).Single(package => package.Id == "companion");
            using (var session = new PresentationSession(mismatch, data))
                Assert.Contains("differ from its descriptor", (await Assert.ThrowsAsync<InvalidDataException>(() => session.Start(new Settings(), new Recorder()))).Message);
        }
    }
}
