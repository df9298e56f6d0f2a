/*
 * Awards per-round experience on the server when the leveling mode is XP. Kill XP accumulates as
 * enemies die. Each frame, the first player seen carrying a scrap item inside the ship or elevator
 * is recorded as that item's carrier, and a prefix on ReviveDeadPlayers snapshots who is alive.
 * CompleteRound then pays kill, survival and scrap XP in that order, marks experience ready to
 * spend, and sends each owner a summary. All state is static and keyed by network ids: BeginRound
 * clears the per-round tallies, while ResetSession also forgets which items were already credited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using LevelDown.Core;
using LevelDown.Networking;
using dev.evdefen.LevelDown.Perks;

namespace dev.evdefen.LevelDown.Patches;

[HarmonyPatch]
public static class ExperienceProgression
{
    /// <summary>
    /// Item network id mapped to the network id of the first player recorded carrying it inside the
    /// ship or elevator.
    /// </summary>
    private static readonly Dictionary<ulong, ulong> ScrapCarrierByItem = new Dictionary<ulong, ulong>();
    /// <summary>
    /// Items already paid for; cleared only by ResetSession, so an item earns scrap XP once per
    /// session.
    /// </summary>
    private static readonly HashSet<ulong> CreditedScrapItems = new HashSet<ulong>();
    private static readonly Dictionary<ulong, int> RoundKillXp = new Dictionary<ulong, int>();
    private static readonly Dictionary<ulong, int> RoundScrapXp = new Dictionary<ulong, int>();
    private static readonly Dictionary<ulong, int> RoundSurvivalXp = new Dictionary<ulong, int>();
    /// <summary>
    /// Players alive and controlled at the pre-revival snapshot, minus any who disconnected since.
    /// </summary>
    private static readonly HashSet<ulong> RoundSurvivors = new HashSet<ulong>();
    private static bool _survivalCaptured;
    private static bool _roundStarted;

    /// <summary>Level cost grows linearly with the level and saturates to int.MaxValue.</summary>
    public static int GetLevelCost(int level)
    {
        var cfg = LevelDownNetworking.Instance;
        // Computed in long and capped at int.MaxValue. For example, with a base of 100 and an
        // increment of 50, level 3 costs 100 + 150 = 250.
        return (int)Math.Min(int.MaxValue, cfg.experienceBaseLevelCost + ((long)cfg.experienceLevelCostIncrement * level));
    }

    public static void RegisterKillXp(PlayerControllerB killer, EnemyAI enemy)
    {
        if (!IsExperienceServer() || killer == null || enemy == null) return;
        var player = LevelDownPlayer.GetForPlayer(killer);
        // Prefers the enemyHP on the enemy type's prefab, falling back to this instance's enemyHP
        // when any link in the chain is missing.
        int maxHp = enemy.enemyType?.enemyPrefab?.GetComponent<EnemyAI>()?.enemyHP ?? enemy.enemyHP;
        // Negative HP counts as zero, and the product is computed in long and capped. For example,
        // 3 HP at 25 XP per HP gives 75.
        int xp = (int)Math.Min(int.MaxValue, (long)Math.Max(0, maxHp) * LevelDownNetworking.Instance.experienceKillXpPerStartingHp);
        ulong id = player.GetNetworkId();
        // Kill XP is only tallied here; CompleteRound awards it.
        RoundKillXp[id] = RoundKillXp.GetValueOrDefault(id) + xp;
    }

    private static bool IsExperienceServer()
    {
        return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && LevelDownNetworking.Instance.levelingMode == LevelingMode.Xp;
    }

    private static void AddExperience(LevelDownPlayer player, int amount, Dictionary<ulong, int> category)
    {
        if (amount <= 0) return;
        ulong playerId = player.GetNetworkId();
        // Checked arithmetic throws OverflowException rather than wrapping, and the ready-to-spend
        // flag is kept unchanged.
        player.SetExperience(checked(player.Experience + amount), player.ExperienceReadyToSpend);
        if (category != null) category[playerId] = category.GetValueOrDefault(playerId) + amount;
        player.Save();
        LevelDownNetworking.Instance.UpdateExperienceClientRpc(playerId, player.Experience, player.ExperienceReadyToSpend);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    private static void TrackBroughtScrap(PlayerControllerB __instance)
    {
        // Only players inside the elevator or ship room are scanned, every frame on the server.
        if (!IsExperienceServer() || __instance == null || (!__instance.isInElevator && !__instance.isInHangarShipRoom)) return;
        ulong playerId = __instance.GetComponent<NetworkObject>().NetworkObjectId;
        foreach (var item in __instance.ItemSlots)
        {
            if (item == null || item.scrapValue <= 0 || item.NetworkObject == null || !item.NetworkObject.IsSpawned) continue;
            ulong itemId = item.NetworkObject.NetworkObjectId;
            // TryAdd keeps the first carrier, so later handlers of the same item do not take the
            // credit.
            if (!CreditedScrapItems.Contains(itemId)) ScrapCarrierByItem.TryAdd(itemId, playerId);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(StartOfRound), "StartGame")]
    private static void BeginRound(StartOfRound __instance)
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        _roundStarted = true;
        ScrapCarrierByItem.Clear();
        // CreditedScrapItems is left alone so items paid in earlier rounds stay excluded.
        RoundKillXp.Clear(); RoundScrapXp.Clear(); RoundSurvivalXp.Clear(); RoundSurvivors.Clear(); _survivalCaptured = false;
        foreach (var player in LevelDownPlayer.GetAll())
        {
            player.Save();
            LevelDownNetworking.Instance.UpdateExperienceClientRpc(player.GetNetworkId(), player.Experience, player.ExperienceReadyToSpend);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
    private static void CaptureSurvival()
    {
        // Takes the snapshot at most once per started round, before dead players are revived.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer || !_roundStarted || _survivalCaptured) return;
        _survivalCaptured = true;
        foreach (var player in LevelDownPlayer.GetAll())
        {
            var controller = player.GetComponent<PlayerControllerB>();
            if (controller.isPlayerControlled && !controller.isPlayerDead) RoundSurvivors.Add(player.GetNetworkId());
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(StartOfRound), "OnClientDisconnect")]
    private static void ForgetDepartingPlayer(ulong clientId)
    {
        // Has no server or mode check; removes the departing player from survivors and from the
        // landing tracker.
        foreach (var player in LevelDownPlayer.GetAll())
        {
            if (player.GetComponent<PlayerControllerB>().actualClientId != clientId) continue;
            RoundSurvivors.Remove(player.GetNetworkId());
            SuperheroLandingNetworkBehaviour.Instance?.ForgetPlayer(player.GetNetworkId());
        }
    }

    public static void ResetSession()
    {
        _roundStarted = false;
        _survivalCaptured = false;
        RoundSurvivors.Clear();
        ScrapCarrierByItem.Clear();
        CreditedScrapItems.Clear();
        RoundKillXp.Clear(); RoundScrapXp.Clear(); RoundSurvivalXp.Clear();
    }

    public static void CompleteRound()
    {
        if (!IsExperienceServer() || !_roundStarted) return;
        // Clearing the flag first makes a second call in the same round return immediately, so
        // nothing is paid twice.
        _roundStarted = false;
        var cfg = LevelDownNetworking.Instance;
        foreach (var player in LevelDownPlayer.GetAll())
        {
            ulong playerId = player.GetNetworkId();
            // A null category is passed because the kill amount is already recorded in
            // RoundKillXp.
            AddExperience(player, RoundKillXp.GetValueOrDefault(playerId), null);
            if (RoundSurvivors.Contains(playerId)) AddExperience(player, cfg.experienceSurvivalXp, RoundSurvivalXp);
        }
        if (!_survivalCaptured) Plugin.Logger.LogWarning("Round ended without a pre-revival survival snapshot; no survival XP awarded.");
        var groundedItems = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(item => item.NetworkObject != null && item.NetworkObject.IsSpawned)
            .ToDictionary(item => item.NetworkObject.NetworkObjectId);
        foreach (var carried in ScrapCarrierByItem)
        {
            // Pays only for spawned items still in the ship room or elevator at round end, with
            // positive value, that have not been credited before.
            if (CreditedScrapItems.Contains(carried.Key) || !groundedItems.TryGetValue(carried.Key, out var item) || (!item.isInShipRoom && !item.isInElevator) || item.scrapValue <= 0) continue;
            // Integer division: an item worth 45 with 10 credits per XP gives 4 XP, and items
            // worth less than the divisor give nothing and are not marked credited.
            int xp = item.scrapValue / cfg.experienceCreditsPerXp;
            var player = LevelDownPlayer.GetForNetworkId(carried.Value);
            if (player == null || xp <= 0) continue;
            CreditedScrapItems.Add(carried.Key);
            AddExperience(player, xp, RoundScrapXp);
        }
        foreach (var player in LevelDownPlayer.GetAll())
        {
            var controller = player.GetComponent<PlayerControllerB>();
            // Skips players who are neither controlled nor dead; everyone else becomes ready to
            // spend and receives a summary.
            if (!controller.isPlayerControlled && !controller.isPlayerDead) continue;
            player.SetExperience(player.Experience, true);
            player.Save();
            ulong playerId = player.GetNetworkId();
            cfg.UpdateExperienceClientRpc(playerId, player.Experience, true);
            int killXp = RoundKillXp.GetValueOrDefault(playerId), scrap = RoundScrapXp.GetValueOrDefault(playerId), survival = RoundSurvivalXp.GetValueOrDefault(playerId);
            // The summary goes only to the client that owns this player object.
            cfg.ShowExperienceSummaryClientRpc(player.Experience, killXp, scrap, survival, TargetOwner(player));
        }
    }

    private static ClientRpcParams TargetOwner(LevelDownPlayer player)
    {
        // Targets the player object's owner client through ClientRpcParams.
        return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new[] { player.GetComponent<NetworkObject>().OwnerClientId } } };
    }
}
