/*
 * Plugin entry point that registers configuration, input bindings and Harmony patches when BepInEx
 * calls Awake, and loads the embedded asset bundle on demand. Awake binds every setting into
 * static ConfigEntry fields that other code reads. It then hooks the devour and throw keys to
 * PicaPower and BigArms, applies all Harmony patch classes in the assembly, and adds the casino
 * integration only when that plugin is present. InitializeAssets is separate and guarded so the
 * bundle loads once; code that reads Plugin.AssetBundle needs it to have run first.
 * GrabbableExtension is a GrabbableObject subclass whose overrides defer to the base class.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using dev.evdefen.LevelDown.Patches;
using dev.evdefen.LevelDown.Perks;
using dev.evdefen.LevelDown.UI;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using UnityEngine;
using UnityEngine.InputSystem;
namespace dev.evdefen.LevelDown
{
    /// <summary>
    /// The input utilities plugin is a hard dependency, but the casino plugin is soft: BepInEx
    /// loads this plugin without it, and Awake checks for it before enabling GamblingLuck.
    /// </summary>
    [BepInPlugin("dev.evdefen.leveldown", "Level Down", "0.2.0")]
    [BepInDependency("com.rune580.LethalCompanyInputUtils")]
    [BepInDependency("mrgrm7.LethalCasino", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Input, Logger and the config entries are assigned in Awake, and AssetBundle is assigned
        /// in InitializeAssets; until then each holds null despite the null! initializer.
        /// </summary>
        internal static LevelDownInput Input = null!;
        internal static ManualLogSource Logger = null!;
        internal static AssetBundle AssetBundle = null!;

        /// <summary>
        /// Accepts only Xp, Free or OncePerRound, defaulting to Xp.
        /// </summary>
        internal static ConfigEntry<string> LevelingModeSetting = null!;

        internal static ConfigEntry<int> ExperienceSurvivalXp = null!;
        internal static ConfigEntry<int> ExperienceCreditsPerXp = null!;
        internal static ConfigEntry<int> ExperienceKillXpPerStartingHp = null!;
        internal static ConfigEntry<int> ExperienceBaseLevelCost = null!;
        internal static ConfigEntry<int> ExperienceLevelCostIncrement = null!;

        internal static ConfigEntry<float> BigArmsMaxCharge = null!;
        internal static ConfigEntry<float> BigArmsGrabHold = null!;
        internal static ConfigEntry<float> BigArmsBaseThrowSpeed = null!;
        internal static ConfigEntry<float> BigArmsStrengthSpeed = null!;
        internal static ConfigEntry<float> BigArmsStaminaPerChargeSecond = null!;
        internal static ConfigEntry<float> BigArmsStruggleWindow = null!;
        internal static ConfigEntry<int> BigArmsStrugglePresses = null!;
        internal static ConfigEntry<float> BigArmsImpactBaseDamage = null!;
        internal static ConfigEntry<float> BigArmsImpactDamagePerSpeed = null!;
        internal static ConfigEntry<int> BigArmsMonsterImpactMinDamage = null!;
        internal static ConfigEntry<int> BigArmsMonsterImpactMaxDamage = null!;
        internal static ConfigEntry<int> SuperheroLandingBaseDamage = null!;
        internal static ConfigEntry<float> SuperheroLandingDamageStepMeters = null!;
        internal static ConfigEntry<float> SuperheroLandingDamageThresholdMeters = null!;

        private void Awake()
        {
            Logger = base.Logger;
            // Config.Bind returns the existing entry when the section and key are already in the
            // config file, so a saved user value wins over the default given here.
            LevelingModeSetting = Config.Bind(
                "Progression",
                "LevelingMode",
                "Xp",
                new ConfigDescription(
                    "Xp awards levels from player actions at the end of each round; Free allows leveling up to the cap; OncePerRound raises the cap after each round.",
                    new AcceptableValueList<string>("Xp", "Free", "OncePerRound")
                )
            );

            ExperienceSurvivalXp = Config.Bind(
                "XP",
                "SurvivalXp",
                50,
                new ConfigDescription(
                    "XP awarded for surviving a round.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );
            // At the default of 10, bringing 250 credits of scrap aboard is worth 25 XP by the
            // description's rule; the range starts at 1, so the value is never zero.
            ExperienceCreditsPerXp = Config.Bind(
                "XP",
                "CreditsPerXp",
                10,
                new ConfigDescription(
                    "Scrap credits personally brought onto the ship required for one XP.",
                    new AcceptableValueRange<int>(1, 10000)
                )
            );
            // With the default of 5, a killing blow on a monster that started with 3 HP is worth
            // 15 XP.
            ExperienceKillXpPerStartingHp = Config.Bind(
                "XP",
                "KillXpPerStartingHp",
                5,
                new ConfigDescription(
                    "XP awarded per point of a monster's starting HP for its killing blow.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );
            // With the defaults, level n costs 55 + 8 × n, so level 1 costs 63 and level 10 costs
            // 135.
            ExperienceBaseLevelCost = Config.Bind(
                "XP",
                "BaseLevelCost",
                55,
                new ConfigDescription(
                    "Base XP cost for leveling; level n costs this plus the per-level increment times n.",
                    new AcceptableValueRange<int>(0, 100000)
                )
            );
            ExperienceLevelCostIncrement = Config.Bind(
                "XP",
                "LevelCostIncrement",
                8,
                new ConfigDescription(
                    "Additional XP cost per level number.",
                    new AcceptableValueRange<int>(0, 100000)
                )
            );

            // The Big Arms settings tune throwing: charge time, grab hold time, throw speed and
            // its Strength scaling, and stamina drain. They also set the Jump-press struggle that
            // frees a grabbed player and the impact damage to players and monsters.
            BigArmsMaxCharge = Config.Bind(
                "Big Arms",
                "MaxChargeSeconds",
                1.25f,
                new ConfigDescription(
                    "Maximum time to charge a throw.",
                    new AcceptableValueRange<float>(0.1f, 5f)
                )
            );
            BigArmsGrabHold = Config.Bind(
                "Big Arms",
                "GrabHoldSeconds",
                0.3f,
                new ConfigDescription(
                    "Time Interact must be held on another player to grab them.",
                    new AcceptableValueRange<float>(0.1f, 2f)
                )
            );
            BigArmsBaseThrowSpeed = Config.Bind(
                "Big Arms",
                "BaseThrowSpeed",
                11f,
                new ConfigDescription(
                    "Base throw speed before strength, charge, and weight scaling.",
                    new AcceptableValueRange<float>(1f, 40f)
                )
            );
            BigArmsStrengthSpeed = Config.Bind(
                "Big Arms",
                "StrengthSpeedPerLevel",
                1.5f,
                new ConfigDescription(
                    "Additional throw speed per Strength point.",
                    new AcceptableValueRange<float>(0f, 10f)
                )
            );
            BigArmsStaminaPerChargeSecond = Config.Bind(
                "Big Arms",
                "StaminaPerChargeSecond",
                0.2f,
                new ConfigDescription(
                    "Stamina cost per second charged, before weight scaling.",
                    new AcceptableValueRange<float>(0f, 1f)
                )
            );
            BigArmsStruggleWindow = Config.Bind(
                "Big Arms",
                "StruggleWindowSeconds",
                2f,
                new ConfigDescription(
                    "Time window in which Jump presses count toward struggling free.",
                    new AcceptableValueRange<float>(0.25f, 10f)
                )
            );
            BigArmsStrugglePresses = Config.Bind(
                "Big Arms",
                "StrugglePresses",
                4,
                new ConfigDescription(
                    "Jump presses required to break free.",
                    new AcceptableValueRange<int>(1, 20)
                )
            );
            BigArmsImpactBaseDamage = Config.Bind(
                "Big Arms",
                "ImpactBaseDamage",
                10f,
                new ConfigDescription(
                    "Base damage from a thrown item hitting a player.",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );
            BigArmsImpactDamagePerSpeed = Config.Bind(
                "Big Arms",
                "ImpactDamagePerSpeed",
                1.5f,
                new ConfigDescription(
                    "Additional thrown-item damage to players per unit of collision speed.",
                    new AcceptableValueRange<float>(0f, 10f)
                )
            );
            BigArmsMonsterImpactMinDamage = Config.Bind(
                "Big Arms",
                "MonsterImpactMinDamage",
                1,
                new ConfigDescription(
                    "Minimum damage a thrown item deals to monsters; impact speed and item weight scale toward the maximum.",
                    new AcceptableValueRange<int>(0, 100)
                )
            );
            BigArmsMonsterImpactMaxDamage = Config.Bind(
                "Big Arms",
                "MonsterImpactMaxDamage",
                3,
                new ConfigDescription(
                    "Maximum damage a thrown item deals to monsters.",
                    new AcceptableValueRange<int>(0, 100)
                )
            );
            // Going by the descriptions, with the defaults (19 m threshold, 5 m step, 2 base
            // damage), a fall of about 29 m is two steps past the threshold and would give 4
            // monster damage.
            SuperheroLandingBaseDamage = Config.Bind(
                "Superhero Landing",
                "BaseMonsterDamage",
                2,
                new ConfigDescription(
                    "Monster damage from the smallest fall that normally causes fall damage.",
                    new AcceptableValueRange<int>(0, 100)
                )
            );
            SuperheroLandingDamageStepMeters = Config.Bind(
                "Superhero Landing",
                "DamageStepMeters",
                5f,
                new ConfigDescription(
                    "Additional fall distance needed for each additional point of monster damage.",
                    new AcceptableValueRange<float>(0.1f, 1000f)
                )
            );
            SuperheroLandingDamageThresholdMeters = Config.Bind(
                "Superhero Landing",
                "FallDamageThresholdMeters",
                19f,
                new ConfigDescription(
                    "Approximate fall distance at which vanilla fall damage starts.",
                    new AcceptableValueRange<float>(0f, 1000f)
                )
            );

            // Throw listens to both started and canceled, so BigArms sees the press and the
            // release separately, which lets a throw be charged; devour reacts only to a completed
            // press.
            Input = new LevelDownInput();
            Input.DevourKey.performed += ctx => PicaPower.DevourKeyPressed();
            Input.ThrowKey.started += ctx => BigArms.ThrowKeyPressed();
            Input.ThrowKey.canceled += ctx => BigArms.ThrowKeyReleased();

            var harmony = new Harmony("dev.evdefen.leveldown");
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the
            // pause-menu button and the teleport tracker, so those take effect without being
            // registered anywhere else.
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // GamblingLuck receives the same Harmony instance, but it is only initialized when the
            // casino plugin is in the chainloader's list.
            if (Chainloader.PluginInfos.ContainsKey("mrgrm7.LethalCasino"))
            {
                GamblingLuck.Initialize(harmony);
            }

            // Logs each method Harmony has patched, as a load-time record of which patches were
            // applied.
            harmony.GetPatchedMethods().Do(s => Logger.LogInfo(s.ToString()));
        }

        internal static void InitializeAssets()
        {
            // Returning early once the bundle exists makes repeated calls cheap and keeps the
            // bundle from being loaded twice.
            if (AssetBundle != null)
                return;

            var assembly = Assembly.GetExecutingAssembly();
            // Manifest resource names join the namespace and folder path with dots, so this string
            // must match where the bundle file is embedded in the assembly.
            const string resourceName = "dev.evdefen.LevelDown.assets.leveldown";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            // When the resource is missing, AssetBundle stays null and the setup below is skipped,
            // so a later call tries again.
            if (stream == null)
            {
                Logger.LogError($"Resource {resourceName} not found!");
                return;
            }
	
            Logger.LogInfo($"Resource {resourceName} found!");

            // LoadFromMemory takes a byte array, so the resource stream is first copied into a
            // MemoryStream; both streams are disposed when the method ends.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            AssetBundle = UnityEngine.AssetBundle.LoadFromMemory(ms.ToArray());
            AssetBundle.GetAllAssetNames().Do(s => Logger.LogInfo(s));
            // Particles and AbilityAudio are initialized only after AssetBundle is set, and only
            // on a successful load.
            Particles.Init();
            AbilityAudio.Init();

            Logger.LogInfo($"Plugin dev.evdefen.leveldown is loaded!");
        }
    }

    /// <summary>
    /// GrabbableObject subclass whose initialization overrides only call the base versions and
    /// whose type name is reported as GrabbableExtension.
    /// </summary>
    class GrabbableExtension : GrabbableObject
    {
        protected override void __initializeVariables()
        {
            base.__initializeVariables();
        }

        protected override void __initializeRpcs()
        {
            base.__initializeRpcs();
        }

        protected internal override string __getTypeName()
        {
            return "GrabbableExtension";
        }
    }
}
