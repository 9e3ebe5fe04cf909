/*
 * Holds the launcher's options as public fields that XmlSerializer reads and writes, and the field
 * initializers supply defaults for anything the file lacks. Load and Save both enforce the
 * dithering scale range. Save writes through a temporary file so the settings file is replaced in
 * one step.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrimeRia {
    public sealed class VisualMod {
        public string Id = "";
        public string Name = "";
        public string Package = "";
        public bool Enabled = true;
        /// <summary>
        /// Shows only the id when name and id are equal, otherwise the name followed by the id in
        /// parentheses.
        /// </summary>
        public override string ToString() => Name == Id ? Id : Name + " (" + Id + ")";
    }
    public sealed class Settings {
        /// <summary>
        /// Load rejects any value other than 1.
        /// </summary>
        public int Version = 1;
        public string RendererId = "";
        public bool GodotLegacyRendering;
        public bool GodotSharpText = true, GodotDithering = true;
        public decimal GodotDitherScale = 1.0M;
        public string DiscOne = "", DiscTwo = "", TextPack = "", VoicePack = "";
        public string Resolution = "1280x720";
        public bool Fullscreen, Widescreen = true, TextureCorrection, GeometryPrecision, DepthBuffer, BonusItems, Invulnerable, AutoCard, CodecTurbo = true, FastLoading, DebugOverlay;
        public string MantisMemory = "off";
        public string Stage = "title";
        public string Frames = "0";
        public string Advanced = "";
        public List<VisualMod> Mods = new List<VisualMod>();
        public static Settings Load(string path) {
            // A missing file yields default settings rather than an error.
            if (!File.Exists(path)) return new Settings();
            // DTD processing is prohibited and no resolver is set, so the reader fetches no
            // external entities.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(path, readerSettings)) {
                var s = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(reader);
                if (s.Version != 1) throw new InvalidDataException("Unsupported settings version.");
                s.ValidateDithering();
                return s;
            }
        }
        public void Save(string path) {
            ValidateDithering();
            // A unique temporary name beside the target keeps the replace on one volume and stops
            // two saves from sharing a temporary file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var writer = new StreamWriter(temporary, false, new UTF8Encoding(false))) new XmlSerializer(typeof(Settings)).Serialize(writer, this);
                // The finally block finds a temporary file only if writing or replacing failed,
                // since a successful move or replace has already consumed it.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// The range is inclusive: 0.25 and 4.0 pass, while 0.24 throws.
        /// </summary>
        public void ValidateDithering() { if (GodotDitherScale < 0.25M || GodotDitherScale > 4.0M) throw new ArgumentException("Native dithering pattern scale must be between 0.25 and 4.0."); }
    }
}
