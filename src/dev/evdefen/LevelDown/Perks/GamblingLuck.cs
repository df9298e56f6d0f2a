/*
 * Optional integration with the LethalCasino mod that keeps a player's casino luckiness from
 * falling below a floor set by their Luck attribute. `Initialize` must run first: it patches the
 * casino controller's ProcessLuckiness by hand with a prefix and caches the reflected fields, and
 * it skips all of this if the plugin, type, method or fields are missing. The prefix lets the
 * casino's own processing run while luckiness sits above the floor, and otherwise pins it to the
 * floor.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

public static class GamblingLuck
{
    private const string CasinoControllerTypeName = "LethalCasino.Custom.CustomPlayerController";

    // 100 Luck equals LethalCasino's full 1.0 luckiness bonus.
    private const float LuckPerAttributePoint = 0.01f;

    /// <summary>
    /// Used as the margin: once luckiness is within this much of the floor, it snaps to the floor
    /// instead of decaying further.
    /// </summary>
    private const float LuckDecayPerFrame = 0.00005f;

    /// <summary>
    /// Both fields stay null when integration was skipped, and the prefix then lets the original
    /// method run untouched.
    /// </summary>
    private static FieldInfo _luckinessField;
    private static FieldInfo _playerControllerField;

    public static void Initialize(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.ContainsKey("mrgrm7.LethalCasino")) return;

        var controllerType = AccessTools.TypeByName(CasinoControllerTypeName);
        if (controllerType is null)
        {
            Plugin.Logger.LogWarning(
                "LethalCasino is loaded, but its player controller type was not found. Gambling Luck integration was skipped.");
            return;
        }

        var processMethod = AccessTools.Method(controllerType, "ProcessLuckiness");
        _luckinessField = AccessTools.Field(controllerType, "luckiness");
        _playerControllerField = AccessTools.Field(controllerType, "playerController");
        if (processMethod is null || _luckinessField is null || _playerControllerField is null)
        {
            Plugin.Logger.LogWarning(
                "LethalCasino is loaded, but its luck controller API was not found. Gambling Luck integration was skipped.");
            return;
        }

        // Patched manually instead of by attribute, so nothing is applied when LethalCasino is
        // absent.
        harmony.Patch(processMethod,
            prefix: new HarmonyMethod(AccessTools.Method(typeof(GamblingLuck), nameof(BeforeProcessLuckiness))));
        Plugin.Logger.LogInfo(
            "LethalCasino detected; Gambling Luck integration enabled.");
    }

    /// <summary>
    /// Preserve any native (lucky cat) bonus while casino luckiness decays toward the Luck-based minimum.
    /// </summary>
    private static bool BeforeProcessLuckiness(object __instance)
    {
        // Returning true runs the casino's ProcessLuckiness as normal; returning false skips it
        // after setting the value directly.
        if (__instance is null || _luckinessField is null || _playerControllerField is null) return true;

        var player = _playerControllerField.GetValue(__instance) as PlayerControllerB;
        var levelDownPlayer = player != null
            ? player.GetComponent<LevelDownPlayer>()
            : null;
        if (levelDownPlayer == null) return true;

        var skills = levelDownPlayer.Skills;
        // Example: Luck 30 gives a floor of 0.3, and anything from 100 Luck upward clamps to 1.0.
        float minimum = Mathf.Clamp01(skills.GetAttributeLevel(Attribute.Luck) * LuckPerAttributePoint);

        float current = Mathf.Clamp01((float)_luckinessField.GetValue(__instance));
        // With a floor of 0.3 and current 0.30003, 0.29998 is not above the floor, so luckiness is
        // set to 0.3. A value already below the floor is likewise raised to it.
        if (current - LuckDecayPerFrame > minimum)
        {
            return true;
        }

        _luckinessField.SetValue(__instance, minimum);
        return false;
    }
}
