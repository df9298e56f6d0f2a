using System.IO;
using System.Linq;
using LevelDown.Core;
using LevelDown.Networking;
using Xunit;

namespace LevelDown.Tests;

/// <summary>Jobs 3, 9, 11 and 12: round XP, leveling modes, session reset and the join snapshot.</summary>
public class XpTests
{
    private static readonly string[] BringBottles = { "spawn-item Bottles 145", "grab Bottles", "ship", "drop" };

    private static LevelDownPlayer Player(Game game, int index) => LevelDownPlayer.GetForPlayer(game.Session.Players[index]);

    [Fact]
    public void AKillScrapBroughtIntoTheShipAndSurvivalArePaidAtRoundEndAndSaved()
    {
        using var game = new Game();
        game.Run("land", "spawn-enemy Crawler 6", "spawn-item Shovel", "grab Shovel", "use", "use", "use", "use", "use", "use");
        game.Run(BringBottles);
        Assert.Contains("[chat] <color=grey>Round XP: +30 kills, +14 scrap, +50 survival. Total: 94 XP.</color>", game.Run("end-round"));
        string save = File.ReadAllText(game.SavePath);
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_Experience64\": {Save.Long(94)}", save);
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_ExperienceReady\": {Save.Bool(true)}", save);
    }

    [Fact]
    public void TheDeadGetNoSurvivalXpAndScrapTakenBackOutOfTheShipEarnsNothing()
    {
        using var game = new Game();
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
        Assert.Contains("Round XP: +0 kills, +0 scrap, +50 survival. Total: 114 XP.", game.Run("land", "grab Bottles", "drop", "end-round"));
    }

    [Fact]
    public void AKillWhoseLastHitIsOlderThanTenSecondsCreditsNobody()
    {
        using var game = new Game();
        game.Run("land", "spawn-enemy Crawler 6", "spawn-item Shovel", "grab Shovel", "use", "wait 11");
        // The enemy dies of something other than a hit, as the game's own hazards kill it.
        EnemyAI enemy = UnityEngine.Object.FindObjectsOfType<EnemyAI>().Single();
        enemy.KillEnemy();
        Assert.True(enemy.isEnemyDead);
        Assert.Contains("Round XP: +0 kills, +0 scrap, +50 survival.", game.Run("end-round"));
    }

    [Fact]
    public void OncePerRoundRaisesTheSoftCapEachRoundAndFreeHoldsItAtTheHardCap()
    {
        using (var game = new Game(config: new[] { "[Progression]", "LevelingMode = OncePerRound" }))
        {
            ulong host = game.Session.Local.NetworkObjectId;
            LevelDownNetworking.Instance.LevelUpServerRpc(host, 0, "STR", 0, 0);
            Assert.Equal(0, Player(game, 0).Level);
            Assert.Contains("Level cap set to 1", game.Run("land", "end-round"));
            LevelDownNetworking.Instance.LevelUpServerRpc(host, 0, "STR", 0, 0);
            LevelDownNetworking.Instance.LevelUpServerRpc(host, 1, "STR", 0, 0);
            Assert.Equal((1, 0L), (Player(game, 0).Level, Player(game, 0).Experience));
            game.Run("land", "end-round");
            Assert.Equal(2, LevelDownNetworking.Instance.levelSoftCap);
            Assert.Contains($"\"LevelDown_SoftLevelCap\": {Save.Int(2)}", File.ReadAllText(game.SavePath));
        }
        using (var game = new Game(config: new[] { "[Progression]", "LevelingMode = Free" }, save: new System.Collections.Generic.Dictionary<string, string> { ["LevelDown_SoftLevelCap"] = Save.Int(3) }))
        {
            Assert.Contains("Level cap set to 10", game.Run("land", "end-round"));
            for (int level = 0; level < 5; level++)
                LevelDownNetworking.Instance.LevelUpServerRpc(game.Session.Local.NetworkObjectId, level, "STR", 0, 0);
            Assert.Equal(5, Player(game, 0).Level);
        }
    }

    [Fact]
    public void AClientThatLeavesLosesItsBorrowedSkills()
    {
        using var game = new Game();
        Player(game, 1).ApplyBorrowedSkills(new SkillSet().Add(Capability.CarrySlots));
        Assert.Contains("slots 5 [", game.Run("status Bot"));
        game.Run("leave 1");
        Assert.True(Player(game, 1).BorrowedSkills.IsEmpty);
        Assert.Contains("slots 4 [", game.Run("status Bot"));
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
            Assert.Equal(credited, UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Single(item => item.scrapValue == 145).NetworkObjectId);
            Assert.Contains("+14 scrap", game.Run("end-round"));
        }
    }

    [Fact]
    public void AJoiningClientGetsTheSynchronisationAndThePlayerSnapshot()
    {
        using var game = new Game();
        string output = game.Run("join 3");
        Assert.Contains("[net] sync LevelDownNetworking to client 3: 36 bytes", output);
        Assert.Contains("[net] sync PlayerControllerB to client 3", output);
        Assert.Matches(@"\[net\] rpc 824129238 to client 3: \d+ bytes", output);
        Assert.DoesNotContain("to client 1", output);
    }
}
