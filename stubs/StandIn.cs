// Shared by the three stand-in programs in stubs/ (native engine, Godot engine, companion
// renderer): what each prints about its own start, and how each reads its options.
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace BrimeRia.Stubs
{
    static class StandIn
    {
        /// <summary>
        /// Prints the arguments and the environment variables with the given prefixes, so a log
        /// shows what the launcher handed over.
        /// </summary>
        public static void Echo(string name, string[] args, params string[] prefixes)
        {
            Console.WriteLine(name + " stand-in started with " + args.Length + " arguments:");
            foreach (string argument in args) Console.WriteLine("  " + argument);
            var environment = Environment.GetEnvironmentVariables();
            foreach (string key in environment.Keys.Cast<string>().OrderBy(key => key, StringComparer.Ordinal))
                if (prefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal))) Console.WriteLine("  " + key + "=" + environment[key]);
        }
        /// <summary>
        /// The value after an option, or null when the option is absent.
        /// </summary>
        public static string Value(string[] args, string option)
        {
            int index = Array.IndexOf(args, option);
            if (index < 0) return null;
            if (index + 1 >= args.Length) throw new ArgumentException(option + " needs a value.");
            return args[index + 1];
        }
        /// <summary>
        /// Written under a temporary name and then moved, so a reader never sees half a file.
        /// </summary>
        public static void WriteWhole(string path, string text)
        {
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path);
        }
    }
}
