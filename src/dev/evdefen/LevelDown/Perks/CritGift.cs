/*
 * Lets gift boxes drop extra copies of their contents. A prefix on OpenGiftBoxServerRpc only acts
 * during the server's execution of the RPC. It rolls against the opener's CritChance and CritGift
 * levels, spawns that many duplicates of the present's item next to the box, and broadcasts a
 * particle RPC when any extras were made.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Adds a chance to gain extra items from opening gift boxes
/// </summary>
[HarmonyPatch]
public static class CritGift
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GiftBoxItem), nameof(GiftBoxItem.OpenGiftBoxServerRpc))]
    public static void OpenGiftBoxExtras(ref GiftBoxItem __instance)
    {
        // Netcode RPC methods also run on the sending side. This guard makes the duplication
        // happen only once, on the server.
        if (CheckForServerRpcStage(__instance)) return;

        // Falls back to the previous holder because the box may already have left the player's
        // hands.
        PlayerControllerB player = __instance.playerHeldBy ?? __instance.previousPlayerHeldBy;
        if (player is null) return;
        int extras = CheckExtras(player);
        for (int i = 0; i < extras; i++)
        {
            OpenGiftBoxExtra(ref __instance);
        }
        if (extras > 0 && __instance.objectInPresent is not null)
        {
            LevelDownNetworking.Instance.PlayCritGiftClientRpc(__instance.transform.position + Vector3.up * 0.25f);
        }
    }

    public static bool CheckForServerRpcStage(NetworkBehaviour obj)
    {
        // Reads the private Netcode execution-stage field by reflection on every call. It returns
        // true (skip) unless the stage is Server and this instance is the server or host.
        int exec = (int)AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage").GetValue(obj);
        int server = (int)NetworkBehaviour.__RpcExecStage.Server;
        var manager = NetworkManager.Singleton;
        bool isServer = manager.IsServer || manager.IsHost;
        return exec != server || !isServer;
    }

    public static void OpenGiftBoxExtra(ref GiftBoxItem giftBox)
    {
        if (giftBox.objectInPresent is null) return;
        // Duplicates are credited to `previousPlayerHeldBy` and keep the present's own scrap
        // value. Each one gets an independent random offset.
        ItemSpawning.SpawnItem(giftBox.objectInPresent, giftBox.transform.position + ItemSpawning.GetRandomOffset(), giftBox.previousPlayerHeldBy,
            giftBox.objectInPresentValue);
    }

    public static int CheckExtras(PlayerControllerB player)
    {
        var levelDownPlayer = LevelDownPlayer.GetForPlayer(player);
        var chanceLevel = levelDownPlayer.Skills.GetCapabilityLevel(Capability.CritChance);
        var giftLevel = levelDownPlayer.Skills.GetCapabilityLevel(Capability.CritGift);
        if (giftLevel <= 0) return 0;

        // 10% per CritChance level. A success yields one extra item per CritGift level, for
        // example 2 extras at level 2; a failure yields none.
        float crit = 0.1f * chanceLevel;
        bool gift = Random.value < crit;
        if (gift)
        {
            return giftLevel;
        }

        return 0;
    }
}
