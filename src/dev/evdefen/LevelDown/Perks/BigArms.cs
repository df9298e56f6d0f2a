/*
 * Turns the local player's BigArms input into server RPCs on BigArmsNetworkBehaviour: charging and
 * releasing a throw, holding Interact on another player to grab them, and jumping to struggle
 * while grabbed. The static fields hold this one client's charge and grab-hold state. Only the
 * local player's LateUpdate advances the grab state. Other patches keep vanilla interact and jump
 * from running during a grab, release grabs on teleport, and move grabbed players with their
 * grabber every frame.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace dev.evdefen.LevelDown.Perks
{
    [HarmonyPatch]
    public static class BigArms
    {
        private static bool _isChargingThrow;
        private static float _throwChargeStartedAt;
        private static ulong _candidatePlayerId;
        private static float _candidateHeldAt;
        private static bool _grabRequestSent;

        public static void CancelThrowCharge()
        {
            _isChargingThrow = false;
        }

        public static void ThrowKeyPressed()
        {
            if (GetEligibleLocalPlayer() == null) return;
            _isChargingThrow = true;
            _throwChargeStartedAt = Time.time;
        }

        public static void ThrowKeyReleased()
        {
            if (!_isChargingThrow) return;

            _isChargingThrow = false;
            var player = GetEligibleLocalPlayer();
            if (player == null || BigArmsNetworkBehaviour.Instance == null) return;

            // Charge is the time since the key went down, clamped to the configured maximum. A
            // held player is thrown in preference to a held item; if the player holds neither,
            // nothing is sent.
            var chargeTime = Mathf.Clamp(Time.time - _throwChargeStartedAt, 0f, Plugin.BigArmsMaxCharge.Value);
            if (BigArmsNetworkBehaviour.IsHoldingPlayer(player.GetComponent<NetworkObject>().NetworkObjectId))
                BigArmsNetworkBehaviour.Instance.ThrowPlayerServerRpc(player.GetComponent<NetworkObject>().NetworkObjectId, chargeTime);
            else if (player.currentlyHeldObjectServer != null)
                BigArmsNetworkBehaviour.Instance.ThrowItemServerRpc(player.GetComponent<NetworkObject>().NetworkObjectId, chargeTime);
        }

        /// <summary>
        /// Returns the local player only if alive, owned, with neither the level-up screen nor the
        /// quick menu open, and with BigArms above level 0; otherwise returns null.
        /// </summary>
        private static PlayerControllerB GetEligibleLocalPlayer()
        {
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (player == null || player.isPlayerDead || !player.IsOwner || UI.LevelUpScreen.IsOpen ||
                player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) return null;
            return LevelDownPlayer.GetForPlayer(player).Skills.GetCapabilityLevel(Capability.BigArms) > 0 ? player : null;
        }

        private static PlayerControllerB FindTargetPlayer(PlayerControllerB player)
        {
            // Casts up to 3.5 units along the interact ray against all layers, ignoring triggers,
            // and accepts any other player whose collider is hit.
            if (!Physics.Raycast(player.interactRay, out RaycastHit hit, 3.5f, -1, QueryTriggerInteraction.Ignore)) return null;
            var target = hit.collider.GetComponentInParent<PlayerControllerB>();
            return target != null && target != player ? target : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        private static void UpdatePlayerGrabInput(PlayerControllerB __instance)
        {
            // This patch runs in every player's LateUpdate but returns early for everyone except
            // the local owned player.
            if (__instance != StartOfRound.Instance.localPlayerController || !__instance.IsOwner) return;

            var interact = __instance.playerActions.Movement.Interact;
            var target = interact.IsPressed() && GetEligibleLocalPlayer() != null
                ? FindTargetPlayer(__instance) : null;
            // Releasing Interact, losing eligibility or aiming away resets the hold timer and
            // allows a fresh request.
            if (target == null)
            {
                _candidatePlayerId = 0;
                _candidateHeldAt = 0f;
                _grabRequestSent = false;
                return;
            }

            var targetPlayerId = target.GetComponent<NetworkObject>().NetworkObjectId;
            // A new target restarts the timer. Staying on the same target sends exactly one grab
            // request once the configured hold time has passed; with a 1 s setting, it goes out on
            // the first frame at least 1 s after the target was first seen.
            if (_candidatePlayerId != targetPlayerId)
            {
                _candidatePlayerId = targetPlayerId;
                _candidateHeldAt = Time.time;
                _grabRequestSent = false;
            }
            else if (!_grabRequestSent && Time.time - _candidateHeldAt >= Plugin.BigArmsGrabHold.Value)
            {
                _grabRequestSent = true;
                BigArmsNetworkBehaviour.Instance?.GrabPlayerServerRpc(__instance.GetComponent<NetworkObject>().NetworkObjectId, targetPlayerId);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        private static bool AllowPlayerGrabInsteadOfVanillaInteract(PlayerControllerB __instance)
        {
            // Returns false, which skips the vanilla interaction, only when the eligible local
            // player is aiming at another player.
            return __instance != StartOfRound.Instance.localPlayerController ||
                GetEligibleLocalPlayer() == null || FindTargetPlayer(__instance) == null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        private static bool JumpToStruggle(PlayerControllerB __instance)
        {
            // Jump is blocked for every grabbed player; only the owner also sends the struggle
            // request.
            if (!BigArmsNetworkBehaviour.IsGrabbedPlayer(__instance.GetComponent<NetworkObject>().NetworkObjectId))
                return true;
            if (__instance.IsOwner)
                BigArmsNetworkBehaviour.Instance?.StruggleServerRpc(__instance.GetComponent<NetworkObject>().NetworkObjectId);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerControllerB), "TeleportPlayer")]
        private static void ReleaseForPlayerTeleport(PlayerControllerB __instance)
        {
            if (__instance == null || NetworkManager.Singleton == null || BigArmsNetworkBehaviour.Instance == null) return;
            var networkObject = __instance.GetComponent<NetworkObject>();
            if (networkObject == null) return;

            // The server releases directly for players it does not own, while the owning client,
            // host included, goes through the RPC.
            if (NetworkManager.Singleton.IsServer && !networkObject.IsOwner)
                BigArmsNetworkBehaviour.Instance.ReleaseAssociatedPlayers(networkObject.NetworkObjectId);
            else if (networkObject.IsOwner)
                BigArmsNetworkBehaviour.Instance.ReleaseForTeleportServerRpc(networkObject.NetworkObjectId);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        private static void FollowGrabber(PlayerControllerB __instance)
        {
            BigArmsNetworkBehaviour.FollowGrabber(__instance);
        }
    }
}
