using System.Collections.Generic;
using System.Reflection.Emit;
using dev.evdefen.LevelDown.Core;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;

namespace dev.evdefen.LevelDown.Perks;

[HarmonyPatch]
public static class SprintSpeed
{
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    public static IEnumerable<CodeInstruction> UpdateSprintSpeed(IEnumerable<CodeInstruction> codes,
        ILGenerator generator)
    {
        // Matching to the end leaves the cursor on the 2.25 constant. A call that pushes a float
        // replaces it, and only the first match changes.
        var matcher = new CodeMatcher(codes, generator)
            .MatchEndForward(
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(PlayerControllerB), "sprintMultiplier")),
                new CodeMatch(OpCodes.Ldc_R4, 2.25f)
            ).SetInstructionAndAdvance(
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SprintSpeed),
                    nameof(GetSprintSpeed)))
            );

        return matcher.Instructions();
    }

    public static float GetSprintSpeed()
    {
        // This reads the local player's level for whichever player runs Update.
        var skillLevel = LevelDownPlayer.GetLocal().Skills
            .GetCapabilityLevel(Capability.SprintSpeed);
        // Adds 40% per level over 2.25, so level 1 gives 3.15 and level 2 gives 4.05, with no
        // upper bound here.
        return 2.25f * (1 + skillLevel * 0.4f);
    }
}
