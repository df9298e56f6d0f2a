/*
 * Patches player damage, teleport and round start for two landing capabilities. Gravity damage is
 * skipped entirely when the prefix returns false, which happens if SuperiorLandingTechnique is
 * held. SuperheroLanding on the owning client sends a server RPC keyed by the player's
 * NetworkObjectId. Teleports forget that player's entry, and game start or revive clears all
 * entries. Each call is skipped while SuperheroLandingNetworkBehaviour.Instance is null.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using Unity.Netcode;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

[HarmonyPatch]
public static class Fall {
    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    public static bool OnFallDamage(ref PlayerControllerB __instance, ref int damageNumber, ref CauseOfDeath causeOfDeath) {
        var result = true;

        // Other causes of death pass through with result true, so the original method runs.
        if (causeOfDeath == CauseOfDeath.Gravity) {
            var skills = LevelDownPlayer.GetForPlayer(__instance).Skills;
            if (skills.GetCapabilityLevel(Capability.SuperiorLandingTechnique) > 0) {
                result = false;
            }

            // Independent of the first check, so the landing RPC is still sent when the damage
            // itself is cancelled.
            if (skills.GetCapabilityLevel(Capability.SuperheroLanding) > 0 && __instance.IsOwner && damageNumber > 0) {
                SuperheroLandingNetworkBehaviour.Instance?.ApplyLandingServerRpc(
                    __instance.GetComponent<NetworkObject>().NetworkObjectId
                );
            }
        }

        return result;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer))]
    private static void ResetTeleport(PlayerControllerB __instance) {
        SuperheroLandingNetworkBehaviour.Instance?.ForgetPlayer(
            __instance.GetComponent<NetworkObject>().NetworkObjectId
        );
    }

    private static void ResetFalls() {
        SuperheroLandingNetworkBehaviour.Instance?.ClearFalls();
    }

    /// <summary>
    /// Harmony takes one target per patch method, so this class applies ResetFalls as a prefix to
    /// both round methods.
    /// </summary>
    [HarmonyPatch]
    private static class RoundResets {
        /// <summary>
        /// AccessTools resolves both targets by name, and the shared Prefix runs before each one.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => new MethodBase[] {
            AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.StartGame)),
            AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.ReviveDeadPlayers))
        };

        private static void Prefix() => ResetFalls();
    }
}
