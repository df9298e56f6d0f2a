/*
 * Runs the server-authoritative side of a BigArms carry-and-throw perk: one player carries
 * another, the carried player can struggle free, and a carrier can throw held items or the carried
 * player at a charge-scaled speed. The static maps pair each carried player's network object id
 * with its carrier's. The server fills them in GrabPlayerServerRpc and ReleasePlayer, then mirrors
 * each change to clients, so every client can answer IsGrabbedPlayer and IsHoldingPlayer. The
 * carried player's owning client calls FollowGrabber to pin itself in front of the carrier, and
 * the server's Update drops pairs that stop being valid. Item throws release the item on its
 * owner, drop it on all clients, then hand flight and landing to BigArmsThrownItem, and impact
 * damage is applied on the owning client of the target or attacker.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using LevelDown.Core;
using LevelDown.Networking;
using dev.evdefen.LevelDown.Patches;
using dev.evdefen.LevelDown.Utilities;
using System;
using Unity.Collections;
using Attribute = LevelDown.Core.Attribute;

namespace dev.evdefen.LevelDown.Perks
{
    /// <summary>
    /// Server-owned player-to-player perk interactions.
    /// </summary>
    public class BigArmsNetworkBehaviour : NetworkBehaviour
    {
        /// <summary>
        /// Keyed by the carried player's network object id; the value is the carrier's id. A player
        /// can carry at most one other, because GrabPlayerServerRpc rejects a grabber who already
        /// appears here as a key or a value.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> GrabbedPlayers = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Server-side press counters, one per carried player. Created on grab and removed on
        /// release; clients never fill this map.
        /// </summary>
        private static readonly Dictionary<ulong, StruggleState> StruggleStates = new Dictionary<ulong, StruggleState>();
        /// <summary>
        /// Filled only on the carried player's owning client, by FollowGrabber. Holds the
        /// input-disable flags from before the first pinned frame, so a release restores them
        /// rather than forcing them to false.
        /// </summary>
        private static readonly Dictionary<ulong, (bool Move, bool Interact)> OriginalControls = new Dictionary<ulong, (bool, bool)>();
        /// <summary>
        /// Points at the most recently spawned instance and is cleared only by that same instance's
        /// despawn.
        /// </summary>
        private static BigArmsNetworkBehaviour _instance;
        /// <summary>
        /// Server only: the Time.time at which Update next revalidates pairs.
        /// </summary>
        private float _nextValidationTime;
        public static BigArmsNetworkBehaviour Instance => _instance;

        /// <summary>
        /// PressCount is the length of the current struggle streak. LastPressTime lets the next
        /// press decide whether the streak has lapsed.
        /// </summary>
        private sealed class StruggleState
        {
            public int PressCount;
            public float LastPressTime;
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _instance = this;
        }

        public override void OnNetworkDespawn()
        {
            // Despawning an older instance must not null out a newer one.
            if (_instance == this)
            {
                _instance = null;
            }

            // Carries end with the session, so a later session's players start free.
            GrabbedPlayers.Clear();
            StruggleStates.Clear();
            OriginalControls.Clear();

            base.OnNetworkDespawn();
        }

        /// <summary>
        /// Linear scan over the carrier values, so the cost grows with the number of carried
        /// players.
        /// </summary>
        public static bool IsHoldingPlayer(ulong grabberId)
        {
            foreach (ulong holder in GrabbedPlayers.Values)
            {
                if (holder == grabberId)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsGrabbedPlayer(ulong targetId) => GrabbedPlayers.ContainsKey(targetId);

        /// <summary>
        /// Does anything only on the carried player's own client, and only while the local mirror
        /// lists that player as grabbed. Each call moves the player back to the carrier and clears
        /// its motion.
        /// </summary>
        public static void FollowGrabber(PlayerControllerB target)
        {
            if (target == null || !target.IsOwner)
            {
                return;
            }

            ulong targetId = target.GetComponent<NetworkObject>().NetworkObjectId;
            if (!GrabbedPlayers.TryGetValue(targetId, out ulong grabberId))
            {
                return;
            }

            PlayerControllerB grabber = LevelDownPlayer.GetForNetworkId(grabberId)?.GetComponent<PlayerControllerB>();
            if (grabber == null)
            {
                return;
            }

            // Only the first call saves the flags; later calls would read the true values forced
            // just below.
            if (!OriginalControls.ContainsKey(targetId))
            {
                OriginalControls[targetId] = (target.disableMoveInput, target.disableInteract);
            }

            target.disableMoveInput = true;
            target.disableInteract = true;
            // Places the player 0.9 units along the carrier's facing and 0.65 units up. The fields
            // zeroed after this keep momentum and fall state from carrying over between calls.
            target.transform.position = grabber.transform.position + grabber.transform.forward * 0.9f + Vector3.up * 0.65f;
            target.externalForces = Vector3.zero;
            target.externalForceAutoFade = Vector3.zero;
            target.velocityLastFrame = Vector3.zero;
            target.averageVelocity = 0f;
            target.fallValue = 0f;
            target.fallValueUncapped = 0f;
            target.isFallingFromJump = false;
            target.isFallingNoJump = false;
        }

        private void Update()
        {
            // Server only, and throttled to one pass every 0.2 seconds.
            if (!IsServer || Time.time < _nextValidationTime)
            {
                return;
            }

            _nextValidationTime = Time.time + 0.2f;
            // Copies the keys because ReleasePlayer removes entries while this loop runs.
            List<ulong> targetIds = new List<ulong>(GrabbedPlayers.Keys);
            foreach (ulong targetId in targetIds)
            {
                if (!GrabbedPlayers.TryGetValue(targetId, out ulong grabberId))
                {
                    continue;
                }

                PlayerControllerB target = LevelDownPlayer.GetForNetworkId(targetId)?.GetComponent<PlayerControllerB>();
                PlayerControllerB grabber = LevelDownPlayer.GetForNetworkId(grabberId)?.GetComponent<PlayerControllerB>();
                // A pair is dropped with no throw velocity if either side is missing, dead,
                // teleporting, in the elevator or ship room, or the round is in its ship phase.
                if (!CanRemainGrabbed(target) || !CanRemainGrabbed(grabber))
                {
                    ReleasePlayer(targetId, Vector3.zero);
                }
            }
        }

        /// <summary>
        /// Both the grab request and each revalidation pass require this for both players.
        /// </summary>
        private static bool CanRemainGrabbed(PlayerControllerB player)
        {
            return player != null
                && !player.isPlayerDead
                && !PlayerTeleportState.IsTeleporting(player)
                && !player.isInElevator
                && !player.isInHangarShipRoom
                && StartOfRound.Instance != null
                && !StartOfRound.Instance.inShipPhase;
        }

        /// <summary>
        /// Looser than CanRemainGrabbed, so items can still be thrown in the elevator, in the ship
        /// room or during the ship phase.
        /// </summary>
        private static bool CanThrowItem(PlayerControllerB player)
        {
            return player != null && !player.isPlayerDead && !PlayerTeleportState.IsTeleporting(player);
        }

        /// <summary>
        /// Any client may call this; the sender is instead checked against the owner of the
        /// grabber's network object.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void GrabPlayerServerRpc(ulong grabberId, ulong targetId, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB grabber = LevelDownPlayer.GetForNetworkId(grabberId)?.GetComponent<PlayerControllerB>();
            PlayerControllerB target = LevelDownPlayer.GetForNetworkId(targetId)?.GetComponent<PlayerControllerB>();
            LevelDownPlayer progress = grabber != null ? LevelDownPlayer.GetForPlayer(grabber) : null;
            // Rejects self-grabs, senders who don't own the grabber, grabbers without BigArms or
            // with full hands, targets over 3.5 units away, and any chain in which either player
            // is already carrying or carried.
            if (grabber == null
                || target == null
                || grabber == target
                || grabber.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId
                || progress == null
                || progress.Skills.GetCapabilityLevel(Capability.BigArms) <= 0
                || !CanRemainGrabbed(grabber)
                || !CanRemainGrabbed(target)
                || grabber.currentlyHeldObjectServer != null
                || Vector3.Distance(grabber.transform.position, target.transform.position) > 3.5f
                || GrabbedPlayers.ContainsKey(targetId)
                || IsHoldingPlayer(targetId)
                || GrabbedPlayers.ContainsKey(grabberId)
                || IsHoldingPlayer(grabberId))
            {
                return;
            }

            // Written before the client RPC; on a host, the RPC then rewrites the same entry.
            GrabbedPlayers[targetId] = grabberId;
            StruggleStates[targetId] = new StruggleState();
            GrabPlayerClientRpc(grabberId, targetId);
        }

        [ClientRpc]
        private void GrabPlayerClientRpc(ulong grabberId, ulong targetId)
        {
            // The mirror that FollowGrabber and IsGrabbedPlayer read on every client. Struggle
            // state is not mirrored.
            GrabbedPlayers[targetId] = grabberId;
        }

        [ServerRpc(RequireOwnership = false)]
        public void StruggleServerRpc(ulong targetId, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB target = LevelDownPlayer.GetForNetworkId(targetId)?.GetComponent<PlayerControllerB>();
            // Only the carried player's own client can struggle, and only while the pair still
            // exists.
            if (target == null
                || target.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId
                || !GrabbedPlayers.ContainsKey(targetId))
            {
                return;
            }

            // Recreates the counter if none exists for a live pair.
            if (!StruggleStates.TryGetValue(targetId, out StruggleState state))
            {
                state = new StruggleState();
                StruggleStates[targetId] = state;
            }

            // A streak lapses when the gap since the last press exceeds the window. With a 1
            // second window and presses at 0.0, 0.5 and 1.8, the third press resets the count to 0
            // and then brings it to 1.
            if (Time.time - state.LastPressTime > Plugin.BigArmsStruggleWindow.Value)
            {
                state.PressCount = 0;
            }

            state.PressCount++;
            state.LastPressTime = Time.time;
            // With 5 required presses, the player is freed on the fifth press in a row, each
            // within the window of the one before it.
            if (state.PressCount >= Plugin.BigArmsStrugglePresses.Value)
            {
                ReleasePlayer(targetId, Vector3.zero);
            }
        }

        /// <summary>
        /// The caller must own playerId. The player is freed from both sides: from whoever carries
        /// them and from whoever they carry.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void ReleaseForTeleportServerRpc(ulong playerId, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB player = LevelDownPlayer.GetForNetworkId(playerId)?.GetComponent<PlayerControllerB>();
            if (player == null || player.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId)
            {
                return;
            }

            ReleaseAssociatedPlayers(playerId);
        }

        /// <summary>
        /// First frees playerId if it is being carried, then every player it carries. Targets are
        /// collected first because ReleasePlayer edits the dictionary.
        /// </summary>
        public void ReleaseAssociatedPlayers(ulong playerId)
        {
            if (GrabbedPlayers.ContainsKey(playerId))
            {
                ReleasePlayer(playerId, Vector3.zero);
            }

            List<ulong> targetIds = new List<ulong>();
            foreach (KeyValuePair<ulong, ulong> pair in GrabbedPlayers)
            {
                if (pair.Value == playerId)
                {
                    targetIds.Add(pair.Key);
                }
            }

            foreach (ulong targetId in targetIds)
            {
                ReleasePlayer(targetId, Vector3.zero);
            }
        }

        [ServerRpc(RequireOwnership = false)]
        public void ThrowItemServerRpc(ulong playerId, float charge, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB player = LevelDownPlayer.GetForNetworkId(playerId)?.GetComponent<PlayerControllerB>();
            LevelDownPlayer progress = player != null ? LevelDownPlayer.GetForPlayer(player) : null;
            if (player == null
                || player.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId
                || player.isPlayerDead
                || progress == null
                || progress.Skills.GetCapabilityLevel(Capability.BigArms) <= 0
                || player.currentlyHeldObjectServer == null
                || !CanThrowItem(player))
            {
                return;
            }

            // The charge comes from the client, so it is clamped into the range 0 to the
            // configured maximum.
            charge = Mathf.Clamp(charge, 0f, Plugin.BigArmsMaxCharge.Value);
            GrabbableObject item = player.currentlyHeldObjectServer;
            if (item.NetworkObject == null || !item.NetworkObject.IsSpawned)
            {
                return;
            }

            int strengthLevel = progress.Skills.GetAttributeLevel(Attribute.Strength);
            float chargeFactor = GetChargeFactor(charge);
            // Weight is floored at 0.5. For example, with base speed 10, 1 per strength level,
            // strength 2, full charge and weight 4, speed is (10 + 2) × 1 / 2 = 6, plus 0.72
            // upward.
            float weight = Mathf.Max(0.5f, item.itemProperties.weight);
            float throwSpeed = (Plugin.BigArmsBaseThrowSpeed.Value + strengthLevel * Plugin.BigArmsStrengthSpeed.Value) * chargeFactor / Mathf.Sqrt(weight);
            Vector3 aim = player.gameplayCamera.transform.forward;
            Vector3 velocity = aim.normalized * throwSpeed + Vector3.up * (throwSpeed * 0.12f);
            int targetFloorRotation = Mathf.RoundToInt(player.transform.eulerAngles.y);
            bool inElevator = player.isInElevator;
            bool inShipRoom = player.isInHangarShipRoom;
            // The floor position is expressed in the local space of the parent the item lands
            // under: the elevator transform in the elevator, otherwise the props container.
            Transform dropParent = inElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer;
            Vector3 targetFloorPosition = dropParent.InverseTransformPoint(item.GetItemFloorPosition(item.transform.position));

            // The owning client removes the item from its own inventory first, all clients then
            // run the game's throw RPC, and only then does the flight start.
            ReleaseItemOwnerClientRpc(playerId, item.NetworkObject, inElevator, inShipRoom, targetFloorPosition, targetFloorRotation, TargetOwner(playerId));
            player.ThrowObjectClientRpc(inElevator, inShipRoom, targetFloorPosition, item.NetworkObject, targetFloorRotation);

            // Flight starts 0.8 units along the aim and 1 unit up. The spin is a random vector of
            // magnitude up to 230. Server time lets each client place the item along the same
            // trajectory.
            Vector3 fireOrigin = player.transform.position + aim.normalized * 0.8f + Vector3.up;
            LaunchItemClientRpc(
                item.NetworkObject,
                playerId,
                fireOrigin,
                velocity,
                item.transform.rotation,
                UnityEngine.Random.insideUnitSphere * 230f,
                NetworkManager.ServerTime.Time);

            // Stamina cost uses the floored item weight and goes only to the thrower's client.
            float staminaCost = GetStaminaCost(charge, weight);
            ApplyStaminaCostClientRpc(staminaCost, TargetOwner(playerId));
            PlayThrowClientRpc(fireOrigin);
        }

        [ClientRpc]
        private void ReleaseItemOwnerClientRpc(ulong playerId, NetworkObjectReference reference, bool inElevator, bool inShipRoom, Vector3 floorPosition, int floorRotation, ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB player = LevelDownPlayer.GetForNetworkId(playerId)?.GetComponent<PlayerControllerB>();
            // Sent only to the owner, but ownership is checked again here and a mismatch is logged
            // as an error.
            if (player == null || !player.IsOwner || !reference.TryGet(out NetworkObject networkObject))
            {
                Plugin.Logger.LogError($"Cannot release thrown item {reference.NetworkObjectId} for owner {playerId}.");
                return;
            }

            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            if (item == null)
            {
                Plugin.Logger.LogError($"Cannot release non-grabbable thrown object {reference.NetworkObjectId}.");
                return;
            }

            player.SetSpecialGrabAnimationBool(false, item);
            player.playerBodyAnimator.SetBool("cancelHolding", true);
            player.playerBodyAnimator.SetTrigger("Throw");
            // For the special slot the hidden icon is itemOnlySlotIcon, read by reflection. Any
            // other slot indexes itemSlotIcons.
            if (player.currentItemSlot == LevelDownNetworking.ItemOnlyInventorySlot)
            {
                Image specialSlotIcon = AccessTools.Field(typeof(HUDManager), "itemOnlySlotIcon")?.GetValue(HUDManager.Instance) as Image;
                if (specialSlotIcon != null) specialSlotIcon.enabled = false;
            }
            else HUDManager.Instance.itemSlotIcons[player.currentItemSlot].enabled = false;
            HUDManager.Instance.holdingTwoHandedItem.enabled = false;
            // Uses the server-computed floor position and rotation so the owner drops the item at
            // the same spot as everyone else.
            player.SetObjectAsNoLongerHeld(inElevator, inShipRoom, floorPosition, item, floorRotation);
            item.DiscardItemOnClient();
        }

        [ClientRpc]
        private void LaunchItemClientRpc(
            NetworkObjectReference reference,
            ulong throwerId,
            Vector3 position,
            Vector3 velocity,
            Quaternion rotation,
            Vector3 spin,
            double startedAt)
        {
            if (!reference.TryGet(out NetworkObject networkObject))
            {
                Plugin.Logger.LogWarning($"Cannot start thrown-item trajectory: object {reference.NetworkObjectId} is missing.");
                return;
            }

            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            if (item == null)
            {
                Plugin.Logger.LogError($"Cannot throw non-grabbable object {reference.NetworkObjectId}.");
                return;
            }

            // Reuses a flight component already on the item or adds one. FinishItemThrowClientRpc
            // does the same.
            BigArmsThrownItem flight = item.GetComponent<BigArmsThrownItem>()
                ?? item.gameObject.AddComponent<BigArmsThrownItem>();
            flight.Initialize(item, throwerId, position, velocity, rotation, spin, startedAt);
        }

        /// <summary>
        /// Computes the floor position once, here, so every client receives the same landing spot.
        /// </summary>
        internal void FinishItemThrow(GrabbableObject item, Vector3 position, Quaternion rotation)
        {
            FinishItemThrowClientRpc(
                item.NetworkObject,
                position,
                rotation,
                item.GetItemFloorPosition(position));
        }

        [ClientRpc]
        private void FinishItemThrowClientRpc(
            NetworkObjectReference reference,
            Vector3 position,
            Quaternion rotation,
            Vector3 floorPosition)
        {
            if (!reference.TryGet(out NetworkObject networkObject))
            {
                // Logged at debug level because the item may despawn before it lands.
                Plugin.Logger.LogDebug($"Thrown item {reference.NetworkObjectId} despawned before its landing update.");
                return;
            }

            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            if (item == null)
            {
                Plugin.Logger.LogError($"Cannot finish trajectory for non-grabbable object {reference.NetworkObjectId}.");
                return;
            }

            BigArmsThrownItem flight = item.GetComponent<BigArmsThrownItem>()
                ?? item.gameObject.AddComponent<BigArmsThrownItem>();
            flight.Finish(item, position, rotation, floorPosition);
        }

        [ServerRpc(RequireOwnership = false)]
        public void ThrowPlayerServerRpc(ulong grabberId, float charge, ServerRpcParams rpcParams = default)
        {
            PlayerControllerB grabber = LevelDownPlayer.GetForNetworkId(grabberId)?.GetComponent<PlayerControllerB>();
            LevelDownPlayer progress = grabber != null ? LevelDownPlayer.GetForPlayer(grabber) : null;
            if (grabber == null
                || grabber.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId
                || grabber.isPlayerDead
                || progress == null
                || progress.Skills.GetCapabilityLevel(Capability.BigArms) <= 0)
            {
                return;
            }

            // 0 marks "not found"; the loop takes the pair whose carrier is grabberId.
            ulong targetId = 0;
            foreach (KeyValuePair<ulong, ulong> pair in GrabbedPlayers)
            {
                if (pair.Value == grabberId)
                {
                    targetId = pair.Key;
                    break;
                }
            }

            if (targetId == 0)
            {
                return;
            }

            PlayerControllerB target = LevelDownPlayer.GetForNetworkId(targetId)?.GetComponent<PlayerControllerB>();
            // A carried player who vanished or can no longer be carried is released without being
            // thrown.
            if (target == null || !CanRemainGrabbed(target))
            {
                ReleasePlayer(targetId, Vector3.zero);
                return;
            }

            charge = Mathf.Clamp(charge, 0f, Plugin.BigArmsMaxCharge.Value);
            int strengthLevel = progress.Skills.GetAttributeLevel(Attribute.Strength);
            // Player weight is floored at 1, and the upward share is 0.65 instead of the item's
            // 0.12. For example, a speed of 6 adds 3.9 upward.
            float weight = Mathf.Max(1f, target.carryWeight);
            float throwSpeed = (Plugin.BigArmsBaseThrowSpeed.Value + strengthLevel * Plugin.BigArmsStrengthSpeed.Value) * GetChargeFactor(charge) / Mathf.Sqrt(weight);
            Vector3 aim = grabber.gameplayCamera.transform.forward;
            Vector3 velocity = aim.normalized * throwSpeed + Vector3.up * (throwSpeed * 0.65f);
            float staminaCost = GetStaminaCost(charge, weight);
            // Releases the carried player with the throw velocity, which their owning client
            // applies on release.
            ReleasePlayer(targetId, velocity);
            ApplyStaminaCostClientRpc(staminaCost, TargetOwner(grabberId));
            PlayThrowClientRpc(target.transform.position);
        }

        [ClientRpc]
        private void PlayThrowClientRpc(Vector3 position)
        {
            AbilityAudio.Play(AbilityCue.Throw, position);
            Particles.PlayThrow(position);
        }

        /// <summary>
        /// Maps charge linearly from a factor of 0.25 at zero charge to 1 at full charge. The
        /// maximum is floored at 0.05 to avoid dividing by a tiny value. For example, a max of 2
        /// and a charge of 1 give a ratio of 0.5 and a factor of 0.625.
        /// </summary>
        private static float GetChargeFactor(float charge)
        {
            float max = Mathf.Max(0.05f, Plugin.BigArmsMaxCharge.Value);
            return Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(charge / max));
        }

        /// <summary>
        /// For example, charge 1, 0.2 stamina per charge-second and weight 4 give 1 × 0.2 × 2 =
        /// 0.4. The result is capped at 1, and weights below 1 cost as if they were 1.
        /// </summary>
        private static float GetStaminaCost(float charge, float weight)
        {
            return Mathf.Clamp(charge * Plugin.BigArmsStaminaPerChargeSecond.Value * Mathf.Sqrt(Mathf.Max(1f, weight)), 0f, 1f);
        }

        /// <summary>
        /// Targets only the client that owns the given player's network object.
        /// </summary>
        private static ClientRpcParams TargetOwner(ulong playerId)
        {
            NetworkObject target = LevelDownPlayer.GetForNetworkId(playerId).GetComponent<NetworkObject>();
            return new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { target.OwnerClientId } }
            };
        }

        [ClientRpc]
        private void ApplyStaminaCostClientRpc(float cost, ClientRpcParams clientRpcParams = default)
        {
            // Acts on the local player, so it depends on TargetOwner having sent the RPC to the
            // right client.
            PlayerControllerB player = StartOfRound.Instance?.localPlayerController;
            if (player != null && player.IsOwner)
            {
                player.sprintMeter = Mathf.Max(0f, player.sprintMeter - cost);
            }
        }

        /// <summary>
        /// Server only. Damage is applied on the target's owning client.
        /// </summary>
        public void ApplyPlayerImpact(PlayerControllerB target, int damage, Vector3 direction)
        {
            if (!IsServer)
            {
                throw new InvalidOperationException("Only the server can apply thrown-item impact damage.");
            }

            ApplyPlayerImpactClientRpc(target.NetworkObjectId, damage, direction, TargetOwner(target.NetworkObjectId));
        }

        public void ApplyMonsterImpact(EnemyAI enemy, PlayerControllerB attacker, int damage, Vector3 direction)
        {
            if (!IsServer)
            {
                throw new InvalidOperationException("Only the server can apply thrown-item impact damage.");
            }

            // With no attacker, the hit is applied directly on the server with no attacker
            // credited.
            if (attacker == null)
            {
                enemy.HitEnemyOnLocalClient(damage, direction);
                return;
            }

            // With an attacker, the hit runs on the attacker's client so it is attributed to that
            // player.
            ApplyMonsterImpactClientRpc(
                enemy.NetworkObjectId,
                attacker.NetworkObjectId,
                damage,
                direction,
                TargetOwner(attacker.NetworkObjectId));
        }

        [ClientRpc]
        private void ApplyMonsterImpactClientRpc(ulong enemyId, ulong attackerId, int damage, Vector3 direction, ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB attacker = LevelDownPlayer.GetForNetworkId(attackerId)?.GetComponent<PlayerControllerB>();
            if (attacker == null || !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out NetworkObject networkObject))
            {
                return;
            }

            EnemyAI enemy = networkObject.GetComponent<EnemyAI>();
            if (enemy != null && !enemy.isEnemyDead)
            {
                enemy.HitEnemyOnLocalClient(damage, direction, attacker);
            }
        }

        [ClientRpc]
        private void ApplyPlayerImpactClientRpc(ulong targetId, int damage, Vector3 direction, ClientRpcParams clientRpcParams = default)
        {
            PlayerControllerB target = LevelDownPlayer.GetForNetworkId(targetId)?.GetComponent<PlayerControllerB>();
            // Skips targets that are not owned here, are dead, cannot die right now, or are in an
            // enemy's animation.
            if (target == null || !target.IsOwner || target.isPlayerDead || !target.AllowPlayerDeath() || target.inAnimationWithEnemy != null)
            {
                return;
            }

            // Also skips a target that a CentipedeAI is clinging to.
            foreach (CentipedeAI centipede in UnityEngine.Object.FindObjectsOfType<CentipedeAI>())
            {
                if (centipede.clingingToPlayer == target)
                {
                    return;
                }
            }

            target.DamagePlayer(damage, true, true, CauseOfDeath.Bludgeoning, 0, false, direction);
        }

        /// <summary>
        /// Server-side release. Returns early if the player isn't carried, so repeated releases
        /// send no extra RPCs.
        /// </summary>
        private void ReleasePlayer(ulong targetId, Vector3 velocity)
        {
            if (!GrabbedPlayers.Remove(targetId))
            {
                return;
            }

            StruggleStates.Remove(targetId);
            ReleasePlayerClientRpc(targetId, velocity);
        }

        [ClientRpc]
        private void ReleasePlayerClientRpc(ulong targetId, Vector3 velocity)
        {
            // Every client drops its mirror entry. On non-server clients, removing the struggle
            // state does nothing.
            GrabbedPlayers.Remove(targetId);
            StruggleStates.Remove(targetId);
            PlayerControllerB target = LevelDownPlayer.GetForNetworkId(targetId)?.GetComponent<PlayerControllerB>();
            if (target == null || !target.IsOwner)
            {
                return;
            }

            // Restores the input flags only if FollowGrabber saved them on this client.
            if (OriginalControls.TryGetValue(targetId, out (bool Move, bool Interact) previous))
            {
                target.disableMoveInput = previous.Move;
                target.disableInteract = previous.Interact;
                OriginalControls.Remove(targetId);
            }

            // A non-zero velocity comes only from ThrowPlayerServerRpc. It is applied as a fading
            // external force, and the player is marked as falling without a jump.
            if (velocity.sqrMagnitude > 0f && !target.isPlayerDead)
            {
                target.externalForceAutoFade = velocity;
                target.velocityLastFrame = velocity;
                target.averageVelocity = velocity.y;
                target.isFallingFromJump = false;
                target.isFallingNoJump = true;
            }
        }
    }
}
