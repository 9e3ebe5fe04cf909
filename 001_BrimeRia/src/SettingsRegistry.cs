/*
 * Keeps the display settings captured at launch and answers settings requests against the file at
 * path, with one request handled at a time under a lock. A read returns a snapshot. Validate and
 * save first require the caller's revision, a SHA-256 hash of the file bytes, to match the file
 * now on disk, and then assign the requested values. Each snapshot compares the launch values with
 * the saved ones to list the keys that need a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace BrimeRia
{
    public sealed class SettingsRegistry
    {
        private readonly string path;
        private readonly Dictionary<string, object> launch;
        private readonly object gate = new object();

        public SettingsRegistry(string settingsPath, Settings launched)
        {
            path = settingsPath;
            // Launch settings are validated once and kept as the baseline for restart_required.
            DisplaySettings.Validate(launched);
            launch = DisplaySettings.Values(launched);
        }

        private string Revision()
        {
            // A missing file has the fixed revision "absent", so a revision taken when no file
            // existed still matches later.
            if (!File.Exists(path)) return "absent";
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(
                    hash.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        private Dictionary<string, object> Snapshot(Settings saved)
        {
            Dictionary<string, object> current = DisplaySettings.Values(saved);
            List<string> pending = new List<string>();
            foreach (KeyValuePair<string, object> item in launch)
                if (!object.Equals(item.Value, current[item.Key])) pending.Add(item.Key);
            return new Dictionary<string, object>
            {
                { "schema", 1 },
                { "revision", Revision() },
                { "definitions", DisplaySettings.Describe() },
                { "launch", new Dictionary<string, object>(launch) },
                { "saved", current },
                { "restart_required", pending },
                { "live_apply", false }
            };
        }

        public Dictionary<string, object> Execute(SettingsRequest request)
        {
            if (request == null || request.schema != 1 || request.id < 1)
                throw new ArgumentException("Invalid settings request schema or ID.");
            lock (gate)
            {
                Settings current = Settings.Load(path);
                if (request.action == "read") return Snapshot(current);
                if (request.action != "validate" && request.action != "save")
                    throw new ArgumentException("Unknown settings action.");
                // A revision from an earlier read must equal the file's hash now, so any write to
                // the file in between rejects the request.
                if (string.IsNullOrEmpty(request.revision) || request.revision != Revision())
                    throw new InvalidOperationException(
                        "Settings changed since they were read. Reload before applying.");
                DisplaySettings.Assign(current, request.values);
                if (request.action == "save") current.Save(path);
                // The snapshot is reloaded from disk; for validate the file is unchanged, and the
                // assigned but unsaved values are returned as candidate.
                Dictionary<string, object> reply = Snapshot(Settings.Load(path));
                if (request.action == "validate")
                    reply["candidate"] = DisplaySettings.Values(current);
                return reply;
            }
        }
    }
}
