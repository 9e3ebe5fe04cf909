/*
 * Persists settings as XML and serves a three-key display schema to a loopback TCP client.
 * Settings loads with DTDs prohibited and saves through a staging file. DisplaySettings maps
 * schema ids onto a candidate copy and validates the whole candidate before committing it.
 * SettingsRegistry runs read, validate and save requests under one lock, using a SHA-256 hash of
 * the file as the revision that writers must echo back. SettingsBridge serves one connection at a
 * time on a background thread: a length-prefixed UTF-8 JSON request is token-checked, executed and
 * answered with a length-prefixed JSON response, and Dispose stops and joins that thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace BrimeRia {
public sealed class VisualMod {
    public string Id = "";
    public string Name = "";
    public string Package = "";
    public bool Enabled = true;
    /// <summary>
    /// Shows the bare Id when Name equals it, otherwise "Name (Id)".
    /// </summary>
    public override string ToString() { return Name == Id ? Id : Name + " (" + Id + ")"; }
}
public sealed class Settings {
    public int Version = 1;
    public string RendererId = "";
    public bool GodotSharpText = true;
    public bool GodotDithering = true;
    public decimal GodotDitherScale = 1.0M;
    public bool GodotLegacyRendering;
    public string DiscOne = "";
    public string DiscTwo = "";
    public string TextPack = "";
    public string VoicePack = "";
    public string Resolution = "1280x720";
    public bool Fullscreen, Widescreen = true;
    public bool TextureCorrection, GeometryPrecision, DepthBuffer;
    public bool CodecTurbo = true;
    public string MantisMemory = "off";
    public bool BonusItems, Invulnerable, AutoCard, FastLoading;
    public bool DebugOverlay;
    public string Stage = "title", Frames = "0";
    public string Advanced = "";
    public List<VisualMod> Mods = new List<VisualMod>();
    /// <summary>
    /// A missing file yields defaults rather than an error, and a loaded file passes the same
    /// dithering range check that Save applies.
    /// </summary>
    public static Settings Load(string path) {
        if (!File.Exists(path)) return new Settings();
        // DTD processing is prohibited to prevent XML external-entity and DTD-bomb expansion.
        XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using (XmlReader reader = XmlReader.Create(path, readerSettings)) {
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            Settings result = (Settings)serializer.Deserialize(reader);
            if (result.Version != 1) throw new InvalidDataException("Unsupported settings version.");
            result.ValidateDithering();
            return result;
        }
    }
    public void Save(string path) {
        ValidateDithering();
        // The random suffix gives each save its own staging file beside the target, so the target
        // is only ever swapped whole.
        string staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (StreamWriter writer = new StreamWriter(staging, false, new UTF8Encoding(false))) {
                new XmlSerializer(typeof(Settings)).Serialize(writer, this);
            }
            // Replace needs an existing target, so a first save falls back to Move.
            if (File.Exists(path)) File.Replace(staging, path, null);
            else File.Move(staging, path);
        } finally {
            // Runs on success too, but then the staging file is already gone; it only removes
            // leftovers when writing, Replace or Move threw.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }
    public void ValidateDithering() {
        // Both bounds are inclusive: 0.25 and 4.0 pass, 0.2 throws.
        if (GodotDitherScale < .25M || GodotDitherScale > 4.0M) throw new ArgumentException("Native dithering pattern scale must be between 0.25 and 4.0.");
    }
}
// Typed, whole-object display validation and generic schema values.
public static class DisplaySettings {
    /// <summary>
    /// Offered as choices by Describe; Validate accepts any resolution within its bounds, not only
    /// these.
    /// </summary>
    public static readonly string[] Resolutions = {"320x240","640x480","1280x720","1280x960","1600x900","1920x1080","2560x1440"};
    public static void Validate(Settings settings) {
        // Each side must have 3 or 4 digits, so "800x600" matches and "10000x600" does not; a null
        // resolution is checked as an empty string and fails.
        Match m=Regex.Match(settings.Resolution??"","^([0-9]{3,4})x([0-9]{3,4})$");
        if(!m.Success)throw new ArgumentException("Resolution must use WIDTHxHEIGHT, such as 1920x1080.");
        int width=int.Parse(m.Groups[1].Value,System.Globalization.CultureInfo.InvariantCulture),height=int.Parse(m.Groups[2].Value,System.Globalization.CultureInfo.InvariantCulture);
        // The height cap depends on Widescreen: 2560x1920 passes with Widescreen off but fails
        // with it on.
        if(width<320||width>2560||height<240||height>(settings.Widescreen?1792:1920))throw new ArgumentException("This renderer supports up to 2560x1792 widescreen or 2560x1920 original aspect.");
        // Integer cross-multiplication keeps width/height between 4:3 and 4:1; for 1920x1080, 5760
        // lies between 4320 and 12960, and the largest products stay far below overflow.
        if(settings.Widescreen&&(width*3<height*4||width*3>height*12))throw new ArgumentException("Widescreen aspect ratio must be between 4:3 and 4:1.");
    }
    /// <summary>
    /// These keys match the ids handled by Assign and Describe; SettingsRegistry compares launch
    /// and saved values by them.
    /// </summary>
    public static Dictionary<string,object> Values(Settings settings){return new Dictionary<string,object>{{"display.resolution",settings.Resolution},{"display.widescreen",settings.Widescreen},{"display.fullscreen",settings.Fullscreen}};}
    public static void Assign(Settings settings,IDictionary<string,object> changes) {
        if(changes==null||changes.Count==0)throw new ArgumentException("No settings changes supplied.");
        // Changes go to a copy holding only the display fields, so a bad key, type or combination
        // leaves the caller's settings untouched.
        Settings candidate=new Settings{Resolution=settings.Resolution,Widescreen=settings.Widescreen,Fullscreen=settings.Fullscreen};
        // All changes are applied before one Validate, so a request that turns Widescreen off and
        // lowers the resolution is judged as a whole.
        foreach(KeyValuePair<string,object> change in changes)switch(change.Key){
        // The type checks need an exact string or bool, so a number sent for a flag is rejected.
        case "display.resolution":if(!(change.Value is string))throw new ArgumentException("Resolution must be a string.");candidate.Resolution=(string)change.Value;break;
        case "display.widescreen":if(!(change.Value is bool))throw new ArgumentException(change.Key+" must be a boolean.");candidate.Widescreen=(bool)change.Value;break;
        case "display.fullscreen":if(!(change.Value is bool))throw new ArgumentException(change.Key+" must be a boolean.");candidate.Fullscreen=(bool)change.Value;break;
        default:throw new ArgumentException("Unknown setting: "+change.Key);
        }
        Validate(candidate);settings.Resolution=candidate.Resolution;settings.Widescreen=candidate.Widescreen;settings.Fullscreen=candidate.Fullscreen;
    }
    /// <summary>
    /// Every entry says "restart", matching the live_apply false that Snapshot reports.
    /// </summary>
    public static object[] Describe(){return new object[]{new{id="display.resolution",label="Resolution",type="string",owner="display",application="restart",format="WIDTHxHEIGHT",minimum=new[]{320,240},maximum=new[]{2560,1920},widescreen_maximum_height=1792,choices=Resolutions},new{id="display.widescreen",label="Widescreen",type="boolean",owner="display",application="restart",description="Use the selected resolution's aspect; disabled uses original 4:3.",minimum_aspect=4/3.0,maximum_aspect=4.0},new{id="display.fullscreen",label="Fullscreen",type="boolean",owner="display",application="restart"}};}
}
/// <summary>
/// Property names are lowercase so they match the JSON keys JavaScriptSerializer binds to.
/// </summary>
public sealed class SettingsRequest {
    public int schema { get; set; }
    public int id { get; set; }
    public string token { get; set; }
    public string action { get; set; }
    public string revision { get; set; }
    public Dictionary<string, object> values { get; set; }
}
// All mutations and disk I/O share one lock.
public sealed class SettingsRegistry {
    private readonly string path;
    /// <summary>
    /// Display values captured at launch; Snapshot lists every key whose saved value differs from
    /// them as restart_required.
    /// </summary>
    private readonly Dictionary<string, object> launch;
    private readonly object gate = new object();
    public SettingsRegistry(string settingsPath, Settings launched) {
        path = settingsPath; DisplaySettings.Validate(launched); launch = DisplaySettings.Values(launched);
    }
    /// <summary>
    /// The revision is the lowercase hex SHA-256 of the file bytes, or "absent" when no file
    /// exists, so any write to the file changes it.
    /// </summary>
    private string Revision() {
        if (!File.Exists(path)) return "absent";
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }
    private Dictionary<string, object> Snapshot(Settings saved) {
        Dictionary<string,object> savedValues = DisplaySettings.Values(saved); List<string> restart = new List<string>();
        // Equality is by value, so a boxed bool or string equal to the launch value is not listed.
        foreach (KeyValuePair<string,object> value in launch) if (!object.Equals(value.Value, savedValues[value.Key])) restart.Add(value.Key);
        return new Dictionary<string, object> { {"schema", 1}, {"revision", Revision()}, {"definitions", DisplaySettings.Describe()}, {"launch", new Dictionary<string,object>(launch)}, {"saved", savedValues}, {"restart_required", restart}, {"live_apply", false} };
    }
    public Dictionary<string, object> Execute(SettingsRequest request) {
        // Malformed requests are rejected before the lock is taken.
        if (request == null || request.schema != 1 || request.id < 1) throw new ArgumentException("Invalid settings request schema or ID.");
        lock (gate) {
            Settings settings = Settings.Load(path);
            // Reads skip the revision check; a snapshot's revision is what later validate and save
            // requests must send back.
            if (request.action == "read") return Snapshot(settings);
            if (request.action != "validate" && request.action != "save") throw new ArgumentException("Unknown settings action.");
            // Optimistic concurrency: a write based on an older read, or with no revision, fails
            // instead of overwriting newer settings.
            if (string.IsNullOrEmpty(request.revision) || request.revision != Revision()) throw new InvalidOperationException("Settings changed since they were read. Reload before applying.");
            // Only the display fields change; a save writes every other field exactly as loaded.
            DisplaySettings.Assign(settings, request.values);
            if (request.action == "save") settings.Save(path);
            // Reloading from disk makes the snapshot show persisted values and the new revision;
            // validate additionally reports the unsaved candidate.
            Dictionary<string, object> snapshot = Snapshot(Settings.Load(path));
            if (request.action == "validate") snapshot["candidate"] = DisplaySettings.Values(settings);
            return snapshot;
        }
    }
}
// Localhost TCP settings provider.
public sealed class SettingsBridge : IDisposable {
    private readonly SettingsRegistry registry;
    private readonly string token;
    private readonly Action<string> report;
    private readonly object gate = new object();
    /// <summary>
    /// Port 0 lets the system choose a free loopback port, which Port exposes once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly Thread worker;
    private Exception failure;
    /// <summary>
    /// The live connection is kept so Dispose can close it and unblock a pending read.
    /// </summary>
    private TcpClient client;
    private bool stopping;
    public int Port { get; private set; }
    public SettingsBridge(SettingsRegistry provider, string sessionToken, Action<string> reportError) {
        if (string.IsNullOrEmpty(sessionToken)) throw new ArgumentException("Settings bridge requires a session token.");
        registry = provider; token = sessionToken; report = reportError; listener.Start(4); Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        worker = new Thread(Run) { IsBackground = true, Name = "MGS settings provider" }; worker.Start();
    }
    private void Run() {
        // Only errors Serve rethrows reach here; the stored failure is rethrown, wrapped, by
        // Dispose.
        try { Serve(); } catch (Exception error) { failure = error; report("Settings provider stopped: " + error.Message); }
    }
    private void Serve() {
        while (true) {
            TcpClient accepted = null;
            try {
                // Checking stopping under the lock after accepting closes a connection that raced
                // with Dispose instead of serving it.
                accepted = listener.AcceptTcpClient(); lock (gate) { if (stopping) { accepted.Close(); return; } client = accepted; }
                // Each connection carries exactly one request and response, with 3-second send and
                // receive timeouts.
                using (accepted) { accepted.ReceiveTimeout = accepted.SendTimeout = 3000; accepted.NoDelay = true; Exchange(accepted.GetStream()); }
            } catch (Exception error) { if (!(error is IOException || error is SocketException || error is ObjectDisposedException)) throw; lock (gate) { if (stopping) return; } report("Settings connection failed: " + error.Message); }
            finally { lock (gate) client = null; }
        }
    }
    private void Exchange(NetworkStream stream) {
        using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true)) {
            // The prefix is a little-endian Int32; bodies outside 2..4096 bytes are refused before
            // anything is allocated.
            int length=reader.ReadInt32(); if(length<2||length>4096)throw new IOException("Invalid settings request length.");
            // ReadBytes returns fewer bytes when the stream ends early, which is treated as
            // truncation.
            byte[] bytes=reader.ReadBytes(length); if(bytes.Length!=length)throw new IOException("Truncated settings request.");
            JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=12};
            // Errors report id 0 until the token check passes and the request id is copied.
            Dictionary<string,object> response=new Dictionary<string,object>{{"schema",1},{"id",0},{"error",""}};
            // The strict decoder throws on invalid UTF-8, and the token is compared before the
            // registry sees the request.
            try{SettingsRequest request=serializer.Deserialize<SettingsRequest>(new UTF8Encoding(false,true).GetString(bytes));if(request==null||request.token!=token)throw new ArgumentException("Settings session token mismatch.");response["id"]=request.id;response["snapshot"]=registry.Execute(request);}
            catch(Exception error){if(!(error is ArgumentException||error is InvalidOperationException||error is IOException||error is InvalidDataException||error is UnauthorizedAccessException))throw;response["error"]=error.Message;}
            byte[] output=Encoding.UTF8.GetBytes(serializer.Serialize(response));
            // The response uses the same length-prefix framing; leaveOpen lets the TcpClient own
            // and close the stream.
            using(BinaryWriter writer=new BinaryWriter(stream,Encoding.UTF8,true)){writer.Write(output.Length);writer.Write(output);writer.Flush();}
        }
    }
    public void Dispose() {
        // The stopping flag makes repeated calls no-ops; stopping the listener and closing the
        // client unblock the worker wherever it waits.
        lock (gate) { if (stopping) return; stopping = true; listener.Stop(); if (client != null) client.Close(); }
        // The join completes before any worker failure is rethrown.
        worker.Join(); if (failure != null) throw new InvalidOperationException("Settings provider failed.", failure);
    }
}
}
