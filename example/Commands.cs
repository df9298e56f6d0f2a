/*
 * Defines the session's commands. Each is a method marked with Command, which Run finds by name
 * and calls with the words that follow it. Commands act through the host player (Local) or a
 * player looked up by FindPlayer. Bad input surfaces as FormatException, ArgumentException or
 * InvalidOperationException, and Execute prints these instead of stopping. ReportNewItems and
 * ReportHits wrap an action: they snapshot items or enemy HP before it runs and print what changed
 * afterwards. Walk, LookAt and InFront place and aim a player for the commands that need it.
 */
using System;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using LethalCasino.Custom;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Button = UnityEngine.UI.Button;

namespace LevelDown.Example;

/// <summary>
/// Each command is one game event, raised through the game method the real game would call.
/// </summary>
public partial class Session
{
    [Command("land")]
    private void LandCommand(string[] args)
    {
        // Items that appear during StartGame are printed with their values under the "scrap"
        // label.
        ReportNewItems("scrap", Round.StartGame);
    }

    [Command("end-round")]
    private void EndRoundCommand(string[] args)
    {
        // Leaving is refused while the ship is in orbit. Execute runs its own two frames after
        // these four.
        if (Round.inShipPhase) throw new InvalidOperationException("the ship is in orbit; land first");
        Round.ShipLeave();
        Frames(4);
    }

    [Command("spawn-enemy")]
    private void SpawnEnemyCommand(string[] args)
    {
        // The name is the first word and HP the second. "spawn-enemy Thing 3 2.5" makes a Thing
        // with 3 HP and power 2.5. Power defaults to 1. A missing HP word throws before anything
        // is built.
        int hp = int.Parse(Arg(args, 1), CultureInfo.InvariantCulture);
        float power = args.Length > 2 ? ParseFloat(args, 2) : 1f;
        EnemyAI enemy = Catalog.SpawnEnemy(Arg(args, 0), hp, power, InFront(Local, 1.5f));
        Console.WriteLine($"enemy: {enemy.enemyType.enemyName} with {enemy.enemyHP} HP");
    }

    [Command("spawn-item")]
    private void SpawnItemCommand(string[] args)
    {
        // An optional second word overrides the scrap value: "spawn-item Shovel 5" gives a shovel
        // worth 5. Only the first word is the name, so names with spaces need hyphens, as in
        // "Gold-bar".
        int? value = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : null;
        GrabbableObject item = Catalog.Spawn(Arg(args, 0), InFront(Local, 1f) + Vector3.up * 0.2f, value);
        Console.WriteLine($"item: {item.itemProperties.itemName}" + (item.scrapValue > 0 ? $" worth {item.scrapValue}" : ""));
    }

    [Command("grab")]
    private void GrabCommand(string[] args)
    {
        // Unlike spawn-item, every word joins into the name, so "grab Gold bar" works. Hyphens do
        // not, because this match is on the exact itemName.
        string name = string.Join(" ", args);
        // Only loose items that have item properties count, and the one nearest the host is
        // chosen.
        GrabbableObject item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(i => !i.isHeld && i.itemProperties != null && string.Equals(i.itemProperties.itemName, name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => Vector3.Distance(i.transform.position, Local.transform.position))
            .FirstOrDefault() ?? throw new ArgumentException($"no {name} lies here");
        // The player is turned toward the item before BeginGrabObject. The printed result comes
        // from the item's state after a frame, not from the call itself.
        LookAt(Local, item.transform.position);
        Local.BeginGrabObject();
        Frames();
        Console.WriteLine(item.isHeld && item.playerHeldBy == Local ? $"holding {item.itemProperties.itemName}" : $"could not grab {name}");
    }

    [Command("drop")]
    private void DropCommand(string[] args) => Local.DiscardHeldObject();

    /// <summary>
    /// The slot number is passed on as given, with no range check here.
    /// </summary>
    [Command("slot")]
    private void SlotCommand(string[] args) => Local.SwitchToItemSlot(int.Parse(Arg(args, 0), CultureInfo.InvariantCulture));

    [Command("use")]
    private void UseCommand(string[] args)
    {
        // A null held object stops the command before anything is used.
        GrabbableObject held = Local.currentlyHeldObjectServer ?? throw new InvalidOperationException("nothing in hand");
        // The wrappers are nested, so a single use reports both the enemies whose HP changed and
        // the items that appeared.
        ReportNewItems("item", () => ReportHits(() => held.UseItemOnClient()));
    }

    /// <summary>
    /// (-3, 0, 0) is the host's starting spot, inside the ship room's box.
    /// </summary>
    [Command("ship")]
    private void ShipCommand(string[] args) => Walk(Local, new Vector3(-3f, 0f, 0f));

    /// <summary>
    /// (0, 0, 12) lies beyond the ship room box, which reaches only 5 units from the origin. A
    /// named player can be sent there instead of the host.
    /// </summary>
    [Command("outside")]
    private void OutsideCommand(string[] args) => Walk(args.Length > 0 ? FindPlayer(args[0]) : Local, new Vector3(0f, 0f, 12f));

    [Command("damage")]
    private void DamageCommand(string[] args)
    {
        // The second word names a CauseOfDeath member, ignoring case. With no second word the
        // cause is Unknown, and an unknown name throws ArgumentException.
        var cause = args.Length > 1 ? Enum.Parse<CauseOfDeath>(args[1], true) : CauseOfDeath.Unknown;
        Local.DamagePlayer(int.Parse(Arg(args, 0), CultureInfo.InvariantCulture), causeOfDeath: cause);
    }

    [Command("die")]
    private void DieCommand(string[] args) => (args.Length > 0 ? FindPlayer(args[0]) : Local).KillPlayer(Vector3.zero);

    [Command("jump")]
    private void JumpCommand(string[] args)
    {
        // The key is held for exactly one frame, so the input system sees it go down and then up.
        EngineLoop.PressKey(Key.Space);
        EngineLoop.Frame();
        EngineLoop.ReleaseKey(Key.Space);
    }

    [Command("sprint")]
    private void SprintCommand(string[] args)
    {
        // Sprint and forward input are set directly, held for the given time, then cleared.
        // "sprint 2" holds them for 120 frames through Wait.
        Local.isSprinting = true;
        Local.moveInputVector = new Vector2(0f, 1f);
        Wait(ParseFloat(args, 0));
        Local.isSprinting = false;
        Local.moveInputVector = Vector2.zero;
    }

    [Command("swim")]
    private void SwimCommand(string[] args)
    {
        // Any earlier water box is destroyed first, so repeated swims do not stack trigger boxes.
        if (Local.underwaterCollider != null) UnityEngine.Object.Destroy(Local.underwaterCollider.gameObject);
        // A trigger box 6 units on a side, centered on the camera, serves as the water the player
        // is in.
        var water = new GameObject("Water") { layer = 4 };
        water.transform.position = Local.gameplayCamera.transform.position;
        var box = water.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(6f, 6f, 6f);
        Local.isUnderwater = true;
        Local.underwaterCollider = box;
        Wait(ParseFloat(args, 0));
        // The player surfaces: the head comes up for air, the body stays in the water.
        Local.isUnderwater = false;
    }

    [Command("teleport")]
    private void TeleportCommand(string[] args)
    {
        // The map screen's target is set before the button press: the named player, or the host.
        Round.mapScreen.targetedPlayer = args.Length > 0 ? FindPlayer(args[0]) : Local;
        Teleporter.PressTeleportButtonOnLocalClient();
        // Waits 3.5 seconds, which is 210 frames.
        Wait(3.5f);
    }

    [Command("inverse-teleport")]
    private void InverseTeleportCommand(string[] args)
    {
        // Same press and 3.5-second wait as teleport, but with no target set.
        InverseTeleporter.PressTeleportButtonOnLocalClient();
        Wait(3.5f);
    }

    [Command("look")]
    private void LookCommand(string[] args)
    {
        // Enemies are searched first, so a name shared by an enemy and a player resolves to the
        // enemy. Arg throws if no name is given.
        EnemyAI enemy = UnityEngine.Object.FindObjectsOfType<EnemyAI>()
            .FirstOrDefault(e => string.Equals(e.enemyType.enemyName, Arg(args, 0), StringComparison.OrdinalIgnoreCase));
        if (enemy != null)
        {
            // Aims at the collider's bounds center, 1 unit above the enemy's origin.
            LookAt(Local, enemy.GetComponent<Collider>().bounds.center);
            return;
        }
        PlayerControllerB target = FindPlayer(Arg(args, 0));
        // A dead player whose body exists is looked at where the body lies; otherwise the target
        // is their camera at eye height.
        Vector3 at = target.isPlayerDead && target.deadBody != null
            ? target.deadBody.transform.position
            : target.gameplayCamera.transform.position;
        Vector3 flat = Local.transform.position - at;
        flat.y = 0f;
        // This is the direction from the target to the host on the ground plane. When they are
        // within 0.1 units of each other it falls back to -z, so the host still ends up 1 unit
        // away.
        Vector3 away = flat.sqrMagnitude > 0.01f ? flat.normalized : new Vector3(0f, 0f, -1f);
        // The host walks to a point 1 unit from the target at ground height, then turns to face
        // the target.
        Walk(Local, new Vector3(at.x, 0f, at.z) + away * 1f);
        LookAt(Local, at);
    }

    [Command("key")]
    private void KeyCommand(string[] args)
    {
        // The key name is a Key enum member, case ignored. With no hold time, Wait(0) still runs
        // its two-frame minimum.
        Key key = Enum.Parse<Key>(Arg(args, 0), true);
        EngineLoop.PressKey(key);
        Wait(args.Length > 1 ? ParseFloat(args, 1) : 0f);
        EngineLoop.ReleaseKey(key);
    }

    [Command("pad")]
    private void PadCommand(string[] args) => EngineLoop.PressButton(Arg(args, 0));

    [Command("menu")]
    private void MenuCommand(string[] args) => QuickMenu.OpenQuickMenu();

    [Command("close-menu")]
    private void CloseMenuCommand(string[] args) => QuickMenu.CloseQuickMenu();

    [Command("click")]
    private void ClickCommand(string[] args)
    {
        string name = Arg(args, 0);
        // The second word is 1-based: "click Quit 2" takes the second match. Without it, the first
        // match is used.
        int index = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) - 1 : 0;
        var buttons = PanelHost.FindButtons(name);
        // Panel buttons are tried first. The scene's UI Buttons are searched by GameObject name
        // only when the panel list is too short for the index.
        if (index < buttons.Count)
        {
            // Click returning false is reported as the button being disabled.
            if (!PanelHost.Click(buttons[index])) Console.WriteLine($"{name} is disabled");
            return;
        }
        // FindObjectsOfType skips inactive objects, so quick menu buttons are found only while the
        // menu is open. Skip applies the same index to these matches.
        Button button = UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.gameObject.name == name).Skip(index).FirstOrDefault()
            ?? throw new ArgumentException($"no button {name}");
        button.onClick.Invoke();
    }

    [Command("screen")]
    private void ScreenCommand(string[] args)
    {
        PanelHost.Dump(Console.Out);
        // Menu buttons are listed only while the quick menu is open, each with its label text.
        if (QuickMenu.isMenuOpen)
        {
            Console.WriteLine("[menu]");
            foreach (Button button in QuickMenu.GetComponentsInChildren<Button>())
                Console.WriteLine($"  [{button.gameObject.name}] {button.GetComponentInChildren<TextMeshProUGUI>()?.text}");
        }
        Console.WriteLine($"[hud] weight {Hud.weightCounter.text}");
        // Each slot frame is shown by its x position, with a star when its icon is enabled. The
        // four frames BuildHud makes print -67.5 -22.5 22.5 67.5.
        var frames = Hud.itemSlotIconFrames.Select((frame, i) =>
            frame.rectTransform.anchoredPosition.x.ToString("0.#", CultureInfo.InvariantCulture) + (Hud.itemSlotIcons[i].enabled ? "*" : ""));
        Console.WriteLine($"[hud] slots {Hud.itemSlotIconFrames.Length} at x {string.Join(" ", frames)} (* icon shown), " +
            $"two-handed {(Hud.holdingTwoHandedItem.enabled ? "on" : "off")}");
    }

    [Command("gamble")]
    private void GambleCommand(string[] args)
    {
        var controllers = UnityEngine.Object.FindObjectsOfType<CustomPlayerController>();
        // No controller in the scene throws, so nothing is printed.
        if (controllers.Length == 0) throw new InvalidOperationException("the casino is not here");
        foreach (CustomPlayerController controller in controllers)
        {
            // A given value is the casino's own (native) luckiness, as its lucky items would set it.
            if (args.Length > 0) controller.luckiness = ParseFloat(args, 0);
            // ProcessLuckiness runs even when no value is given, so the printout shows its result
            // on the current luckiness.
            controller.ProcessLuckiness();
            Console.WriteLine($"luckiness {controller.playerController.playerUsername}: {controller.luckiness.ToString("0.#####", CultureInfo.InvariantCulture)}");
        }
    }

    /// <summary>
    /// Runs an event, then prints each enemy whose HP it lowered.
    /// </summary>
    private static void ReportHits(Action run)
    {
        // HP is snapshotted per enemy object. Enemies created during run are not in the snapshot
        // and are never reported.
        var enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>().ToDictionary(enemy => enemy, enemy => enemy.enemyHP);
        run();
        // Only changed HP is printed. 5 before and 3 after reads "hit for 2, 3 HP"; a heal would
        // show a negative hit.
        foreach (var (enemy, hp) in enemies.Where(pair => pair.Key.enemyHP != pair.Value))
            Console.WriteLine($"enemy: {enemy.enemyType.enemyName} hit for {hp - enemy.enemyHP}, {enemy.enemyHP} HP{(enemy.isEnemyDead ? ", dead" : "")}");
    }

    /// <summary>
    /// Runs an event, then prints each item that appeared with its value, after the label.
    /// </summary>
    private static void ReportNewItems(string label, Action run)
    {
        // Newness is decided by object identity, not by name. An item destroyed during run simply
        // does not appear.
        var before = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().ToHashSet();
        run();
        foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(item => !before.Contains(item)))
            Console.WriteLine($"{label}: {item.itemProperties.itemName} worth {item.scrapValue}");
    }

    private static Vector3 InFront(PlayerControllerB player, float distance)
    {
        // Forward is flattened so the point stays at the player's height. If the body faced
        // straight up or down, the flattened vector is zero and the point is the player's own
        // position.
        Vector3 forward = player.transform.forward;
        forward.y = 0f;
        return player.transform.position + forward.normalized * distance;
    }

    /// <summary>
    /// Moves the player to a point as its own walking does, through its character controller: no teleport.
    /// </summary>
    private static void Walk(PlayerControllerB player, Vector3 to) => player.thisController.Move(to - player.transform.position);

    /// <summary>
    /// Turns the player toward a point: the body about the vertical axis, the camera up or down.
    /// </summary>
    private static void LookAt(PlayerControllerB player, Vector3 point)
    {
        // The body turns only about the vertical axis. Within 0.01 units horizontally it keeps its
        // heading, because LookRotation of a zero vector has no direction.
        Vector3 flat = point - player.transform.position;
        flat.y = 0f;
        if (flat.sqrMagnitude > 0.0001f)
            player.transform.rotation = Quaternion.LookRotation(flat.normalized);
        // The camera is set after the body turns, so its world rotation points straight at the
        // point, pitch included.
        Vector3 eye = player.gameplayCamera.transform.position;
        player.gameplayCamera.transform.rotation = Quaternion.LookRotation((point - eye).normalized);
    }
}
