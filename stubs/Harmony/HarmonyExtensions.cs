// Shim for BepInEx's HarmonyX member Harmony.UnpatchSelf(), which Lib.Harmony lacks: hands on to UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
