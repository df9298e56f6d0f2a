/*
 * Tracks which players hit each enemy and when, so that its death is credited only once. Harmony
 * prefixes on EnemyAI.HitEnemy record hits on the server in a DamageCredit component that is
 * attached to the enemy on first use. A prefix on HitEnemyOnLocalClient forwards hits made on an
 * owning client to the server through an RPC. For KillEnemy, a server-side prefix checks whether
 * the call can kill and passes the component to the postfix through Harmony's __state. The postfix
 * then credits the death and hands the killer and the component to ApexPredator and MonsterHunter.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using LevelDown.Core;
using LevelDown.Networking;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

[HarmonyPatch]
public class DamageCredit : MonoBehaviour {
    /// <summary>
    /// Most recent hit; the hitter may be null, and a null hit replaces an earlier attributed one.
    /// </summary>
    private PlayerControllerB? _lastHitter;
    private float _lastHitTime;
    /// <summary>
    /// Once set, later hits are ignored and TryCreditDeath returns false, so death rewards run once
    /// per component.
    /// </summary>
    private bool _deathCredited;

    /// <summary>
    /// Records every hit as the latest, but only hitters with MonsterHunter above zero enter
    /// PlayersWhoDamaged.
    /// </summary>
    public void TrackHit(PlayerControllerB? hitter) {
        if (_deathCredited) return;

        _lastHitter = hitter;
        _lastHitTime = Time.time;

        if (hitter != null) {
            var hitterPlayer = LevelDownPlayer.GetForPlayer(hitter);
            if (hitterPlayer.Skills.GetCapabilityLevel(Capability.MonsterHunter) > 0) {
                Track(hitterPlayer);
            }
        }
    }

    /// <summary>
    /// The first call returns true and sets the flag. Every later call returns false. A hit at 50s
    /// followed by death at 58s yields the last hitter; death at 61s yields null.
    /// </summary>
    public bool TryCreditDeath(out PlayerControllerB? killer) {
        killer = null;
        if (_deathCredited) return false;

        _deathCredited = true;
        if (Time.time - _lastHitTime <= 10f) {
            killer = _lastHitter;
        }
        return true;
    }

    /// <summary>
    /// Network id mapped to the Time.time of that player's latest hit; entries are never removed in
    /// this class.
    /// </summary>
    public Dictionary<ulong, float> PlayersWhoDamaged = new Dictionary<ulong, float>();

    public void Track(LevelDownPlayer player) {
        PlayersWhoDamaged[player.GetNetworkId()] = Time.time;
    }

    /// <summary>
    /// The window is inclusive: a hit at 20s still counts at 30s with the default of 10.
    /// </summary>
    public bool WasDamagedBy(ulong playerId, float withinSeconds = 10f) {
        if (PlayersWhoDamaged.TryGetValue(playerId, out float lastTime)) {
            return Time.time - lastTime <= withinSeconds;
        }
        return false;
    }

    public LevelDownPlayer[] GetAllDamagers(float withinSeconds = 10f) {
        var result = new List<LevelDownPlayer>();
        foreach (var kvp in PlayersWhoDamaged) {
            if (Time.time - kvp.Value <= withinSeconds) {
                // Ids whose player lookup returns null are skipped rather than returned.
                var player = LevelDownPlayer.GetForNetworkId(kvp.Key);
                if (player != null) {
                    result.Add(player);
                }
            }
        }
        return result.ToArray();
    }

    public static DamageCredit GetForEnemy(EnemyAI enemy) {
        // Reuses the existing component or attaches one, so every patch works on the same
        // per-enemy state.
        return enemy.GetComponent<DamageCredit>() ?? enemy.gameObject.AddComponent<DamageCredit>();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
    public static void TrackDamage(EnemyAI __instance, int force, PlayerControllerB? playerWhoHit) {
        // Only server-side hits with positive force on a living enemy are recorded.
        if (NetworkManager.Singleton != null
            && NetworkManager.Singleton.IsServer
            && !__instance.isEnemyDead
            && force > 0) {
            GetForEnemy(__instance).TrackHit(playerWhoHit);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAI), "HitEnemyOnLocalClient")]
    private static void SendHitterBeforeLocalDeath(EnemyAI __instance, int force, PlayerControllerB? playerWhoHit) {
        // Runs only on a non-server client that owns both the enemy and the hitting player,
        // sending both network ids to the server.
        if (force <= 0 || __instance.isEnemyDead || playerWhoHit == null
            || !playerWhoHit.IsOwner || !__instance.IsOwner || __instance.IsServer) {
            return;
        }

        LevelDownNetworking.Instance.TrackEnemyHitterServerRpc(
            __instance.NetworkObjectId,
            playerWhoHit.NetworkObjectId
        );
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
    private static void CaptureDeath(EnemyAI __instance, bool destroy, out DamageCredit? __state) {
        // Checking isEnemyDead before the original runs tells an already-dead enemy apart from one
        // this call kills. A null state makes the postfix do nothing.
        __state = NetworkManager.Singleton == null
            || !NetworkManager.Singleton.IsServer
            || __instance.isEnemyDead
            || !__instance.enemyType.canDie
            || (destroy && !__instance.enemyType.canBeDestroyed)
            ? null
            : GetForEnemy(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
    private static void CreditDeath(EnemyAI __instance, bool destroy, DamageCredit? __state) {
        // Credits only if the enemy is now dead or destroy was requested, and only on
        // TryCreditDeath's first success.
        if (__state == null || !(__instance.isEnemyDead || destroy)
            || !__state.TryCreditDeath(out var killer)) {
            return;
        }

        ApexPredator.RegisterKillingBlow(__instance, killer);
        MonsterHunter.AddLoot(__instance, __state);
    }
}
