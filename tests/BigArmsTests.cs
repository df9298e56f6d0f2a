/*
 * Exercises the Big Arms perk in scripted sessions. It covers throwing a held two-handed item at
 * an enemy, grabbing and throwing another player, struggling free by jumping, and grabs ending in
 * the ship, on teleport, on death or when the session ends. Each test drives the session with
 * Game.Run commands, then inspects the player controllers, the HUD and the static grab registry on
 * BigArmsNetworkBehaviour. Server RPCs are also called directly. Calls without Game.FromBot arrive
 * as the host's own requests, so ownership checks can be tested from both sides.
 */
using System.Linq;
using dev.evdefen.LevelDown.Perks;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace LevelDown.Tests;

/// <summary>Big Arms. Where the Bot grabs, its ServerRpcs are called as they arrive from client 1.</summary>
public class BigArmsTests
{
    /// <summary>
    /// Builds a landed session where both players hold Big Arms, the Bot stands outside and the
    /// host looks at it, so holding E grabs the Bot. The Bot also gets STR 2 alongside the perk.
    /// </summary>
    private static Game BothWithBigArms()
    {
        var save = Save.HostWith(("BigArms", 1));
        // The Bot's save entries are copied key by key into the host's save dictionary, so one
        // save file carries both players.
        foreach (var pair in Save.Player(Game.BotId, 1, Save.Skills(new[] { ("STR", 2) }, new[] { ("BigArms", 1) })))
            save[pair.Key] = pair.Value;
        var game = new Game(save: save);
        game.Run("land", "outside Bot", "look Bot");
        return game;
    }

    [Fact]
    public void HoldingAndReleasingTThrowsTheHeldItemIntoAnEnemyForMomentumDamageCreditedToTheThrower()
    {
        // The config line sets the impact damage ceiling to 30, which is the upper end of the Lerp
        // traced below.
        using var game = new Game(config: new[] { "[Big Arms]", "MonsterImpactMaxDamage = 30" }, save: Save.HostWith(("BigArms", 1)));
        game.Run("land", "outside", "spawn-enemy Hoarding_bug 20", "spawn-item Large-axle", "grab Large axle", "look Hoarding_bug");
        PlayerControllerB host = game.Session.Local;
        GrabbableObject axle = host.currentlyHeldObjectServer;
        // The axle is two-handed, so the HUD's two-handed indicator is on before the throw; after
        // the throw it must be off along with the first slot icon.
        Assert.True(game.Session.Hud.holdingTwoHandedItem.enabled);

        // Holding T for 1.5 s runs past the 1.25 s charge cap, so this is a full-strength throw.
        string output = game.Run("key t 1.5");
        Assert.Contains("[sound] play LevelDown Throw (embedded)", output);
        Assert.Null(host.currentlyHeldObjectServer);
        Assert.False(axle.isHeld);
        Assert.False(game.Session.Hud.itemSlotIcons[0].enabled);
        Assert.False(game.Session.Hud.holdingTwoHandedItem.enabled);
        // A full charge (capped at 1.25 s) costs 1.25 × 0.2 × √1.16 ≈ 0.27 stamina.
        Assert.InRange(host.sprintMeter, 0.72f, 0.74f);

        // Speed 11 / √1.16 ≈ 10.2 times weight 1.16 is 0.39 of the way to momentum 30: Lerp(1, 30, 0.39) = 12.
        Assert.Contains("enemy: Hoarding_bug, 8 HP", game.Run("wait 1", "status"));
        EnemyAI enemy = Object.FindObjectsOfType<EnemyAI>().Single();
        // The death credit proves the thrower was recorded against the enemy, not just that its HP
        // dropped.
        Assert.True(DamageCredit.GetForEnemy(enemy).TryCreditDeath(out PlayerControllerB killer));
        Assert.Same(host, killer);
        // The axle ends between thrower and enemy on z and rests at ground height to two decimals,
        // so it travelled as a thrown object.
        Assert.InRange(axle.transform.position.z, host.transform.position.z, enemy.transform.position.z);
        Assert.Equal(0f, axle.transform.position.y, 2);
    }

    [Fact]
    public void HoldingEOnAPlayerGrabsThemTThrowsThemAndTheCarriedPlayerFollowsAndFlies()
    {
        using var game = BothWithBigArms();
        PlayerControllerB host = game.Session.Local, bot = game.Session.FindPlayer("Bot");
        // A 0.4 s hold of E grabs the Bot; a 0.5 s hold of T then throws it and costs the host
        // stamina.
        game.Run("key e 0.4");
        Assert.True(BigArmsNetworkBehaviour.IsGrabbedPlayer(bot.NetworkObjectId));
        Assert.Contains("[sound] play LevelDown Throw (embedded)", game.Run("key t 0.5"));
        Assert.False(BigArmsNetworkBehaviour.IsGrabbedPlayer(bot.NetworkObjectId));
        Assert.True(host.sprintMeter < 0.95f);

        // The Bot grabs the Host: only the grabber's owner may ask, and the Host's own client carries it.
        var arms = BigArmsNetworkBehaviour.Instance;
        // This first call comes from the host's client, which doesn't own the Bot, so nothing is
        // grabbed; the same call sent from client 1 succeeds.
        arms.GrabPlayerServerRpc(bot.NetworkObjectId, host.NetworkObjectId);
        Assert.False(BigArmsNetworkBehaviour.IsGrabbedPlayer(host.NetworkObjectId));
        arms.GrabPlayerServerRpc(bot.NetworkObjectId, host.NetworkObjectId, Game.FromBot);
        game.Run("wait 0.5");
        Assert.True(host.disableMoveInput);
        // The carried player is placed exactly 0.9 units ahead of and 0.65 units above the
        // carrier, so the assertion compares vectors for equality.
        Assert.Equal(bot.transform.position + bot.transform.forward * 0.9f + Vector3.up * 0.65f, host.transform.position);
        // The carried Host may not grab its carrier back.
        arms.GrabPlayerServerRpc(host.NetworkObjectId, bot.NetworkObjectId);
        Assert.False(BigArmsNetworkBehaviour.IsGrabbedPlayer(bot.NetworkObjectId));

        // A charge of 1.25 s is the full cap, sent as if from the Bot's client.
        arms.ThrowPlayerServerRpc(bot.NetworkObjectId, 1.25f, Game.FromBot);
        game.Run("wait 0.3");
        Assert.False(host.disableMoveInput);
        // 0.3 s after release the host has its input back and is airborne more than 3 units ahead;
        // 2 s later it has landed beyond 6 units.
        Assert.True(host.transform.position.y > 0.65f && host.transform.position.z > bot.transform.position.z + 3f);
        game.Run("wait 2");
        Assert.True(host.thisController.isGrounded);
        Assert.True(host.transform.position.z > bot.transform.position.z + 6f);
    }

    [Fact]
    public void FourJumpsWithinTwoSecondsStruggleFreeAndTheSessionEndDropsACarry()
    {
        using var game = BothWithBigArms();
        PlayerControllerB host = game.Session.Local, bot = game.Session.FindPlayer("Bot");
        BigArmsNetworkBehaviour.Instance.GrabPlayerServerRpc(bot.NetworkObjectId, host.NetworkObjectId, Game.FromBot);
        // A gap longer than the window starts the count again.
        game.Run("jump", "jump", "jump", "wait 2.1", "jump", "jump", "jump");
        Assert.True(BigArmsNetworkBehaviour.IsGrabbedPlayer(host.NetworkObjectId));
        Assert.False(host.isJumping);
        // This fourth jump inside the window of the second burst frees the host and restores both
        // movement and interaction.
        game.Run("jump");
        Assert.False(BigArmsNetworkBehaviour.IsGrabbedPlayer(host.NetworkObjectId));
        Assert.False(host.disableMoveInput || host.disableInteract);
        game.Run("wait 1", "jump");
        // Once free, a jump works normally again.
        Assert.True(host.isJumping);

        game.Run("wait 1");
        BigArmsNetworkBehaviour.Instance.GrabPlayerServerRpc(bot.NetworkObjectId, host.NetworkObjectId, Game.FromBot);
        Assert.True(BigArmsNetworkBehaviour.IsGrabbedPlayer(host.NetworkObjectId));
        // Quitting clears the carry with no throw or struggle involved.
        game.Run("quit");
        Assert.False(BigArmsNetworkBehaviour.IsGrabbedPlayer(host.NetworkObjectId));
    }

    [Fact]
    public void AGrabEndsInTheShipOnTeleportAndOnDeath()
    {
        using var game = BothWithBigArms();
        PlayerControllerB host = game.Session.Local, bot = game.Session.FindPlayer("Bot");
        // The Host carries the Bot and walks into the ship room.
        game.Run("key e 0.4");
        Assert.True(BigArmsNetworkBehaviour.IsGrabbedPlayer(bot.NetworkObjectId));
        // Walking into the ship room ends the host's carry of the Bot.
        game.Run("ship", "wait 0.3");
        Assert.True(host.isInHangarShipRoom);
        Assert.False(BigArmsNetworkBehaviour.IsGrabbedPlayer(bot.NetworkObjectId));
        // Each end condition starts from a fresh grab of the host by the Bot, after both are
        // placed outside again.
        foreach (string end in new[] { "teleport Bot", "die Bot" })
        {
            game.Run("outside", "outside Bot", "look Bot");
            BigArmsNetworkBehaviour.Instance.GrabPlayerServerRpc(bot.NetworkObjectId, host.NetworkObjectId, Game.FromBot);
            Assert.True(BigArmsNetworkBehaviour.IsGrabbedPlayer(host.NetworkObjectId));
            game.Run(end, "wait 0.3");
            Assert.False(BigArmsNetworkBehaviour.IsGrabbedPlayer(host.NetworkObjectId));
        }
    }
}
