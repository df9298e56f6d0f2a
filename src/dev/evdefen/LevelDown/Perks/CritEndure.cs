/*
 * Gives the local player's incoming damage a chance, set by CritChance, to be reduced by the
 * CritEndure level. A Harmony prefix on DamagePlayer rewrites the damage number before the game
 * applies it, and plays a particle effect and sound when the reduction triggers.
 */
using dev.evdefen.LevelDown.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Adds chance to negate damage
/// </summary>
[HarmonyPatch]
public static class CritEndure
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    public static void DamagePlayer(ref PlayerControllerB __instance, ref int damageNumber)
    {
        // Zero or negative damage passes through unchanged and never triggers the effect.
        if (damageNumber <= 0) return;
        damageNumber = CheckDamage(__instance, damageNumber);
    }

    public static int CheckDamage(PlayerControllerB player, int damage)
    {
        var chanceLevel = LevelDownPlayer.GetForPlayer(player).Skills.GetCapabilityLevel(Capability.CritChance);
        var endureLevel = LevelDownPlayer.GetForPlayer(player).Skills.GetCapabilityLevel(Capability.CritEndure);
        if (endureLevel <= 0) return damage;

        float crit = 0.1f * chanceLevel;
        bool negate = Random.value < crit;
        if (negate)
        {
            Vector3 position = player.transform.position + Vector3.up;
            Particles.PlayCritEndure(position);
            AbilityAudio.Play(AbilityCue.CritEndure, position);
            // Each endure level removes 40% of the damage. For 30 damage, level 1 gives 18, level
            // 2 gives 6, and level 3 computes a negative value that is clamped to 0.
            return Mathf.Max(0, Utilities.Mathl.RoundRandom(damage * (1 - endureLevel * 0.4f)));
        }

        return damage;
    }
}
