/*
 * Gives melee hits a chance to crit for extra damage. Two transpilers rewrite the knife and shovel
 * hit routines so that their `IHittable.Hit` call goes through `ApplyHit` instead. `ApplyHit` asks
 * `CheckForce` for a possibly boosted force, makes the real hit, and plays a crit particle effect
 * when the crit lands. The crit roll and the bonus come from the player's CritChance, CritDamage
 * and ApexPredator levels.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using dev.evdefen.LevelDown.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Adds extra bludgeon/knife damage multiplier with chance to deal critical damage
/// </summary>
[HarmonyPatch]
public static class CritDamage
{
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(KnifeItem), nameof(KnifeItem.HitKnife))]
    public static IEnumerable<CodeInstruction> ModifyKnifeForce(IEnumerable<CodeInstruction> codes,
        ILGenerator generator)
    {
        // Only the first `IHittable.Hit(int, Vector3, PlayerControllerB, bool, int)` callvirt in
        // HitKnife is replaced. The static call consumes the same stack: the hittable instance,
        // then the five arguments.
        var matcher = new CodeMatcher(codes, generator);

        matcher.MatchEndForward(new CodeMatch(OpCodes.Callvirt,
            AccessTools.Method(typeof(IHittable), nameof(IHittable.Hit),
                [typeof(int), typeof(Vector3), typeof(PlayerControllerB), typeof(bool), typeof(int)]))).SetInstructionAndAdvance(new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(CritDamage), nameof(ApplyHit))));

        return matcher.Instructions();
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Shovel), nameof(Shovel.HitShovel))]
    public static IEnumerable<CodeInstruction> ModifyShovelForce(IEnumerable<CodeInstruction> codes,
        ILGenerator generator)
    {
        // Same rewrite as the knife transpiler, applied to Shovel.HitShovel.
        var matcher = new CodeMatcher(codes, generator);

        matcher.MatchEndForward(new CodeMatch(OpCodes.Callvirt,
            AccessTools.Method(typeof(IHittable), nameof(IHittable.Hit),
                [typeof(int), typeof(Vector3), typeof(PlayerControllerB), typeof(bool), typeof(int)]))).SetInstructionAndAdvance(new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(CritDamage), nameof(ApplyHit))));

        return matcher.Instructions();
    }

    public static bool ApplyHit(IHittable component, int force, Vector3 direction, PlayerControllerB player, bool sfx,
        int hitID)
    {
        // The force is adjusted before the hit, so the game's own damage handling receives the
        // boosted value.
        force = CheckForce(player, force, out bool crit);
        bool success = component.Hit(force, direction, player, sfx, hitID);

        if (success && crit)
        {
            // Effect position falls back in order: the collider's bounds centre, then the
            // component's transform, then a point one direction step from the player.
            Component hitComponent = component as Component;
            Collider collider = hitComponent != null ? hitComponent.GetComponent<Collider>() : null;
            Vector3 position = collider != null
                ? collider.bounds.center
                : hitComponent != null
                    ? hitComponent.transform.position
                    : player.transform.position + direction;
            Particles.PlayCritDamage(position);
        }

        return success;
    }

    public static int CheckForce(PlayerControllerB player, IHittable component, int force)
    {
        // Same roll as the private overload with the crit flag thrown away; the `component`
        // argument does not affect the result.
        return CheckForce(player, force, out _);
    }

    private static int CheckForce(PlayerControllerB player, int force, out bool crit)
    {
        crit = false;
        var levelDownPlayer = LevelDownPlayer.GetForPlayer(player);
        var chanceLevel = levelDownPlayer.Skills.GetCapabilityLevel(Capability.CritChance);
        var apexPredatorLevel = levelDownPlayer.Skills.GetCapabilityLevel(Capability.ApexPredator);
        var critDamageLevel = levelDownPlayer.Skills.GetCapabilityLevel(Capability.CritDamage) + (apexPredatorLevel > 0 ? 1 : 0);
        // Without a CritDamage level, or an ApexPredator level that adds one, no crit is rolled at
        // all, even with CritChance.
        if (critDamageLevel <= 0) return force;

        // Each CritChance level adds 10%, plus the ApexPredator bonus. A chance of 1 or more crits
        // on every hit without drawing a random number.
        float chance = 0.1f * chanceLevel +
                       ApexPredator.GetMeleeCritChanceBonus(levelDownPlayer);
        crit = chance >= 1 || Random.value < chance;
        if (crit)
        {
            // Chance above 100% is added to the multiplier. Example with chance 1.2,
            // critDamageLevel 1 and force 1: the result is 1 + RoundRandom(1 × 1.2). At chance 0.3
            // with the same level, a crit gives 1 + RoundRandom(1) instead.
            var overflow = Mathf.Max(0, chance - 1);
            return force +
                   Utilities.Mathl.RoundRandom(force * (critDamageLevel + overflow));
        }

        return force;
    }
}
