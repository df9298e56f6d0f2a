using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;

namespace dev.evdefen.LevelDown.Perks;

[HarmonyPatch]
public static class BigHands
{
    /// <summary>
    /// Each of these three methods can set twoHanded again, so the override reapplies after every
    /// one. Harmony fills the triple-underscore parameter with the private field.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    public static void BeginGrabObject(PlayerControllerB __instance, ref bool ___twoHanded)
    {
        FixHands(__instance, ref ___twoHanded);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc")]
    public static void GrabObjectClientRpc(PlayerControllerB __instance, ref bool ___twoHanded)
    {
        FixHands(__instance, ref ___twoHanded);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
    public static void SwitchToItemSlot(PlayerControllerB __instance, ref bool ___twoHanded)
    {
        FixHands(__instance, ref ___twoHanded);
    }

    /// <summary>
    /// Post-processes the twoHanded state after the original grab logic ran.
    /// Uses ref to directly modify the private field.
    /// </summary>
    public static void FixHands(PlayerControllerB player, ref bool ___twoHanded)
    {
        // Clearing the flag and, for the local player, the HUD indicator makes a two-handed item
        // act like a one-handed one.
        if (HasBigHands(player))
        {
            ___twoHanded = false;
            if (player == StartOfRound.Instance.localPlayerController) HUDManager.Instance.holdingTwoHandedItem.enabled = false;
        }
    }

    /// <summary>
    /// Checks if the player has the BigHands capability, meaning two-handed items are held like one-handed ones.
    /// </summary>
    public static bool HasBigHands(PlayerControllerB player)
    {
        // Any level above zero enables the perk, and all levels behave the same.
        return LevelDownPlayer.GetForPlayer(player).Skills.GetCapabilityLevel(Capability.BigHands) > 0;
    }
}
