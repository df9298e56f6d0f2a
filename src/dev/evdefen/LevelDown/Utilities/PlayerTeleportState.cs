/*
 * Records the frame each player was last teleported on through a Harmony postfix on
 * PlayerControllerB.TeleportPlayer, keyed in a ConditionalWeakTable so entries do not keep players
 * alive. IsTeleporting reports true on that frame and the next, and otherwise falls back to the
 * game's own teleport flags for the player's owner.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace dev.evdefen.LevelDown.Utilities
{
    [HarmonyPatch]
    public static class PlayerTeleportState
    {
        private static readonly ConditionalWeakTable<PlayerControllerB, TeleportFrame> Frames = new ConditionalWeakTable<PlayerControllerB, TeleportFrame>();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer))]
        private static void RecordTeleport(PlayerControllerB __instance)
        {
            Frames.GetValue(__instance, _ => new TeleportFrame()).Value = Time.frameCount;
        }

        public static bool IsTeleporting(PlayerControllerB player)
        {
            if (Frames.TryGetValue(player, out var frame) && Time.frameCount <= frame.Value + 1)
                return true;

            return player.IsOwner && (player.teleportingThisFrame || player.teleportedLastFrame);
        }

        private sealed class TeleportFrame
        {
            public int Value;
        }
    }
}
