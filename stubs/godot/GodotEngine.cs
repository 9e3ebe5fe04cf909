// Stand-in for the Godot engine, a renderer descriptor's "godotExecutable". It renders nothing: it
// answers the three calls GodotSession makes (the editor import, the material texture script and
// the renderer run) the way the launcher reads them, so that the Godot backend can be tried
// without the engine.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrimeRia.Stubs
{
    static class GodotEngine
    {
        static int Main(string[] args)
        {
            try
            {
                string project = StandIn.Value(args, "--path");
                if (project == null || !File.Exists(Path.Combine(project, "project.godot"))) throw new ArgumentException("--path must name a Godot project.");
                if (args.Contains("--import")) Import(project);
                else if (StandIn.Value(args, "--script") == "res://prepare_material_textures.gd") Materials(project);
                else Run(args);
                return 0;
            }
            catch (Exception problem) { Console.Error.WriteLine("Godot stand-in: " + problem.Message); return 1; }
        }

        static string[] ModFiles(string project)
        {
            string mods = Path.Combine(project, "mods");
            if (!Directory.Exists(mods)) return new string[0];
            return Directory.GetFiles(mods, "*", SearchOption.AllDirectories).Select(file => "res://" + file.Substring(project.Length + 1).Replace('\\', '/')).OrderBy(file => file, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Prints editor progress lines, "[ 40% ] reimport | res://file", one for each mod file.
        /// </summary>
        static void Import(string project)
        {
            string[] files = ModFiles(project);
            Console.WriteLine("[  0% ] first_scan_filesystem | res://");
            for (int index = 0; index < files.Length; index++)
            {
                Thread.Sleep(100);
                Console.WriteLine("[ " + (10 + 80 * index / files.Length) + "% ] reimport | " + files[index]);
            }
            Console.WriteLine("[ 95% ] update_scripts_classes | res://");
            Console.WriteLine("[100% ] loading_editor_layout | res://");
        }

        /// <summary>
        /// Lists the mod textures as the ones rewritten, so a project with textures gets the second
        /// import pass.
        /// </summary>
        static void Materials(string project)
        {
            string[] textures = ModFiles(project).Where(file => new[] { ".png", ".jpg", ".jpeg", ".webp", ".tga" }.Contains(Path.GetExtension(file).ToLowerInvariant())).ToArray();
            File.WriteAllText(Path.Combine(project, ".material-textures-changed"), new JavaScriptSerializer().Serialize(textures));
            Console.WriteLine("Material textures prepared: " + textures.Length);
        }

        /// <summary>
        /// Announces readiness through the ready file, then runs until the launcher stops it.
        /// </summary>
        static void Run(string[] args)
        {
            StandIn.Echo("Godot", args, "MGS_");
            string ready = Environment.GetEnvironmentVariable("MGS_GODOT_READY_FILE");
            if (string.IsNullOrEmpty(ready)) throw new ArgumentException("MGS_GODOT_READY_FILE is not set.");
            StandIn.WriteWhole(ready, "ready\n");
            Console.WriteLine("Renderer ready.");
            while (true) Thread.Sleep(1000);
        }
    }
}
