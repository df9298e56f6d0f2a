/*
 * Harmony patches give the local player perk-based jumping. A LateUpdate postfix sets the jump
 * force every frame and zeroes a JumpTracker counter whenever the controller is grounded. A
 * transpiler rewrites Jump_performed so it skips its grounded test while HasDoubleJump reports
 * jumps left, counts each jump through TrackJump, and routes the stamina cost through TakeStamina.
 * Whichever of these methods runs first adds the tracker to the local player.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;

using LevelDown.Core;

using System.Reflection.Emit;
using GameNetcodeStuff;
using Unity.Netcode;
using System.Collections;
using BepInEx.Configuration;
namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Per-player state shared by the patches: jumpCounter counts jumps since the controller was last
/// grounded, and highJumpTimer holds the Time.time at which a high jump was last armed.
/// </summary>
public class JumpTracker : MonoBehaviour
{
    public int jumpCounter = 0;
    public float highJumpTimer = 0;
}

[HarmonyPatch]
public static class Jump
{
    [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    public static void Update(PlayerControllerB __instance)
    {
        if (__instance != StartOfRound.Instance.localPlayerController) return;
        JumpTracker jt = __instance.GetComponent<JumpTracker>();
        if (jt == null)
        {
            jt = __instance.gameObject.AddComponent<JumpTracker>();
        }

        // Modify Jump Force
        var highJumpAvailable =
            LevelDownPlayer.GetForPlayer(__instance).Skills.GetCapabilityLevel(Capability.SuperheroLanding) > 0;
        // A high jump arms only with SuperheroLanding, a sprint meter above 0.95 and no jump
        // counted since grounding. The stamped time keeps the force at 40 for 0.1 seconds more,
        // e.g. after a jump at 0.96 drops the meter to 0.88 and raises the counter to 1.
        if (highJumpAvailable &&
            __instance.sprintMeter > 0.95f && jt.jumpCounter < 1)
        {
            __instance.jumpForce = 40;
            jt.highJumpTimer = Time.time;
        }
        else if (highJumpAvailable && Time.time - jt.highJumpTimer < .1)
        {
            __instance.jumpForce = 40;
        }
        else
        {
            __instance.jumpForce = 13;
        }

        // Communicate Ground to Player
        if (__instance.thisController.isGrounded)
        {
            // Refills the extra jumps that HasDoubleJump counts against and lets a high jump be
            // armed again.
            jt.jumpCounter = 0;
        }

    }

    /// <summary>
    /// Three edits, in order: a HasDoubleJump branch ahead of the grounded test, a TrackJump call
    /// after isJumping is stored, and TakeStamina in place of the code that computes the stored
    /// sprintMeter. Each edit relies on those loads and stores appearing in the method.
    /// </summary>
    [HarmonyTranspiler, HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
    public static IEnumerable<CodeInstruction> JumpPerformed(IEnumerable<CodeInstruction> codes, ILGenerator generator)
    {
        CodeMatcher matcher = new CodeMatcher(codes, generator);
        // Label on the instruction one before the isPlayerSliding load. Extra jumps branch here,
        // past the grounded test.
        matcher
            .MatchStartForward(
            new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(PlayerControllerB), "isPlayerSliding"))
        ).Advance(-1).CreateLabel(out var extraJumpTarget);



        // Searches back from the label to the get_isGrounded call and steps two instructions
        // before it, where the new branch is inserted.
        matcher
            .MatchStartBackwards(
            new CodeMatch(OpCodes.Callvirt, AccessTools.Method(typeof(CharacterController), "get_isGrounded"))
        ).Advance(-2);

        // Labels move from the original instruction to the inserted call so that existing branches
        // run the extra-jump test first.
        var labels = new List<Label>();
        labels.AddRange(matcher.Labels);
        matcher.Labels.Clear();

        // When an extra jump remains, the grounded check is skipped.
        matcher.Insert(
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Jump), nameof(HasDoubleJump))),
            new CodeInstruction(OpCodes.Brtrue, extraJumpTarget)
        );

        matcher.AddLabels(labels);

        matcher
            .MatchStartForward(
            new CodeMatch(OpCodes.Stfld, AccessTools.Field(typeof(PlayerControllerB), "isJumping"))
        ).Advance(1).Insert(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Jump), nameof(TrackJump))));

        // Removes the sprintMeter store and the eight instructions before it, then inserts a
        // TakeStamina call there, so only TakeStamina changes the meter.
        matcher
            .MatchStartForward(
            new CodeMatch(OpCodes.Stfld, AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.sprintMeter)))
        ).RemoveInstructionsWithOffsets(-8, 0).Advance(-8).Insert(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Jump), nameof(TakeStamina))));

        return matcher.Instructions();
    }

    /// <summary>
    /// The pitch rises to TripleJumpPitch once the incremented counter reaches 2, e.g. for an
    /// airborne jump made while the counter is at 1.
    /// </summary>
    public static void TrackJump()
    {
        var player = StartOfRound.Instance.localPlayerController;
        JumpTracker jt = player.GetComponent<JumpTracker>();
        if (jt == null)
        {
            jt = StartOfRound.Instance.localPlayerController.gameObject.AddComponent<JumpTracker>();
        }
        jt.jumpCounter++;
        if (!player.thisController.isGrounded)
        {
            LevelDown.Patches.AbilityAudio.Play(
                LevelDown.Patches.AbilityCue.DoubleJump,
                player.transform.position,
                jt.jumpCounter >= 2 ? LevelDown.Patches.AbilityAudio.TripleJumpPitch : 1f
            );
        }
    }
    public static bool HasDoubleJump()
    {
        JumpTracker jt = StartOfRound.Instance.localPlayerController.GetComponent<JumpTracker>();
        if (jt == null)
        {
            jt = StartOfRound.Instance.localPlayerController.gameObject.AddComponent<JumpTracker>();
        }

        var maxJumps = 0;

        if (LevelDownPlayer.GetLocal().Skills.GetCapabilityLevel(Capability.DoubleJump) > 0)
        {
            maxJumps = 1;
        }

        // Triple jump overrides double jump: 2 extra jumps instead of 1.
        if (LevelDownPlayer.GetLocal().Skills.GetCapabilityLevel(Capability.TripleJump) > 0)
        {
            maxJumps = 2;
        }

        // With TripleJump, counters 0 and 1 pass and 2 fails. With neither capability maxJumps
        // stays 0, so the game's grounded test alone decides.
        return jt.jumpCounter < maxJumps;
    }

    public static void TakeStamina()
    {
        PlayerControllerB player = StartOfRound.Instance.localPlayerController;
        float cost = GetStaminaCost();
        // Keeps stamina within 0–1 even when the cost exceeds what is left.
        player.sprintMeter = Mathf.Clamp(player.sprintMeter - cost, 0.0f, 1f);
    }

    public static float GetStaminaCost()
    {

        // More Jumps Cost Less Stamina
        if (LevelDownPlayer.GetLocal().Skills.GetCapabilityLevel(Capability.TripleJump) > 0)
        {
            // 0.02 stamina per jump with triple jump, against 0.08 otherwise.
            return 1.0f / 50.0f;
        }
        else
        {
            return 1.0f / 12.5f;
        }
    }
}
