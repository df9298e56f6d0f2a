/*
 * Covers perks that grant other capabilities or multiply attributes, plus the Gambling Luck
 * integration. The tests load a save, open the Levels screen from the pause menu and level up
 * through the LevelUp helper. They then read capability and attribute levels back from the host's
 * LevelDownPlayer and check the source rows shown after pressing Y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LevelDown.Core;
using LevelDown.Core.Offerings;
using Xunit;

namespace LevelDown.Tests;

/// <summary>Granting perks, attribute multipliers and Gambling Luck.</summary>
public class GrantTests
{
    /// <summary>
    /// Free leveling mode lets level-ups be taken without earning XP, so one test can level up
    /// several times in a row.
    /// </summary>
    private static readonly string[] Free = { "[Progression]", "LevelingMode = Free" };

    /// <summary>Picks the attribute and the named offering on the open Levels screen and confirms.</summary>
    private static void LevelUp(Game game, string attribute, string offering = null)
    {
        // Offerings are generated again here to find the screen's 1-based button for a named
        // offering. This depends on generation returning the same list the screen shows. With no
        // name given, the first offering is taken.
        var offerings = Offerings.GenerateOfferings(LevelDownPlayer.GetLocal());
        int index = offering == null ? 0 : Array.FindIndex(offerings, o => o.Offering.Name == offering);
        Assert.True(index >= 0, $"{offering} is not offered");
        game.Run($"click Attribute{attribute}", $"click Offering {index + 1}", "click LevelUp");
    }

    private static Dictionary<string, int> Capabilities(Game game) =>
        LevelDownPlayer.GetForPlayer(game.Session.Local).Skills.CapabilityLevelsById();

    private static Dictionary<string, int> Attributes(LevelDownPlayer player) => player.Skills.AttributeLevelsById();

    [Fact]
    public void CallToChaosAndCallToPowerGrantAbilitiesShownAsGrantedByThePerk()
    {
        using var game = new Game(Free, Save.Player(Game.HostId, 2,
            Save.Skills(new[] { ("LUC", 2) }, new[] { ("LootValue", 2), ("CritChance", 2), ("CritGift", 1) })));
        game.Run("menu", "click LevelDownEntryButton");
        LevelUp(game, "LUC", "Call to Chaos");
        // Two distinct tier-1 abilities beside the LUC effects and the perk itself.
        Assert.Equal(new[] { "CallToChaos", "CritChance", "CritGift", "DoubleJump", "LootValue", "MonsterHunter" },
            Capabilities(game).Keys.Order());
        // Three level-ups in LUC take the host from level 3 to 6, so the next one is L7, where
        // Call to Power is offered.
        for (int level = 3; level < 6; level++)
            LevelUp(game, "LUC");
        LevelUp(game, "LUC", "Call to Power");

        var held = Capabilities(game);
        Assert.Equal((1, 1, 1), (held["CallToPower"], held["TripleJump"], held["ApexPredator"]));
        Assert.DoesNotContain("BigArms", held.Keys);
        string sources = game.Run("key y", "screen").Replace("\r", "");
        foreach (string line in new[] { "Double Jump\n  [Label] via Call to Chaos · L3", "Monster Hunter\n  [Label] via Call to Chaos · L3",
            "Triple Jump\n  [Label] via Call to Power · L7", "Apex Predator\n  [Label] via Call to Power · L7" })
            Assert.Contains(line, sources);
    }

    [Fact]
    public void WildSurgeAndPerfectStormMultiplyAttributesWithPointsFirstAndLaterGainsRescale()
    {
        using var game = new Game(Free, Save.Player(Game.HostId, 2, Save.Skills(new[] { ("STR", 1), ("LUC", 1) },
            new[] { ("CarryStrength", 1), ("LootValue", 1), ("CritChance", 1), ("CritGift", 1) })));
        LevelDownPlayer host = LevelDownPlayer.GetForPlayer(game.Session.Local);
        game.Run("menu", "click LevelDownEntryButton");
        LevelUp(game, "LUC", "Wild Surge");
        // Both attributes with points are candidates; the seed picks Strength, doubling its 1.
        Assert.Equal((1, 2, 2), (Capabilities(game)["MultiplyStrength"], Attributes(host)["STR"], Attributes(host)["LUC"]));
        for (int level = 3; level < 6; level++)
            LevelUp(game, "STR");
        // The doubled STR of 2, plus three level-ups worth 2 each under the multiplier: 2 + 3 × 2
        // = 8.
        Assert.Equal(8, Attributes(host)["STR"]);
        LevelUp(game, "STR", "Perfect Storm");

        // Luck is the only unmultiplied attribute with points, so it goes first; the second falls back to one without.
        var held = Capabilities(game);
        Assert.Equal(1, held["MultiplyLuck"]);
        Assert.Equal(1, held.GetValueOrDefault("MultiplyDexterity") + held.GetValueOrDefault("MultiplyConstitution"));
        // The L7 point in STR adds 2 (8 → 10), and the new Luck multiplier doubles LUC from 2 to
        // 4.
        Assert.Equal((10, 4), (Attributes(host)["STR"], Attributes(host)["LUC"]));
        Assert.Contains("slots 7 [", game.Run("status"));
        string sources = game.Run("key y", "screen").Replace("\r", "");
        foreach (string line in new[] { "+5 Strength multiplier L3 L4 L5 L6 L7", "+2 Luck multiplier L7",
            "Strength multiplier\n  [Label] via Wild Surge · L3", "Luck multiplier\n  [Label] via Perfect Storm · L7" })
            Assert.Contains(line, sources);
    }

    [Fact]
    public void GamblingLuckKeepsLuckinessAtTheLuckFloorWhileHigherNativeLuckDecays()
    {
        // With casino set, the harness loads the casino integration, and the log confirms that it
        // was detected.
        using var game = new Game(save: Save.Player(Game.HostId, 3, Save.Skills(new[] { ("LUC", 30) })), casino: true);
        Assert.Contains("LethalCasino detected; Gambling Luck integration enabled.", game.Output);
        // Both players report each gambled luckiness after a slight decay, except that the Host's
        // value doesn't fall below its floor of 0.3.
        string played = game.Run("gamble 0.5", "gamble 0.30004", "gamble 0.1").Replace("\r", "");
        Assert.Contains("luckiness Host: 0.49995\nluckiness Bot: 0.49995\n" +
            "luckiness Host: 0.3\nluckiness Bot: 0.29999\n" +
            "luckiness Host: 0.3\nluckiness Bot: 0.09995\n", played);
    }
}
