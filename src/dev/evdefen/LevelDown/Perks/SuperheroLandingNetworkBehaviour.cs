/*
 * Detects hard landings on the server for players with the SuperheroLanding capability, then
 * damages nearby enemies and knocks back nearby players. Each server LateUpdate samples eligible
 * players into a per-network-id ObservedFall, tracking peak height while airborne and recording a
 * landing once a drop reaches the configured threshold. A client's ApplyLandingServerRpc only
 * stamps a request time. ObserveFall fires ApplyLanding once request and landing meet within two
 * seconds near the landing spot, and ApplyLanding fans out client RPCs for effects, hits and
 * knockback.
 */
using BepInEx;
using LevelDown.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
namespace dev.evdefen.LevelDown.Perks;

public class SuperheroLandingNetworkBehaviour : NetworkBehaviour
{
    /// <summary>
    /// The timestamps start at negative infinity, so Time.time minus them is infinite and no window
    /// is open until a real time is stored.
    /// </summary>
    private sealed class ObservedFall
    {
        public Vector3 LastPosition;
        public float LastSampleTime;
        public bool SawGround;
        public bool Airborne;
        public float PeakHeight;
        public double LandingHeight;
        public Vector3 LandingPosition;
        public float LandingTime = float.NegativeInfinity;
        public float RequestTime = float.NegativeInfinity;
        public float LastAppliedTime = float.NegativeInfinity;
    }

    /// <summary>
    /// Keyed by player network id. Entries are dropped when a player becomes ineligible or moves
    /// discontinuously, so the next sample starts a fresh record.
    /// </summary>
    private readonly Dictionary<ulong, ObservedFall> _falls = new();

    public static SuperheroLandingNetworkBehaviour Instance { get; private set; }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        Instance = this;
    }

    public override void OnNetworkDespawn()
    {
        ClearFalls();
        if (Instance == this)
            Instance = null;
        base.OnNetworkDespawn();
    }

    public void ForgetPlayer(ulong playerId) => _falls.Remove(playerId);
    public void ClearFalls() => _falls.Clear();

    /// <summary>
    /// Only the server observes. Players who are dead, uncontrolled or lacking the capability lose
    /// their record, so height gained before regaining eligibility never counts.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsServer || StartOfRound.Instance == null)
            return;

        foreach (var player in LevelDownPlayer.GetAll())
        {
            var playerController = player.GetComponent<PlayerControllerB>();
            var id = player.GetNetworkId();
            if (playerController.isPlayerDead ||
                !playerController.isPlayerControlled ||
                player.Skills.GetCapabilityLevel(Capability.SuperheroLanding) <= 0)
            {
                ForgetPlayer(id);
                continue;
            }

            ObserveFall(id, playerController);
        }
    }

    private void ObserveFall(ulong id, PlayerControllerB player)
    {
        var position = player.transform.position;
        // A NaN or infinite coordinate would poison the height and distance arithmetic, so the
        // record is dropped.
        if (!IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(position.z))
        {
            ForgetPlayer(id);
            return;
        }

        // CharacterController.isGrounded is local-only.
        var trailingDistance = player.IsOwner ? 0.4f : 0.9f;
        // The ray starts 0.1 m above the feet and reaches 0.4 m down for the owned player and 0.9
        // m for others, ignoring triggers.
        var hasGround = Physics.Raycast(position + Vector3.up * 0.1f, Vector3.down,
            trailingDistance, StartOfRound.Instance.allPlayersCollideWithMask,
            QueryTriggerInteraction.Ignore);
        if (!_falls.TryGetValue(id, out var fall))
        {
            _falls[id] = new ObservedFall
            {
                LastPosition = position,
                LastSampleTime = Time.time,
                PeakHeight = position.y,
                SawGround = hasGround
            };
            return;
        }

        var droppedDistance = Math.Max(0.0,
            (double)fall.PeakHeight - position.y);
        var elapsed = Time.time - fall.LastSampleTime;
        // Allowed travel grows with the drop so far: after a 10 m drop the rate is sqrt(760) ≈
        // 27.6 + 50 = 77.6 m/s, so a 0.02 s frame allows 1.55 + 3 ≈ 4.55 m.
        var maximumDescentRate = Math.Sqrt(76.0 * droppedDistance) + 50.0;
        var maximumDistance = maximumDescentRate * elapsed + 3.0;
        // Gaps over a second, larger jumps, ladders, special interact animations and jetpack use
        // discard the record, so teleports and assisted movement never count as falls.
        if (elapsed > 1f ||
            Vector3.Distance(position, fall.LastPosition) > maximumDistance ||
            player.isClimbingLadder || player.inSpecialInteractAnimation ||
            player.jetpackControls)
        {
            ForgetPlayer(id);
            Plugin.Logger.LogDebug($"Superhero Landing discarded discontinuous movement for player {id}.");
            return;
        }
        fall.LastPosition = position;
        fall.LastSampleTime = Time.time;

        if (!hasGround)
        {
            // At least one grounded sample is required before a real drop is a
            // fall.
            fall.Airborne = fall.SawGround;
            fall.PeakHeight = Mathf.Max(fall.PeakHeight, position.y);
        }
        else
        {
            // Drops shorter than the threshold record nothing; either way the peak resets to the
            // current height.
            if (fall.Airborne && droppedDistance >= Plugin.SuperheroLandingDamageThresholdMeters.Value)
            {
                fall.LandingHeight = droppedDistance;
                fall.LandingPosition = position;
                fall.LandingTime = Time.time;
            }

            fall.Airborne = false;
            fall.SawGround = true;
            fall.PeakHeight = position.y;
        }

        // A landing applies when request and landing both lie within the last two seconds, in
        // either order, the player is grounded within 1.5 m of the landing spot, and 0.5 s has
        // passed since the last application.
        const float verificationSeconds = 2f;
        if (hasGround &&
            Time.time - fall.RequestTime <= verificationSeconds &&
            Time.time - fall.LandingTime <= verificationSeconds &&
            Time.time - fall.LastAppliedTime >= 0.5f &&
            Vector3.Distance(position, fall.LandingPosition) <= 1.5f)
        {
            var height = fall.LandingHeight;
            // Clearing both timestamps keeps one request or one landing from applying twice.
            fall.RequestTime = float.NegativeInfinity;
            fall.LandingTime = float.NegativeInfinity;
            fall.LastAppliedTime = Time.time;
            ApplyLanding(player, id, height, fall.LandingPosition);
        }
        else if (Time.time - fall.RequestTime > verificationSeconds &&
                 !float.IsNegativeInfinity(fall.RequestTime))
        {
            fall.RequestTime = float.NegativeInfinity;
            Plugin.Logger.LogDebug($"Superhero Landing rejected unverified landing for player {id}.");
        }
    }

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>A client asks the server to verify its own landing.</summary>
    [ServerRpc(RequireOwnership = false)]
    public void ApplyLandingServerRpc(
        ulong playerId, ServerRpcParams rpcParams = default)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        var player = LevelDownPlayer.GetForNetworkId(playerId)?.GetComponent<PlayerControllerB>();
        // Any client may call, but the sender must own the named player, who must be alive and
        // have the capability; verification itself happens in ObserveFall.
        if (player != null &&
            player.GetComponent<NetworkObject>().OwnerClientId ==
                rpcParams.Receive.SenderClientId &&
            !player.isPlayerDead &&
            LevelDownPlayer.GetForPlayer(player).Skills.GetCapabilityLevel(
                Capability.SuperheroLanding) > 0)
        {
            if (_falls.TryGetValue(playerId, out var fall))
                fall.RequestTime = Time.time;
            else
                Plugin.Logger.LogDebug($"Superhero Landing rejected request without fall history for player {playerId}.");
        }
        else
            Plugin.Logger.LogDebug($"Superhero Landing rejected ineligible request for player {playerId}.");
    }

    private void ApplyLanding(
        PlayerControllerB lander, ulong playerId, double fallHeight,
        Vector3 landingPosition)
    {
        // Impact speed uses the same sqrt(76 × height) form as the continuity check: a 10 m fall
        // gives about 27.6 m/s.
        var speedMetersPerSecond = (float)Math.Sqrt(76.0 * fallHeight);
        // With a 5 m threshold, 2 m step and base 1, a 12 m fall gives 7 m above, floor(7 / 2) = 3
        // steps and 4 damage; a negative base counts as 0.
        var aboveThreshold = Math.Max(
            0.0, fallHeight - Plugin.SuperheroLandingDamageThresholdMeters.Value);
        var extraSteps = Math.Floor(
            aboveThreshold / Plugin.SuperheroLandingDamageStepMeters.Value);
        var rawDamage = Math.Max(0, Plugin.SuperheroLandingBaseDamage.Value) + extraSteps;
        // Capping before the cast makes huge falls saturate at int.MaxValue instead of
        // overflowing.
        var damage = rawDamage >= int.MaxValue ? int.MaxValue : (int)rawDamage;

        PlayLandingClientRpc(landingPosition);

        // An enemy may own several colliders in the 5 m sphere; the instance-id set gives it one
        // hit, delivered only to the lander's owner, which applies it locally with the lander as
        // attacker.
        var hitEnemies = new HashSet<int>();
        foreach (var collider in Physics.OverlapSphere(
                     landingPosition, 5f, 1084754248, QueryTriggerInteraction.Collide))
        {
            var enemy = collider.GetComponentInParent<EnemyAI>();
            if (enemy == null || enemy.isEnemyDead || damage <= 0 ||
                !hitEnemies.Add(enemy.GetInstanceID()))
            {
                continue;
            }

            var networkEnemy = enemy.GetComponent<NetworkObject>();
            if (networkEnemy != null && networkEnemy.IsSpawned)
            {
                ApplyMonsterHitClientRpc(
                    networkEnemy.NetworkObjectId, playerId, damage,
                    TargetOwner(
                        lander.GetComponent<NetworkObject>().OwnerClientId));
            }
        }

        // Each other living player in range is pushed once, keyed by network object id.
        var hitPlayers = new HashSet<ulong>();
        foreach (var collider in Physics.OverlapSphere(
                     landingPosition, 5f, -1, QueryTriggerInteraction.Ignore))
        {
            var target = collider.GetComponentInParent<PlayerControllerB>();
            if (target == null || target == lander || target.isPlayerDead)
                continue;
            var targetNetwork = target.GetComponent<NetworkObject>();
            if (targetNetwork == null || !hitPlayers.Add(targetNetwork.NetworkObjectId))
                continue;

            var direction = target.transform.position - landingPosition;
            // Fixing y at 0.4 adds lift and keeps the vector non-zero even for a target standing
            // on the landing point.
            direction.y = 0.4f;
            if (direction.sqrMagnitude > 0f)
            {
                // Strength is 8% of impact speed clamped to 2–8: a 10 m fall gives ≈ 2.2, a 3 m
                // fall's 1.2 rises to 2. Only the target's owner receives it.
                ApplyPlayerKnockbackClientRpc(
                    targetNetwork.NetworkObjectId,
                    direction.normalized *
                        Mathf.Clamp(speedMetersPerSecond * 0.08f, 2f, 8f),
                    TargetOwner(targetNetwork.OwnerClientId));
            }
        }
    }

    [ClientRpc]
    private void PlayLandingClientRpc(Vector3 position)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;
        LevelDown.Patches.AbilityAudio.Play(
            LevelDown.Patches.AbilityCue.Landing, position);
        LevelDown.Patches.Particles.PlayLanding(position);
    }

    private static ClientRpcParams TargetOwner(ulong clientId) => new()
    {
        Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId } }
    };

    [ClientRpc]
    private void ApplyMonsterHitClientRpc(
        ulong enemyId, ulong landerId, int damage,
        ClientRpcParams clientRpcParams = default)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        var enemy = NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(
            enemyId, out var networkObject) ? networkObject.GetComponent<EnemyAI>() : null;
        var lander = LevelDownPlayer.GetForNetworkId(
            landerId)?.GetComponent<PlayerControllerB>();
        // Enemy or lander may have despawned or died before receipt, so both are re-resolved and
        // checked.
        if (enemy != null && lander != null && !enemy.isEnemyDead)
        {
            enemy.HitEnemyOnLocalClient(
                damage, Vector3.up, lander, true, -1);
        }
    }

    [ClientRpc]
    private void ApplyPlayerKnockbackClientRpc(
        ulong targetId, Vector3 force, ClientRpcParams clientRpcParams = default)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) return;

        var player = LevelDownPlayer.GetForNetworkId(
            targetId)?.GetComponent<PlayerControllerB>();
        // Only the owning client applies the push; other recipients return without effect.
        if (player == null || !player.IsOwner || player.isPlayerDead)
            return;

        player.externalForceAutoFade += force;
    }
}
