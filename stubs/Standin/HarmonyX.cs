// Stand-in for HarmonyX's UnpatchSelf (BepInEx ships HarmonyX; only Lib.Harmony is served here): it hands
// on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
