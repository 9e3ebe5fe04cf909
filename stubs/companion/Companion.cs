// Stand-in for a companion presentation renderer, a renderer descriptor's "companionExecutable"
// (backend "companion", launchApi 2). It presents nothing: it reports the protocol contract named
// in its own arguments (the descriptor's companionArguments) through the readiness record that
// PresentationSession reads, and exits once the launcher writes the stop file.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrimeRia.Stubs
{
    static class Companion
    {
        static int Main(string[] args)
        {
            try
            {
                StandIn.Echo("Companion renderer", args, "MGS_");
                string ready = Required("MGS_PRESENTATION_READY_FILE"), stop = Required("MGS_PRESENTATION_STOP_FILE");
                // --protocol MAJOR.MINOR --capabilities N --mode commands|scene
                string[] version = (StandIn.Value(args, "--protocol") ?? "").Split('.');
                if (version.Length != 2) throw new ArgumentException("--protocol must be MAJOR.MINOR.");
                var protocol = new { major = int.Parse(version[0], CultureInfo.InvariantCulture), minor = int.Parse(version[1], CultureInfo.InvariantCulture), capabilities = uint.Parse(StandIn.Value(args, "--capabilities") ?? "0", CultureInfo.InvariantCulture), mode = StandIn.Value(args, "--mode") };
                StandIn.WriteWhole(ready, new JavaScriptSerializer().Serialize(new { schema = 1, rendererId = Required("MGS_PRESENTATION_RENDERER_ID"), protocol }));
                Console.WriteLine("Presentation ready.");
                while (!File.Exists(stop)) Thread.Sleep(100);
                Console.WriteLine("Stop file seen; exiting.");
                return 0;
            }
            catch (Exception problem) { Console.Error.WriteLine("Companion stand-in: " + problem.Message); return 1; }
        }

        static string Required(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value)) throw new ArgumentException(name + " is not set.");
            return value;
        }
    }
}
