/*
 * Stretches the local player's drowning time with Constitution by keeping
 * StartOfRound.drowningTimer on a scale Multiplier times larger between frames and shrinking it to
 * the game's own range only while PlayerControllerB.Update runs. The prefix divides the timer and
 * hands a snapshot to the postfix through Harmony's __state, and the postfix maps the result back;
 * Active stays false when the prefix skipped.
 */
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Implements the breathing capacity attribute, which extends drowning time.
/// </summary>
[HarmonyPatch]
public static class BreathingCapacity
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static void BeforePlayerUpdate(PlayerControllerB __instance, out DrowningTimerState __state)
    {
        __state = new DrowningTimerState();

        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null || __instance != startOfRound.localPlayerController || __instance.underwaterCollider == null)
        {
            return;
        }

        var levelDownPlayer = __instance.GetComponent<LevelDownPlayer>();
        var constitution = levelDownPlayer != null
            ? levelDownPlayer.Skills.GetAttributeLevel(Attribute.Constitution)
            : 0;
        if (constitution <= 0)
        {
            return;
        }
        // Each Constitution level adds 0.2; at level 2 a full timer is stored as 1.4 but seen by
        // the game as 1.0.
        var effectiveMultiplier = 1f + (constitution * 0.2f);
        var isUnderwater = __instance.isUnderwater && __instance.underwaterCollider.bounds.Contains(__instance.gameplayCamera.transform.position);
        __state = new DrowningTimerState
        {
            OriginalTimer = startOfRound.drowningTimer,
            Multiplier = effectiveMultiplier,
            IsUnderwater = isUnderwater,
            Active = true
        };
        startOfRound.drowningTimer = startOfRound.drowningTimer / effectiveMultiplier;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    static void AfterPlayerUpdate(PlayerControllerB __instance, DrowningTimerState __state)
    {
        if (!__state.Active)
        {
            return;
        }

        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
        {
            return;
        }
        if (__state.IsUnderwater)
        {
            // The change the game made this frame is applied to the unscaled value: stored 0.7
            // with multiplier 1.4 is shown as 0.5, the game lowers it to 0.48, and 0.68 is kept.
            var timerDelta = startOfRound.drowningTimer - (__state.OriginalTimer / __state.Multiplier);
            var adjustedTimer = __state.OriginalTimer + timerDelta;
            startOfRound.drowningTimer = Mathf.Max(0f, adjustedTimer);
        }
        else
        {
            // Out of water the game's result is discarded; the timer refills by the frame time,
            // clamped so the game always sees between 0.1 and 1.0.
            var recoveryFloor = 0.1f * __state.Multiplier;
            startOfRound.drowningTimer = Mathf.Clamp(__state.OriginalTimer + Time.deltaTime, recoveryFloor, __state.Multiplier);
        }
    }

    sealed class DrowningTimerState
    {
        public float OriginalTimer;
        public float Multiplier;
        public bool IsUnderwater;
        public bool Active;
    }
}
