using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using UnityEngine;
using UnityEngine.UI;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Implements the carry strength attribute, which reduces the effective weight of carried items.
/// </summary>
[HarmonyPatch]
public static class CarryStrength
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(HUDManager), "Update")]
    public static void UpdateHUDWeight(ref HUDManager __instance)
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController == null) return;
        int carryStrength = GetCarryStrength();
        if (carryStrength > 0)
        {
            if (!GameNetworkManager.Instance.localPlayerController.isPlayerDead)
            {
                // Each point of carryWeight above 1 shows as 105 lb. Multiplying by m shows the
                // unreduced weight: carryWeight 1.5 at m = 2 reads 105 lb.
                var adjustedCarryWeight = Mathf.Clamp(GameNetworkManager.Instance.localPlayerController.carryWeight - 1f, 0f, 100f) * 105f;
                var effectiveMultiplier = 1f + (carryStrength * 0.2f);
                var weight = adjustedCarryWeight * effectiveMultiplier;
                __instance.weightCounter.text = $"{Mathf.RoundToInt(weight)} lb";
                if (weight > 100f)
                {
                    __instance.weightCounter.text += "\nso strong! :)";
                }
            }
        }
    }

    /// <summary>
    /// Recomputes after each inventory-changing method, because the game's own weight update
    /// ignores the reduction.
    /// </summary>
    public static void UpdateCarryWeight(ref PlayerControllerB __instance)
    {
        // Local player only. At level 0 the game's own weight is left untouched.
        if (__instance != GameNetworkManager.Instance.localPlayerController) return;
        int carryStrength = GetCarryStrength();
        if (carryStrength == 0) return;
        RecalculateCarryWeight(__instance);
    }

    /// <summary>
    /// Harmony takes one target per patch method, so this class applies UpdateCarryWeight as a
    /// postfix to each inventory-changing method.
    /// </summary>
    [HarmonyPatch]
    private static class InventoryChanges
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            new[] { "BeginGrabObject", "DestroyItemInSlot", "GrabObjectClientRpc", "DespawnHeldObjectOnClient",
                "SetObjectAsNoLongerHeld", "PlaceGrabbableObject" }
                .Select(name => AccessTools.Method(typeof(PlayerControllerB), name));

        private static void Postfix(ref PlayerControllerB __instance) => UpdateCarryWeight(ref __instance);
    }

    /// <summary>
    /// When carry strength changes, immediately update the player's carry weight.
    /// </summary>
    [dev.evdefen.LevelDown.Core.OnCapabilityChange("CarryStrength")]
    public static void OnCarryStrengthChange(LevelDownPlayer player, int level, int oldLevel)
    {
        // Applies to whichever player's level changed, not only the local one.
        RecalculateCarryWeight(player.GetComponent<PlayerControllerB>());
    }

    /// <summary>
    /// Recalculates the player's carry weight based on their carry strength attribute and carried items.
    /// </summary>
    public static void RecalculateCarryWeight(PlayerControllerB player)
    {
        int carryStrength = LevelDownPlayer.GetForPlayer(player).Skills.GetCapabilityLevel(Capability.CarryStrength);
        var effectiveMultiplier = 1f + (carryStrength * 0.2f);
        // Sums each item's weight above 1, then divides. Two items of 1.3 at m = 2 give 0.6 / 2 =
        // 0.3.
        float totalWeight = player.ItemSlots.Where(slot => slot != null).Select(slot => slot.itemProperties.weight - 1).Sum() / effectiveMultiplier;
        // carryWeight stays within 1 to 10.
        player.carryWeight = Mathf.Clamp(1f + totalWeight, 1f, 10f);
    }

    public static int GetCarryStrength()
    {
        return LevelDownPlayer.GetLocal().Skills.GetCapabilityLevel(Capability.CarryStrength);
    }
}
