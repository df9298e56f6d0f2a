// Stand-in for the game's ship teleporters (ShipTeleporter): written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ShipTeleporter : NetworkBehaviour
{
    const float BeamSeconds = 3f;

    public bool isInverseTeleporter;
    public Transform teleporterPosition;
    public AudioSource shipTeleporterAudio;
    public AudioClip teleporterBeamUpSFX;

    // Beams up the player on the ship's monitor (StartOfRound.mapScreen.targetedPlayer); the inverse
    // teleporter beams the local player out.
    public void PressTeleportButtonOnLocalClient()
    {
        // In the game this sends a server RPC so every client runs the beam, with a cooldown; this
        // stub starts the coroutine only on the calling client and has no cooldown.
        StartCoroutine(isInverseTeleporter ? beamOutPlayer() : beamUpPlayer());
    }

    private IEnumerator beamUpPlayer()
    {
        PlayerControllerB playerToBeamUp = StartOfRound.Instance.mapScreen != null ? StartOfRound.Instance.mapScreen.targetedPlayer : null;
        if (playerToBeamUp == null) yield break;
        yield return new WaitForSeconds(BeamSeconds);
        if (playerToBeamUp.isPlayerDead)
        {
            if (playerToBeamUp.deadBody == null) yield break;
            playerToBeamUp.deadBody.transform.position = teleporterPosition.position;
            if (playerToBeamUp.deadBody.grabBodyObject != null) playerToBeamUp.deadBody.grabBodyObject.FallToGround();
        }
        else
        {
            playerToBeamUp.DropAllHeldItems();
            playerToBeamUp.isInElevator = true;
            playerToBeamUp.isInHangarShipRoom = true;
            playerToBeamUp.isInsideFactory = false;
            playerToBeamUp.TeleportPlayer(teleporterPosition.position);
        }
        shipTeleporterAudio.PlayOneShot(teleporterBeamUpSFX);
    }

    private IEnumerator beamOutPlayer()
    {
        yield return new WaitForSeconds(BeamSeconds);
        int index = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, GameNetworkManager.Instance.localPlayerController);
        if (index < 0) yield break;
        Vector3 destination = RoundManager.Instance != null ? RoundManager.Instance.RandomInsidePosition() : teleporterPosition.position + Vector3.forward * 30f;
        TeleportPlayerOutWithInverseTeleporter(index, destination);
    }

    public void TeleportPlayerOutWithInverseTeleporter(int playerObj, Vector3 teleportPos)
    {
        if (StartOfRound.Instance.allPlayerScripts[playerObj].isPlayerDead)
        {
            StartCoroutine(teleportBodyOut(playerObj, teleportPos));
            return;
        }
        PlayerControllerB player = StartOfRound.Instance.allPlayerScripts[playerObj];
        player.DropAllHeldItems();
        player.isInElevator = false;
        player.isInHangarShipRoom = false;
        player.isInsideFactory = true;
        player.TeleportPlayer(teleportPos);
        if (shipTeleporterAudio != null) shipTeleporterAudio.PlayOneShot(teleporterBeamUpSFX);
    }

    public IEnumerator teleportBodyOut(int playerObj, Vector3 teleportPosition)
    {
        yield return new WaitForSeconds(BeamSeconds);
        DeadBodyInfo body = StartOfRound.Instance.allPlayerScripts[playerObj].deadBody;
        if (body == null) yield break;
        body.transform.position = teleportPosition;
        if (body.grabBodyObject != null) body.grabBodyObject.FallToGround();
    }
}
