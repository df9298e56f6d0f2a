/*
 * Drives the Levels screen end to end. It covers the round-end notice in XP mode, the pause-menu
 * button layout, a level-up with its reward item and save entries, replayed item levels, the
 * sources tab, and respec pricing and refusal. Saves are built with the Save helpers, and the
 * screen is read as the harness's text dump of labels and buttons. The last two tests call
 * LevelDownNetworking RPCs directly to check that the server rejects requests that don't match its
 * current state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LevelDown.Core;
using LevelDown.Core.Offerings;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace LevelDown.Tests;

/// <summary>The level-up notice, the pause-menu button, level up, the sources view and respec.</summary>
public class LevelsScreenTests
{
    private static readonly string[] FreeMode = { "[Progression]", "LevelingMode = Free" };

    /// <summary>
    /// A host at level 2 with two STR points and CarryStrength 2, 10 XP banked and the given crew
    /// credits; respec costs 250, so 400 can pay and 249 can't.
    /// </summary>
    private static Dictionary<string, string> HostAtLevel2(int credits)
    {
        var save = Save.Player(Game.HostId, 2, Save.Skills(new[] { ("STR", 2) }, new[] { ("CarryStrength", 2) }), experience: 10);
        save["GroupCredits"] = Save.Int(credits);
        return save;
    }

    private static LevelDownPlayer Host(Game game) => LevelDownPlayer.GetForPlayer(game.Session.Local);

    /// <summary>
    /// Reads the text of the nth offering button, using the same 1-based numbering as the click
    /// command.
    /// </summary>
    private static string OfferingName(int n) => PanelHost.FindButtons("Offering")[n - 1].text;

    [Fact]
    public void InXpModeTheNoticeAndCueComeWhenTheRoundEndMakesALevelAvailable()
    {
        // Level 1 costs 55 + 8 = 63 XP.
        using (var game = new Game(save: Save.Player(Game.HostId, 0, Save.Skills(new (string, int)[0]), experience: 100)))
        {
            // Before any round ends, the 100 XP only shows as unlocking at round end, and no
            // notice appears.
            Assert.Contains("UNLOCKS AT ROUND END", game.Run("menu", "click LevelDownEntryButton", "screen", "close-menu"));
            Assert.DoesNotContain("LevelUpNotification", game.Run("screen"));
            // Ending the round makes the level available, which plays the cue and raises the
            // notice.
            Assert.Contains("[sound] play LevelDown LevelReady (embedded)", game.Run("land", "end-round"));
            Assert.Contains("[ui] LevelUpNotification(Clone)", game.Run("screen"));
            Assert.Contains("LVL 0 » 1", game.Run("menu", "click LevelDownEntryButton", "screen"));
        }
        // 10 + 50 survival XP is short of it.
        using (var game = new Game(save: Save.Player(Game.HostId, 0, Save.Skills(new (string, int)[0]), experience: 10)))
        {
            string output = game.Run("land", "end-round", "screen");
            // 10 banked plus 50 for surviving gives 60, three short of the 63 needed.
            Assert.Contains("Total: 60 XP.", output);
            Assert.DoesNotContain("LevelReady", output);
            Assert.DoesNotContain("LevelUpNotification", output);
        }
    }

    [Fact]
    public void TheLevelsButtonUnderResumeOpensTheScreen()
    {
        using var game = new Game(config: FreeMode);
        game.Run("menu");
        // Sorting by anchored y from top to bottom shows the Levels button placed directly under
        // Resume.
        var buttons = game.Session.QuickMenu.mainButtonsPanel.GetComponentsInChildren<UnityEngine.UI.Button>()
            .OrderByDescending(b => b.GetComponent<RectTransform>().anchoredPosition.y).Select(b => b.gameObject.name);
        Assert.Equal(new[] { "Resume", "LevelDownEntryButton", "Settings", "Quit" }, buttons);
        string screen = game.Run("click LevelDownEntryButton", "screen");
        Assert.Contains("[Label LevelLabel] LVL 0 » 1", screen);
        foreach (string attribute in new[] { "STR", "DEX", "CON", "LUC" })
            Assert.Contains($"[Button Attribute{attribute}] {attribute}\n", screen.Replace("\r", ""));
        Assert.Equal(3, PanelHost.FindButtons("Offering").Count);
        // Exactly three rarity labels appear, one for each offering.
        Assert.Equal(3, screen.Split('\n').Count(line => line.Trim() is "[Label] COMMON" or "[Label] UNCOMMON" or "[Label] RARE" or "[Label] EPIC" or "[Label] LEGENDARY"));
        Assert.Contains("[Button LevelUp] CONFIRM LEVEL UP [disabled]", screen);
        // Opening the screen hides the pause menu's own button panel.
        Assert.False(game.Session.QuickMenu.mainButtonsPanel.activeSelf);
    }

    [Fact]
    public void LevelUpSpendsGrantsSpawnsTheItemBesideTheHostMarksItSavesAndOffersAbilitiesAtLevel2()
    {
        var save = Save.Player(Game.HostId, 0, Save.Skills(new (string, int)[0]), experience: 300);
        // Marking the XP ready lets it be spent without playing a round first.
        save[$"LevelDown_Players_{Game.HostId}_ExperienceReady"] = Save.Bool(true);
        using var game = new Game(save: save);
        game.Run("menu", "click LevelDownEntryButton", "click AttributeSTR", "click Offering 2");
        string item = OfferingName(2);
        Assert.Contains($"Spawning item {item}", game.Run("click LevelUp"));
        GrabbableObject spawned = Object.FindObjectsOfType<GrabbableObject>().Single(i => i.itemProperties.itemName == item);
        // The reward item appears within 1 unit of the host.
        Assert.True(Vector3.Distance(spawned.transform.position, game.Session.Local.transform.position) < 1f);
        Assert.Equal((1, 1), (Host(game).Level, Host(game).SavedSkills.GetAttributeLevel(Attribute.Strength)));
        // Level 1 costs 55 + 8 = 63 of the 300 XP, and its item raises the mark to 1.
        Assert.Equal((237L, 63L, 1), (Host(game).Experience, Host(game).InvestedExperience, Host(game).ItemRewardHighWaterMark));
        string saved = File.ReadAllText(game.SavePath);
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_Level\": {{\"__type\":\"System.Int32\",\"value\":1}}", saved);
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_Experience64\": {Save.Long(237)}", saved);
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_ItemRewardHighWaterMark\": {Save.Int(1)}", saved);
        Assert.Contains("{\"key\":{\"id\":\"STR\"},\"value\":1}", saved);
        // Provenance is saved as its encoded string under its own key, matching the in-memory
        // value.
        Assert.Equal(Host(game).Provenance.Encode(), ES3.Load<string>($"LevelDown_Players_{Game.HostId}_Provenance", Example.Session.SaveFileName, ""));

        // Level 2 brings an ability offering, and every generated offering is then a capability.
        Assert.Contains("ABILITY OFFERING", game.Run("click AttributeDEX", "click Offering 1", "click LevelUp", "screen"));
        Assert.All(Offerings.GenerateOfferings(Host(game)), o => Assert.IsType<CapabilityOffering>(o.Offering));
    }

    [Fact]
    public void AReplayedItemLevelSpawnsNoItemButGrantsTheAttribute()
    {
        var save = Save.Player(Game.HostId, 0, Save.Skills(new (string, int)[0]));
        // A high-water mark of 1 records that level 1's item was already given, so taking level 1
        // again grants only the attribute.
        save[$"LevelDown_Players_{Game.HostId}_ItemRewardHighWaterMark"] = Save.Int(1);
        using var game = new Game(config: FreeMode, save: save);
        string screen = game.Run("menu", "click LevelDownEntryButton", "screen");
        Assert.Contains("(already rewarded; no item)", screen);
        Assert.DoesNotContain("Spawning item", game.Run("click AttributeCON", "click Offering 1", "click LevelUp"));
        Assert.Equal((1, 1), (Host(game).Level, Host(game).SavedSkills.GetAttributeLevel(Attribute.Constitution)));
    }

    [Fact]
    public void YAndTheSourcesTabShowTheLevelUpRows()
    {
        using var game = new Game(config: FreeMode);
        game.Run("menu", "click LevelDownEntryButton", "click AttributeSTR", "click Offering 1", "click LevelUp");
        string sources = game.Run("key y", "screen");
        Assert.Contains("ATTRIBUTES BY SOURCE", sources);
        Assert.Contains("[Label] 1 level-up L1", sources);
        // The sources view replaces the attribute picker, and the two tabs switch between them.
        Assert.DoesNotContain("ATTRIBUTE · LB / RB", sources);
        Assert.DoesNotContain("ATTRIBUTES BY SOURCE", game.Run("click LevelTab", "screen"));
        Assert.Contains("[Label] 1 level-up L1", game.Run("click SourcesTab", "screen"));
    }

    [Fact]
    public void RespecInOrbitChargesSyncsAndSavesCreditsResetsAndRefundsThreeQuarters()
    {
        using var game = new Game(save: HostAtLevel2(400));
        string quote = game.Run("menu", "click LevelDownEntryButton", "click Respec", "screen");
        Assert.Contains("Refund 75% (rounded down)", quote);
        string paid = game.Run("click ConfirmRespec");
        // Spent XP: 63 + 71 = 134; refund 100, lost 34; bank 10 + 100.
        Assert.Contains("[chat] <color=grey>Respec complete: 250 crew credits charged, 34 XP lost, 100 XP refunded. Bank: 110 XP.</color>", paid);
        // The respec also sends a client RPC to client 1.
        Assert.Contains("[net] rpc 4169547137 to client 1", paid);
        // 400 − 250 leaves 150 credits, both on the terminal and in the save file.
        Assert.Equal(150, game.Session.Terminal.groupCredits);
        Assert.Equal(150, ES3.Load("GroupCredits", Example.Session.SaveFileName, 0));
        LevelDownPlayer host = Host(game);
        // Level and invested XP drop to zero, the bank holds 110 and the respec count becomes 1.
        Assert.Equal((0, 110L, 0L, 1), (host.Level, host.Experience, host.InvestedExperience, host.RespecCount));
        Assert.Empty(host.SavedSkills.GetAllCapabilities());
        Assert.Equal(0, ES3.Load($"LevelDown_Players_{Game.HostId}_Level", Example.Session.SaveFileName, -1));
    }

    [Fact]
    public void RespecShowsTheReasonWhenShortOfCreditsLandedOrDead()
    {
        using var game = new Game(save: HostAtLevel2(249));
        Assert.Contains("Respec unavailable: Requires 250 crew credits.", game.Run("menu", "click LevelDownEntryButton", "screen"));
        // Clicking the disabled button only logs that respec is disabled.
        Assert.Contains("Respec is disabled", game.Run("click Respec"));
        // Each later state replaces the reason: landing leaves orbit, and dying after that reports
        // that the player is dead.
        Assert.Contains("Respec unavailable: Respec is only available in orbit.", game.Run("land", "screen"));
        Assert.Contains("Respec unavailable: Respec requires a living player.", game.Run("die", "screen"));
    }

    [Fact]
    public void LevelUpServerRpcRefusesStaleOutOfRangeAndForeignRequests()
    {
        using var game = new Game(config: FreeMode);
        var networking = LevelDownNetworking.Instance;
        ulong hostObjectId = game.Session.Local.NetworkObjectId, botObjectId = game.Session.FindPlayer("Bot").NetworkObjectId;
        LevelDownPlayer botPlayer = LevelDownPlayer.GetForPlayer(game.Session.FindPlayer("Bot"));
        // The first three host calls each change one argument from the accepted form (0, STR, 0,
        // 0) and are refused; the fourth is the host asking on behalf of the Bot's player.
        networking.LevelUpServerRpc(hostObjectId, 1, "STR", 0, 0);
        networking.LevelUpServerRpc(hostObjectId, 0, "STR", 0, 1);
        networking.LevelUpServerRpc(hostObjectId, 0, "STR", 3, 0);
        networking.LevelUpServerRpc(botObjectId, 0, "STR", 0, 0);
        // SendAsClient makes a call arrive from client 1: the Bot's client may not level the host,
        // but it may level its own player.
        NetworkManager.Singleton.SendAsClient(1, () => networking.LevelUpServerRpc(hostObjectId, 0, "STR", 0, 0));
        Assert.Equal((0, 0), (Host(game).Level, botPlayer.Level));
        NetworkManager.Singleton.SendAsClient(1, () => networking.LevelUpServerRpc(botObjectId, 0, "DEX", 0, 0));
        Assert.Equal(1, botPlayer.Level);
    }

    [Fact]
    public void AnExpiredRespecQuoteCannotBePaid()
    {
        using var game = new Game(save: HostAtLevel2(400));
        game.Run("menu", "click LevelDownEntryButton", "click Respec");
        ulong hostObjectId = game.Session.Local.NetworkObjectId;
        // Changing the host's XP to 60 after the quote was shown makes that quote stale on screen.
        LevelDownNetworking.Instance.UpdateExperienceClientRpc(hostObjectId, 60, true);
        string screen = game.Run("wait 0.1", "screen");
        Assert.Contains("Quote expired; cancel and review again.", screen);
        Assert.Contains("[Button ConfirmRespec] PAY AND RESET [disabled]", screen);
        // A request carrying the old quote (10 XP banked) is refused by the server.
        LevelDownNetworking.Instance.RespecServerRpc(hostObjectId, 0, 250, 2, 10, 134);
        Assert.Contains("Respec quote expired. Review the current price and XP before confirming again.", game.Output);
        // Credits and level are unchanged, so nothing was charged or reset.
        Assert.Equal((400, 2), (game.Session.Terminal.groupCredits, Host(game).Level));
    }
}
