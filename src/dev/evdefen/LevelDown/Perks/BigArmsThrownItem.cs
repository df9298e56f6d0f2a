/*
 * Flies a thrown item along a gravity arc computed from its launch state and the server clock.
 * Initialize freezes the item's own falling and physics. LateUpdate then poses the object on every
 * peer, while FixedUpdate, on the server only, sweeps the path flown since its last tick for the
 * nearest player, enemy or solid surface. A hit is passed to ApplyImpact and then, like an
 * eight-second timeout, to BigArmsNetworkBehaviour.FinishItemThrow. Finish, or destruction
 * mid-flight, hands the item back to the game's fall-to-floor logic; being picked up only removes
 * this component.
 */
using GameNetcodeStuff;
using LevelDown.Core;
using Unity.Netcode;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

public class BigArmsThrownItem : MonoBehaviour
{
    GrabbableObject _item;
    ulong _throwerId;
    float _itemWeight;
    Vector3 _position;
    Vector3 _velocity;
    Quaternion _rotation;
    Vector3 _spin;
    double _startedAt;
    /// <summary>
    /// Server only: the point where the previous FixedUpdate sweep ended, so each sweep covers
    /// exactly the path flown since then.
    /// </summary>
    Vector3 _lastServerPosition;
    bool _active;
    public Vector3 Velocity => _velocity + Physics.gravity * Elapsed;
    /// <summary>
    /// Seconds since launch on the server clock, floored at zero so a peer whose server time has
    /// not reached the start keeps the item at its launch point.
    /// </summary>
    float Elapsed => Mathf.Max(0f, (float)(NetworkManager.Singleton.ServerTime.Time - _startedAt));

    public void Initialize(GrabbableObject item, ulong throwerId, Vector3 position, Vector3 velocity, Quaternion rotation, Vector3 spin, double startedAt)
    {
        _item = item;
        _throwerId = throwerId;
        _itemWeight = Mathf.Max(0.5f, item.itemProperties.weight);
        _position = position;
        _velocity = velocity;
        _rotation = rotation;
        _spin = spin;
        _startedAt = startedAt;
        _lastServerPosition = position;
        _active = true;
        // Marking the item as already landed and switching physics off keeps the game's own
        // falling code from moving it while this component sets its pose.
        _item.fallTime = 1f;
        _item.reachedFloorTarget = true;
        _item.hasHitGround = true;
        _item.EnablePhysics(false);
        transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Constant-gravity arc p0 + v0·t + ½g·t²; for v0 = (0, 5, 10), g = (0, -9.81, 0) and t = 1 the
    /// item sits (0, 0.095, 10) from its launch point.
    /// </summary>
    Vector3 PositionAt(float elapsed) => _position + (_velocity * elapsed) + (Physics.gravity * (0.5f * elapsed * elapsed));

    void LateUpdate()
    {
        if (!_active || NetworkManager.Singleton == null)
        {
            return;
        }
        // Once the item is held or pocketed the flight ends; _active is cleared first so OnDestroy
        // does not drop it back to the floor.
        if (_item.isHeld || _item.isPocketed)
        {
            _active = false;
            Destroy(this);
            return;
        }
        var elapsed = Elapsed;
        transform.SetPositionAndRotation(PositionAt(elapsed), _rotation * Quaternion.Euler(_spin * elapsed));
    }

    void FixedUpdate()
    {
        if (!_active || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            return;
        }
        var elapsed = Elapsed;
        var predictedPosition = PositionAt(elapsed);
        var previousPosition = _lastServerPosition;
        var movement = predictedPosition - previousPosition;
        var thrower = LevelDownPlayer.GetForNetworkId(_throwerId)?.GetComponent<PlayerControllerB>();
        RaycastHit? firstImpact = null;
        if (movement.sqrMagnitude > 0f)
        {
            // A 0.15-radius sphere is swept from the last checked point to the current one, so a
            // target crossed between two fixed ticks is still found; triggers are included so
            // enemy trigger colliders can be hit.
            var hits = Physics.SphereCastAll(previousPosition, 0.15f, movement.normalized, movement.magnitude, ~0, QueryTriggerInteraction.Collide);
            foreach (var hit in hits)
            {
                var hitPlayer = hit.collider.GetComponentInParent<PlayerControllerB>();
                var hitEnemy = hit.collider.GetComponentInParent<EnemyAI>();
                // Skipped are colliders on this object, the thrower, player colliders other than
                // the player's main controller collider, triggers not on an enemy, and dead
                // players or enemies; anything else, walls included, ends the flight.
                if (hit.collider.transform.IsChildOf(transform) || (hitPlayer != null && hitPlayer == thrower) || (hitPlayer != null && hit.collider != hitPlayer.thisController) || (hit.collider.isTrigger && hitEnemy == null) || (hitPlayer != null && hitPlayer.isPlayerDead) || (hitEnemy != null && hitEnemy.isEnemyDead))
                {
                    continue;
                }
                if (!firstImpact.HasValue || hit.distance < firstImpact.Value.distance)
                {
                    firstImpact = hit;
                }
            }
        }
        _lastServerPosition = predictedPosition;
        if (firstImpact.HasValue)
        {
            var impact = firstImpact.Value;
            ApplyImpact(impact.collider, Velocity, thrower);
            BigArmsNetworkBehaviour.Instance.FinishItemThrow(_item, previousPosition + movement.normalized * impact.distance, transform.rotation);
        }
        else if (elapsed >= 8f)
        {
            BigArmsNetworkBehaviour.Instance.FinishItemThrow(_item, predictedPosition, transform.rotation);
        }
    }

    void ApplyImpact(Collider collider, Vector3 velocity, PlayerControllerB attacker)
    {
        var player = collider.GetComponentInParent<PlayerControllerB>();
        var enemy = collider.GetComponentInParent<EnemyAI>();
        if (player == null && enemy == null)
        {
            return;
        }
        var speed = velocity.magnitude;
        var direction = velocity.sqrMagnitude > 0f ? velocity.normalized : transform.forward;
        if (player != null)
        {
            // Player damage rises linearly with speed and never drops below 1; with base 10, 2 per
            // unit of speed and speed 12 it is 10 + 24 = 34.
            var damage = Mathf.Max(1, Mathf.RoundToInt(Plugin.BigArmsImpactBaseDamage.Value + (speed * Plugin.BigArmsImpactDamagePerSpeed.Value)));
            BigArmsNetworkBehaviour.Instance.ApplyPlayerImpact(player, damage, direction);
        }
        else if (enemy != null)
        {
            var minimumDamage = Plugin.BigArmsMonsterImpactMinDamage.Value;
            var maximumDamage = Mathf.Max(minimumDamage, Plugin.BigArmsMonsterImpactMaxDamage.Value);
            // Momentum (speed × weight) is divided by 30 and clamped to 0..1 to pick a point
            // between the configured minimum and maximum; speed 15 and weight 1.2 give 0.6, so
            // with 1..6 the damage is 4.
            var impactMomentumRatio = Mathf.Clamp01((speed * _itemWeight) / 30f);
            var damage = Mathf.RoundToInt(Mathf.Lerp(minimumDamage, maximumDamage, impactMomentumRatio));
            BigArmsNetworkBehaviour.Instance.ApplyMonsterImpact(enemy, attacker, damage, direction);
        }
    }

    public void Finish(GrabbableObject item, Vector3 position, Quaternion rotation, Vector3 floorPosition)
    {
        _item = item;
        _active = false;
        RestoreFalling(position, rotation, floorPosition);
        Destroy(this);
    }

    void RestoreFalling(Vector3 position, Quaternion rotation, Vector3 floorPosition)
    {
        if (!_item.isHeld && !_item.isPocketed)
        {
            transform.SetPositionAndRotation(position, rotation);
            // startFallingPosition is in the parent's local space, so the floor target is
            // converted into that same space when the item has a parent.
            _item.startFallingPosition = transform.localPosition;
            _item.targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floorPosition) : floorPosition;
            _item.fallTime = 0f;
            _item.reachedFloorTarget = false;
            _item.hasHitGround = false;
            _item.EnablePhysics(true);
        }
    }

    void OnDestroy()
    {
        // If the flight ends without Finish or a pickup, the item drops to the floor below its
        // current position rather than staying in mid-air.
        if (_active && _item != null)
        {
            RestoreFalling(transform.position, transform.rotation, _item.GetItemFloorPosition(transform.position));
        }
    }
}
