/*
 * Handles the devour key and tracks corpse teleports. `DevourKeyPressed` runs on the local client:
 * a corpse, when the player has CannibalisticTendencies and one is found, takes precedence and
 * goes to the server to be eaten. Otherwise the held object is sent for Pica Power after local
 * checks. Separately, a postfix wraps ShipTeleporter's teleportBodyOut coroutine in an enumerator
 * that keeps a shared counter, exposed as `IsCorpseTeleportInProgress`, raised while any such
 * coroutine is running.
 */
using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Gives ability to devour the held object or a corpse
/// </summary>
[HarmonyPatch]
public static class PicaPower
{
    /// <summary>
    /// Number of wrapped body-teleport coroutines that have started and not yet finished, failed or
    /// been disposed.
    /// </summary>
    private static int _corpseTeleportCount;

    internal static bool IsCorpseTeleportInProgress => _corpseTeleportCount > 0;

    public static void DevourKeyPressed()
    {
        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        // Ignored while the level-up screen or the quick menu is open, so the key does nothing
        // during menus.
        if (player == null || UI.LevelUpScreen.IsOpen) return;
        var quickMenu = player.quickMenuManager;
        if (quickMenu != null && quickMenu.isMenuOpen) return;
        var localPlayer = LevelDownPlayer.GetForPlayer(player);

        ulong corpsePlayerId;
        if (localPlayer.Skills.GetCapabilityLevel(Capability.CannibalisticTendencies) > 0 &&
            FindTargetCorpse(player, out corpsePlayerId))
        {
            LevelDownNetworking.Instance.EatCorpseServerRpc(localPlayer.GetNetworkId(), corpsePlayerId);
            return;
        }

        if (localPlayer.Skills.GetCapabilityLevel(Capability.PicaPower) <= 0) return;

        // A held body that did not qualify as a corpse target above is refused here rather than
        // devoured.
        if (player.currentlyHeldObjectServer is RagdollGrabbableObject)
        {
            HUDManager.Instance.AddChatMessage("<color=red>Pica Power cannot devour bodies.</color>");
            return;
        }

        // These checks only gate sending the request; the server RPC receives only the player's
        // network id.
        if (localPlayer.PicaPowerUsedThisRound)
        {
            HUDManager.Instance.AddChatMessage("<color=red>You have already used Pica Power this round.</color>");
            return;
        }

        if (player.currentlyHeldObjectServer == null)
        {
            HUDManager.Instance.AddChatMessage("<color=red>No held object to devour!</color>");
            return;
        }

        LevelDownNetworking.Instance.DevourServerRpc(localPlayer.GetNetworkId());
    }

    private static bool FindTargetCorpse(PlayerControllerB player, out ulong corpsePlayerId)
    {
        corpsePlayerId = 0;

        DeadBodyInfo targetBody;
        if (player.currentlyHeldObjectServer is RagdollGrabbableObject heldBody)
        {
            // A held body is matched by finding the player whose dead body's grab object is the
            // held item.
            targetBody = LevelDownPlayer.GetAll()
                .Select(p => p.GetComponent<PlayerControllerB>().deadBody)
                .FirstOrDefault(body => body != null && body.grabBodyObject == heldBody);
        }
        else
        {
            // Casts the player's interact ray up to 3.5 units against all layers, ignoring
            // triggers, and looks for a DeadBodyInfo on the hit object or its parents.
            if (!Physics.Raycast(player.interactRay, out RaycastHit hit, 3.5f, -1, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            targetBody = hit.collider.GetComponentInParent<DeadBodyInfo>();
        }

        var corpsePlayer = targetBody != null ? targetBody.playerScript : null;
        var corpseObject = corpsePlayer != null ? corpsePlayer.GetComponent<NetworkObject>() : null;
        // The dead player's NetworkObject must be spawned, because its id is what the server RPC
        // uses to identify the corpse; on failure the id stays 0.
        if (corpseObject == null || !corpseObject.IsSpawned)
        {
            return false;
        }

        corpsePlayerId = corpseObject.NetworkObjectId;
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ShipTeleporter), nameof(ShipTeleporter.teleportBodyOut))]
    private static void TrackCorpseTeleport(ref IEnumerator __result)
    {
        if (__result != null)
        {
            // teleportBodyOut returns its coroutine, so replacing the result makes the counting
            // happen as Unity steps the wrapper.
            __result = new CorpseTeleportEnumerator(__result);
        }
    }

    private sealed class CorpseTeleportEnumerator : IEnumerator, System.IDisposable
    {
        private readonly IEnumerator _inner;
        private bool _tracking;

        public CorpseTeleportEnumerator(IEnumerator inner)
        {
            _inner = inner;
        }

        public object Current => _inner.Current;

        public bool MoveNext()
        {
            // Counting starts on the first step, not on construction, so a coroutine that is never
            // run never raises the counter.
            if (!_tracking)
            {
                _tracking = true;
                _corpseTeleportCount++;
            }

            bool more;
            try
            {
                more = _inner.MoveNext();
            }
            catch
            {
                // The counter is released if the inner coroutine throws, and the exception is then
                // rethrown unchanged.
                StopTracking();
                throw;
            }

            if (!more)
            {
                StopTracking();
            }

            return more;
        }

        public void Reset()
        {
            _inner.Reset();
        }

        public void Dispose()
        {
            StopTracking();
            (_inner as System.IDisposable)?.Dispose();
        }

        /// <summary>
        /// The `_tracking` flag ensures completion, an exception and Dispose together lower the
        /// counter at most once per start.
        /// </summary>
        private void StopTracking()
        {
            if (_tracking)
            {
                _tracking = false;
                _corpseTeleportCount--;
            }
        }
    }
}
