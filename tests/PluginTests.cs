// Drives the plugin as the host does: a game object with it added, texts as game objects, frames.
using System;
using System.IO;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test gets its own temporary folder as the current folder and HOME, so config, dictionary
/// and font files never leak from one test to the next, and all console output is captured for
/// assertions.
/// </summary>
public sealed class PluginTests : IDisposable {
 /// <summary>
 /// back remembers the starting folder so Dispose can return to it after the temporary folder has
 /// served as the current one.
 /// </summary>
 private readonly string home = Directory.CreateTempSubdirectory().FullName, back = Directory.GetCurrentDirectory();
 /// <summary>
 /// ManualLogSource writes to Console, so pointing Console at this writer lets tests assert on
 /// plugin log lines such as a skipped file name.
 /// </summary>
 private readonly StringWriter log = new StringWriter();
 /// <summary>
 /// Paths.ConfigPath is relative to the current folder, so after the constructor switches folders
 /// this matches the folder the plugin's ConfigFile uses.
 /// </summary>
 private string Config => Path.Combine(home, "BepInEx", "config");
 private string Missing => Path.Combine(Config, "RoundsRU", "missing.json");
 public PluginTests() {
  // This must happen before any Load, because the BaseUnityPlugin constructor resolves its config
  // path from the current folder at that moment.
  Directory.SetCurrentDirectory(home);
  // The fonts folder is $HOME/.fonts, or the current folder while that is absent.
  Environment.SetEnvironmentVariable("HOME", home);
  Console.SetOut(log);
 }
 public void Dispose() {
  // Destroying the plugin takes its patch off for the next test.
  foreach(var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
  // The fallback list is static and outlives every object, so it is emptied here or the Single and
  // Empty checks would see fonts from earlier tests.
  TMP_Settings.fallbackFontAssets.Clear();
  Directory.SetCurrentDirectory(back);
 }
 /// <summary>
 /// AddComponent sends Awake at once, so Awake runs inside Load, while Start waits for the next
 /// Engine.Frame.
 /// </summary>
 private static RoundsRU Load() { return new GameObject("BepInEx_Manager").AddComponent<RoundsRU>(); }
 private void Write(string file, string text) {
  Directory.CreateDirectory(Path.GetDirectoryName(file));
  File.WriteAllText(file, text);
 }
 /// <summary>
 /// ConfigFile reads its file only in its constructor, so settings must be written before Load to
 /// take effect.
 /// </summary>
 private void Settings(string lines) { Write(Path.Combine(Config, "ixderix.rounds.roundsru.cfg"), lines); }
 /// <summary>
 /// Every call makes a fresh chain of objects, one per path segment, so two calls with
 /// "Lobby/Name/..." get two different Name parents.
 /// </summary>
 private static TMP_Text Text(string path, string value) {
  GameObject node = null;
  foreach(var name in path.Split('/')) {
   var parent = node;
   node = new GameObject(name);
   if(parent) node.transform.parent = parent.transform;
  }
  var text = node.AddComponent<TMP_Text>();
  // Plain text keeps the size wrap out of the rules it is not about.
  text.richText = false;
  // Setting text only flags it for parsing; shown stays unset until a frame calls ForceMeshUpdate.
  text.text = value;
  return text;
 }
 private static string Show(string path, string value) {
  var text = Text(path, value);
  Engine.Frame();
  return text.shown;
 }

 [Fact]
 public void LoadBindsDefaultsAndReadsDictionariesInOrder() {
  Write(Path.Combine(Config, "RoundsRU", "a.json"), "{\"entries\":[{\"en\":\"Quit\",\"ru\":\"Уйти\"},{\"en\":\"Wall\",\"ru\":\"Стена\"}]}");
  Write(Path.Combine(Config, "RoundsRU", "b.json"), "{\"entries\":[{\"en\":\"Quit\",\"ru\":\"Выйти\"}]}");
  Write(Path.Combine(Config, "RoundsRU", "c.json"), "{\"entries\":[");
  Load();
  // b.json's Quit overrides a.json's, the truncated c.json is named in the log and skipped, and
  // Back translates without any file entry.
  Assert.Equal("Выйти", Show("Menu/Quit", "Quit"));
  Assert.Equal("Стена", Show("Menu/Wall", "Wall"));
  Assert.Equal("Назад", Show("Menu/Back", "Back"));
  Assert.Contains("c.json", log.ToString());
  var cfg = File.ReadAllText(Path.Combine(Config, "ixderix.rounds.roundsru.cfg"));
  Assert.Contains("Russian = True", cfg);
  Assert.Contains("Toggle = F9", cfg);
  Assert.Contains("CollectMissing = True", cfg);
 }

 [Theory]
 [InlineData("Menu/Sort", "  sort   by: ", "  Сортировка: ")]
 [InlineData("Menu/Options", "<b>Options</b>", "<b>Настройки</b>")]
 [InlineData("Hud/Hint", "[SPACE] TO JUMP", "[SPACE] — ПРЫЖОК")]
 [InlineData("Hud/Player", "PLAYER 2", "ИГРОК 2")]
 [InlineData("Menu/Levels", "Levels: Red", "Уровни: красные")]
 [InlineData("Hud/Team", "TEAM RED", "КОМАНДА «КРАСНЫЕ»")]
 [InlineData("Hud/Team", "Blue Team", "КОМАНДА «синие»")]
 [InlineData("Lobby/Status", "WAITING FOR Ann", "ЖДЁМ Ann")]
 [InlineData("Menu/Both", "PLAY\nQuit", "ИГРАТЬ\nВыход")]
 [InlineData("Menu/Quit", "QUIT", "ВЫХОД")]
 [InlineData("Lobby/PlayerName/Label", "Red", "Red")]
 [InlineData("Lobby/Searching", "PLAY", "PLAY")]
 [InlineData("Hud/RoundText", "ROUNDS", "РАУНДЫ")]
 [InlineData("Hud/Title", "ROUNDS", "ROUNDS")]
 public void TranslatesShownText(string path, string source, string shown) {
  // Dispose destroyed the previous case's plugin, so each case loads its own.
  Load();
  Assert.Equal(shown, Show(path, source));
 }

 [Fact]
 public void WrapsGrownRichTextInSmallerSize() {
  Load();
  var text = Text("Menu/Play", "PLAY");
  text.richText = true;
  Engine.Frame();
  Assert.Equal("<size=76%>ИГРАТЬ</size>", text.shown);
  text.enableAutoSizing = true;
  // Setting text again re-flags it for parsing; without that, the frame would leave shown as it
  // was.
  text.text = "PLAY";
  Engine.Frame();
  Assert.Equal("ИГРАТЬ", text.shown);
 }

 [Fact]
 public void InputFieldsStayButTheirPlaceholdersTranslate() {
  Load();
  var typed = Text("Lobby/Name/Text", "Quit");
  typed.transform.parent.gameObject.AddComponent<TMP_InputField>();
  var hint = Text("Lobby/Name/Placeholder", "Quit");
  // Text built a separate Lobby/Name chain, so the placeholder is moved under the typed text's
  // parent to sit inside the same input field.
  hint.transform.parent = typed.transform.parent;
  Engine.Frame();
  Assert.Equal("Quit", typed.shown);
  Assert.Equal("Выход", hint.shown);
 }

 [Fact]
 public void RussianOffShowsEnglish() {
  Settings("[Language]\nRussian = false\n");
  Load();
  Assert.Equal("Quit", Show("Menu/Quit", "Quit"));
 }

 [Fact]
 public void CollectsUnmatchedLabelsOfNamedObjects() {
  Load();
  Show("Card/Text_Name", "Bouncy Rockets");
  Show("Card/EffectText", "Heals on hit");
  Show("Card/Stat", "Reload time");
  Show("Mod/TextBaseObject(Clone)", "Extra Options");
  Show("Menu/Title", "Not collected");
  // The backlog is written two seconds after the first new label.
  Thread.Sleep(2100);
  // This frame lets Update see that the two-second wait has passed and write the file.
  Engine.Frame();
  var json = File.ReadAllText(Missing);
  foreach(var label in new[] { "Bouncy Rockets", "Heals on hit", "Reload time", "Extra Options" }) Assert.Contains(label, json);
  Assert.DoesNotContain("Not collected", json);
 }

 [Fact]
 public void CollectMissingOffCollectsNone() {
  Settings("[Dictionary]\nCollectMissing = false\n");
  var plugin = Load();
  Show("Card/Text_Name", "Bouncy Rockets");
  // Destroying the plugin sends OnDestroy, where the backlog would be saved if collection were on.
  UnityEngine.Object.Destroy(plugin);
  Assert.False(File.Exists(Missing));
 }

 [Fact]
 public void BacklogIsReadBackAndKept() {
  // An entry with an empty ru only records the label, while one with a ru is used as a
  // translation.
  Write(Missing, "{\"entries\":[{\"en\":\"Old Card\",\"ru\":\"\"},{\"en\":\"Wall\",\"ru\":\"Стена\"}]}");
  var plugin = Load();
  Assert.Equal("Стена", Show("Card/Text_Name", "Wall"));
  Show("Card/Text_Name", "New Card");
  UnityEngine.Object.Destroy(plugin);
  var json = File.ReadAllText(Missing);
  Assert.Contains("Old Card", json);
  Assert.Contains("New Card", json);
 }

 [Fact]
 public void HotkeySwitchesLanguageAndKeepsIt() {
  Settings("[Language]\nToggle = F5\n");
  Load();
  var text = Text("Menu/Quit", "Quit");
  Show("Card/Text_Name", "New Card");
  Assert.Equal("Выход", text.shown);
  // A press lasts one frame, since Engine.Frame releases all keys at its end, so the second toggle
  // needs a second press.
  Input.Press(KeyCode.F5);
  Engine.Frame();
  Assert.Equal("Quit", text.shown);
  Assert.Contains("Russian = False", File.ReadAllText(Path.Combine(Config, "ixderix.rounds.roundsru.cfg")));
  Assert.Contains("New Card", File.ReadAllText(Missing));
  Input.Press(KeyCode.F5);
  Engine.Frame();
  Assert.Equal("Выход", text.shown);
 }

 [Fact]
 public void StartAddsCyrillicFallbackFontAndReparses() {
  // Empty files are enough, because the stub font engine checks only that the path exists.
  Write(Path.Combine(home, ".fonts", "arial.ttf"), "");
  Write(Path.Combine(home, ".fonts", "calibri.ttf"), "");
  var text = Text("Menu/Quit", "Quit");
  // This frame shows the label in English before the plugin exists, so the later result proves the
  // plugin reparsed it.
  Engine.Frame();
  Load();
  Engine.Frame();
  Engine.Frame();
  Assert.Equal("Выход", text.shown);
  var font = Assert.Single(TMP_Settings.fallbackFontAssets);
  // Both fonts are present, yet the assertion expects the fallback built from calibri.ttf.
  Assert.Equal("RoundsRU calibri.ttf", font.name);
  Assert.True(font.HasCharacter('Ё') && font.HasCharacter('щ'));
 }

 [Fact]
 public void StartWithoutFontFailsAndTranslationGoesOn() {
  // No .fonts folder exists under this test's HOME, so the font load fails and only the log
  // records it.
  Load();
  Assert.Equal("Выход", Show("Menu/Quit", "Quit"));
  Assert.Contains("Cannot load", log.ToString());
  Assert.Empty(TMP_Settings.fallbackFontAssets);
 }

 [Fact]
 public void UnloadRestoresEnglishAndSavesBacklog() {
  var plugin = Load();
  var text = Text("Card/Text_Name", "New Card");
  Engine.Frame();
  UnityEngine.Object.Destroy(plugin);
  Assert.Contains("New Card", File.ReadAllText(Missing));
  // With the patch off, a new text is shown exactly as set.
  text.text = "Quit";
  Engine.Frame();
  Assert.Equal("Quit", text.shown);
 }
}
