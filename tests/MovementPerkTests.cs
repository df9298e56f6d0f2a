/*
 * Drives a scripted Game through text commands and checks the local player's controller, sprint
 * meter, health and logged cues for the jump and landing perks. Each case builds a fresh Game from
 * a save that grants the perks. It then runs commands whose returned text is the log, and asserts
 * on substrings of that text or on player fields. The last test calls the landing server RPC
 * directly, once before and once after the Bot's client moves it through a fall, so only a landing
 * the server observed takes effect.
 */
using System;
using System.Linq;
using dev.evdefen.LevelDown.Perks;
using UnityEngine;
using Xunit;

namespace LevelDown.Tests;

/// <summary>Double / Triple Jump, Superior Landing Technique and Superhero Landing.</summary>
public class MovementPerkTests
{
    [Fact]
    public void DoubleJumpGivesOneJumpInMidAirAndTripleJumpTwoAtAQuarterOfTheCost()
    {
        // Each case lists the granted perks, whether each of three mid-air presses takes off, what
        // each press costs of the sprint meter, and how many Double Jump cues sound. Without perks
        // there are none; Double Jump gives one at 0.08; adding Triple Jump gives two at 0.02, a
        // quarter of 0.08.
        foreach (var (perks, jumps, cost, cues) in new[]
        {
            (new (string, int)[0], new[] { false, false, false }, new[] { 0f, 0f, 0f }, 0),
            (new[] { ("DoubleJump", 1) }, new[] { true, false, false }, new[] { 0.08f, 0f, 0f }, 1),
            (new[] { ("DoubleJump", 1), ("TripleJump", 1) }, new[] { true, true, false }, new[] { 0.02f, 0.02f, 0f }, 2)
        })
        {
            using var game = new Game(save: Save.HostWith(perks));
            var host = game.Session.Local;
            // The first jump leaves the ground and the 0.2 s wait keeps the player airborne, so
            // the loop below counts only mid-air presses.
            string output = game.Run("land", "sprint 1", "jump", "wait 0.2");
            Assert.False(host.thisController.isGrounded);
            var tookOff = new bool[3];
            var spent = new float[3];
            for (int i = 0; i < 3; i++)
            {
                float meter = host.sprintMeter;
                int frame = Time.frameCount;
                output += game.Run("jump");
                tookOff[i] = host.fallValue > 10f;
                // The number of frames the command ran, times deltaTime / sprintTime, offsets the
                // meter's own change over those frames, leaving only the jump's cost; rounding to
                // 3 places lets 0.08 and 0.02 compare exactly.
                spent[i] = MathF.Round(meter - host.sprintMeter + (Time.frameCount - frame) * Time.deltaTime / host.sprintTime, 3);
                game.Run("wait 0.1");
            }
            Assert.Equal(jumps, tookOff);
            Assert.Equal(cost, spent);
            // One cue line is expected per mid-air jump given, so the count matches the true
            // entries in jumps.
            Assert.Equal(cues, output.Split('\n').Count(line => line.Contains("[sound] play LevelDown DoubleJump (embedded)")));
        }
    }

    [Fact]
    public void SuperiorLandingTechniqueCancelsTheDamageOfAFallFromAbove19Metres()
    {
        // With Superhero Landing alone the high fall costs half the health; adding Superior
        // Landing Technique keeps all 100.
        foreach (var (perks, health) in new[]
        {
            (new[] { ("SuperheroLanding", 1) }, 50),
            (new[] { ("SuperiorLandingTechnique", 1), ("SuperheroLanding", 1) }, 100)
        })
        {
            using var game = new Game(save: Save.HostWith(perks));
            game.Run("land", "jump", "wait 3");
            Assert.Equal(health, game.Session.Local.health);
        }
    }

    [Fact]
    public void SuperheroLandingJumpsAtFortyFromAFullMeterAndItsLandingHitsNearbyEnemiesByHeight()
    {
        using (var plain = new Game())
        {
            string output = plain.Run("land", "spawn-enemy Spider 20", "status", "jump", "wait 3");
            Assert.Contains("jump force 13", output);
            Assert.DoesNotContain("Landing", output);
            Assert.DoesNotContain("hit for", output);
        }
        using var game = new Game(save: Save.HostWith(
            ("SuperiorLandingTechnique", 1), ("SuperheroLanding", 1), ("DoubleJump", 1), ("TripleJump", 1)));
        // Triple Jump's small cost keeps the meter full, so the jump at the top is also at 40: a fall of about 42 m.
        string landing = game.Run("land", "spawn-enemy Spider 20", "status", "jump", "wait 1", "jump", "wait 5");
        Assert.Contains("jump force 40", landing);
        Assert.Contains("[sound] play LevelDown Landing (embedded)", landing);
        Assert.Contains("[vfx] emit 24 SmokeTrail", landing);
        // The Spider spawned with 20 takes a 6-point hit, leaving the 14 HP shown.
        Assert.Contains("enemy: Spider hit for 6, 14 HP", landing);
        // Superior Landing Technique cancels the damage of the fall of about 42 m, so health stays
        // at 100.
        Assert.Equal(100, game.Session.Local.health);
    }

    [Fact]
    public void OnlyALandingTheServerSawIsAppliedAndItPushesOtherPlayersAway()
    {
        using var game = new Game(save: Save.Player(Game.BotId, 1,
            Save.Skills(Array.Empty<(string, int)>(), new[] { ("SuperheroLanding", 1) })));
        var host = game.Session.Local;
        var bot = game.Session.FindPlayer("Bot");
        game.Run("land");
        // This request is sent before the Bot has moved, so the server has seen no fall; the
        // request is logged as rejected and no landing cue plays.
        SuperheroLandingNetworkBehaviour.Instance.ApplyLandingServerRpc(bot.NetworkObjectId, Game.FromBot);
        string unseen = game.Run("wait 3");
        Assert.Contains("rejected unverified landing", unseen);
        Assert.DoesNotContain("[sound] play LevelDown Landing", unseen);

        // The Bot's client moves it through a 21 m jump, then asks for its landing.
        for (float t = 0f; t < 2.2f; t += Time.deltaTime)
        {
            // Height follows 40t − 19t², clamped at 0. It peaks near t = 1.05 s at about 21 m and
            // is back at 0 by t ≈ 2.1 s, so the loop ends with the Bot on the ground.
            bot.transform.position = new Vector3(-1f, Mathf.Max(0f, 40f * t - 19f * t * t), 0f);
            EngineLoop.Frame();
        }
        SuperheroLandingNetworkBehaviour.Instance.ApplyLandingServerRpc(bot.NetworkObjectId, Game.FromBot);
        string landed = game.Run("wait 1");
        Assert.Contains("[sound] play LevelDown Landing (embedded)", landed);
        // The Bot's landing at x = −1 pushed the host past x = −4.
        Assert.True(host.transform.position.x < -4f, $"host at {host.transform.position}");
    }
}
