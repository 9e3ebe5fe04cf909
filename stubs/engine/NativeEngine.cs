// Stand-in for the native game engine, a renderer descriptor's "executable". It runs no game: it
// answers the launcher's calls (argument help, disc and language checks, language import) and
// plays a game run by printing what it was given, so that the launcher can be tried without the
// engine. Written from how GameLaunch and LanguageImportRequest call it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrimeRia.Stubs
{
    static class NativeEngine
    {
        /// <summary>
        /// The first line of every pack this stand-in writes; --check-language looks for it.
        /// </summary>
        const string PackHeader = "BRIMERIA stand-in language pack 1";

        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 1 && args[0] == "--help") { Help(); return 0; }
                if (args.Length == 3 && args[0] == "--check-disc") { CheckDisc(args[1], args[2]); return 0; }
                if (args.Length == 2 && args[0] == "--check-language") { CheckLanguage(args[1]); return 0; }
                if (args.Length > 0 && args[0] == "--language") { Import(args); return 0; }
                return Play(args);
            }
            catch (Exception problem) { Console.Error.WriteLine("Native engine stand-in: " + problem.Message); return 1; }
        }

        static void Help()
        {
            Console.WriteLine("Native engine stand-in. Game run options:");
            Console.WriteLine("  --disc CUE --disc-two CUE   the two Integral discs");
            Console.WriteLine("  --resolution WxH            output resolution");
            Console.WriteLine("  --stage ID                  startup stage");
            Console.WriteLine("  --widescreen --fullscreen --texture-correction --geometry-precision --depth-buffer --debug-overlay");
            Console.WriteLine("  --bonus-items 1 --invulnerable 1 --auto-card 1 --fast-loading 1");
            Console.WriteLine("  --text-pack PACK --voice-pack PACK   language packs");
            Console.WriteLine("  --frames N                  stop after N frames (0 or absent: run until stopped)");
            Console.WriteLine("  --mantis-memory SEED        Psycho Mantis memory seed");
            Console.WriteLine("  --exit-code N               stand-in only: the exit code of the run");
            Console.WriteLine("Checks: --check-disc N CUE, --check-language PACK");
            Console.WriteLine("Import: --language de|en --disc-one DISC --disc-two DISC --base-one DISC --base-two DISC --output PACK");
        }

        /// <summary>
        /// A CUE is good when one of its FILE lines names a BINARY track file that stands beside it.
        /// </summary>
        static void CheckDisc(string number, string cue)
        {
            var bins = File.ReadAllLines(cue)
                .Select(line => Regex.Match(line, "^\\s*FILE\\s+\"([^\"]+\\.bin)\"\\s+BINARY\\s*$", RegexOptions.IgnoreCase))
                .Where(match => match.Success).Select(match => Path.Combine(Path.GetDirectoryName(cue), match.Groups[1].Value)).ToList();
            if (bins.Count == 0) throw new InvalidDataException("Disc " + number + ": the CUE names no BIN track file.");
            foreach (string bin in bins) if (!File.Exists(bin)) throw new FileNotFoundException("Disc " + number + ": the BIN is missing beside the CUE: " + bin);
            Console.WriteLine("Disc " + number + " is ready: " + string.Join(", ", bins));
        }

        static void CheckLanguage(string pack)
        {
            if (File.ReadLines(pack).FirstOrDefault() != PackHeader) throw new InvalidDataException("Not a language pack imported by this engine: " + pack);
            Console.WriteLine("Language pack is ready: " + pack);
        }

        /// <summary>
        /// Reads the four discs whole and writes a pack that records the language and, for each
        /// disc, its path, size and SHA-256.
        /// </summary>
        static void Import(string[] args)
        {
            string language = StandIn.Value(args, "--language"), output = StandIn.Value(args, "--output");
            if (language != "de" && language != "en") throw new ArgumentException("--language must be de or en.");
            if (string.IsNullOrEmpty(output)) throw new ArgumentException("--output is required.");
            var lines = new List<string> { PackHeader, "language=" + language };
            foreach (string option in new[] { "--disc-one", "--disc-two", "--base-one", "--base-two" })
            {
                string disc = StandIn.Value(args, option);
                if (string.IsNullOrEmpty(disc) || !File.Exists(disc)) throw new FileNotFoundException(option + ": disc is missing: " + disc);
                using (var stream = File.OpenRead(disc))
                using (var sha = SHA256.Create())
                    lines.Add(option.Substring(2) + "=" + disc + " bytes=" + stream.Length + " sha256=" + BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant());
                Console.WriteLine("Read " + disc);
            }
            File.WriteAllLines(output, lines);
            Console.WriteLine("Wrote " + language + " pack " + output);
        }

        /// <summary>
        /// Runs for --frames frames at 60 per second, or until stopped, and exits with --exit-code.
        /// </summary>
        static int Play(string[] args)
        {
            StandIn.Echo("Native engine", args, "MGS_", "REI_");
            Console.Error.WriteLine("Native engine stand-in: no game content is run.");
            int frames = int.Parse(StandIn.Value(args, "--frames") ?? "0"), code = int.Parse(StandIn.Value(args, "--exit-code") ?? "0");
            if (frames <= 0) while (true) Thread.Sleep(1000);
            Thread.Sleep(frames * 1000 / 60);
            Console.WriteLine("Ran " + frames + " frames; exiting with code " + code + ".");
            return code;
        }
    }
}
