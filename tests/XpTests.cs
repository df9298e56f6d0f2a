/*
 * Tests how round XP is earned and paid. Kills, scrap carried into the ship and survival are
 * summed at round end and saved. Each item is credited only once, and only recent player hits earn
 * a kill. Also covers the caps of the leveling modes, borrowed skills removed on leave and quit,
 * the XP state reset between sessions, and the data a joining client receives.
 */
using System.IO;
using System.Linq;
using LevelDown.Core;
using LevelDown.Networking;
using Xunit;

namespace LevelDown.Tests;

/// <summary>Round XP, leveling modes, session reset and the join snapshot.</summary>
public class XpTests
{
    /// <summary>
    /// The Bottles, worth 145, are carried into the ship and dropped; at 10 credits per XP that is
    /// 14 XP, 14.5 rounded down.
    /// </summary>
    private static readonly string[] BringBottles = { "spawn-item Bottles 145", "grab Bottles", "ship", "drop" };

    /// <summary>
    /// Returns the progression record of the player at that index in the session.
    /// </summary>
    private static LevelDownPlayer Player(Game game, int index) => LevelDownPlayer.GetForPlayer(game.Session.Players[index]);

    [Fact]
    public void AKillScrapBroughtIntoTheShipAndSurvivalArePaidAtRoundEndAndSaved()
    {
        using var game = new Game();
        // Six Shovel hits kill the Crawler spawned with 6; at 5 XP per starting HP that gives the
        // 30 kill XP.
        game.Run("land", "spawn-enemy Crawler 6", "spawn-item Shovel", "grab Shovel", "use", "use", "use", "use", "use", "use");
        game.Run(BringBottles);
        Assert.Contains("[chat] <color=grey>Round XP: +30 kills, +14 scrap, +50 survival. Total: 94 XP.</color>", game.Run("end-round"));
        string save = File.ReadAllText(game.SavePath);
        // Experience is saved under the 64-bit key, with the ready flag set.
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_Experience64\": {Save.Long(94)}", save);
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_ExperienceReady\": {Save.Bool(true)}", save);
    }

    [Fact]
    public void TheDeadGetNoSurvivalXpAndScrapTakenBackOutOfTheShipEarnsNothing()
    {
        using var game = new Game();
        // The Bottles are dropped outside the ship and the Bot dies, so only the Host's 50
        // survival XP is paid.
        game.Run("land", "spawn-item Bottles 145", "grab Bottles", "outside", "drop", "die Bot");
        Assert.Contains("Round XP: +0 kills, +0 scrap, +50 survival. Total: 50 XP.", game.Run("end-round"));
        Assert.Equal((50L, 0L), (Player(game, 0).Experience, Player(game, 1).Experience));
    }

    [Fact]
    public void AnItemAlreadyCreditedEarnsNothingInALaterRound()
    {
        using var game = new Game();
        game.Run("land");
        game.Run(BringBottles);
        Assert.Contains("+14 scrap", game.Run("end-round"));
        // The Bottles go back into the ship in the second round but were already credited: 64 from
        // the first round plus 50 gives 114.
        Assert.Contains("Round XP: +0 kills, +0 scrap, +50 survival. Total: 114 XP.", game.Run("land", "grab Bottles", "drop", "end-round"));
    }

    [Fact]
    public void AKillWhoseLastHitIsOlderThanTenSecondsOrByNoPlayerCreditsNobody()
    {
        using var game = new Game();
        // The Host hits once, then 11 s pass, beyond the ten-second window.
        game.Run("land", "spawn-enemy Crawler 6", "spawn-item Shovel", "grab Shovel", "use", "wait 11");
        // The enemy dies of something other than a hit, as the game's own hazards kill it.
        EnemyAI enemy = UnityEngine.Object.FindObjectsOfType<EnemyAI>().Single();
        enemy.KillEnemy();
        Assert.True(enemy.isEnemyDead);
        // A second one is hit by the Host, then finished by a hit from no player.
        game.Run("spawn-enemy Crawler 6", "use");
        enemy = UnityEngine.Object.FindObjectsOfType<EnemyAI>().Single(e => !e.isEnemyDead);
        // One point from the Host's hit plus 5 from no player finishes the 6 HP.
        enemy.HitEnemyOnLocalClient(5);
        Assert.True(enemy.isEnemyDead);
        Assert.Contains("Round XP: +0 kills, +0 scrap, +50 survival.", game.Run("end-round"));
    }

    [Fact]
    public void OncePerRoundRaisesTheSoftCapEachRoundAndFreeHoldsItAtTheHardCap()
    {
        using (var game = new Game(config: new[] { "[Progression]", "LevelingMode = OncePerRound" }))
        {
            ulong hostObjectId = game.Session.Local.NetworkObjectId;
            // This request is refused because no round has ended yet to set a cap of 1.
            LevelDownNetworking.Instance.LevelUpServerRpc(hostObjectId, 0, "STR", 0, 0);
            Assert.Equal(0, Player(game, 0).Level);
            Assert.Contains("Level cap set to 1", game.Run("land", "end-round"));
            LevelDownNetworking.Instance.LevelUpServerRpc(hostObjectId, 0, "STR", 0, 0);
            // Of the two requests, the one from level 0 reaches the cap of 1 and the one from
            // level 1 is refused; Experience stays 0.
            LevelDownNetworking.Instance.LevelUpServerRpc(hostObjectId, 1, "STR", 0, 0);
            Assert.Equal((1, 0L), (Player(game, 0).Level, Player(game, 0).Experience));
            game.Run("land", "end-round");
            Assert.Equal(2, LevelDownNetworking.Instance.levelSoftCap);
            Assert.Contains($"\"LevelDown_SoftLevelCap\": {Save.Int(2)}", File.ReadAllText(game.SavePath));
        }
        using (var game = new Game(config: new[] { "[Progression]", "LevelingMode = Free" }, save: new System.Collections.Generic.Dictionary<string, string> { ["LevelDown_SoftLevelCap"] = Save.Int(3) }))
        {
            // Free mode sets the cap to the hard cap of 10 at round end, above the saved soft cap
            // of 3.
            Assert.Contains("Level cap set to 10", game.Run("land", "end-round"));
            game.Run("menu", "click LevelDownEntryButton");
            // The eleventh confirm is refused at the hard cap.
            for (int level = 0; level < 11; level++)
                game.Run("click AttributeSTR", "click Offering 1", "click LevelUp");
            Assert.Equal(10, Player(game, 0).Level);
        }
    }

    [Fact]
    public void AClientThatLeavesLosesItsBorrowedSkillsAndQuitClearsEveryBorrow()
    {
        using var game = new Game(players: 3);
        foreach (int player in new[] { 0, 1 })
            Player(game, player).ApplyBorrowedSkills(new SkillSet().Add(Capability.CarrySlots));
        Assert.Contains("slots 5 [", game.Run("status Bot"));
        // The clients that stay are told to clear it too.
        Assert.Contains("[net] rpc 2830572253 to client 2: 1 bytes", game.Run("leave 1"));
        Assert.True(Player(game, 1).BorrowedSkills.IsEmpty);
        Assert.Contains("slots 4 [", game.Run("status Bot"));
        Assert.Contains("slots 5 [", game.Run("status Host"));
        game.Run("quit");
        // Quitting clears the host's borrow as well.
        Assert.True(Player(game, 0).BorrowedSkills.IsEmpty);
    }

    [Fact]
    public void QuitResetsTheSessionsXpStateSoTheNextSessionCreditsItsOwnItems()
    {
        ulong credited;
        using (var game = new Game())
        {
            game.Run("land");
            game.Run(BringBottles);
            credited = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Single(item => item.scrapValue == 145).NetworkObjectId;
            Assert.Contains("+14 scrap", game.Run("end-round", "quit"));
        }
        using (var game = new Game())
        {
            game.Run("land");
            game.Run(BringBottles);
            // The second session spawns Bottles with the same network id that was credited before;
            // because quit reset the XP state, they earn 14 again.
            Assert.Equal(credited, UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Single(item => item.scrapValue == 145).NetworkObjectId);
            Assert.Contains("+14 scrap", game.Run("end-round"));
        }
    }

    [Fact]
    public void AJoiningClientGetsTheSynchronisationAndThePlayerSnapshot()
    {
        using var game = new Game(save: Save.Player(Game.HostId, 2, Save.Skills(new[] { ("STR", 2) }, new[] { ("CarryStrength", 2) })));
        string output = game.Run("join 3");
        Assert.Contains("[net] sync LevelDownNetworking to client 3: 36 bytes", output);
        Assert.Contains("[net] sync PlayerControllerB to client 3", output);
        // A flag and a count (5 bytes), then 71 bytes a player for the fixed-width values, empty
        // sets and strings and the ledger's version "1"; the Host's saved pairs add 4 + 2 × 3 + 4
        // = 14 bytes (STR) and 4 + 2 × 13 + 4 = 34 (CarryStrength): 5 + 2 × 71 + 48.
        Assert.Contains("[net] rpc 824129238 to client 3: 195 bytes", output);
        // Only the joining client is sent this data.
        Assert.DoesNotContain("to client 1", output);
    }
}
