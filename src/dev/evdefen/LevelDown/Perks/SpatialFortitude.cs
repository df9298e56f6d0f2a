/*
 * Patches the teleporters and the round-end revive so that a player with a positive Spatial
 * Fortitude level keeps their items and is healed on arrival. RetainItems rewrites every
 * drop-all-items call in the beam-up enumerator, and the inverse teleporter reuses it, so each
 * call is skipped when ShouldRetainItems says so. AddHealAndRevive adds a call to HealAndRevive
 * right after the arrival sound plays. On the server, HealAndRevive also asks networking to try a
 * revive. RevivePlayer restores a dead player, and corpse removal goes through a coroutine that
 * waits for the server to despawn the body's network object before destroying the local body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using dev.evdefen.LevelDown.Core;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

[HarmonyPatch]
public static class SpatialFortitude
{
    /// <summary>
    /// Any level above zero counts. The injected code calls this with a copy of the player that the
    /// drop call would have used.
    /// </summary>
    private static bool ShouldRetainItems(PlayerControllerB player)
    {
        var level = LevelDownPlayer.GetForPlayer(player).Skills
            .GetCapabilityLevel(Capability.SpatialFortitude);
        return level > 0;
    }

    /// <summary>
    /// The inverse teleporter gets the same rewrite, with its own generator so the new locals and
    /// labels belong to that method.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ShipTeleporter), "TeleportPlayerOutWithInverseTeleporter")]
    public static IEnumerable<CodeInstruction> RetainItemsInverse(
        IEnumerable<CodeInstruction> codes,
        ILGenerator generator) => RetainItems(codes, generator);

    /// <summary>
    /// Does nothing unless the player is dead, so a second call cannot add to livingPlayers twice.
    /// Shared round state is reset first, then this client's HUD if the revived player is local,
    /// and then the corpse is removed.
    /// </summary>
    public static void RevivePlayer(PlayerControllerB player, Vector3 position)
    {
        int playerId = (int) player.playerClientId;
        if (player.isPlayerDead)
        {
            StartOfRound.Instance.livingPlayers++;
            StartOfRound.Instance.allPlayersDead = false;
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
            // Runs before isPlayerDead is cleared further down, so it always receives true here.
            player.ResetPlayerBloodObjects(player.isPlayerDead);
            player.isClimbingLadder = false;
            player.ResetZAndXRotation();
            player.thisController.enabled = true;
            player.disableLookInput = false;
            player.disableMoveInput = false;
            player.disableInteract = false;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.isInElevator = true;
            player.isInHangarShipRoom = true;
            player.isInsideFactory = false;
            player.averageVelocity = 0f;
            player.velocityLastFrame = Vector3.zero;
            player.TeleportPlayer(position);
            player.setPositionOfDeadPlayer = false;
            player.DisablePlayerModel(StartOfRound.Instance.allPlayerObjects[playerId], true);
            player.Crouch(false);
            player.criticallyInjured = false;
            player.bleedingHeavily = false;
            if (player.playerBodyAnimator != null)
            {
                player.playerBodyAnimator.SetBool("Limp", false);
            }

            player.activatingItem = false;
            player.twoHanded = false;
            player.inSpecialInteractAnimation = false;
            player.disableSyncInAnimation = false;
            player.inAnimationWithEnemy = null;
            player.holdingWalkieTalkie = false;
            player.speakingToWalkieTalkie = false;
            player.isSinking = false;
            player.isUnderwater = false;
            player.sinkingValue = 0f;
            player.statusEffectAudio.Stop();
            player.DisableJetpackControlsLocally();
            player.health = 100;
            player.mapRadarDotAnimator.SetBool("dead", false);
            player.hasBegunSpectating = false;
            player.hinderedMultiplier = 1f;
            player.isMovementHindered = 0;
            player.sourcesCausingSinking = 0;
            player.reverbPreset = StartOfRound.Instance.shipReverb;
            player.voiceMuffledByEnemy = false;
            SoundManager.Instance.playerVoicePitchTargets[playerId] = 1f;
            SoundManager.Instance.SetPlayerPitch(1f, playerId);

            // The second check reads the field again because the refresh may have filled it. If it
            // is still null, the voice steps are skipped.
            if (player.currentVoiceChatIngameSettings == null)
            {
                StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
            }

            if (player.currentVoiceChatIngameSettings != null)
            {
                if (player.currentVoiceChatIngameSettings.voiceAudio == null)
                {
                    player.currentVoiceChatIngameSettings.InitializeComponents();
                }

                if (player.currentVoiceChatIngameSettings.voiceAudio != null)
                {
                    player.currentVoiceChatIngameSettings.voiceAudio.GetComponent<OccludeAudio>()
                        .overridingLowPass = false;
                }
            }

            // HUD, spectate camera and game-over changes apply only on the client whose own player
            // is being revived.
            var localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (localPlayer.playerClientId == player.playerClientId)
            {
                localPlayer.bleedingHeavily = false;
                localPlayer.criticallyInjured = false;
                localPlayer.playerBodyAnimator.SetBool("Limp", false);
                localPlayer.health = 100;
                localPlayer.spectatedPlayerScript = null;
                HUDManager.Instance.audioListenerLowPass.enabled = false;
                StartOfRound.Instance.SetSpectateCameraToGameOverMode(false, player);
                StartOfRound.Instance.SetPlayerObjectExtrapolate(false);
                HUDManager.Instance.UpdateHealthUI(100, true);
                HUDManager.Instance.gasHelmetAnimator.SetBool("gasEmitting", false);
                HUDManager.Instance.RemoveSpectateUI();
                HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
            }

            // Only the server despawns the grabbable body object. Every peer, the server included,
            // then destroys its local body through the wait-for-despawn coroutine.
            if (player.deadBody != null)
            {
                if (StartOfRound.Instance.IsServer)
                {
                    var grabbedObject = player.deadBody.grabBodyObject;
                    if (grabbedObject != null && grabbedObject.NetworkObject != null &&
                        grabbedObject.NetworkObject.IsSpawned)
                    {
                        grabbedObject.NetworkObject.Despawn();
                    }
                }

                RemoveDespawnedCorpse(player.deadBody);
                player.deadBody = null;
            }

            if (StartOfRound.Instance.localPlayerController.isPlayerDead)
            {
                HUDManager.Instance.UpdateBoxesSpectateUI();
            }
        }
    }

    /// <summary>
    /// The coroutine runs on StartOfRound because this static class has no MonoBehaviour to host
    /// it.
    /// </summary>
    public static void RemoveDespawnedCorpse(DeadBodyInfo corpse)
    {
        StartOfRound.Instance.StartCoroutine(RemoveCorpseWhenUnspawned(corpse));
    }

    /// <summary>
    /// Swaps every Object.Destroy(Object) call in ReviveDeadPlayers for DestroyCorpseAfterDespawn.
    /// The replacement has the same signature, so the stack is unchanged. Non-corpse targets still
    /// reach Destroy through its fallback. Throws if no call was found, so a changed game method
    /// fails when patching instead of silently leaving corpses alone.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
    public static IEnumerable<CodeInstruction> PreserveSpawnedCorpses(
        IEnumerable<CodeInstruction> codes)
    {
        int patched = 0;
        var destroy = AccessTools.Method(typeof(UnityEngine.Object), "Destroy",
            new[] { typeof(UnityEngine.Object) });

        foreach (var instruction in codes)
        {
            if (instruction.Calls(destroy))
            {
                instruction.operand = AccessTools.Method(typeof(SpatialFortitude),
                    nameof(DestroyCorpseAfterDespawn));
                patched++;
            }

            yield return instruction;
        }

        if (patched == 0)
        {
            throw new InvalidOperationException("Could not find round-end corpse destruction calls.");
        }
    }

    /// <summary>
    /// Waits for the server only on a connected client and only for a GameObject carrying
    /// DeadBodyInfo. The server, a null NetworkManager and any other object all take the immediate
    /// Destroy. For example, a client passing a body GameObject starts the coroutine, while the
    /// host passing the same object destroys it at once.
    /// </summary>
    private static void DestroyCorpseAfterDespawn(UnityEngine.Object target)
    {
        var gameObject = target as GameObject;
        var corpse = gameObject != null ? gameObject.GetComponent<DeadBodyInfo>() : null;
        if (corpse != null && NetworkManager.Singleton != null &&
            !NetworkManager.Singleton.IsServer)
        {
            RemoveDespawnedCorpse(corpse);
        }
        else
        {
            UnityEngine.Object.Destroy(target);
        }
    }

    /// <summary>
    /// Yields one frame at a time while the body's network object stays spawned. With no grab
    /// object, networkObject is null, so the loop is skipped and the body is destroyed on the
    /// coroutine's first step. If the body is destroyed elsewhere, Unity's null check ends the loop
    /// and skips the final Destroy.
    /// </summary>
    private static IEnumerator RemoveCorpseWhenUnspawned(DeadBodyInfo corpse)
    {
        NetworkObject networkObject = corpse.grabBodyObject != null
            ? corpse.grabBodyObject.NetworkObject
            : null;
        // Unscaled time keeps the 5-second warning independent of Time.timeScale. The warned flag
        // limits it to one log per corpse.
        float warningAt = Time.unscaledTime + 5f;
        bool warned = false;

        while (corpse != null && networkObject != null && networkObject.IsSpawned)
        {
            if (!warned && Time.unscaledTime >= warningAt)
            {
                Plugin.Logger.LogWarning(
                    "Waiting for the server to despawn a consumed or revived corpse.");
                warned = true;
            }

            yield return null;
        }

        if (corpse != null)
        {
            UnityEngine.Object.Destroy(corpse.gameObject);
        }
    }

    /// <summary>
    /// Healing depends on the arriving player's level. The server or owner clears the injury
    /// through MakeCriticallyInjured(false), and other peers clear the flags and limp animation
    /// directly.
    /// </summary>
    public static void HealAndRevive(PlayerControllerB player, Vector3 arrivalPosition)
    {
        Plugin.Logger.LogInfo("Healing and reviving player " + player.name);
        var localPlayer = GameNetworkManager.Instance.localPlayerController;

        var spatialFortitudeLevel = LevelDownPlayer.GetForPlayer(player).Skills
            .GetCapabilityLevel(Capability.SpatialFortitude);

        if (spatialFortitudeLevel > 0)
        {
            player.health = 100;
            if (player.IsServer || player.IsOwner)
                player.MakeCriticallyInjured(false);
            else
            {
                player.criticallyInjured = false;
                player.bleedingHeavily = false;
                player.playerBodyAnimator.SetBool("Limp", false);
            }

            if (localPlayer.playerClientId == player.playerClientId)
                HUDManager.Instance.UpdateHealthUI(player.health, false);
        }

        // Runs on the server for every successful arrival, whatever the Spatial Fortitude level.
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            LevelDownNetworking.Instance.TryReviveSoulGrafting(player, arrivalPosition);
        }
    }

    /// <summary>
    /// The enumerator's player and teleporter fields are found by type. Single throws unless
    /// exactly one field of each type exists. The insertion point is the first
    /// PlayOneShot(AudioClip) call at or after the last load of teleporterBeamUpSFX.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ShipTeleporter), "beamUpPlayer", MethodType.Enumerator)]
    public static IEnumerable<CodeInstruction> AddHealAndRevive(
        IEnumerable<CodeInstruction> codes,
        System.Reflection.MethodBase __originalMethod)
    {
        var list = codes.ToList();
        var playerField = __originalMethod.DeclaringType!
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(field => field.FieldType == typeof(PlayerControllerB));
        var teleporterField = __originalMethod.DeclaringType!
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(field => field.FieldType == typeof(ShipTeleporter));
        var soundField = AccessTools.Field(typeof(ShipTeleporter), "teleporterBeamUpSFX");
        var play = AccessTools.Method(typeof(AudioSource), nameof(AudioSource.PlayOneShot),
            new[] { typeof(AudioClip) });
        // Taking the last load skips any earlier use of the same clip, so the hook sits on the
        // final successful-arrival feedback.
        int feedbackIndex = list.FindLastIndex(instruction =>
            instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, soundField));
        int playIndex = feedbackIndex < 0
            ? -1
            : list.FindIndex(feedbackIndex, instruction => instruction.Calls(play));
        if (playIndex < 0)
        {
            throw new InvalidOperationException(
                "Spatial Fortitude could not find successful teleporter arrival feedback.");
        }

        // PlayOneShot returns void, so the stack is empty here. The inserted code pushes
        // this.player and this.teleporter.teleporterPosition.position, and HealAndRevive consumes
        // both.
        list.InsertRange(playIndex + 1, [
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, playerField),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, teleporterField),
            new CodeInstruction(OpCodes.Ldfld,
                AccessTools.Field(typeof(ShipTeleporter), "teleporterPosition")),
            new CodeInstruction(OpCodes.Callvirt,
                AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position))),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(SpatialFortitude), nameof(HealAndRevive)))
        ]);

        return list;
    }

    /// <summary>
    /// Each matching call is replaced by a guarded block. It stores the arguments in new locals,
    /// tests a copy of the player with ShouldRetainItems, and then either drops the player
    /// reference or reloads the arguments and makes the original call. The original call's labels
    /// and exception blocks move to the leading nop, so branches that targeted the call now enter
    /// the whole guard. Throws if no matching call exists.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ShipTeleporter), "beamUpPlayer", MethodType.Enumerator)]
    public static IEnumerable<CodeInstruction> RetainItems(
        IEnumerable<CodeInstruction> codes,
        ILGenerator generator)
    {
        int patched = 0;

        foreach (var instruction in codes)
        {
            if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
            {
                yield return instruction;
                continue;
            }

            if (instruction.operand is not MethodInfo method ||
                method.DeclaringType != typeof(PlayerControllerB) ||
                (method.Name != "DropAllHeldItems" &&
                 method.Name != "DropAllHeldItemsAndSync") ||
                method.IsStatic || method.ReturnType != typeof(void))
            {
                yield return instruction;
                continue;
            }

            // One local per parameter. With two parameters, two locals are declared and the loop
            // below stores index 1 first, because the last argument sits on top of the stack.
            var locals = method.GetParameters()
                .Select(parameter => generator.DeclareLocal(parameter.ParameterType))
                .ToArray();
            Label drop = generator.DefineLabel();
            Label done = generator.DefineLabel();

            var receivingInstruction = new CodeInstruction(OpCodes.Nop);
            receivingInstruction.labels.AddRange(instruction.labels);
            receivingInstruction.blocks.AddRange(instruction.blocks);
            yield return receivingInstruction;
            for (int index = locals.Length - 1; index >= 0; index--)
            {
                yield return new CodeInstruction(OpCodes.Stloc, locals[index]);
            }

            // The copy is consumed by ShouldRetainItems, and the original player stays for the
            // drop call or the pop.
            yield return new CodeInstruction(OpCodes.Dup);
            yield return new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(SpatialFortitude), nameof(ShouldRetainItems)));
            yield return new CodeInstruction(OpCodes.Brfalse, drop);
            // On the retain path, discarding the player leaves the stack as the void drop call
            // would have left it.
            yield return new CodeInstruction(OpCodes.Pop);
            yield return new CodeInstruction(OpCodes.Br, done);

            var dropInstruction = new CodeInstruction(OpCodes.Nop);
            dropInstruction.labels.Add(drop);
            yield return dropInstruction;
            foreach (var local in locals)
            {
                yield return new CodeInstruction(OpCodes.Ldloc, local);
            }

            // Reuses the original opcode so call versus callvirt dispatch is unchanged.
            yield return new CodeInstruction(instruction.opcode, method);

            var afterInstruction = new CodeInstruction(OpCodes.Nop);
            afterInstruction.labels.Add(done);
            yield return afterInstruction;
            patched++;
        }

        if (patched == 0)
        {
            throw new InvalidOperationException(
                "Spatial Fortitude could not find a supported teleporter inventory-drop call.");
        }
    }
}
