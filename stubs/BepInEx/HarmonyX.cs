// Stand-in for the one HarmonyX member that TalentTree Tweaks calls (BepInEx 5 ships HarmonyX,
// which is not served here): Harmony.UnpatchSelf, handed on to Lib.Harmony's UnpatchAll.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Removes every patch made with this instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
