/*
 * Creates and drives one hosted game session. Start resets the engine loop, seeds randomness,
 * starts a host with the configured client count, loads the plug-ins, then builds the scene,
 * running frames between these steps. Execute strips a comment from a command line, finds the
 * Command-marked method by name through reflection, and runs it. It turns expected exceptions into
 * printed messages, then advances frames. The public fields hold the scene's managers that the
 * commands act on, and Players[0] is the host, exposed as Local. Status prints a snapshot of one
 * player, the ship and every enemy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalCompanyInputUtils.Api;
using Unity.Netcode;
using UnityEngine;

namespace LevelDown.Example;

/// <summary>
/// Plays the host's part: starts a host session, loads the plug-ins, builds the game's scene and
/// turns each command into the game event the real game would raise.
/// </summary>
public partial class Session
{
    /// <summary>
    /// The save file name. Credits are loaded from this file, and the game network manager is told
    /// to use it.
    /// </summary>
    public const string SaveFileName = "LCSaveFile1";
    /// <summary>
    /// Player i gets this id plus i.
    /// </summary>
    public const ulong FirstSteamId = 76561198000000001UL;

    public readonly SessionOptions Options;
    public readonly List<PlayerControllerB> Players = new();
    public StartOfRound Round;
    public Terminal Terminal;
    public QuickMenuManager QuickMenu;
    public HUDManager Hud;
    public ShipTeleporter Teleporter;
    public ShipTeleporter InverseTeleporter;
    public bool Quit;

    private Session(SessionOptions options) => Options = options;

    /// <summary>
    /// Players is empty until BuildScene runs, so Local is valid only after Boot.
    /// </summary>
    public PlayerControllerB Local => Players[0];

    public static Session Start(SessionOptions options)
    {
        var session = new Session(options);
        // Boot runs before the session is returned, so callers only ever get a fully built
        // session.
        session.Boot();
        return session;
    }

    private void Boot()
    {
        // Each session starts from a reset engine. A Seed option makes random rolls such as scrap
        // values repeat; with no seed, the tick count is used.
        EngineLoop.Reset();
        UnityEngine.Random.InitState(Options.Seed ?? Environment.TickCount);
        Directory.CreateDirectory(Options.SaveDirectory);
        // ES3 saves go to the chosen folder, which is created if needed.
        ES3.SaveDirectory = Options.SaveDirectory;

        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        // Clients 1 to Players - 1 connect after the host, which is client 0. Three players
        // connect clients 1 and 2; one player connects none.
        for (ulong client = 1; client < (ulong)Options.Players; client++)
            NetworkManager.Singleton.ConnectClient(client);

        // Plug-ins load before GameNetworkManager and the scene objects are created, so any
        // patches they apply are already in place for those objects.
        LoadPlugins();

        var gameNetworkManager = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        gameNetworkManager.currentSaveFileName = SaveFileName;
        gameNetworkManager.isHostingGame = true;
        // One frame runs between creating the game network manager and building the scene.
        EngineLoop.Frame();

        BuildScene();
        Frames();
    }

    /// <summary>
    /// Static, so it lasts across every session in one process.
    /// </summary>
    private static bool _pluginsLoaded;

    private void LoadPlugins()
    {
        // A second session in the same process loads the plug-ins again, so the first load's
        // patches come off before the plug-in patches afresh.
        if (_pluginsLoaded)
            new HarmonyLib.Harmony("dev.evdefen.leveldown").UnpatchAll("dev.evdefen.leveldown");
        _pluginsLoaded = true;
        // Config is read from the session's folder. Only the listed assemblies load, and the
        // casino's assembly is added only when Options.Casino is set.
        Chainloader.Initialize(Options.ConfigDirectory);
        var assemblies = new List<Assembly> { typeof(dev.evdefen.LevelDown.Plugin).Assembly, typeof(LcInputActions).Assembly };
        if (Options.Casino)
            assemblies.Add(typeof(LethalCasino.Custom.CustomPlayerController).Assembly);
        Chainloader.LoadPlugins(assemblies.ToArray());
    }

    private void BuildScene()
    {
        // A 400 by 400 slab whose top face lies at y 0, so anything placed at height 0 stands on
        // it.
        var floor = new GameObject("Floor") { layer = 8 };
        var floorBox = floor.AddComponent<BoxCollider>();
        floorBox.center = new Vector3(0f, -0.5f, 0f);
        floorBox.size = new Vector3(400f, 1f, 400f);

        var roundObject = new GameObject("StartOfRound");
        roundObject.AddComponent<NetworkObject>();
        var shipRoom = new GameObject("ShipInnerRoom");
        shipRoom.transform.SetParent(roundObject.transform, false);
        // A trigger box from y 0 to 4, reaching 5 units on each side of the origin. (-3, 0, 0)
        // lies inside it and (0, 0, 12) lies outside.
        var shipBounds = shipRoom.AddComponent<BoxCollider>();
        shipBounds.isTrigger = true;
        shipBounds.center = new Vector3(0f, 2f, 0f);
        shipBounds.size = new Vector3(10f, 4f, 10f);
        Round = roundObject.AddComponent<StartOfRound>();
        Round.shipInnerRoomBounds = shipBounds;
        // The elevator and the props container are both the round's own transform, so
        // Catalog.Spawn puts items under it.
        Round.elevatorTransform = roundObject.transform;
        Round.propsContainer = roundObject.transform;
        // Spawned on the network only after its fields are wired.
        roundObject.GetComponent<NetworkObject>().Spawn();

        Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        BuildHud(Hud);

        var terminalObject = new GameObject("Terminal");
        terminalObject.AddComponent<NetworkObject>();
        Terminal = terminalObject.AddComponent<Terminal>();
        // Credits come from the save file, or 60 when the key is absent.
        Terminal.groupCredits = ES3.Load("GroupCredits", SaveFileName, 60);
        terminalObject.GetComponent<NetworkObject>().Spawn();

        QuickMenu = BuildQuickMenu();

        var roundManagerObject = new GameObject("RoundManager");
        roundManagerObject.AddComponent<NetworkObject>();
        // Each session makes a new level from Catalog, whose items are rebuilt if their prefabs
        // were lost.
        roundManagerObject.AddComponent<RoundManager>().currentLevel = Catalog.Level();
        roundManagerObject.GetComponent<NetworkObject>().Spawn();
        Terminal.buyableItemsList = Catalog.Buyable;
        new GameObject("SoundManager").AddComponent<SoundManager>();
        Round.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();

        // The teleporters stand at x +3 and -3, both at z 3.
        Teleporter = BuildTeleporter("Teleporter", new Vector3(3f, 0f, 3f), false);
        InverseTeleporter = BuildTeleporter("InverseTeleporter", new Vector3(-3f, 0f, 3f), true);

        var playerObjects = new List<GameObject>();
        // Players are built in index order, so Players[i] has client id i, matching the clients
        // connected in Boot.
        for (int i = 0; i < Options.Players; i++)
            playerObjects.Add(BuildPlayer(i));
        Round.allPlayerScripts = Players.ToArray();
        Round.allPlayerObjects = playerObjects.ToArray();
        Round.playerSpawnPositions = playerObjects.Select(playerObject =>
        {
            var spawn = new GameObject("SpawnPosition");
            spawn.transform.position = playerObject.transform.position;
            return spawn.transform;
        }).ToArray();
        // The all-items list takes every catalog item, whether buyable or scrap.
        Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        Round.allItemsList.itemsList.AddRange(Catalog.Items);
        BuildEffectSources();
    }

    private GameObject BuildPlayer(int index)
    {
        // Index 0 is "Host" and 1 is "Bot"; after that come Bot2, Bot3 and so on.
        string name = index == 0 ? "Host" : index == 1 ? "Bot" : $"Bot{index}";
        var playerObject = new GameObject(name) { layer = 3 };
        // The object stays inactive while components and fields are added, so the components'
        // Awake runs only once it is activated, with the object already filled in.
        playerObject.SetActive(false);
        // Players stand 2 apart along x from -3: -3, -1, 1, and so on.
        playerObject.transform.position = new Vector3(-3f + 2f * index, 0f, 0f);
        playerObject.AddComponent<NetworkObject>();
        playerObject.AddComponent<CharacterController>().center = new Vector3(0f, 1f, 0f);
        var camera = new GameObject("PlayerCamera");
        camera.transform.SetParent(playerObject.transform, false);
        // The camera sits 1.6 above the feet. Only the host's camera carries the round's audio
        // listener.
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        camera.AddComponent<Camera>();
        if (index == 0)
            Round.audioListener = camera.AddComponent<AudioListener>();
        var player = playerObject.AddComponent<PlayerControllerB>();
        player.playerUsername = name;
        player.playerClientId = (ulong)index;
        player.actualClientId = (ulong)index;
        player.playerSteamId = FirstSteamId + (ulong)index;
        player.isPlayerControlled = true;
        player.playerBodyAnimator = playerObject.AddComponent<Animator>();
        player.statusEffectAudio = playerObject.AddComponent<AudioSource>();
        var radarDot = new GameObject("RadarDot");
        radarDot.transform.SetParent(playerObject.transform, false);
        player.mapRadarDotAnimator = radarDot.AddComponent<Animator>();
        // Client id maps to player index; the two are identical here.
        Round.ClientPlayerList[(ulong)index] = index;
        Players.Add(player);
        playerObject.SetActive(true);
        // Each player object is spawned owned by its own client id.
        playerObject.GetComponent<NetworkObject>().SpawnWithOwnership((ulong)index);
        return playerObject;
    }

    /// <summary>
    /// Runs one command line, then at least two frames so that deferred work is done.
    /// </summary>
    public void Execute(string line)
    {
        // Everything from '#' onward is a comment. A blank or comment-only line returns here,
        // before any frames run.
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        // A null separator array splits on any whitespace.
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            // The command word is lower-cased, so "LAND" works; the arguments keep their case.
            if (!Run(words[0].ToLowerInvariant(), words.Skip(1).ToArray()))
                Console.WriteLine($"unknown command: {words[0]}");
        }
        catch (Exception error) when (error is FormatException or ArgumentException or InvalidOperationException)
        {
            // Only these three exception types, and their subclasses, are caught; any other
            // exception escapes Execute.
            Console.WriteLine($"{words[0]}: {error.Message}");
        }
        // Once quit has run, no more frames are advanced.
        if (!Quit) Frames();
    }

    public static void Frames(int count = 2) => EngineLoop.Frames(count);

    /// <summary>
    /// Each second becomes 60 frames, rounded up, with a minimum of two: 0.5 gives 30 frames and
    /// 0.01 gives 2.
    /// </summary>
    public static void Wait(float seconds) => Frames(Math.Max(2, (int)Math.Ceiling(seconds * 60f)));

    private bool Run(string command, string[] args)
    {
        // Every call scans the methods through reflection, and the first method carrying the name
        // is used.
        MethodInfo method = typeof(Session).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .FirstOrDefault(m => m.GetCustomAttribute<CommandAttribute>()?.Name == command);
        if (method == null) return false;
        try
        {
            method.Invoke(this, new object[] { args });
        }
        catch (TargetInvocationException error) when (error.InnerException != null)
        {
            // Rethrows the command's own exception with its original stack, so Execute's filter
            // sees the real type rather than TargetInvocationException.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
        }
        return true;
    }

    [Command("status")]
    private void StatusCommand(string[] args) => Status(args.Length > 0 ? FindPlayer(args[0]) : Local);

    [Command("wait")]
    private void WaitCommand(string[] args)
    {
        float seconds = ParseFloat(args, 0);
        // The wait is wrapped so that enemy HP lost while time passes gets printed.
        ReportHits(() => Wait(seconds));
    }

    [Command("join")]
    private void JoinCommand(string[] args) => NetworkManager.Singleton.ConnectClient(ParseClient(args));

    [Command("leave")]
    private void LeaveCommand(string[] args) => NetworkManager.Singleton.DisconnectClient(ParseClient(args));

    [Command("quit")]
    private void QuitCommand(string[] args)
    {
        GameNetworkManager.Instance.Disconnect();
        Quit = true;
    }

    /// <summary>
    /// A client id that is not a number throws FormatException, which Execute prints.
    /// </summary>
    private static ulong ParseClient(string[] args) => ulong.Parse(Arg(args, 0), CultureInfo.InvariantCulture);

    /// <summary>
    /// Names are tried before indexes: "1" finds Bot unless some player is named "1". An unknown
    /// name or an index out of range throws.
    /// </summary>
    public PlayerControllerB FindPlayer(string name) =>
        Players.FirstOrDefault(p => string.Equals(p.playerUsername, name, StringComparison.OrdinalIgnoreCase))
        ?? (int.TryParse(name, out int index) && index >= 0 && index < Players.Count ? Players[index] : null)
        ?? throw new ArgumentException($"no player {name}");

    /// <summary>
    /// A missing word throws ArgumentException, so commands need no length checks of their own.
    /// </summary>
    private static string Arg(string[] args, int index) =>
        index < args.Length ? args[index] : throw new ArgumentException("missing argument");

    private static float ParseFloat(string[] args, int index) => float.Parse(Arg(args, index), CultureInfo.InvariantCulture);

    private void Status(PlayerControllerB p)
    {
        // Prints at most three decimals in the invariant culture: 1.23456 prints as "1.235".
        string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        // Empty slots print "-", and items without properties print their object name.
        var slots = string.Join(", ", p.ItemSlots.Select((item, i) =>
            $"{i}:{(item == null ? "-" : item.itemProperties != null ? item.itemProperties.itemName : item.name)}"));
        Vector3 position = p.transform.position;
        // Dead is shown in preference to critically injured.
        Console.WriteLine($"{p.playerUsername}: health {p.health}{(p.isPlayerDead ? " dead" : p.criticallyInjured ? " critically injured" : "")}, position ({F(position.x)}, {F(position.y)}, {F(position.z)}), " +
            $"grounded {p.thisController.isGrounded}, sprint meter {F(p.sprintMeter)}, sprint time {F(p.sprintTime)}, " +
            $"sprint multiplier {F(p.sprintMultiplier)}, movement speed {F(p.movementSpeed)}, jump force {F(p.jumpForce)}, " +
            $"carry weight {F(p.carryWeight)}, slots {p.ItemSlots.Length} [{slots}], held {(p.currentlyHeldObjectServer == null ? "nothing" : p.currentlyHeldObjectServer.itemProperties?.itemName)} (slot {p.currentItemSlot}), " +
            $"two-handed {p.twoHanded}, drowning timer {F(Round.drowningTimer)}, in ship {p.isInHangarShipRoom}");
        Console.WriteLine($"ship: credits {Terminal.groupCredits}, {(Round.inShipPhase ? "in orbit" : "landed")}");
        // Every enemy still in the scene is listed, dead ones included.
        foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            Console.WriteLine($"enemy: {enemy.enemyType.enemyName}, {enemy.enemyHP} HP{(enemy.isEnemyDead ? ", dead" : "")}");
    }
}

/// <summary>
/// Marks a Session method that runs the command of this name; it takes the command's arguments.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute : Attribute
{
    /// <summary>
    /// Run compares this with the lower-cased command word, so only a lower-case name can ever be
    /// reached.
    /// </summary>
    public string Name { get; }
    public CommandAttribute(string name) => Name = name;
}
