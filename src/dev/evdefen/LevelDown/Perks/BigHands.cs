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
    public static void BeginGrabObject(ref bool ___twoHanded)
    {
        FixHands(ref ___twoHanded);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc")]
    public static void GrabObjectClientRpc(ref bool ___twoHanded)
    {
        FixHands(ref ___twoHanded);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
    public static void SwitchToItemSlot(ref bool ___twoHanded)
    {
        FixHands(ref ___twoHanded);
    }

    /// <summary>
    /// Post-processes the twoHanded state after the original grab logic ran.
    /// Uses ref to directly modify the private field.
    /// </summary>
    public static void FixHands(ref bool ___twoHanded)
    {
        // Clearing the flag and the HUD indicator makes a two-handed item act like a one-handed
        // one.
        if (HasBigHands())
        {
            ___twoHanded = false;
            HUDManager.Instance.holdingTwoHandedItem.enabled = false;
        }
    }

    /// <summary>
    /// Checks if the local player has the BigHands capability, meaning two-handed items are held like one-handed ones.
    /// </summary>
    public static bool HasBigHands()
    {
        // Any level above zero enables the perk, and all levels behave the same.
        return LevelDownPlayer.GetLocal().Skills.GetCapabilityLevel(Capability.BigHands) > 0;
    }
}
