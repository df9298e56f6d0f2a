// Stand-in for the game's session and round flow (GameNetworkManager, StartOfRound, RoundManager, Terminal, ...): written from the plug-in's calls; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class GameRpcs
{
    // Registers the receive handlers of the game's own staged RPCs.
    public static void Register()
    {
        GiftBoxItem.InitializeRPCS_GiftBoxItem();
        Terminal.InitializeRPCS_Terminal();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;
    public PlayerControllerB localPlayerController;

    public void Awake()
    {
        Instance = this;
        GameRpcs.Register();
    }

    public void Start() { }

    // The game's own save values are the host's to write; the plug-in hooks this call.
    public void SaveGame()
    {
        // In the game a host's SaveGame writes the save file; in this stub a host returns here
        // without writing anything, so nothing is saved by this call.
        if (!isHostingGame) return;
    }

    public void Disconnect()
    {
        if (isHostingGame) SaveGame();
        if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
        isHostingGame = false;
    }
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity = 1;
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap = 3, maxScrap = 6;
}

public class ManualCameraRenderer : MonoBehaviour
{
    public PlayerControllerB targetedPlayer;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public Transform[] playerSpawnPositions = new Transform[0];
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, allPlayersDead;
    public int livingPlayers;
    public Transform elevatorTransform, propsContainer;
    public Collider shipInnerRoomBounds;
    public ManualCameraRenderer mapScreen;
    public AudioListener audioListener;
    public AllItemsList allItemsList;
    public ReverbPreset shipReverb;
    public float drowningTimer = 1f;
    public int allPlayersCollideWithMask = -5;

    NetworkManager _subscribed;

    public void Awake()
    {
        Instance = this;
        _subscribed = NetworkManager.Singleton;
        if (_subscribed != null) _subscribed.OnClientDisconnectCallback += OnClientDisconnect;
    }

    public void OnDestroy()
    {
        if (_subscribed != null) _subscribed.OnClientDisconnectCallback -= OnClientDisconnect;
        if (Instance == this) Instance = null;
    }

    public void Start() => livingPlayers = ControlledPlayers();

    int ControlledPlayers()
    {
        int count = 0;
        foreach (PlayerControllerB player in allPlayerScripts) if (player != null && player.isPlayerControlled) count++;
        return count;
    }

    public void StartGame()
    {
        if (!inShipPhase) return;
        inShipPhase = false;
        shipHasLanded = true;
        allPlayersDead = false;
        livingPlayers = ControlledPlayers();
        if (IsServer && RoundManager.Instance != null) RoundManager.Instance.SpawnScrapInLevel();
    }

    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipIsLeaving = true;
        StartCoroutine(EndOfGame());
    }

    IEnumerator EndOfGame()
    {
        yield return null;
        shipHasLanded = false;
        ReviveDeadPlayers();
        SetShipReadyToLand();
    }

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
    }

    public void ReviveDeadPlayers()
    {
        allPlayersDead = false;
        if (IsServer)
            foreach (RagdollGrabbableObject ragdoll in FindObjectsOfType<RagdollGrabbableObject>())
            {
                if (ragdoll.isHeld && ragdoll.playerHeldBy != null) ragdoll.playerHeldBy.DropAllHeldItems();
                if (ragdoll.IsSpawned) ragdoll.NetworkObject.Despawn();
            }
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB player = allPlayerScripts[i];
            if (player == null) continue;
            player.health = 100;
            player.MakeCriticallyInjured(false);
            player.isSinking = false;
            player.isUnderwater = false;
            player.sinkingValue = 0f;
            if (!player.isPlayerDead) continue;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.isInElevator = true;
            player.isInHangarShipRoom = true;
            player.isInsideFactory = false;
            if (player.thisController != null) player.thisController.enabled = true;
            player.disableMoveInput = false;
            player.disableLookInput = false;
            player.disableInteract = false;
            Vector3 spawn = i < playerSpawnPositions.Length && playerSpawnPositions[i] != null ? playerSpawnPositions[i].position
                : elevatorTransform != null ? elevatorTransform.position : Vector3.zero;
            player.TeleportPlayer(spawn);
            if (player.deadBody != null)
            {
                Destroy(player.deadBody.gameObject);
                player.deadBody = null;
            }
        }
        livingPlayers = ControlledPlayers();
        drowningTimer = 1f;
    }

    public void OnClientDisconnect(ulong clientId)
    {
        if (!IsServer) return;
        PlayerControllerB player;
        if (ClientPlayerList.TryGetValue(clientId, out int index) && index < allPlayerScripts.Length) player = allPlayerScripts[index];
        else player = Array.Find(allPlayerScripts, p => p != null && p.isPlayerControlled && p.actualClientId == clientId);
        ClientPlayerList.Remove(clientId);
        if (player == null) return;
        player.DropAllHeldItems(true, true);
        player.isPlayerControlled = false;
        if (player.IsSpawned) player.NetworkObject.ChangeOwnership(0);
        livingPlayers = ControlledPlayers();
    }

    /// <summary>
    /// In the game this call updates each player's voice audio effects; this stub does nothing.
    /// </summary>
    public void UpdatePlayerVoiceEffects() { }

    public void RefreshPlayerVoicePlaybackObjects()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
            if (player != null && player.currentVoiceChatIngameSettings == null)
                player.currentVoiceChatIngameSettings = player.GetComponentInChildren<PlayerVoiceIngameSettings>();
    }

    /// <summary>
    /// In the game this switches the spectator camera for the game-over screen; this stub does
    /// nothing with either argument.
    /// </summary>
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { }

    public void SetPlayerObjectExtrapolate(bool enable) { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 1f;
    public GameObject[] insideAINodes = new GameObject[0];

    public void Awake() => Instance = this;

    public Vector3 RandomInsidePosition()
    {
        if (insideAINodes.Length > 0) return insideAINodes[UnityEngine.Random.Range(0, insideAINodes.Length)].transform.position;
        return new Vector3(UnityEngine.Random.Range(-10f, 10f), 0f, UnityEngine.Random.Range(10f, 30f));
    }

    public void SpawnScrapInLevel()
    {
        if (currentLevel == null || currentLevel.spawnableScrap.Count == 0) return;
        int totalRarity = 0;
        foreach (SpawnableItemWithRarity scrap in currentLevel.spawnableScrap) totalRarity += Math.Max(0, scrap.rarity);
        if (totalRarity <= 0) return;
        int count = UnityEngine.Random.Range(currentLevel.minScrap, currentLevel.maxScrap + 1);
        Transform parent = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
        for (int n = 0; n < count; n++)
        {
            int pick = UnityEngine.Random.Range(0, totalRarity);
            Item item = null;
            foreach (SpawnableItemWithRarity scrap in currentLevel.spawnableScrap)
            {
                pick -= Math.Max(0, scrap.rarity);
                if (pick < 0) { item = scrap.spawnableItem; break; }
            }
            if (item == null || item.spawnPrefab == null) continue;
            Vector3 position = RandomInsidePosition() + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.5f, UnityEngine.Random.Range(-1f, 1f));
            GrabbableObject grabbable = Instantiate(item.spawnPrefab, position, Quaternion.identity, parent).GetComponent<GrabbableObject>();
            grabbable.FallToGround();
            // In the game the spawned scrap values are sent to clients through an RPC; this stub
            // sends no RPC and calls SetScrapValue only on the spawning side.
            grabbable.SetScrapValue((int)(UnityEngine.Random.Range(item.minValue, item.maxValue) * scrapValueMultiplier));
            grabbable.NetworkObject.Spawn();
        }
    }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public Item[] buyableItemsList = new Item[0];

    const uint SyncGroupCreditsClientRpcId = 4169547137u;

    [ClientRpc]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        NetworkManager networkManager = NetworkManager;
        if (networkManager == null || !networkManager.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
        {
            ClientRpcParams clientRpcParams = default;
            FastBufferWriter bufferWriter = __beginSendClientRpc(SyncGroupCreditsClientRpcId, clientRpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, newGroupCredits);
            BytePacker.WriteValueBitPacked(bufferWriter, numItemsInShip);
            __endSendClientRpc(ref bufferWriter, SyncGroupCreditsClientRpcId, clientRpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.None;
        // In the game this RPC also stores numItemsInShip as the dropship's item count; this stub
        // reads that argument and ignores it.
        groupCredits = newGroupCredits;
    }

    internal static void InitializeRPCS_Terminal()
    {
        NetworkManager.__rpc_func_table[SyncGroupCreditsClientRpcId] = __rpc_handler_SyncGroupCreditsClientRpc;
    }

    static void __rpc_handler_SyncGroupCreditsClientRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        ByteUnpacker.ReadValueBitPacked(reader, out int newGroupCredits);
        ByteUnpacker.ReadValueBitPacked(reader, out int numItemsInShip);
        var terminal = (Terminal)target;
        terminal.__rpc_exec_stage = __RpcExecStage.Execute;
        terminal.SyncGroupCreditsClientRpc(newGroupCredits, numItemsInShip);
        terminal.__rpc_exec_stage = __RpcExecStage.None;
    }
}
