/*
 * Passively heals the local player, one health point per interval, while they are alive and below
 * 100 health. A postfix on LateUpdate reuses the game's healthRegenerateTimer as the countdown,
 * and each HealthRegen level adds half a point per second.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Gives passive health regeneration
/// </summary>
[HarmonyPatch]
public static class HealthRegen
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.LateUpdate))]
    public static void RegenerateHealth(PlayerControllerB __instance)
    {
        // Runs only on the owning client; other players' controllers are ignored.
        if (__instance != StartOfRound.Instance.localPlayerController) return;

        int healthLevel =
            LevelDownPlayer.GetForPlayer(__instance).Skills.GetCapabilityLevel(Capability.HealthRegen);
        if (healthLevel <= 0)
        {
            return;
        }

        if (__instance.health >= 100 || __instance.isPlayerDead)
        {
            return;
        }

        float regenRate = healthLevel * 0.5f;
        // Level 1 gives a 2 s interval, level 2 gives 1 s, and level 4 gives 0.5 s.
        float regenInterval = 1f / regenRate;

        if (__instance.healthRegenerateTimer <= 0f)
        {
            __instance.healthRegenerateTimer = regenInterval;
            __instance.health++;

            // Reaching 20 health clears the critical-injury state.
            if (__instance.health >= 20)
            {
                __instance.MakeCriticallyInjured(false);
            }
            HUDManager.Instance.UpdateHealthUI(__instance.health, false);
        }
        else if (__instance.healthRegenerateTimer > regenInterval)
        {
            // If the timer holds more than one interval, for example from the game's own regen
            // logic, it is pulled down so the perk's rate applies.
            __instance.healthRegenerateTimer = regenInterval;
        }
        else
        {
            __instance.healthRegenerateTimer -= UnityEngine.Time.deltaTime;
        }
    }
}
