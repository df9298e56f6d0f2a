/*
 * Checks crit outcomes and the kill perks by running scripted sessions and matching the harness's
 * text log of hits, spawned items, particle lines and sound lines. Most tests run the same script
 * twice, once with the perk in the host save and once without, so the difference in the log is
 * what the perk adds. Regex counts over the output fix how many times an effect fired. The last
 * test inspects the pool of particle copies the effects are cloned into and shows that a busy
 * effect is skipped.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LevelDown.Tests;

/// <summary>The crit perks, Monster Hunter, Apex Predator and the ability effects.</summary>
public class CombatPerkTests
{
    /// <summary>
    /// Two hits on one 20 HP Crawler, first with a shovel and then with a knife; the enemy is
    /// reused, so HP carries over between hits.
    /// </summary>
    private static readonly string[] SwingShovelAndKnife =
        { "spawn-item Shovel", "grab Shovel", "spawn-enemy Crawler 20", "use", "spawn-item Knife", "grab Knife", "use" };

    [Fact]
    public void ShovelAndKnifeCritForForceTimesCritDamageAndShowTheEffect()
    {
        using (var game = new Game(save: Save.HostWith(("CritDamage", 2), ("CritChance", 10))))
        {
            string output = game.Run(SwingShovelAndKnife);
            // CritChance 10 makes every hit crit; with CritDamage the plain hit of 1 seen in the
            // second run becomes 3, so HP goes 20 → 17 → 14.
            Assert.Contains("hit for 3, 17 HP", output);
            Assert.Contains("[vfx] play BloodParticle\nenemy: Crawler hit for 3, 14 HP", output);
            // Each crit emits one 24-particle burst from a cloned BloodParticle, so two hits give
            // exactly two.
            Assert.Equal(2, Regex.Matches(output, @"\[vfx\] emit 24 BloodParticle\(Clone\)").Count);
        }
        using (var game = new Game(save: Save.HostWith(("CritChance", 10))))
        {
            string output = game.Run(SwingShovelAndKnife);
            Assert.Contains("hit for 1, 19 HP", output);
            Assert.Contains("[vfx] play BloodParticle\nenemy: Crawler hit for 1, 18 HP", output);
            // Without CritDamage no cloned effect is used; only the scene's own BloodParticle
            // plays.
            Assert.DoesNotContain("(Clone)", output);
        }
    }

    [Fact]
    public void AGiftCritSpawnsCopiesOfItsPresentWithTheEffectAndCue()
    {
        using (var game = new Game(save: Save.HostWith(("CritGift", 2), ("CritChance", 10))))
        {
            string output = game.Run("spawn-item Gift", "grab Gift", "use");
            // Skips the first item line, which is the gift itself, and joins each remaining name
            // with its value, so three identical strings mean three copies of the same present.
            var values = Regex.Matches(output, @"item: (\w[\w ]*) worth (\d+)\n").Skip(1).Select(m => m.Groups[1].Value + m.Groups[2].Value).ToArray();
            Assert.Equal(3, values.Length);
            Assert.Single(values.Distinct());
            Assert.Contains("[vfx] emit 24 PoofParticle(Clone)", output);
            Assert.Contains("[sound] play LevelDown CritGift (embedded)", output);
            // The gift box is used up, so none is left in the scene.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<GiftBoxItem>());
        }
        using (var game = new Game(save: Save.HostWith(("CritChance", 10))))
        {
            string output = game.Run("spawn-item Gift", "grab Gift", "use");
            // Without CritGift the log has just the gift and its one content.
            Assert.Equal(2, Regex.Matches(output, "item: ").Count);
            Assert.DoesNotContain("CritGift", output);
            Assert.Contains("[vfx] play PoofParticle\n", output);
        }
    }

    [Fact]
    public void AnEndureCritLowersTheDamageWithTheEffectAndCue()
    {
        using (var game = new Game(save: Save.HostWith(("CritEndure", 1), ("CritChance", 10))))
        {
            string output = game.Run("damage 20", "status");
            // The Endure crit cuts the 20 damage to 12 (100 → 88), against the full 20 in the run
            // without it.
            Assert.Contains("health 88", output);
            Assert.Contains("[vfx] emit 24 SparkParticle (2)(Clone)", output);
            Assert.Contains("[vfx] emit 24 ValveSteamParticle(Clone)", output);
            Assert.Contains("[sound] play LevelDown CritEndure (embedded)", output);
        }
        using (var game = new Game(save: Save.HostWith(("CritChance", 10))))
        {
            string output = game.Run("damage 20", "status");
            Assert.Contains("health 80", output);
            Assert.DoesNotContain("[vfx]", output);
        }
    }

    [Fact]
    public void AKillAHunterTookPartInDropsScrapScaledByLuckAndPower()
    {
        string[] kill = { "spawn-item Shovel", "grab Shovel", "spawn-enemy Crawler 2 2", "use", "use" };
        using (var game = new Game(save: Save.Player(Game.HostId, 1, Save.Skills(new[] { ("LUC", 5) }, new[] { ("MonsterHunter", 1) }))))
        {
            // 50 × PowerLevel 2 × (1 + 0.2 × Luck 5) × the seed's roll in 0.8..1.2 (1.105… here), truncated.
            Assert.Contains("dead\nitem: Gold bar worth 221", game.Run(kill).Replace("\r", ""));
        }
        // Here only the Bot holds Monster Hunter and it took no part in the kill, so no Gold bar
        // follows the death.
        using (var game = new Game(save: Save.Player(Game.BotId, 1, Save.Skills(new[] { ("LUC", 5) }, new[] { ("MonsterHunter", 1) }))))
            Assert.DoesNotMatch(@"dead\nitem:", game.Run(kill));
    }

    [Fact]
    public void ApexPredatorSpeedsUpPerKillUpToTheCapGainsCritChanceAndResetsAtRoundEnd()
    {
        string Kill(Game game) => game.Run("spawn-enemy Crawler 1", "use");
        string Speed(Game game) => Regex.Match(game.Run("status"), @"movement speed ([\d.]+)").Groups[1].Value;
        using (var game = new Game(save: Save.HostWith(("ApexPredator", 1))))
        {
            game.Run("land", "spawn-item Shovel", "grab Shovel");
            // One kill adds 0.23; nine kills would reach 5.06 + 9 × 0.23 = 7.13, but the speed
            // stops at the cap of 6.9.
            Assert.Equal("5.06", Speed(game));
            Kill(game);
            Assert.Equal("5.29", Speed(game));
            for (int i = 1; i < 9; i++) Kill(game);
            Assert.Equal("6.9", Speed(game));
            // Nine kills give a melee crit chance of 100%: a crit at CritDamage level 1 (granted by the perk).
            Assert.Contains("hit for 2, -1 HP", Kill(game));
            game.Run("end-round");
            // Ending the round removes every stack and restores the starting speed.
            Assert.Equal("5.06", Speed(game));
        }
        using (var game = new Game())
        {
            game.Run("land", "spawn-item Shovel", "grab Shovel");
            Kill(game);
            // Without the perk the speed is 4.6 and a kill leaves it unchanged.
            Assert.Equal("4.6", Speed(game));
        }
    }

    [Fact]
    public void EveryEffectIsBuiltFromTheSceneAndABusyEffectDropsUntilItsCopyIsFree()
    {
        using var game = new Game(save: Save.HostWith(("CritEndure", 1), ("CritChance", 10)));
        game.Run("wait 0.1");
        Assert.DoesNotContain("VFX disabled", game.Output);
        // The pool object holds four copies of each named effect.
        Transform pool = Resources.FindObjectsOfTypeAll<Transform>().Single(t => t.name == "LevelDown native cosmetic particles");
        foreach (string effect in new[] { "CritDamage", "CritEndure", "CritGift", "Landing", "Devour", "Revive" })
            Assert.Equal(4, pool.Cast<Transform>().Count(t => t.name == effect));

        // Five Endure crits in a row play the sound every time, but only four emits happen because
        // all four copies are still busy; 1.5 s later a copy is free again.
        string output = game.Run("damage 1", "damage 1", "damage 1", "damage 1", "damage 1");
        Assert.Equal(4, Regex.Matches(output, @"emit 24 SparkParticle").Count);
        Assert.Equal(5, Regex.Matches(output, @"\[sound\] play LevelDown CritEndure").Count);
        Assert.Contains("emit 24 SparkParticle", game.Run("wait 1.5", "damage 1"));
    }
}
