// Stand-in for BepInEx 5, the mod loader that hosts the plugin in the game: only the members the
// plugin calls. Config and logs work for real, on files under the current folder and the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
 [AttributeUsage(AttributeTargets.Class)]
 public class BepInPlugin : Attribute {
  public string GUID, Name, Version;
  public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
 }
 public class PluginInfo { public string Location; }
 public static class Paths {
  public static string ConfigPath => Path.GetFullPath(Path.Combine("BepInEx", "config"));
 }
 public abstract class BaseUnityPlugin : MonoBehaviour {
  protected ConfigFile Config { get; }
  protected ManualLogSource Logger { get; }
  public PluginInfo Info { get; }
  protected BaseUnityPlugin() {
   var meta = GetType().GetCustomAttribute<BepInPlugin>();
   Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
   Logger = new ManualLogSource(meta.Name);
   Info = new PluginInfo { Location = GetType().Assembly.Location };
  }
 }
}

namespace BepInEx.Logging {
 public class ManualLogSource {
  private readonly string name;
  public ManualLogSource(string name) { this.name = name; }
  public void LogInfo(object data) { Console.WriteLine("[Info   :" + name + "] " + data); }
  public void LogWarning(object data) { Console.WriteLine("[Warning:" + name + "] " + data); }
 }
}

namespace BepInEx.Configuration {
 public class ConfigEntryBase {
  public string Section, Key, Description;
  public object BoxedValue;
  internal ConfigFile file;
 }
 public sealed class ConfigEntry<T> : ConfigEntryBase {
  // Every change is written at once, so it holds for the next run.
  public T Value { get => (T)BoxedValue; set { BoxedValue = value; file.Save(); } }
 }
 /// <summary>
 /// "[Section]" lines and "Key = Value" lines below them; "#" lines are comments.
 /// </summary>
 public class ConfigFile {
  private readonly string path;
  private readonly Dictionary<string, string> read = new Dictionary<string, string>();
  private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
  public ConfigFile(string path) {
   this.path = path;
   string section = "";
   if(File.Exists(path)) foreach(var raw in File.ReadAllLines(path)) {
    string line = raw.Trim();
    int eq = line.IndexOf('=');
    if(line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
    else if(eq > 0 && !line.StartsWith("#")) read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
   }
  }
  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
   var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, BoxedValue = defaultValue, file = this };
   string raw;
   // An unreadable value keeps the default, which the save below writes back.
   if(read.TryGetValue(section + "." + key, out raw)) {
    try { entry.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), raw, true) : Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
    catch(Exception) {}
   }
   entries.Add(entry);
   Save();
   return entry;
  }
  internal void Save() {
   var text = new StringBuilder();
   foreach(var group in entries.GroupBy(e => e.Section)) {
    text.Append("[" + group.Key + "]\n");
    foreach(var e in group) text.Append("# " + e.Description + "\n" + e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture) + "\n");
    text.Append("\n");
   }
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   File.WriteAllText(path, text.ToString());
  }
 }
}
