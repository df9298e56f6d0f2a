/*
 * Tests the perks that act on teleports and on devouring held objects or corpses, each through a
 * Game built from a save that grants the perk. Results are read from the logged chat, sound and
 * effect lines, the status text, the player's skill sets and provenance entries, and the written
 * save. The devour tests read the sources screen through one fixed command sequence they share.
 */
using System.IO;
using System.Linq;
using LevelDown.Core;
using Xunit;

namespace LevelDown.Tests;

/// <summary>Spatial Fortitude, Advanced Soul Grafting, Pica Power, Cannibalistic Tendencies.</summary>
public class TeleportDevourTests
{
    /// <summary>
    /// Opens the menu, enters the mod's screen, presses Y, captures the screen, then exits and
    /// closes the menu.
    /// </summary>
    static readonly string[] ShowSources = { "menu", "click LevelDownEntryButton", "key y", "screen", "click Exit", "close-menu" };

    [Fact]
    public void SpatialFortitudeKeepsHeldItemsAndRestoresHealthOnTeleport()
    {
        // The same run goes with and without the perk; without it, the teleport leaves health at
        // 50 and the Shovel is no longer held.
        foreach (bool perk in new[] { true, false })
        {
            using var game = new Game(save: perk ? Save.HostWith(("SpatialFortitude", 1)) : null);
            game.Run("land", "spawn-item Shovel", "grab Shovel", "outside", "damage 50");
            Assert.Contains("[sound] one-shot TeleporterBeamUp", game.Run("teleport"));
            Assert.Contains(perk ? "health 100, position (3, 0, 3)" : "health 50, position (3, 0, 3)", game.Run("status"));
            Assert.Contains(perk ? "held Shovel" : "held nothing", game.Run("inverse-teleport", "status"));
        }
    }

    [Fact]
    public void SoulGraftingRevivesAtTheTeleporterOnceARound()
    {
        using var game = new Game(save: Save.HostWith(("AdvancedSoulGrafting", 1)));
        var host = game.Session.Local;
        // A Renderer added to the host lets the test check that the revive enables the model
        // again.
        var model = host.gameObject.AddComponent<UnityEngine.Renderer>();
        game.Run("land", "outside", "die");
        var body = host.deadBody;
        string revive = game.Run("teleport", "status");
        Assert.Contains("[sound] play LevelDown Revive (embedded)", revive);
        Assert.Contains("[vfx] play ZapParticle", revive);
        Assert.Contains("Host: health 100, position (3, 0, 3)", revive);
        // Both the captured body and the host's reference compare equal to null, as a destroyed
        // Unity object does.
        Assert.True(body == null && host.deadBody == null);
        Assert.True(model.enabled);

        // A second death in the same round is not revived; the teleport only moves the body to the
        // teleporter at (3, 0, 3).
        game.Run("outside", "die", "teleport");
        Assert.True(host.isPlayerDead);
        Assert.Equal(new UnityEngine.Vector3(3f, 0f, 3f), host.deadBody.transform.position);
        // The Bot, which lacks the perk, stays dead after its teleport.
        game.Run("die Bot", "teleport Bot");
        Assert.True(game.Session.FindPlayer("Bot").isPlayerDead);
    }

    [Fact]
    public void PicaPowerDevoursHeldScrapIntoRandomAttributePoints()
    {
        using var game = new Game(save: Save.HostWith(("PicaPower", 1)));
        game.Run("land", "spawn-item Gold-bar 250", "grab Gold bar");
        var bar = game.Session.Local.currentlyHeldObjectServer;
        string devour = game.Run("key v", "status");
        Assert.Contains("[chat] <color=grey>Scrap devoured!</color>", devour);
        Assert.Contains("[sound] play LevelDown Devour (embedded)", devour);
        Assert.Contains("slots 4 [0:-, 1:-, 2:-, 3:-], held nothing", devour);
        Assert.True(bar == null);

        var host = LevelDownPlayer.GetForPlayer(game.Session.Local);
        // The bar worth 250 becomes 2 or 3 points spread at random over the four attributes, each
        // recorded as one Pica provenance entry.
        int points = new[] { Attribute.Strength, Attribute.Dexterity, Attribute.Constitution, Attribute.Luck }
            .Sum(host.SavedSkills.GetAttributeLevel);
        Assert.InRange(points, 2, 3);
        Assert.Equal(points, host.Provenance.Entries.Count(entry => entry.Kind == ProvenanceKind.Pica));
        Assert.Contains("1 Pica Power permanent", game.Run(ShowSources));
        // The saved provenance string begins with the ledger version 1.
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_Provenance\": {{\"__type\":\"System.String\",\"value\":\"1;4,1,A,",
            File.ReadAllText(game.SavePath));
    }

    [Fact]
    public void PicaPowerRefusesNoHeldItemABodyAndASecondUse()
    {
        using var game = new Game(save: Save.HostWith(("PicaPower", 1)));
        Assert.Contains("[chat] <color=red>No held object to devour!</color>", game.Run("land", "key v"));
        // The Toy robot is devoured, so the Bottles grabbed next meet the once-a-round refusal.
        game.Run("spawn-item Toy-robot 70", "grab Toy robot", "key v", "spawn-item Bottles 50", "grab Bottles");
        Assert.Contains("[chat] <color=red>You have already used Pica Power this round.</color>", game.Run("key v"));
        Assert.Contains("[chat] <color=red>Pica Power cannot devour bodies.</color>", game.Run("die Bot", "look Bot", "grab Body", "key v"));
        // After both refusals the Bottles and the Body are still in the slots, with the Body held.
        Assert.Contains("[0:Bottles, 1:Body, 2:-, 3:-], held Body", game.Run("status"));
    }

    [Fact]
    public void CannibalisticTendenciesBorrowsACorpsesSkillsUntilRoundEndOnceARound()
    {
        var save = Save.HostWith(("CannibalisticTendencies", 1));
        foreach (var pair in Save.Player(Game.BotId, 3, Save.Skills(new[] { ("STR", 2) }, new[] { ("DoubleJump", 1) })))
            save[pair.Key] = pair.Value;
        // With three players, Bot2 supplies a second corpse; the Bot's save holds STR 2 and Double
        // Jump.
        using var game = new Game(save: save, players: 3);
        var host = LevelDownPlayer.GetForPlayer(game.Session.Local);
        var bot = game.Session.FindPlayer("Bot");
        game.Run("land", "die Bot");
        var body = bot.deadBody;
        Assert.Contains("[chat] <color=grey>Corpse devoured! Their capabilities last until the round ends.</color>", game.Run("look Bot", "key v"));
        Assert.True(body == null && bot.deadBody == null);
        // The Bot's STR 2 and Double Jump 1 are now the host's borrowed levels.
        Assert.Equal((2, 1), (host.Skills.GetAttributeLevel(Attribute.Strength), host.Skills.GetCapabilityLevel(Capability.DoubleJump)));
        string sources = game.Run(ShowSources);
        Assert.Contains("+2 Bot until round end", sources);
        Assert.Contains("BORROWED FROM BOT · UNTIL ROUND END", sources);

        // A second corpse in the same round is refused.
        Assert.Contains("[chat] <color=red>Unable to devour that corpse right now.</color>", game.Run("die Bot2", "look Bot2", "key v"));
        game.Run("end-round");
        // Ending the round clears the borrowed skills, so the next round can devour again, here a
        // body held in hand.
        Assert.True(host.BorrowedSkills.IsEmpty);

        game.Run("land", "outside Bot2", "die Bot2", "look Bot2", "grab Body");
        Assert.Contains("Corpse devoured!", game.Run("key v"));
        Assert.Null(game.Session.Local.currentlyHeldObjectServer);
    }
}
