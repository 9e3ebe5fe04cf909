/*
 * Reads renderer descriptors from renderer.json files and turns each one into a package record
 * that carries either its resolved paths or an error message. Read parses the text and checks that
 * schema and launchApi are integers. Load then validates the backend, architecture and file paths,
 * and LoadCompanion adds presentation-protocol checks for companion backends. RendererCatalog
 * gathers descriptors from the installation and the profile, flags packages that share an id, adds
 * placeholders for legacy and godot when they are absent, and orders the result by id. Before
 * launch, RequireAvailable rereads the descriptor and refuses to continue if its text changed
 * since discovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BrimeRia
{
    /// <summary>
    /// Field names match the JSON keys that the serializer binds by name; absent keys leave the
    /// defaults, such as null strings and false.
    /// </summary>
    public sealed class RendererManifest
    {
        public int schema;
        public int launchApi;
        public string id;
        public string name;
        public string version;
        public string backend;
        public string nativeArchitecture;
        public string rendererArchitecture;
        public string executable;
        public string godotExecutable;
        public string godotProject;
        public string godotAssets;
        public string companionExecutable;
        public string presentationAssets;
        public string[] companionArguments;
        public PresentationContract protocol;
        public bool nativeGraphicsOptions;
    }

    public sealed class RendererPackage
    {
        /// <summary>
        /// The raw descriptor text is kept so RequireAvailable can detect later edits by comparing
        /// text rather than parsed values.
        /// </summary>
        string descriptorText;

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string ManifestPath { get; private set; }
        public string Error { get; internal set; }
        public string Executable { get; private set; }
        public string GodotExecutable { get; private set; }
        public string GodotProject { get; private set; }
        public string GodotAssets { get; private set; }
        public bool IsGodot { get; private set; }
        public bool IsCompanion { get; private set; }
        public string CompanionExecutable { get; private set; }
        public string[] CompanionArguments { get; private set; }
        public string PresentationAssets { get; private set; }
        public PresentationContract Protocol { get; private set; }
        public bool NativeGraphicsOptions { get; private set; }
        /// <summary>
        /// A null or empty Error means the package is usable; Read clears it to empty only after
        /// Load succeeds.
        /// </summary>
        public bool Available { get { return string.IsNullOrEmpty(Error); } }

        /// <summary>
        /// A placeholder with only an id, a display name and an error; for ids other than the two
        /// listed, the id itself becomes the name.
        /// </summary>
        public static RendererPackage Missing(string id)
        {
            return new RendererPackage
            {
                Id = id,
                Name = id == "legacy" ? "Legacy 0.2"
                     : id == "godot" ? "Godot" : id,
                Version = "",
                Error = "Renderer is not installed: " + id
            };
        }

        public static RendererPackage Read(string path)
        {
            // The package starts as a placeholder named after the descriptor's folder, so a
            // descriptor that fails to parse still yields an id and an error. Example:
            // renderers/foo/renderer.json yields the id foo.
            RendererPackage package = Missing(Path.GetFileName(Path.GetDirectoryName(path)));
            package.ManifestPath = Path.GetFullPath(path);
            try
            {
                package.descriptorText = File.ReadAllText(path);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> raw = serializer.DeserializeObject(package.descriptorText)
                    as Dictionary<string, object>;
                // A missing key, a string such as "1" or a fraction such as 1.5 fails here,
                // instead of silently becoming 0 or being coerced during typed deserialization.
                if (raw == null
                    || !raw.ContainsKey("schema") || !(raw["schema"] is int)
                    || !raw.ContainsKey("launchApi") || !(raw["launchApi"] is int))
                {
                    throw new InvalidDataException("Renderer schema and launchApi must be integers.");
                }
                // Deserialize rather than ConvertToType on raw: Mono's ConvertToType cannot turn
                // a JSON array into string[], which companionArguments needs.
                RendererManifest manifest = serializer.Deserialize<RendererManifest>(package.descriptorText);
                package.Load(manifest);
                package.Error = "";
            }
            catch (Exception problem)
            {
                // Only these expected failure types become a package error; any other exception
                // propagates to the caller.
                if (!(problem is IOException || problem is InvalidDataException
                      || problem is UnauthorizedAccessException
                      || problem is ArgumentException || problem is InvalidOperationException
                      || problem is FormatException || problem is OverflowException
                      || problem is NotSupportedException))
                {
                    throw;
                }
                package.Error = problem.Message;
            }
            return package;
        }

        void Load(RendererManifest manifest)
        {
            // Example: my-renderer passes, while My, 1x or a 65-character id fails, because the
            // first character must be a lowercase letter and at most 63 more may follow.
            if (manifest == null
                || string.IsNullOrEmpty(manifest.id)
                || !Regex.IsMatch(manifest.id, "^[a-z][a-z0-9._-]{0,63}$"))
            {
                throw new InvalidDataException("Renderer descriptor needs a valid id.");
            }
            Id = manifest.id;
            Name = string.IsNullOrWhiteSpace(manifest.name) ? Id : manifest.name;
            Version = manifest.version;
            // The launch API depends on the backend: companion descriptors need 2, and native and
            // godot need 1. An unknown backend is rejected either here or by the backend check
            // below.
            if (manifest.schema != 1
                || manifest.launchApi != (manifest.backend == "companion" ? 2 : 1))
            {
                throw new InvalidDataException("Unsupported renderer descriptor or launch API version.");
            }
            if (string.IsNullOrWhiteSpace(Version))
            {
                throw new InvalidDataException("Renderer version is missing.");
            }
            if (manifest.backend != "native" && manifest.backend != "godot"
                && manifest.backend != "companion")
            {
                throw new InvalidDataException("Unsupported renderer backend: " + manifest.backend);
            }
            if (manifest.nativeArchitecture != "x86")
            {
                throw new InvalidDataException("This launcher requires an x86 native host.");
            }
            IsGodot = manifest.backend == "godot";
            IsCompanion = manifest.backend == "companion";
            // The native graphics options flag is honored only for the native backend; godot and
            // companion ignore the descriptor flag.
            NativeGraphicsOptions = !IsGodot && !IsCompanion
                && manifest.nativeGraphicsOptions;
            // Every backend needs the native executable, resolved against the descriptor folder,
            // before any backend-specific checks.
            Executable = RequiredFile(manifest.executable, "Native executable");
            if (IsCompanion)
            {
                LoadCompanion(manifest);
                return;
            }
            if (!IsGodot)
            {
                return;
            }
            // Godot needs both an x64 renderer and a 64-bit operating system, whereas companions
            // may also be x86.
            if (manifest.rendererArchitecture != "x64" || !Environment.Is64BitOperatingSystem)
            {
                throw new InvalidDataException("Godot requires an x64 renderer and operating system.");
            }
            GodotExecutable = RequiredFile(manifest.godotExecutable, "Godot executable");
            GodotProject = Resolve(manifest.godotProject);
            GodotAssets = Resolve(manifest.godotAssets);
            // The project and assets folders are only resolved here, and only project.godot inside
            // the project is checked; the assets catalog is checked later by
            // RequireAvailable(Settings).
            RequireFile(Path.Combine(GodotProject, "project.godot"), "Godot project");
        }

        void LoadCompanion(RendererManifest manifest)
        {
            if (manifest.rendererArchitecture != "x86" && manifest.rendererArchitecture != "x64")
            {
                throw new InvalidDataException("Companion renderer architecture must be x86 or x64.");
            }
            if (manifest.rendererArchitecture == "x64"
                && !Environment.Is64BitOperatingSystem)
            {
                throw new InvalidDataException("This companion requires a 64-bit operating system.");
            }
            if (manifest.protocol == null)
            {
                throw new InvalidDataException("Companion presentation protocol is missing.");
            }
            // Validate throws on an unsupported version, mode or capability set, so Protocol is
            // assigned only after it passes.
            manifest.protocol.Validate();
            Protocol = manifest.protocol;
            CompanionExecutable = RequiredFile(manifest.companionExecutable, "Companion executable");
            // A missing argument list becomes empty, while a null entry or an embedded NUL
            // character fails the whole descriptor.
            CompanionArguments = manifest.companionArguments ?? new string[0];
            foreach (string argument in CompanionArguments)
            {
                if (argument == null || argument.IndexOf('\0') >= 0)
                {
                    throw new InvalidDataException("Invalid companion argument.");
                }
            }
            // Presentation assets are optional, but when they are given the folder must contain
            // catalog.json.
            if (!string.IsNullOrEmpty(manifest.presentationAssets))
            {
                PresentationAssets = Resolve(manifest.presentationAssets);
                RequireFile(Path.Combine(PresentationAssets, "catalog.json"),
                    "Prepared disc content");
            }
        }

        string Resolve(string path)
        {
            // Absolute paths are refused, so every path is combined with the descriptor folder.
            // Example: bin\game.exe beside C:\R\foo\renderer.json resolves to
            // C:\R\foo\bin\game.exe.
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
            {
                throw new InvalidDataException("Renderer paths must be relative to their descriptor.");
            }
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ManifestPath), path));
        }

        string RequiredFile(string path, string label)
        {
            string result = Resolve(path);
            RequireFile(result, label);
            return result;
        }

        static void RequireFile(string path, string label)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(label + " is missing: " + path, path);
            }
        }

        public void RequireAvailable()
        {
            if (!Available)
            {
                throw new InvalidOperationException(Name + ": " + Error);
            }
            // Rereads the descriptor from disk, so one that was edited, removed or broken since
            // discovery stops the launch instead of the launch using stale paths.
            RendererPackage current = Read(ManifestPath);
            if (!current.Available)
            {
                throw new InvalidOperationException(Name + ": " + current.Error);
            }
            if (current.descriptorText != descriptorText)
            {
                throw new InvalidOperationException(
                    "Renderer descriptor changed. Restart the launcher to reload it.");
            }
        }

        public void RequireAvailable(Settings settings)
        {
            RequireAvailable();
            // Godot scene rendering needs the prepared catalog, and the legacy rendering setting
            // skips this check.
            if (IsGodot && !settings.GodotLegacyRendering)
            {
                RequireFile(Path.Combine(GodotAssets, "catalog.json"),
                            "Prepared disc content for Godot scene rendering");
            }
        }

        public string Arguments(Settings settings)
        {
            // Godot and companion packages both pass true as the second flag, and
            // NativeGraphicsOptions is already false for them.
            return GameLaunch.Arguments(settings, IsGodot || IsCompanion,
                                        NativeGraphicsOptions);
        }

        public override string ToString()
        {
            return Name + (string.IsNullOrEmpty(Version) ? "" : " — " + Version)
                   + (Available ? "" : " (unavailable)");
        }
    }

    public static class RendererCatalog
    {
        /// <summary>
        /// Discovery order is the installation's own renderer.json first, then the subfolders of
        /// installation\renderers, then those of profile\renderers, with each folder list sorted
        /// case-insensitively.
        /// </summary>
        public static List<RendererPackage> Discover(string installation, string profile)
        {
            List<string> manifests = new List<string>();
            string hostManifest = Path.Combine(installation, "renderer.json");
            if (File.Exists(hostManifest))
            {
                manifests.Add(hostManifest);
            }
            string[] roots = { Path.Combine(installation, "renderers"),
                               Path.Combine(profile, "renderers") };
            foreach (string root in roots)
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }
                foreach (string directory in Directory.GetDirectories(root).OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                {
                    string manifest = Path.Combine(directory, "renderer.json");
                    if (File.Exists(manifest))
                    {
                        manifests.Add(manifest);
                    }
                }
            }

            // Distinct drops the same descriptor path listed twice, ignoring case, for example
            // when the installation and the profile are the same folder.
            List<RendererPackage> packages = manifests
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(RendererPackage.Read).ToList();
            // Every package in a group that shares an id, compared without case, gets an error
            // listing all of the group's descriptor paths, so none of them is usable; placeholders
            // from a failed Read group by their folder name as well.
            foreach (IGrouping<string, RendererPackage> duplicates in packages
                .GroupBy(package => package.Id, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Skip(1).Any()))
            {
                foreach (RendererPackage package in duplicates)
                {
                    package.Error = "Duplicate renderer id '" + duplicates.Key + "': "
                        + string.Join(", ", duplicates.Select(entry => entry.ManifestPath));
                }
            }
            // A placeholder is added only when no package, usable or not, already has that id,
            // compared with exact case.
            foreach (string id in new[] { "legacy", "godot" })
            {
                if (!packages.Any(package => package.Id == id))
                {
                    packages.Add(RendererPackage.Missing(id));
                }
            }
            // Sorting by id with ordinal comparison gives a stable order.
            return packages.OrderBy(package => package.Id, StringComparer.Ordinal).ToList();
        }

        public static RendererPackage Select(List<RendererPackage> packages, string savedId,
                                             string defaultId)
        {
            // Falls back to defaultId only when nothing is saved; an unknown id becomes a new
            // placeholder appended to the list, so the caller's list changes.
            string id = string.IsNullOrEmpty(savedId) ? defaultId : savedId;
            RendererPackage selected = packages.FirstOrDefault(package => package.Id == id);
            if (selected != null)
            {
                return selected;
            }
            selected = RendererPackage.Missing(id);
            packages.Add(selected);
            return selected;
        }
    }
}
