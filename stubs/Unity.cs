// Stand-in for the Unity engine that runs the game: objects, components, input, time and one
// engine frame, with only the members the plugin calls and what a host needs to drive them.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using TMPro;

namespace UnityEngine {
 public class Object {
  internal static readonly List<Object> live = new List<Object>();
  private bool destroyed;
  public virtual string name { get; set; }
  public Object() { live.Add(this); }
  // As in Unity, a destroyed object tests false.
  public static implicit operator bool(Object o) { return o is not null && !o.destroyed; }
  public static void Destroy(Object o) {
   if(!o) return;
   if(o is GameObject go) foreach(var c in go.components.ToArray()) Destroy(c);
   if(o is MonoBehaviour b) b.Send("OnDestroy");
   if(o is Component part) part.gameObject.components.Remove(part);
   live.Remove(o);
   o.destroyed = true;
  }
  // There is one scene and it is never unloaded.
  public static void DontDestroyOnLoad(Object o) {}
 }
 public struct Scene {
  // Every game object made here lives in the loaded scene.
  public bool IsValid() { return true; }
 }
 public sealed class GameObject : Object {
  internal readonly List<Component> components = new List<Component>();
  public Transform transform { get; }
  public Scene scene => new Scene();
  public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
  public T AddComponent<T>() where T : Component, new() {
   var c = new T { gameObject = this };
   components.Add(c);
   if(c is MonoBehaviour b) b.Send("Awake");
   return c;
  }
 }
 public class Component : Object {
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public override string name { get => gameObject.name; set => gameObject.name = value; }
  public T GetComponentInParent<T>() {
   for(var t = transform; t; t = t.parent) foreach(var c in t.gameObject.components) if(c is T found) return found;
   return default(T);
  }
 }
 public sealed class Transform : Component { public Transform parent; }
 public class Behaviour : Component {
  public bool enabled = true;
  public bool isActiveAndEnabled => enabled && this;
 }
 public class MonoBehaviour : Behaviour {
  internal bool started;
  // Unity calls these messages by name whatever their access.
  internal void Send(string message) {
   var m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
   if(m != null) m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
  }
 }
 public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
 public static class Input {
  private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
  public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
  /// <summary>Holds the key down for the next frame.</summary>
  public static void Press(KeyCode key) { down.Add(key); }
  internal static void Release() { down.Clear(); }
 }
 public static class Time {
  private static readonly Stopwatch clock = Stopwatch.StartNew();
  public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
 }
 public static class Resources {
  public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.live.OfType<T>().ToArray(); }
  public static T GetBuiltinResource<T>(string path) where T : Object, new() { return new T { name = path }; }
 }
 public class Font : Object {}
 public enum TextureFormat { Alpha8 = 1 }
 public class Texture2D : Object {
  public int width, height;
  public Texture2D(int width, int height) { this.width = width; this.height = height; }
  public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { this.width = width; this.height = height; return true; }
 }
 /// <summary>
 /// What the engine does once a frame: Start before a behaviour's first Update, Update, then each
 /// active text flagged for parsing is parsed, then the pressed keys are let go.
 /// </summary>
 public static class Engine {
  public static void Frame() {
   foreach(var b in Resources.FindObjectsOfTypeAll<MonoBehaviour>()) {
    if(b && !b.started) { b.started = true; Run(b, "Start"); }
    if(b) Run(b, "Update");
   }
   foreach(var text in Resources.FindObjectsOfTypeAll<TMP_Text>()) if(text.isActiveAndEnabled) text.ForceMeshUpdate();
   Input.Release();
  }
  // An exception is printed and the frame goes on, as in Unity.
  private static void Run(MonoBehaviour b, string message) {
   try { b.Send(message); } catch(Exception ex) { Console.WriteLine(ex.GetType().Name + ": " + ex.Message); }
  }
 }
}

namespace UnityEngine.UI {
 public class MaskableGraphic : Behaviour {
  // Marks the mesh for a rebuild, which draws nothing here.
  public void SetAllDirty() {}
 }
}
