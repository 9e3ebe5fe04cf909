/*
 * Installs mod ZIPs into folders named by their SHA-256 hash and provides the hash helper that
 * GodotProject also uses for fingerprints. Install hashes the whole ZIP, checks every entry's
 * path, type and size, reads and validates mod.json along with the files it refers to, then
 * extracts into a temporary folder that is moved to mods/<hash>. A hash that is already installed
 * is returned without extracting again. EntryPath is the path check shared by entry validation,
 * manifest references and extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BrimeRia {
    public static class ModPackage {
        /// <summary>
        /// 2 GiB, applied to the sum of the entries' declared uncompressed lengths.
        /// </summary>
        const long MaximumBytes = 2L * 1024 * 1024 * 1024;

        public static string Hash(Stream stream) {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                // Produces 64 lowercase hex characters, the exact form Folder's pattern requires.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string Folder(string dataDirectory, VisualMod mod) {
            // Requiring exactly 64 lowercase hex characters keeps the package name a single plain
            // segment under mods.
            if (!System.Text.RegularExpressions.Regex.IsMatch(mod.Package, "^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid installed package: " + mod.Id);
            return Path.Combine(dataDirectory, "mods", mod.Package);
        }

        public static VisualMod Install(string zip, string dataDirectory) {
            using (FileStream input = File.OpenRead(zip)) {
                string hash = Hash(input);
                // Hashing reads the stream to its end, so it is rewound before ZipArchive reads
                // it.
                input.Position = 0;
                using (var archive = new ZipArchive(input, ZipArchiveMode.Read)) {
                    ValidateEntries(archive);
                    // The package name comes from the ZIP's bytes and not from the manifest, so
                    // identical ZIPs share one folder.
                    VisualMod mod = ReadManifest(archive); mod.Package = hash;
                    string installed = Folder(dataDirectory, mod);
                    // The same bytes were installed before, so the mod is returned from this ZIP's
                    // manifest without extracting.
                    if (Directory.Exists(installed)) return mod;
                    string temporary = Path.Combine(dataDirectory, "mods", ".install-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temporary);
                    // The folder is moved into place only after a full extraction. The finally
                    // block removes a partial temporary folder.
                    try { Extract(archive, temporary); Directory.Move(temporary, installed); }
                    finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
                    return mod;
                }
            }
        }

        static void ValidateEntries(ZipArchive archive) {
            // Archives with more than 10000 entries are rejected before any entry is inspected.
            if (archive.Entries.Count > 10000) throw new InvalidDataException("Mod ZIP contains too many files.");
            // Names are compared ignoring case, so "A.txt" and "a.txt" count as a duplicate.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string name = EntryPath(entry.FullName);
                if (!names.Add(name)) throw new InvalidDataException("Duplicate ZIP path: " + name);
                // The upper 16 bits of ExternalAttributes hold the Unix mode, and file type 0xA000
                // marks a symbolic link.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Mod ZIP cannot contain symbolic links: " + name);
                // Subtracting from the limit instead of adding to total cannot overflow. With
                // total at 2 GiB minus 10, an entry of 11 bytes fails.
                if (entry.Length > MaximumBytes - total) throw new InvalidDataException("Mod ZIP exceeds the 2 GiB unpacked limit.");
                total += entry.Length;
            }
        }

        static string EntryPath(string name) {
            // Backslashes become slashes and trailing slashes are trimmed, so a directory entry
            // "textures/" checks as "textures".
            string normalized = name.Replace('\\', '/').TrimEnd('/');
            foreach (string segment in normalized.Split('/')) {
                // Rejects empty segments (from a leading or doubled slash), "." and "..", trailing
                // dots or spaces, invalid file name characters and device names such as CON or
                // COM1.txt.
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" ") || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || System.Text.RegularExpressions.Regex.IsMatch(segment, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe ZIP path: " + name);
            }
            return normalized;
        }

        static VisualMod ReadManifest(ZipArchive archive) {
            ZipArchiveEntry entry = archive.GetEntry("mod.json");
            // mod.json must sit at the archive root with a declared size of at most 1 MiB.
            if (entry == null || entry.Length > 1024 * 1024) throw new InvalidDataException("Select an exported mod ZIP containing mod.json at its root.");
            Dictionary<string, object> root;
            // A top-level value that is not a JSON object fails the cast and leaves root null.
            using (var reader = new StreamReader(entry.Open())) root = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            object schema, id;
            // schema may arrive as int, decimal or double but must equal 1, so 1 and 1.0 both
            // pass. id must be a non-blank string.
            if (root == null || !root.TryGetValue("schema", out schema) || !(schema is int || schema is decimal || schema is double) || Convert.ToDecimal(schema) != 1 || !root.TryGetValue("id", out id) || !(id is string) || String.IsNullOrWhiteSpace((string)id)) throw new InvalidDataException("Mod ZIP requires a schema 1 manifest with a nonempty ID.");
            ValidateReferences(archive, root);
            object name;
            // Name falls back to the id when it is missing or is not a string.
            return new VisualMod { Id = (string)id, Name = root.TryGetValue("name", out name) && name is string ? (string)name : (string)id };
        }

        static void ValidateReferences(ZipArchive archive, Dictionary<string, object> manifest) {
            // Each section is optional, but when present it must be an object whose values are
            // objects. Stages need a "scene" file and replacements a "path" file. Material texture
            // fields are optional, but any that are present must resolve.
            foreach (string section in new[] { "stages", "replacements", "materials" }) {
                object value;
                if (manifest.TryGetValue(section, out value)) {
                    var dictionary = value as Dictionary<string, object>;
                    if (dictionary == null) throw new InvalidDataException("Invalid mod manifest section: " + section);
                    foreach (object item in dictionary.Values) {
                        var entry = item as Dictionary<string, object>;
                        if (entry == null) throw new InvalidDataException("Invalid mod entry in " + section);
                        if (section == "materials") {
                            foreach (string field in new[] { "albedo", "normal", "orm", "emission" })
                                if (entry.ContainsKey(field)) RequireFile(archive, entry, field);
                        } else RequireFile(archive, entry, section == "stages" ? "scene" : "path");
                    }
                }
            }
            object extensions;
            if (!manifest.TryGetValue("extensions", out extensions)) return;
            // Any extensions value that does not deserialize as an array is rejected, and each
            // item must be an object with a path.
            var list = extensions as object[];
            if (list == null) throw new InvalidDataException("Mod extensions must be an array.");
            foreach (object item in list) RequireFile(archive, item as Dictionary<string, object>, "path");
        }

        static void RequireFile(ZipArchive archive, Dictionary<string, object> entry, string field) {
            object value;
            if (entry == null || !entry.TryGetValue(field, out value) || !(value is string)) throw new InvalidDataException("Mod entry requires " + field);
            // References go through the same path check as entries, so they use forward slashes
            // and must match an entry name.
            string path = EntryPath((string)value);
            if (archive.GetEntry(path) == null) throw new InvalidDataException("Mod ZIP is missing " + path);
        }

        static void Extract(ZipArchive archive, string directory) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string path = Path.Combine(directory, EntryPath(entry.FullName));
                // Entries whose name ends in a slash or backslash only create a directory.
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (Stream source = entry.Open())
                using (var output = new FileStream(path, FileMode.CreateNew)) {
                    byte[] buffer = new byte[65536]; long remaining = entry.Length; int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) != 0) {
                        // Written bytes are counted against the declared length, so the size limit
                        // checked in ValidateEntries also bounds the actual output. Data beyond
                        // the declared length, or short of it, throws.
                        if (count > remaining) throw new InvalidDataException("ZIP entry exceeds its declared size.");
                        output.Write(buffer, 0, count); remaining -= count;
                    }
                    if (remaining != 0) throw new InvalidDataException("Truncated ZIP entry: " + entry.FullName);
                }
            }
        }
    }
}
