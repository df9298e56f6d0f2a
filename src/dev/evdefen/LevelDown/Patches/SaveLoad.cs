using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using dev.evdefen.LevelDown.Perks;

namespace dev.evdefen.LevelDown.Patches
{
    /// <summary>
    /// In-memory, run-scoped state has no save persistence. Leaving the session resets it.
    /// </summary>
    [HarmonyPatch]
    public static class SaveLoad
    {
        /// <summary>
        /// Leaving the session resets run-scoped state: session XP, tracked falls, each player's
        /// borrowed skills and the soul-grafting flag.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        public static void Disconnect(GameNetworkManager __instance)
        {
            ExperienceProgression.ResetSession();
            SuperheroLandingNetworkBehaviour.Instance?.ClearFalls();
            foreach (var player in LevelDownPlayer.GetAll())
            {
                player.ClearBorrowedSkills();
                player.SetSoulGraftingUsedThisRound(false);
            }
        }

        /// <summary>
        /// Nothing is persisted, because LevelDown state lives only for the session.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
        public static void SaveGame(GameNetworkManager __instance)
        {
            // No LevelDown data is written.
        }

    }
}
