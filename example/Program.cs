// Plays the host's part on the stand-ins: loads the plugin, then runs one engine frame per line of
// standard input and prints each label whose shown text changed.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

var plugin = new GameObject("BepInEx_Manager").AddComponent<RoundsRU>();
var nodes = new Dictionary<string, GameObject>();
var texts = new Dictionary<string, TMP_Text>();
var shown = new Dictionary<string, string>();
// "Canvas/PlayerName/Label" lies under "Canvas/PlayerName", which lies under "Canvas".
GameObject Node(string path) {
 GameObject node;
 if(nodes.TryGetValue(path, out node)) return node;
 int slash = path.LastIndexOf('/');
 nodes[path] = node = new GameObject(path.Substring(slash + 1));
 if(slash > 0) node.transform.parent = Node(path.Substring(0, slash)).transform;
 return node;
}
string line;
while((line = Console.ReadLine()) != null) {
 int colon = line.IndexOf(": ");
 if(Array.IndexOf(Enum.GetNames(typeof(KeyCode)), line.Trim()) >= 0) Input.Press(Enum.Parse<KeyCode>(line.Trim()));
 else if(colon > 0) {
  string path = line.Substring(0, colon);
  TMP_Text text;
  if(!texts.TryGetValue(path, out text)) texts[path] = text = Node(path).AddComponent<TMP_Text>();
  text.text = line.Substring(colon + 2).Replace("\\n", "\n");
 } else {
  Console.WriteLine("not understood: " + line);
  continue;
 }
 Engine.Frame();
 foreach(var pair in texts) {
  string now = pair.Value.shown, before;
  if(shown.TryGetValue(pair.Key, out before) && before == now) continue;
  shown[pair.Key] = now;
  Console.WriteLine(pair.Key + ": " + now.Replace("\n", "\\n"));
 }
}
// OnDestroy takes the patch off and saves the backlog.
UnityEngine.Object.Destroy(plugin);
