/*
 * Checks what the plugin does when it loads in a Game: it writes the settings file with defaults,
 * binds keys, logs each Harmony patch and loads the asset bundle. It also registers the network
 * handler and spawns it with values from config and save. Further tests cover the saved seed,
 * per-player progression read from save keys and migrated from an older key, and RPC handlers
 * reading their arguments in the order they were sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using Xunit;

namespace LevelDown.Tests;

/// <summary>Loading, the network handler, and saved progression.</summary>
public class StartTests
{
    [Fact]
    public void LoadWritesEverySettingBindsKeysAppliesAndLogsEveryPatchAndLoadsTheBundle()
    {
        using var game = new Game(save: Save.HostWith(("PicaPower", 1), ("BigArms", 1)));
        // The settings file written at load holds each listed key with its default value.
        string config = File.ReadAllText(game.ConfigPath);
        foreach (string key in new[] { "LevelingMode = Xp", "SurvivalXp = 50", "CreditsPerXp = 10", "KillXpPerStartingHp = 5",
            "BaseLevelCost = 55", "LevelCostIncrement = 8", "MaxChargeSeconds = 1.25", "GrabHoldSeconds = 0.3", "BaseThrowSpeed = 11",
            "StrengthSpeedPerLevel = 1.5", "StaminaPerChargeSecond = 0.2", "StruggleWindowSeconds = 2", "StrugglePresses = 4",
            "ImpactBaseDamage = 10", "ImpactDamagePerSpeed = 1.5", "MonsterImpactMinDamage = 1", "MonsterImpactMaxDamage = 3",
            "BaseMonsterDamage = 2", "DamageStepMeters = 5", "FallDamageThresholdMeters = 19" })
            Assert.Contains(key, config);

        // V reaches Pica Power, which refuses an empty hand; T held and let go throws the held item.
        Assert.Contains("[chat] <color=red>No held object to devour!</color>", game.Run("key v"));
        Assert.Contains("[sound] play LevelDown Throw", game.Run("spawn-item Shovel", "grab Shovel", "key t"));
        Assert.Null(game.Session.Local.currentlyHeldObjectServer);

        // A Harmony instance with the plugin's id lists every method patched under that id, and
        // each one must appear as its own Info line in the log.
        var patched = new Harmony("dev.evdefen.leveldown").GetPatchedMethods().ToArray();
        foreach (var method in patched)
            Assert.Contains($"[Info   : Level Down] {method}\n", game.Output.Replace("\r", ""));
        // Each target of the carry-weight and fall-reset patches, and the Big Arms input patches.
        foreach (string name in new[] { "BeginGrabObject", "DestroyItemInSlot", "GrabObjectClientRpc", "DespawnHeldObjectOnClient",
            "SetObjectAsNoLongerHeld", "PlaceGrabbableObject", "StartGame", "ReviveDeadPlayers", "Interact_performed" })
            Assert.Contains(patched, method => method.Name == name);
        // Without the casino option, no method of CustomPlayerController is patched.
        Assert.DoesNotContain(patched, method => method.DeclaringType.Name == "CustomPlayerController");
        // The prefab path in the log shows that the asset bundle was loaded.
        Assert.Contains("assets/ui/levelupscreen.prefab", game.Output);
        Assert.Contains("Plugin dev.evdefen.leveldown is loaded!", game.Output);
    }

    [Fact]
    public void TheCasinoIntegrationLoadsOnlyWithTheCasino()
    {
        using var game = new Game(casino: true);
        Assert.Contains(new Harmony("dev.evdefen.leveldown").GetPatchedMethods(),
            method => method.DeclaringType.Name == "CustomPlayerController" && method.Name == "ProcessLuckiness");
    }

    [Fact]
    public void HandlerIsRegisteredWithTheMd5HashAndSpawnedWithConfigAndSaveValues()
    {
        // The config sets the leveling mode and two XP values; the save supplies a soft cap of 4
        // and a seed.
        using var game = new Game(
            config: new[] { "[Progression]", "LevelingMode = OncePerRound", "[XP]", "SurvivalXp = 70", "KillXpPerStartingHp = 7" },
            save: new System.Collections.Generic.Dictionary<string, string>
            {
                ["LevelDown_SoftLevelCap"] = Save.Int(4), ["LevelDown_Seed"] = Save.Int(12345)
            });
        // The expected hash is the first four bytes of the MD5 of the UTF-8 plugin id, read by
        // BitConverter in the machine's byte order.
        uint hash = BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes("dev.evdefen.leveldown")), 0);
        Assert.Contains($"GlobalObjectIdHash: {hash}", game.Output);
        LevelDownNetworking handler = LevelDownNetworking.Instance;
        Assert.True(handler.IsSpawned);
        // The hard cap of 10 is set by neither the config nor the save here.
        Assert.Equal((LevelingMode.OncePerRound, 70, 7, 4, 10, 12345),
            (handler.levelingMode, handler.experienceSurvivalXp, handler.experienceKillXpPerStartingHp, handler.levelSoftCap,
                handler.levelHardCap, handler.seed));
    }

    [Fact]
    public void SeedIsMadeOnceAndSaved()
    {
        using var game = new Game();
        int seed = LevelDownNetworking.Instance.seed;
        // The seed is saved as a typed Int32 entry with a __type wrapper.
        Assert.Contains($"\"LevelDown_Seed\": {{\"__type\":\"System.Int32\",\"value\":{seed}}}", File.ReadAllText(game.SavePath));
    }

    [Fact]
    public void ProgressionLoadsPerSteamIdAndMigratesOlderSaves()
    {
        var save = Save.Player(Game.HostId, 3, Save.Skills(new[] { ("STR", 3) }, new[] { ("CarryStrength", 3), ("CarrySlots", 1) }));
        // Removing the 64-bit key and writing an Int32 Experience of 40 produces the older form of
        // the save, which the load must migrate.
        save.Remove($"LevelDown_Players_{Game.HostId}_Experience64");
        save[$"LevelDown_Players_{Game.HostId}_Experience"] = Save.Int(40);
        using var game = new Game(save: save);
        Assert.Contains("Applying CarrySlots level 1 (was 0)", game.Output);
        // The host's Carry Slots 1 adds a fifth slot; the Bot keeps the default four.
        Assert.Contains("slots 5 [", game.Run("status Host"));
        Assert.Contains("slots 4 [", game.Run("status Bot"));
        LevelDownPlayer host = LevelDownPlayer.GetForPlayer(game.Session.Local);
        Assert.Equal((3, 40L, 213L, 3), (host.Level, host.Experience, host.InvestedExperience, host.ItemRewardHighWaterMark));
        string written = File.ReadAllText(game.SavePath);
        // Loading rewrites the save: the invested XP goes under its Int64 key, and the Bot, which
        // this save never set, gets a zero high-water mark.
        Assert.Contains($"\"LevelDown_Players_{Game.HostId}_InvestedExperience\": {{\"__type\":\"System.Int64\",\"value\":213}}", written);
        Assert.Contains($"\"LevelDown_Players_{Game.BotId}_ItemRewardHighWaterMark\": {{\"__type\":\"System.Int32\",\"value\":0}}", written);
    }

    [Fact]
    public void RpcHandlersReadValuesInTheOrderTheSendersWriteThem()
    {
        using var game = new Game();
        LevelDownNetworking handler = LevelDownNetworking.Instance;
        handler.SetMaxLevelClientRpc(3, 7);
        Assert.Equal((3, 7), (handler.levelSoftCap, handler.levelHardCap));
        // The arguments go total, kills, scrap, survival: 30 + 14 + 50 = 94.
        Assert.Contains("Round XP: +30 kills, +14 scrap, +50 survival. Total: 94 XP.",
            game.Capture(() => handler.ShowExperienceSummaryClientRpc(94, 30, 14, 50)));
        ulong hostObjectId = game.Session.Local.NetworkObjectId;
        // 5,000,000,000 is beyond Int32 range; the level-up from 0 to 1 that follows shows that
        // the value and the flag were read in the order written.
        handler.UpdateExperienceClientRpc(hostObjectId, 5_000_000_000L, true);
        handler.LevelUpServerRpc(hostObjectId, 0, "STR", 0, 0);
        Assert.Equal(1, LevelDownPlayer.GetForPlayer(game.Session.Local).Level);
    }
}
