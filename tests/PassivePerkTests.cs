/*
 * Grants one passive perk per test through a hand-written save, runs commands against the
 * resulting Game, and compares player fields, HUD text or round values with the vanilla figures
 * given in the comments. The respec test also goes through the menu and checks that the slot HUD
 * is rebuilt and that items in removed slots are dropped.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LevelDown.Tests;

/// <summary>The passive perks, each granted by a hand-written save.</summary>
public class PassivePerkTests
{
    [Fact]
    public void CarryStrengthLowersTheCarryWeightAndTheHudShowsTheUnreducedWeight()
    {
        using var game = new Game(save: Save.HostWith(("CarryStrength", 2)));
        string screen = game.Run("spawn-item Gold-bar", "grab Gold bar", "spawn-item Gold-bar", "grab Gold bar", "screen");
        // Vanilla: 1 + 2 × 0.77 = 2.54; with the perk the 1.54 above 1 is divided by 1.4.
        Assert.Equal(2.1f, game.Session.Local.carryWeight, 3);
        // The HUD figure comes from the unreduced 2.54, not the 2.1 above; carriage returns are
        // stripped so the two-line match holds for either line ending.
        Assert.Contains("[hud] weight 162 lb\nso strong! :)", screen.Replace("\r", ""));
        // One bar left: 1 + 0.77 / 1.4.
        game.Run("drop");
        Assert.Equal(1.55f, game.Session.Local.carryWeight, 3);
    }

    [Fact]
    public void CarrySlotsGrowTheSlotsAndHudAndARespecDropsTheItemsInTheRemovedSlots()
    {
        var save = Save.HostWith(("CarrySlots", 2));
        // The 1000 credits pay for the respec later; the first respec costs 250.
        save["GroupCredits"] = Save.Int(1000);
        using var game = new Game(save: save);
        var host = game.Session.Local;
        // The two extra slots make six, placed 45 apart and centred on 0, from −112.5 to 112.5.
        Assert.Contains("[hud] slots 6 at x -112.5 -67.5 -22.5 22.5 67.5 112.5 ", game.Run("screen"));
        foreach (string item in new[] { "Flashlight", "Shovel", "Walkie-talkie", "Spray paint", "Knife", "Walkie-talkie" })
            game.Run($"spawn-item {item.Replace(' ', '-')}", $"grab {item}");
        // Slots 4 and 5, holding the Knife and the second walkie-talkie, are captured before the
        // respec removes the two extra slots.
        var dropped = host.ItemSlots.Skip(4).ToArray();
        // Slot 2 holds the first walkie-talkie; it is selected and used before the respec is
        // confirmed through the menu.
        game.Run("slot 2", "use", "menu", "click LevelDownEntryButton", "click Respec", "click ConfirmRespec");
        Assert.Equal(new[] { "Flashlight", "Shovel", "Walkie-talkie", "Spray paint" }, host.ItemSlots.Select(i => i.itemProperties.itemName));
        Assert.All(dropped, item => Assert.False(item.isHeld || item.isPocketed || item.parentObject != null));
        Assert.Equal(1.08f, host.carryWeight, 3);
        // The held walkie survives the drop of the other one and keeps its controls.
        Assert.True(host.holdingWalkieTalkie && host.equippedUsableItemQE);
        Assert.Contains("[hud] slots 4 at x -67.5* -22.5* 22.5* 67.5* ", game.Run("screen"));
        // Only active Slot images directly under the HUD are counted, so the images of the two
        // removed slots must be gone or inactive.
        Assert.Equal(4, game.Session.Hud.GetComponentsInChildren<Image>().Count(i => i.transform.parent == game.Session.Hud.transform && i.name.StartsWith("Slot")));
    }

    [Fact]
    public void StaminaSetsTheSprintTimeSoTheMeterDrainsSlower()
    {
        using var game = new Game(save: Save.HostWith(("Stamina", 2)));
        game.Run("sprint 1");
        // Stamina 2 raises sprintTime from 5 to 7; one second of drain at 0.19 × 5 / 7 ≈ 0.136
        // leaves about 0.864 of the meter.
        Assert.Equal(7f, game.Session.Local.sprintTime);
        // Vanilla drains about 0.19 in a second; 5 / 7 of it here.
        Assert.InRange(game.Session.Local.sprintMeter, 0.85f, 0.87f);
    }

    [Fact]
    public void SprintSpeedRaisesTheSprintMultiplierPast2Point25AndItFallsBackAfterwards()
    {
        using var game = new Game(save: Save.HostWith(("SprintSpeed", 2)));
        game.Run("sprint 3");
        // Vanilla reaches 1.83 and 26 m in these 3 s.
        Assert.InRange(game.Session.Local.sprintMultiplier, 2.9f, 4.05f);
        Assert.InRange(game.Session.Local.transform.position.z, 40f, 45f);
        game.Run("wait 1");
        // After a second without sprinting, the multiplier is back to exactly 1.
        Assert.Equal(1f, game.Session.Local.sprintMultiplier, 3);
    }

    [Fact]
    public void LootValueSumsThePartysLevelsForTheScrapSpawnedAtLanding()
    {
        var save = Save.HostWith(("LootValue", 2));
        // Merging the Bot's save entries gives both players Loot Value 2, four levels in all; 35 ×
        // 1.2 = 42 means 0.05 per level.
        foreach (var entry in Save.Player(Game.BotId, 1, Save.Skills(Array.Empty<(string, int)>(), new[] { ("LootValue", 2) })))
            save[entry.Key] = entry.Value;
        using var game = new Game(save: save);
        // The knife is always worth 35; four party levels make it 35 × 1.2.
        Assert.Contains("scrap: Knife worth 42", game.Run("land"));
        // The bonus reaches the item's value without going through RoundManager's global
        // multiplier, which stays 1.
        Assert.Equal(1f, RoundManager.Instance.scrapValueMultiplier);
    }

    [Fact]
    public void HealthRegenHealsTheLocalPlayerAndEndsTheCriticalInjuryAt20()
    {
        using var game = new Game(save: Save.HostWith(("HealthRegen", 2)));
        Assert.Contains("health 6 critically injured", game.Run("damage 95", "status"));
        // Health rises from 6 to 19 in 13.5 s and is still flagged critically injured below 20.
        Assert.Contains("health 19 critically injured", game.Run("wait 13.5", "status"));
        // Reaching 20 clears the critical flag, so the status no longer shows it.
        Assert.Contains("health 20, ", game.Run("wait 1", "status"));
    }

    [Fact]
    public void BreathingCapacityRefillsAirPastOneSoALongerDiveIsSurvived()
    {
        using var game = new Game(save: Save.Player(Game.HostId, 1, Save.Skills(new[] { ("CON", 5) }, new[] { ("BreathingCapacity", 5) })));
        game.Run("swim 5", "wait 2");
        // After 5 s under water and 2 s out, the air timer has refilled to 2, past 1.
        Assert.Equal(2f, game.Session.Round.drowningTimer, 3);
        // Vanilla drowns after 10 s under water.
        game.Run("swim 15");
        Assert.False(game.Session.Local.isPlayerDead);
        // At vanilla's drain of 0.1 a second (1 over 10 s), 15 s under water takes 1.5 of the 2,
        // leaving 0.5.
        Assert.InRange(game.Session.Round.drowningTimer, 0.45f, 0.55f);
    }

    [Fact]
    public void BigHandsHoldsATwoHandedItemInOneHandSoAnotherCanBeGrabbed()
    {
        using var game = new Game(save: Save.HostWith(("BigHands", 1)));
        // The extension ladder is two-handed; with Big Hands the screen shows two-handed off, and
        // a Shovel can still be grabbed.
        string output = game.Run("spawn-item Extension-ladder", "grab Extension ladder", "screen", "spawn-item Shovel", "grab Shovel");
        Assert.Contains("two-handed off", output);
        Assert.Contains("holding Shovel", output);
        Assert.False(game.Session.Local.twoHanded);
        // Back to the ladder in slot 0, still in one hand.
        Assert.Contains("two-handed off", game.Run("slot 0", "screen"));
        Assert.False(game.Session.Local.twoHanded);
    }
}
