/*
 * Sets a player's sprintTime from their Stamina level whenever that capability changes.
 */
using dev.evdefen.LevelDown.Core;
using GameNetcodeStuff;
using LevelDown.Core;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

public static class Stamina
{
    [OnCapabilityChange("Stamina")]
    public static void OnStaminaChange(LevelDownPlayer levelDownPlayer, int level, int oldLevel)
    {
        var playerController = levelDownPlayer.GetComponent<PlayerControllerB>();
        Plugin.Logger.LogInfo($"Stamina level changed to {level} for player {playerController.playerUsername}");
        // 5 seconds scaled by 20% per level, for example level 2 gives 5 × 1.4 = 7.
        playerController.sprintTime = 5f * (1 + level * 0.2f);
    }
}
