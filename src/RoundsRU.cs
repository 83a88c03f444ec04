/*
 * Translates TextMesh Pro text to Russian just before each label is parsed for display. A Harmony
 * prefix on StringToCharArray rewrites the incoming string while the component's own text stays
 * English. Dictionaries come from an embedded ru.json, a ru.json beside the plugin, then every
 * JSON file in the config folder in name order, with later entries overriding earlier ones.
 * Unmatched labels from a few named text objects are queued and written to missing.json from
 * Update. Start adds a Cyrillic fallback font when none exists, and the hotkey flips the language,
 * reloads and forces every text to re-parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

[BepInPlugin(Id, "RoundsRU", "1.0.2")]
public sealed class RoundsRU : BaseUnityPlugin {
 private const string Id = "ixderix.rounds.roundsru";
 /// <summary>
 /// Lets the static prefix reach this instance; OnDestroy clears it, which makes the prefix return
 /// early.
 /// </summary>
 private static RoundsRU active;
 private ConfigEntry<bool> russian;
 private ConfigEntry<bool> collect;
 private ConfigEntry<KeyCode> hotkey;
 private Harmony patch;
 private string folder;
 /// <summary>
 /// Keys are English text with whitespace runs collapsed to one space, compared case-insensitively,
 /// so "Play  Game" and "PLAY GAME" share one entry.
 /// </summary>
 private readonly Dictionary<string, string> words = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
 private readonly Dictionary<string, Entry> missing = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// pending marks unsaved backlog; saveAt is set only when pending turns true, so a burst of new
 /// labels is written once, two seconds after the first.
 /// </summary>
 private bool pending;
 private float saveAt;
 private static readonly Regex whitespace = new Regex(@"\s+");
 /// <summary>
 /// The capture group makes Regex.Split keep the tags, so even indexes hold text and odd ones tags:
 /// "Hi &lt;b&gt;Go&lt;/b&gt;" gives "Hi ", "&lt;b&gt;", "Go", "&lt;/b&gt;", "".
 /// </summary>
 private static readonly Regex markup = new Regex("(<[^<>\\n]+>)");
 /// <summary>
 /// "[SPACE] TO JUMP" yields group 1 "[SPACE]" and group 2 "JUMP".
 /// </summary>
 private static readonly Regex hint = new Regex(@"^(\[[^\]]+\])\s*(?:TO\s+)?(.+)$", RegexOptions.IgnoreCase);
 private static readonly Regex numbered = new Regex(@"^(TEAM|PLAYER|ROUND)\s+(\d+)$", RegexOptions.IgnoreCase);
 private static readonly Regex listLine = new Regex(@"^(Cards Per Line:|Maps Per Line:|Viewing:|Levels:|Sort By:)\s*(.*)$", RegexOptions.IgnoreCase);
 /// <summary>
 /// Only letter-led labels of 3 to 101 characters qualify for the backlog, which keeps numbers and
 /// markup out.
 /// </summary>
 private static readonly Regex safeLabel = new Regex(@"^[a-zA-Z][a-zA-Z '.,!?()/+-]{2,100}$");
 /// <summary>
 /// Setting these flags in Invalidate makes a text run StringToCharArray, and so the prefix, again;
 /// the fields may be null, hence the guarded setters.
 /// </summary>
 private static readonly FieldInfo parse = AccessTools.Field(typeof(TMP_Text), "m_isInputParsingRequired");
 private static readonly FieldInfo layout = AccessTools.Field(typeof(TMP_Text), "m_isCalculateSizeRequired");
 [Serializable] public class Entry { public string en; public string ru; }
 [Serializable] public class Book { public Entry[] entries; }
 void Awake() {
  russian = Config.Bind("Language", "Russian", true, "Use Russian for the game interface.");
  hotkey = Config.Bind("Language", "Toggle", KeyCode.F9, "Switch RU/EN and reload dictionaries.");
  collect = Config.Bind("Dictionary", "CollectMissing", true, "Save unrecognized English card labels and static mod menu captions locally.");
  folder = Path.Combine(Paths.ConfigPath, "RoundsRU");
  // Reload lists this folder, so it has to exist first.
  Directory.CreateDirectory(folder);
  // Dictionaries and the static handle are ready before the prefix is installed.
  Reload();
  active = this;
  patch = new Harmony(Id);
  patch.Patch(AccessTools.Method(typeof(TMP_Text), "StringToCharArray"), prefix: new HarmonyMethod(typeof(RoundsRU), "TranslateDisplay"));
  Logger.LogInfo("RU/EN: " + hotkey.Value + " | " + words.Count + " entries");
 }
 void Start() {
  var fallbacks = TMP_Settings.fallbackFontAssets;
  bool cyrillic = fallbacks.Exists(f => f && f.HasCharacter('Ё') && f.HasCharacter('щ'));
  if(!cyrillic) {
   // Falls back to arial.ttf without checking it; BuildFont throws if the face cannot be loaded.
   string file = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "calibri.ttf")) ? "calibri.ttf" : "arial.ttf";
   const string letters = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя—«»…";
   fallbacks.Add(BuildFont(file, letters));
  }
  // Texts parsed before the patch existed are marked dirty so they re-parse translated.
  Invalidate(false);
 }
 void Update() {
  if(Input.GetKeyDown(hotkey.Value)) ToggleLanguage();
  if(pending && Time.unscaledTime >= saveAt) Save();
 }
 void OnDestroy() {
  if(active != this) return;
  active = null;
  if(patch != null) patch.UnpatchAll(Id);
  if(pending) Save();
 }
 public void ToggleLanguage() {
  // The backlog is saved before Reload clears it, and Reload reads it back from missing.json.
  if(pending) Save();
  Reload();
  russian.Value = !russian.Value;
  // Immediate mesh rebuild makes the switch visible in the same frame.
  Invalidate(true);
  Logger.LogInfo(russian.Value ? "RU" : "EN");
 }
 void Invalidate(bool immediate) {
  foreach(var text in Resources.FindObjectsOfTypeAll<TMP_Text>()) {
   // FindObjectsOfTypeAll also returns prefabs and assets, whose scene is invalid; inactive texts
   // are only flagged and re-parse when enabled.
   if(!text || !text.gameObject.scene.IsValid() || string.IsNullOrEmpty(text.text)) continue;
   if(parse != null) parse.SetValue(text, true);
   if(layout != null) layout.SetValue(text, true);
   text.havePropertiesChanged = true;
   if(text.isActiveAndEnabled) {
    text.SetAllDirty();
    if(immediate) text.ForceMeshUpdate();
   }
  }
 }
 /// <summary>
 /// Entries with a non-empty ru always go into words; backlog entries also refill missing, even
 /// untranslated ones, so the next save keeps them.
 /// </summary>
 void Read(string json, bool backlog) {
  Book book;
  using(var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
   book = (Book)new DataContractJsonSerializer(typeof(Book)).ReadObject(stream);
  if(book == null || book.entries == null) return;
  foreach(var entry in book.entries) {
   if(entry == null || string.IsNullOrEmpty(entry.en)) continue;
   var key = whitespace.Replace(entry.en.Trim(), " ");
   if(!string.IsNullOrEmpty(entry.ru)) words[key] = entry.ru;
   if(backlog && missing.Count < 1000 && safeLabel.IsMatch(key)) missing[key] = entry;
  }
 }
 void Reload() {
  words.Clear();
  missing.Clear();
  using(var r = new StreamReader(GetType().Assembly.GetManifestResourceStream("ru.json")))
   Read(r.ReadToEnd(), false);
  // Ordinal case-insensitive sort puts "a.json" before "b.json", so the later file's entries win.
  var files = new List<string>(Directory.GetFiles(folder, "*.json"));
  files.Sort(StringComparer.OrdinalIgnoreCase);
  files.Insert(0, Path.Combine(Path.GetDirectoryName(Info.Location), "ru.json"));
  foreach(var file in files) {
   if(!File.Exists(file)) continue;
   // A broken file is logged and skipped; the embedded resource above has no such guard.
   try { Read(File.ReadAllText(file), Path.GetFileName(file) == "missing.json"); }
   catch(Exception ex) { Logger.LogWarning(Path.GetFileName(file) + " " + ex.Message); }
  }
 }
 void Save() {
  // Cleared before writing, so a failing write is not retried every frame; entries stay in
  // missing.
  pending = false;
  try {
   var book = new Book { entries = new List<Entry>(missing.Values).ToArray() };
   using(var stream = new MemoryStream()) {
    new DataContractJsonSerializer(typeof(Book)).WriteObject(stream, book);
    File.WriteAllBytes(Path.Combine(folder, "missing.json"), stream.ToArray());
   }
  } catch(Exception ex) { Logger.LogWarning(ex.Message); }
 }
 /// <summary>
 /// Walks from the text up to the root; a match means player-entered or player-specific text that
 /// must stay untranslated. Input placeholders are exempt so their hints still translate.
 /// </summary>
 static bool Personal(TMP_Text t) {
  bool placeholder = t.name == "Placeholder";
  for(var n = t.transform; n; n = n.parent) {
   string name = n.name;
   if(name.IndexOf("PlayerName", StringComparison.OrdinalIgnoreCase) >= 0 ||
      name.IndexOf("NickName", StringComparison.OrdinalIgnoreCase) >= 0 ||
      name.IndexOf("Chat", StringComparison.OrdinalIgnoreCase) >= 0 ||
      name.IndexOf("PlayerDisplayBar", StringComparison.OrdinalIgnoreCase) >= 0 ||
      name.IndexOf("ProfileObj", StringComparison.OrdinalIgnoreCase) >= 0 ||
      !placeholder && name.IndexOf("InputField", StringComparison.OrdinalIgnoreCase) >= 0) return true;
  }
  return !placeholder && t.GetComponentInParent<TMP_InputField>() != null;
 }
 static void TranslateDisplay(TMP_Text __instance, ref string sourceText) {
  var self = active;
  if(!self || !self.russian.Value || string.IsNullOrEmpty(sourceText) || sourceText.Length > 3000 || !__instance) return;
  if(__instance.name == "Searching" || __instance.name == "MatchFound") return;
  // Text with no Latin letter has nothing to translate.
  if(!Regex.IsMatch(sourceText, @"[a-zA-Z]") || Personal(__instance)) return;
  // "ROUNDS" in RoundText gets its own key, separate from other "ROUNDS" labels.
  var display = sourceText == "ROUNDS" && __instance.name == "RoundText" ? self.Display("ROUNDS_COUNTER") : self.Display(sourceText);
  // Unchanged output means no match; only then is the label a candidate for the backlog.
  if(display == sourceText) {
   if(self.collect.Value && self.missing.Count < 1000 && safeLabel.IsMatch(sourceText) && !self.missing.ContainsKey(sourceText)) {
    string name = __instance.name;
    if(name == "Text_Name" || name == "EffectText" || name == "Stat" || name.StartsWith("TextBaseObject", StringComparison.Ordinal)) {
     self.missing[sourceText] = new Entry { en = sourceText, ru = "" };
     if(!self.pending) self.saveAt = Time.unscaledTime + 2f;
     self.pending = true;
    }
   }
   return;
  }
  if(__instance.richText && !__instance.enableAutoSizing && sourceText.IndexOf('<') < 0) {
   int sourceLength = sourceText.Trim().Length;
   // "PLAY" (4) becoming "ИГРАТЬ" (6) exceeds 4.96, so size is max(65, (int)(115*4/6)) = 76 and
   // the text is wrapped in size=76%.
   if(display.Length > sourceLength * 1.24f && sourceLength >= 3) {
    int size = Math.Max(65, (int)(115f * sourceLength / display.Length));
    display = "<size=" + size + "%>" + display + "</size>";
   }
  }
  sourceText = display;
 }
 string Display(string source) {
  if(source.IndexOf('<') < 0) return Plain(source);
  var parts = markup.Split(source);
  // Only even parts, the text between tags, are translated; tags pass through unchanged.
  for(int i = 0; i < parts.Length; i += 2) parts[i] = Plain(parts[i]);
  return string.Concat(parts);
 }
 /// <summary>
 /// Tries an exact lookup, then the patterns in order; failing all, multi-line text is translated
 /// line by line, else returned unchanged.
 /// </summary>
 string Plain(string text) {
  string trimmed = whitespace.Replace(text.Trim(), " ");
  // Blank text returns unchanged, which also covers blank lines in the split below.
  if(trimmed.Length == 0) return text;
  string value;
  if(!words.TryGetValue(trimmed, out value)) {
   var match = hint.Match(trimmed);
   if(match.Success && words.TryGetValue(match.Groups[2].Value, out value)) {
    value = match.Groups[1].Value + " — " + value;
   } else if((match = numbered.Match(trimmed)).Success) {
    // "PLAYER 2" becomes the translation of "PLAYER" plus " 2".
    value = words[match.Groups[1].Value] + " " + match.Groups[2].Value;
   } else if((match = listLine.Match(trimmed)).Success) {
    string rest = match.Groups[2].Value;
    string translated;
    // The value after the label is translated when it has an entry and otherwise kept, as with a
    // number.
    value = words[match.Groups[1].Value] + " " + (words.TryGetValue(rest, out translated) ? translated : rest);
   } else if(trimmed.StartsWith("TEAM ", StringComparison.OrdinalIgnoreCase) && words.TryGetValue(trimmed.Substring(5), out value)) {
    value = "КОМАНДА «" + value + "»";
   } else if(trimmed.EndsWith(" TEAM", StringComparison.OrdinalIgnoreCase) && words.TryGetValue(trimmed.Substring(0, trimmed.Length - 5), out value)) {
    value = "КОМАНДА «" + value + "»";
   } else if(trimmed.StartsWith("WAITING FOR ", StringComparison.OrdinalIgnoreCase)) {
    value = "ЖДЁМ " + trimmed.Substring(12);
   } else {
    // Splits only when a newline lies inside the trimmed text; each piece then has none, so
    // recursion stops after one level.
    if(text.IndexOf('\n') >= 0 && text.Trim().Contains("\n")) {
     var lines = text.Split('\n');
     for(int i = 0; i < lines.Length; i++) lines[i] = Plain(lines[i]);
     return string.Join("\n", lines);
    }
    return text;
   }
  }
  // All-caps sources give all-caps output; ToUpperInvariant also uppercases Cyrillic.
  if(trimmed == trimmed.ToUpperInvariant()) value = value.ToUpperInvariant();
  // Reattaches the original edges: "  Play\n" keeps its two leading spaces and trailing newline.
  return text.Substring(0, text.Length - text.TrimStart().Length) + value + text.Substring(text.TrimEnd().Length);
 }
 /// <summary>
 /// Builds a dynamic asset from built-in Arial only for its atlas and tables, swaps in the face of
 /// the loaded system font, renders each listed character through internal FontEngine methods, then
 /// sets Static so no further glyphs are added.
 /// </summary>
 TMP_FontAsset BuildFont(string file, string letters) {
  var source = Resources.GetBuiltinResource<Font>("Arial.ttf");
  var asset = TMP_FontAsset.CreateFontAsset(source, 64, 6, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic);
  string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), file);
  // The face stays loaded in FontEngine, and the glyph lookups and renders below use it.
  if(FontEngine.LoadFontFace(path, 64) != FontEngineError.Success) throw new Exception("Cannot load " + path);
  typeof(TMP_FontAsset).GetField("m_FaceInfo", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(asset, FontEngine.GetFaceInfo());
  var texture = asset.atlasTexture;
  texture.Resize(1024, 1024, TextureFormat.Alpha8, false);
  // The free list starts as one rectangle spanning the whole atlas and the used list empty; each
  // call updates both, so they are shared across the loop.
  var free = new List<GlyphRect> { new GlyphRect(0, 0, 1023, 1023) };
  var used = new List<GlyphRect>();
  var add = typeof(FontEngine).GetMethod("TryAddGlyphToTexture", BindingFlags.NonPublic | BindingFlags.Static);
  typeof(FontEngine).GetMethod("ResetAtlasTexture", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { texture });
  foreach(char c in letters) {
   uint code = c, index;
   if(!FontEngine.TryGetGlyphIndex(code, out index)) continue;
   // The final slot receives the out Glyph, which reflection writes back into args.
   var args = new object[] { index, 6, GlyphPackingMode.BestShortSideFit, free, used, GlyphRenderMode.SDFAA, texture, null };
   if(!(bool)add.Invoke(null, args)) continue;
   var glyph = (Glyph)args[7];
   asset.glyphTable.Add(glyph);
   asset.characterTable.Add(new TMP_Character(code, glyph));
  }
  asset.atlasPopulationMode = AtlasPopulationMode.Static;
  // Rebuilds the asset's lookup tables from the glyphs and characters added above.
  asset.ReadFontAssetDefinition();
  asset.name = "RoundsRU " + file;
  // The asset sits in the global fallback list, so it must outlive scene loads.
  DontDestroyOnLoad(asset);
  return asset;
 }
}
