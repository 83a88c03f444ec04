// Stand-in shim: the plugin's OnDestroy calls UnpatchSelf, which Lib.Harmony lacks; it hands on to
// the real UnpatchAll for this instance's id.
namespace HarmonyLib {
 public static class HarmonyExtensions {
  public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
 }
}
