/*
 * Runs the settings provider as a command-line process. It reads the session token from the
 * environment, loads or creates settings.xml, and applies resolution and display-flag overrides
 * from the arguments. After validation it starts the bridge and writes the port and launch values
 * to the ready file. It then polls for the stop file every 100 ms, exits 0 after disposing the
 * bridge, and prints any error to stderr with exit code 1.
 */
using System; using System.Diagnostics; using System.Net; using System.Net.Sockets; using System.Xml; using System.Xml.Serialization; using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Runtime.InteropServices; using System.Runtime.Serialization; using System.Collections.Generic; using System.Threading; using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace BrimeRia {
static class SettingsHost{
 /// <summary>
 /// "saved" keeps the value from the file; any value other than "0" or "1" is rejected.
 /// </summary>
 static bool Flag(string value,bool saved){ if(value=="saved")return saved; if(value!="0"&&value!="1")throw new ArgumentException("Display flags must be 0, 1 or saved."); return value=="1"; }
 static int Main(string[] args){try{
  if(args.Length!=6)throw new ArgumentException("Expected settings.xml, ready file, stop file, resolution, widescreen and fullscreen.");
  string token=Environment.GetEnvironmentVariable("MGS_GODOT_SESSION_TOKEN");
  if(token==null||!Regex.IsMatch(token,"^[0-9a-fA-F]{32}$"))throw new ArgumentException("Settings host requires the renderer session token.");
  string path=Path.GetFullPath(args[0]); Directory.CreateDirectory(Path.GetDirectoryName(path));
  Settings settings;
  // A first launch defaults to 1280x960 with Widescreen off, which passes the 4:3 range.
  if(!File.Exists(path))settings=new Settings{Resolution="1280x960",Widescreen=false}; else settings=Settings.Load(path);
  if(args[3]!="saved")settings.Resolution=args[3];
  settings.Widescreen=Flag(args[4],settings.Widescreen);
  settings.Fullscreen=Flag(args[5],settings.Fullscreen);
  DisplaySettings.Validate(settings);
  // Only a new file receives the overrides; an existing file keeps its saved values, so overrides
  // differ from it and show as restart_required.
  if(!File.Exists(path))settings.Save(path);
  using(SettingsBridge bridge=new SettingsBridge(new SettingsRegistry(path,settings),token,line=>Console.Error.WriteLine(line))){
   string json=new JavaScriptSerializer().Serialize(new{port=bridge.Port,launch=DisplaySettings.Values(settings)});
   // Writing to a temporary name and then moving it means a reader never sees a partial ready
   // file.
   File.WriteAllText(args[1]+".tmp",json); File.Move(args[1]+".tmp",args[1]);
   while(!File.Exists(args[2]))Thread.Sleep(100);
  }return 0;
 }catch(Exception error){Console.Error.WriteLine("Settings host: "+error.Message);return 1;}}
}
}
