// Stand-in for TextMesh Pro and Unity's font engine (TextCore): texts keep what their parse step
// receives as the text shown; fonts keep their character tables. No rendering, no font
// rasterising, no glyph packing.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro {
 public class TMP_Text : MaskableGraphic {
  private string m_text;
  private bool m_isInputParsingRequired, m_isCalculateSizeRequired;
  public bool richText = true, enableAutoSizing, havePropertiesChanged;
  /// <summary>The string the last parse received, which is what the player sees.</summary>
  public string shown { get; private set; }
  public string text {
   get => m_text;
   set { m_text = value; m_isInputParsingRequired = havePropertiesChanged = true; }
  }
  public void ForceMeshUpdate() {
   if(m_isInputParsingRequired) StringToCharArray(m_text);
   m_isInputParsingRequired = m_isCalculateSizeRequired = havePropertiesChanged = false;
  }
  // Kept out of line so that a Harmony prefix on it runs.
  [MethodImpl(MethodImplOptions.NoInlining)]
  protected void StringToCharArray(string sourceText) { shown = sourceText; }
 }
 public class TMP_InputField : Behaviour {}
 public static class TMP_Settings {
  public static readonly List<TMP_FontAsset> fallbackFontAssets = new List<TMP_FontAsset>();
 }
 public enum AtlasPopulationMode { Static, Dynamic }
 public class TMP_Character {
  public uint unicode;
  public Glyph glyph;
  public TMP_Character(uint unicode, Glyph glyph) { this.unicode = unicode; this.glyph = glyph; }
 }
 public class TMP_FontAsset : Object {
  // Set by reflection, as BuildFont does.
#pragma warning disable 169
  private FaceInfo m_FaceInfo;
#pragma warning restore 169
  public Texture2D atlasTexture;
  public List<Glyph> glyphTable = new List<Glyph>();
  public List<TMP_Character> characterTable = new List<TMP_Character>();
  public AtlasPopulationMode atlasPopulationMode;
  private readonly Dictionary<uint, TMP_Character> characters = new Dictionary<uint, TMP_Character>();
  public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode) {
   return new TMP_FontAsset { name = font.name, atlasTexture = new Texture2D(atlasWidth, atlasHeight), atlasPopulationMode = atlasPopulationMode };
  }
  public void ReadFontAssetDefinition() {
   characters.Clear();
   foreach(var c in characterTable) characters[c.unicode] = c;
  }
  public bool HasCharacter(char character) { return characters.ContainsKey(character); }
 }
}

namespace UnityEngine.TextCore {
 public struct GlyphRect {
  public int x, y, width, height;
  public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
 }
 public struct FaceInfo { public string familyName; public int pointSize; }
 public class Glyph { public uint index; }
}

namespace UnityEngine.TextCore.LowLevel {
 public enum GlyphRenderMode { SDFAA = 4169 }
 public enum GlyphPackingMode { BestShortSideFit = 0 }
 public enum FontEngineError { Success = 0, Invalid_File_Path = 1 }
 /// <summary>
 /// Holds one loaded face, as the engine does; every character maps to a glyph of the same index.
 /// </summary>
 public static class FontEngine {
  private static string face;
  private static int size;
  public static FontEngineError LoadFontFace(string filePath, int pointSize) {
   if(!File.Exists(filePath)) return FontEngineError.Invalid_File_Path;
   face = filePath;
   size = pointSize;
   return FontEngineError.Success;
  }
  public static FaceInfo GetFaceInfo() { return new FaceInfo { familyName = Path.GetFileNameWithoutExtension(face), pointSize = size }; }
  public static bool TryGetGlyphIndex(uint unicode, out uint glyphIndex) {
   glyphIndex = unicode;
   return face != null;
  }
  private static bool TryAddGlyphToTexture(uint glyphIndex, int padding, GlyphPackingMode packingMode, List<GlyphRect> freeGlyphRects, List<GlyphRect> usedGlyphRects, GlyphRenderMode renderMode, Texture2D texture, out Glyph glyph) {
   glyph = new Glyph { index = glyphIndex };
   return true;
  }
  private static void ResetAtlasTexture(Texture2D texture) {}
 }
}
