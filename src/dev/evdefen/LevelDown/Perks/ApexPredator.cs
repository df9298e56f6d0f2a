/*
 * Links a player's ApexPredator level and per-round kill count to a movement speed multiplier and
 * a melee crit bonus. The server records killing blows, sends the new count to clients by RPC and
 * reapplies speed. Awake and capability changes also reapply speed, each time through a per-player
 * Predator component that first undoes its previous multiplier.
 */
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks
{
    [HarmonyPatch]
    public static class ApexPredator
    {
        public static void RefreshMovementSpeed(LevelDownPlayer levelDownPlayer)
        {
            var player = levelDownPlayer.GetComponent<PlayerControllerB>();
            if (player == null) return;

            var kills = levelDownPlayer.ApexPredatorKillsThisRound;
            var apexLevel = levelDownPlayer.Skills.GetCapabilityLevel(Capability.ApexPredator);
            Predator.GetForPlayer(levelDownPlayer).ApplyMovementBonus(player, apexLevel, kills);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), "Awake")]
        private static void InitializeMovementSpeed(PlayerControllerB __instance)
        {
            RefreshMovementSpeed(LevelDownPlayer.GetForPlayer(__instance));
        }

        [Core.OnCapabilityChange("ApexPredator")]
        public static void OnApexPredatorChange(LevelDownPlayer levelDownPlayer, int level, int oldLevel)
        {
            RefreshMovementSpeed(levelDownPlayer);
        }

        /// <summary>
        /// Runs only on the server. Every killing blow grants kill XP, but kills are counted only
        /// for players who have the perk; clients then receive the new total, and the server
        /// reapplies speed.
        /// </summary>
        public static void RegisterKillingBlow(EnemyAI enemy, PlayerControllerB playerWhoHit)
        {
            if (playerWhoHit == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            Patches.ExperienceProgression.RegisterKillXp(playerWhoHit, enemy);

            var levelDownPlayer = LevelDownPlayer.GetForPlayer(playerWhoHit);
            if (levelDownPlayer.Skills.GetCapabilityLevel(Capability.ApexPredator) <= 0) return;

            var kills = levelDownPlayer.RegisterApexPredatorKill();
            LevelDownNetworking.Instance.SetApexPredatorKillsClientRpc(
                levelDownPlayer.GetNetworkId(),
                kills
            );
            RefreshMovementSpeed(levelDownPlayer);
        }

        /// <summary>
        /// Any perk level gives 0.1 plus 0.1 per kill this round, with no cap; for example, 2 kills
        /// give 0.3.
        /// </summary>
        public static float GetMeleeCritChanceBonus(LevelDownPlayer player)
        {
            if (player.Skills.GetCapabilityLevel(Capability.ApexPredator) <= 0) return 0f;
            return 0.1f * (1 + player.ApexPredatorKillsThisRound);
        }

        public class Predator : MonoBehaviour
        {
            private float _lastMultiplier = 1f;
            private bool _initialized;

            /// <summary>
            /// Dividing by the last multiplier before applying the new one stops repeated calls
            /// from compounding. The first call has nothing to undo.
            /// </summary>
            public void ApplyMovementBonus(PlayerControllerB player, int apexLevel, int kills)
            {
                if (!_initialized)
                {
                    _initialized = true;
                }
                else if (_lastMultiplier > 0f)
                {
                    // Exactly reverse the prior application.
                    player.movementSpeed /= _lastMultiplier;
                }

                // Any level above 0 gives 0.1 plus 0.05 per kill, capped at 0.5. So 3 kills give
                // 1.25 times speed, 8 or more give 1.5, and level 0 restores 1.
                var perkBonus = apexLevel <= 0
                    ? 0f
                    : Mathf.Min(0.5f, 0.1f + Mathf.Max(0, kills) * 0.05f);
                _lastMultiplier = 1f + perkBonus;
                player.movementSpeed *= _lastMultiplier;
            }

            /// <summary>
            /// Reuses an existing component or adds one, so each player keeps a single record of
            /// its last multiplier.
            /// </summary>
            public static Predator GetForPlayer(LevelDownPlayer player)
            {
                return player.GetComponent<Predator>() ?? player.gameObject.AddComponent<Predator>();
            }
        }
    }
}
