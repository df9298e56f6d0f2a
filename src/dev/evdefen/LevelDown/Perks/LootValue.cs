/*
 * Raises scrap value for a level's spawn by the whole party's LootValue levels. A prefix scales
 * RoundManager.scrapValueMultiplier, and the matching postfix restores the saved value through
 * Harmony's `__state`, so the bonus never compounds across rounds.
 */
using System.Linq;
using HarmonyLib;
using LevelDown.Core;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Increases scrap value
/// </summary>
[HarmonyPatch]
public static class LootValue
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    public static void ApplyScrapBonus(RoundManager __instance, ref float __state)
    {
        __state = __instance.scrapValueMultiplier;

        int totalLevel = LevelDownPlayer.GetPartyCapabilityLevels(Capability.LootValue).Sum();

        // Each party level adds 5%. LootValue levels of 2 and 3 give a multiplier of 1.25.
        float scrapBonus = 1f + (totalLevel * 0.05f);

        __instance.scrapValueMultiplier *= scrapBonus;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    public static void RestoreScrapMultiplier(RoundManager __instance, float __state)
    {
        __instance.scrapValueMultiplier = __state;
    }
}
