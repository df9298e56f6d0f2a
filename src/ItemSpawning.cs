/*
 * Spawns a networked grabbable item from a prefab near a given position and parents it to the ship
 * elevator or the props container. The fall setup is seeded with a raised start point, and a
 * coroutine clears the landing flags one frame later. The scrap value is applied locally before
 * the network spawn and then sent to clients by RPC.
 */
using GameNetcodeStuff;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;

public static class ItemSpawning
{
    /// <summary>
    /// Waits until the end of the current frame, then resets the landing flags and fall time so the
    /// item counts as not yet on the ground.
    /// </summary>
    public static System.Collections.IEnumerator SetObjectToHitGroundSFX(GrabbableObject gObject)
    {
        yield return new WaitForEndOfFrame();

        Debug.Log("Setting " +  gObject.itemProperties.itemName + " hit ground to false");
        gObject.reachedFloorTarget = false;
        gObject.hasHitGround = false;
        gObject.fallTime = 0;
    }

    /// <summary>
    /// Checks in order: ship phase, then a player in the elevator, then the props container. A null
    /// nearPlayer reaches the props container unless the ship phase is on.
    /// </summary>
    private static Transform GetParentTransform(PlayerControllerB nearPlayer)
    {
        if (StartOfRound.Instance.inShipPhase)
        {
            dev.evdefen.LevelDown.Plugin.Logger.LogInfo("In ship phase, using elevator as parent.");
            return StartOfRound.Instance.elevatorTransform;
        }
        else if (nearPlayer != null && nearPlayer.isInElevator)
        {
            dev.evdefen.LevelDown.Plugin.Logger.LogInfo("Player is in elevator, using elevator transform as parent.");
            return StartOfRound.Instance.elevatorTransform;
        }
        else
        {
            dev.evdefen.LevelDown.Plugin.Logger.LogInfo("Using default item parent transform.");
            return StartOfRound.Instance.propsContainer;
        }
    }

    public static GrabbableObject SpawnItem(GameObject itemPrefab, Vector3 position, PlayerControllerB nearPlayer = null, int scrapValue = 0)
    {
        Transform parentTransform = GetParentTransform(nearPlayer);
        dev.evdefen.LevelDown.Plugin.Logger.LogInfo($"Spawning item {itemPrefab.name} at {position}, parent {parentTransform}, scrap value {scrapValue}");

        // Declare target around where the player is standing instead of deep in the floor to avoid timed dramatic spin
        Vector3 targetPosition = position + Vector3.up * 0.25f;

        GameObject gameObject = UnityEngine.Object.Instantiate(itemPrefab, targetPosition, Quaternion.identity, parentTransform);
        GrabbableObject gObject = gameObject.GetComponent<GrabbableObject>();

        // Avoid spinning when spawned if timed spin is on
        gObject.startFallingPosition = targetPosition;
        gObject.fallTime = 0;
        gObject.StartCoroutine(SetObjectToHitGroundSFX(gObject));
        // The floor target comes from the original position, not the raised one.
        gObject.targetFloorPosition = gObject.GetItemFloorPosition(position);


        if (nearPlayer != null && nearPlayer.isInHangarShipRoom)
        {
            nearPlayer.SetItemInElevator(true, true, gObject);
        }

        // The field is set for every item, but SetScrapValue runs only for scrap.
        gObject.scrapValue = scrapValue;
        if (gObject.itemProperties.isScrap)
            gObject.SetScrapValue(scrapValue);

        gObject.NetworkObject.Spawn();
        // The parent is set again after the spawn, keeping the world position, so the parenting
        // goes through the network object.
        gObject.NetworkObject.TrySetParent(parentTransform, true);

        if (gObject.itemProperties.isScrap)
            LevelDownNetworking.Instance.SyncSpawnedScrapValueClientRpc(gObject.NetworkObject, scrapValue);

        return gObject;
    }

    public static Vector3 GetRandomOffset()
    {
        // Gives a random horizontal offset of up to 0.02 on x and z, with y kept at zero.
        return new Vector3(Random.Range(-0.02f, 0.02f), 0f, Random.Range(-0.02f, 0.02f));
    }
}
