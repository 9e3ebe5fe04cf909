/*
 * Builds command lines and process settings for starting the game executable, and uses the same
 * executable to check disc images and language packs before they are used. Arguments turns a
 * Settings object into one space-joined string, with paths passed through Quote and numeric
 * options checked first. StartInfo gives each launch or check a windowless process with redirected
 * output and certain inherited environment variables removed. ConfigureGodotDithering adds to a
 * start info from StartInfo, so it must run before that process starts. The validation methods run
 * a short-lived check process and turn a timeout or a nonzero exit into an exception.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrimeRia {
    public static class GameLaunch {
        /// <summary>
        /// Wraps the value in double quotes so it reads back as one argument under the usual
        /// Windows rules: a run of backslashes stays as is unless a quote follows, in which case it
        /// is doubled and one more backslash escapes the quote, and a trailing run is doubled so it
        /// cannot escape the closing quote; for example C:\a\ becomes "C:\a\\" and a\"b becomes
        /// "a\\\"b".
        /// </summary>
        public static string Quote(string value) {
            var r = new StringBuilder("\"");
            int slashes=0;
            foreach(char c in value){
                if(c=='\\'){slashes++;continue;}
                r.Append('\\',c=='\"'?slashes*2+1:slashes);r.Append(c);slashes=0;
            }
            r.Append('\\',slashes*2);
            return r.Append('"').ToString();
        }
        public static string Arguments(Settings settings, bool godot = false, bool nativeGraphics = true) {
            DisplaySettings.Validate(settings);
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits pass; 0
            // adds no frame option below.
            if (!uint.TryParse(settings.Frames, NumberStyles.None, CultureInfo.InvariantCulture, out uint frames)) throw new ArgumentException("Frame limit must be a whole number; 0 means unlimited.");
            // The stage goes into the command line unquoted, so it is limited to a lowercase
            // identifier with no spaces or quotes.
            if (!Regex.IsMatch(settings.Stage, "^[a-z][a-z0-9_]*$")) throw new ArgumentException("Startup stage must be a stage identifier, such as title or s00a.");
            // Only the disc paths are quoted here; the resolution is passed exactly as stored.
            var arguments = new List<string>{"--disc",Quote(settings.DiscOne),"--disc-two",Quote(settings.DiscTwo),"--resolution",settings.Resolution,"--stage",settings.Stage};
            if (settings.Widescreen) arguments.Add("--widescreen");
            // When godot is set or nativeGraphics is false, the three native graphics options are
            // left out, while fullscreen is left out only for godot.
            if (!godot && nativeGraphics && settings.TextureCorrection) arguments.Add("--texture-correction");
            if (!godot && nativeGraphics && settings.GeometryPrecision) arguments.Add("--geometry-precision");
            if (!godot && nativeGraphics && settings.DepthBuffer) arguments.Add("--depth-buffer");
            if (!godot && settings.Fullscreen) arguments.Add("--fullscreen");
            if (settings.DebugOverlay) arguments.Add("--debug-overlay");
            // Options that take a value are added as one element holding both words; the final
            // join puts a space between all elements anyway.
            if (settings.BonusItems) arguments.Add("--bonus-items 1"); if (settings.Invulnerable) arguments.Add("--invulnerable 1"); if (settings.AutoCard) arguments.Add("--auto-card 1"); if (settings.FastLoading) arguments.Add("--fast-loading 1");
            if (!String.IsNullOrWhiteSpace(settings.TextPack)) arguments.Add("--text-pack "+Quote(settings.TextPack));
            if (!String.IsNullOrWhiteSpace(settings.VoicePack)) arguments.Add("--voice-pack "+Quote(settings.VoicePack));
            // The frame limit is passed in its stored text form, once parsing has shown it is
            // above zero.
            if(frames>0)arguments.Add("--frames "+settings.Frames); AddMantis(arguments, settings.MantisMemory);
            // Free-form extra arguments go last, trimmed but not quoted or checked, so they reach
            // the game as typed.
            if(!String.IsNullOrWhiteSpace(settings.Advanced))arguments.Add(settings.Advanced.Trim());
            return String.Join(" ",arguments);
        }
        /// <summary>
        /// Adds nothing for off; random draws a seed from 1 to int.MaxValue - 1, since the upper
        /// bound of Next is exclusive; any other value must be plain digits from 1 to 2147483647,
        /// so 0, -5 or a value too large for int throws, while 42 adds --mantis-memory 42.
        /// </summary>
        private static void AddMantis(List<string> arguments, string value) {
            if(value=="off")return;
            int seed;
            if(value=="random")seed=new Random().Next(1,int.MaxValue);
            else if(!int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out seed)||seed<1)throw new ArgumentException("Mantis memory must be off, random, or a positive seed up to 2147483647.");
            arguments.Add("--mantis-memory "+seed.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Output and error are redirected as UTF-8, so whoever starts the process must read both
        /// streams or the child can block on a full pipe.
        /// </summary>
        public static ProcessStartInfo StartInfo(string executable, string arguments, string directory) {
            var start = new ProcessStartInfo(executable, arguments) { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            // Keys are gathered first and removed afterwards, since removing from the collection
            // while enumerating it would throw; the prefix checks ignore case.
            var inherited = new List<string>();
            foreach (string key in start.EnvironmentVariables.Keys) if (key.StartsWith("MGS_GODOT_CAPTURE_",StringComparison.OrdinalIgnoreCase)||key.StartsWith("MGS_BASELINE_",StringComparison.OrdinalIgnoreCase)||key=="MGS_GODOT_DIAGNOSTIC_CAPTURE"||key=="MGS_GODOT_QUIT_FRAME") inherited.Add(key);
            foreach (string key in inherited) start.EnvironmentVariables.Remove(key);
            // Each process whose start info comes from here is marked as a performance run.
            start.EnvironmentVariables["MGS_GODOT_PERFORMANCE_RUN"] = "1";
            return start;
        }
        /// <summary>
        /// The scale range is checked before any variable is set, and the scale is written with the
        /// invariant culture so 1.5 never becomes 1,5.
        /// </summary>
        public static void ConfigureGodotDithering(ProcessStartInfo start, Settings settings) {
            settings.ValidateDithering();
            start.EnvironmentVariables["MGS_GODOT_DITHERING"] = settings.GodotDithering ? "1" : "0";
            start.EnvironmentVariables["MGS_GODOT_DITHER_SCALE"] = settings.GodotDitherScale.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Passes the full path, so the check process resolves it the same way whatever its working
        /// directory.
        /// </summary>
        public static async Task ValidateDisc(string executable, string path, int number, string directory) {
            if(!File.Exists(path)) throw new FileNotFoundException("Select an existing Disc "+number+" CUE file.",path);
            await ValidateResource(executable,"--check-disc "+number+" "+Quote(Path.GetFullPath(path)),"Disc "+number,directory).ConfigureAwait(false);
        }
        public static async Task ValidateLanguage(string executable, string path, string directory) {
            // A language pack is optional, so a blank path is accepted without running a check.
            if (String.IsNullOrWhiteSpace(path)) return;
            if(!File.Exists(path)) throw new FileNotFoundException("Select an existing language pack.", path);
            await ValidateResource(executable, "--check-language "+Quote(Path.GetFullPath(path)), "Language pack", directory).ConfigureAwait(false);
        }
        private static async Task ValidateResource(string executable, string arguments, string label, string directory) {
            // Both streams are read at once so neither pipe can fill and stall the child while the
            // other is awaited.
            using(var p=Process.Start(StartInfo(executable,arguments,directory))){
                var outputTask=p.StandardOutput.ReadToEndAsync();
                var errorTask=p.StandardError.ReadToEndAsync();
                var task=Task.WhenAll(outputTask,errorTask);
                // If the reads have not finished within 15 seconds the process is killed and
                // waited on before throwing, so no check process is left behind.
                if(await Task.WhenAny(task,Task.Delay(15000))!=task){p.Kill();p.WaitForExit();throw new IOException(label+" validation timed out. Check that the file is on an accessible local drive.");}
                await task;p.WaitForExit();
                // The message carries the error output first, then the standard output of the
                // failed check.
                if(p.ExitCode!=0)throw new InvalidDataException(label+" could not be validated.\n"+await errorTask+await outputTask);
            }
        }
    }

    /// <summary>
    /// Holds the chosen language and four disc paths and turns them into the import command line,
    /// checking each value as it is used.
    /// </summary>
    public sealed class LanguageImportRequest {
        public string Language, DiscOne, DiscTwo, BaseOne, BaseTwo;
        public string Arguments(string output) {
            // Only de and en are accepted, and this check runs before any disc is examined.
            if(Language!="de"&&Language!="en")throw new ArgumentException("Select German or US English.");
            // Discs are checked in the order written, so the first missing or wrongly typed one is
            // the one reported; the output path is quoted but not checked.
            return "--language "+Language+" --disc-one "+Disc(DiscOne,"Regional Disc 1")+" --disc-two "+Disc(DiscTwo,"Regional Disc 2")+" --base-one "+Disc(BaseOne,"Integral Disc 1")+" --base-two "+Disc(BaseTwo,"Integral Disc 2")+" --output "+GameLaunch.Quote(output);
        }
        /// <summary>
        /// Requires an existing file ending in .cue or .bin in any letter case, and returns its
        /// quoted full path.
        /// </summary>
        private static string Disc(string path,string label){
            if(String.IsNullOrWhiteSpace(path)||!File.Exists(path))throw new FileNotFoundException(label+": select an existing BIN or CUE file.");
            string extension=Path.GetExtension(path);
            if(!extension.Equals(".cue",StringComparison.OrdinalIgnoreCase)&&!extension.Equals(".bin",StringComparison.OrdinalIgnoreCase))throw new ArgumentException(label+": select a BIN or CUE file.");
            return GameLaunch.Quote(Path.GetFullPath(path));
        }
    }
}
