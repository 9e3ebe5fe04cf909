/*
 * Builds a runnable copy of the Godot renderer project with the enabled mods placed under
 * mods/<package>/, and caches it in a folder named by a content hash. Prepare collects the
 * renderer's top-level files and four generated files, then adds every file of each enabled mod's
 * installed package. It hashes the sorted list of relative paths and file contents to name the
 * output folder. An existing folder of that name is reused; otherwise the files are copied into a
 * temporary folder, project.godot loses its editor_plugins section, and the folder is moved into
 * place. Manifests gives the mod.json paths inside a prepared project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BrimeRia {
    public static class GodotProject {
        /// <summary>
        /// Throws if two enabled mods share an Id or if an installed package lacks mod.json, so
        /// every listed mod is present before any copying starts.
        /// </summary>
        public static string Prepare(string source, string dataDirectory, System.Collections.Generic.IEnumerable<VisualMod> mods, IProgress<string> progress = null) {
            var files = RuntimeFiles(source);
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (VisualMod mod in mods.Where(value => value.Enabled)) {
                if (!identifiers.Add(mod.Id)) throw new InvalidDataException("Mod enabled twice: " + mod.Id);
                string package = ModPackage.Folder(dataDirectory, mod);
                if (!File.Exists(Path.Combine(package, "mod.json"))) throw new FileNotFoundException("Reinstall the missing mod ZIP: " + mod.Id);
                // The key is the path relative to the project root, using forward slashes: a
                // package file at <package>\textures\a.png becomes mods/<Package>/textures/a.png,
                // because Substring drops the folder and its separator.
                foreach (string file in Directory.GetFiles(package, "*", SearchOption.AllDirectories)) files.Add("mods/" + mod.Package + "/" + file.Substring(package.Length + 1).Replace('\\', '/'), file);
            }
            // Any change to a path or to a file's bytes gives a new fingerprint and so a new
            // folder, and folders from earlier fingerprints stay where they are.
            string fingerprint = Fingerprint(files, progress), project = Path.Combine(dataDirectory, "godot-projects", fingerprint);
            // A folder with this name only appears through the final Directory.Move, so an
            // existing one holds a complete copy and is returned without copying again.
            if (Directory.Exists(project)) return project;
            // The GUID keeps concurrent or interrupted prepares from sharing a work folder, and
            // the finally block deletes it whenever the move did not happen.
            string temporary = Path.Combine(dataDirectory, "godot-projects", ".prepare-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temporary);
            try {
                int copied = 0;
                foreach (var pair in files) {
                    string target = Path.Combine(temporary, pair.Key); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(pair.Value, target);
                    Report(progress, "Preparing mod files", ++copied, files.Count);
                }
                string manifest = Path.Combine(temporary, "project.godot"), text = File.ReadAllText(manifest);
                // Multiline and singleline mode with a lazy match removes the [editor_plugins]
                // header line and everything up to the next line starting with '[' or the end of
                // the text.
                text = System.Text.RegularExpressions.Regex.Replace(text, "(?ms)^\\[editor_plugins\\]\\r?\\n.*?(?=^\\[|\\z)", "");
                // UTF8Encoding(false) writes the manifest without a byte order mark.
                File.WriteAllText(manifest, text, new System.Text.UTF8Encoding(false));
                // The move comes last so a failed copy or rewrite never leaves a folder under the
                // fingerprint name.
                Directory.Move(temporary, project);
            } finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
            return project;
        }

        /// <summary>
        /// Takes only the top-level files of source, without subfolders, plus four named files from
        /// .generated. The ordinal sorted dictionary fixes the order the fingerprint reads them in.
        /// </summary>
        static System.Collections.Generic.SortedDictionary<string, string> RuntimeFiles(string source) {
            if (!File.Exists(Path.Combine(source, "project.godot"))) throw new FileNotFoundException("Godot renderer project is missing: " + source);
            var files = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string file in Directory.GetFiles(source)) files.Add(Path.GetFileName(file), file);
            foreach (string name in new[] { "psx.vert.glsl", "psx.frag.glsl", "legacy-debug-font.bin", "SDL_render_debug_font.h" })
                files.Add(".generated/" + name, Path.Combine(source, ".generated", name));
            return files;
        }

        static string Fingerprint(System.Collections.Generic.SortedDictionary<string, string> files, IProgress<string> progress) {
            // The fixed prefix is part of the hashed text, so changing it changes every
            // fingerprint.
            var text = new System.Text.StringBuilder("runtime-project-v1\n"); int completed = 0;
            foreach (var file in files) {
                // Each file adds its relative path and its content hash, one per line, so both
                // renames and edits affect the result.
                using (FileStream stream = File.OpenRead(file.Value)) text.Append(file.Key).Append('\n').Append(ModPackage.Hash(stream)).Append('\n');
                Report(progress, "Checking renderer and mod files", ++completed, files.Count);
            }
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text.ToString()))) return ModPackage.Hash(stream);
        }

        static void Report(IProgress<string> progress, string phase, int complete, int total) {
            // Reports only the first item, every 25th item and the last; with 60 files that is 1,
            // 25, 50 and 60.
            if (progress != null && (complete == 1 || complete % 25 == 0 || complete == total)) progress.Report(phase + ": " + complete + " / " + total);
        }

        public static string[] Manifests(string project, System.Collections.Generic.IEnumerable<VisualMod> mods) {
            // Builds forward-slash paths for the enabled mods without checking that the files
            // exist.
            return mods.Where(mod => mod.Enabled).Select(mod => Path.Combine(project, "mods", mod.Package, "mod.json").Replace('\\', '/')).ToArray();
        }
    }
}
