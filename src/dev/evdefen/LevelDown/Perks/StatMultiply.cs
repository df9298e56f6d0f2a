/*
 * Skill-set hooks for multiplier perks and random capability grants. OnSkillSetChange rescales
 * four attributes when their Multiply capability levels change. The four CapabilityTransformer
 * methods react to level changes of CallToChaos, CallToPower, WildSurge and PerfectStorm, acting
 * only when the level rises. Random picks use System.Random seeded from the network seed, the
 * player's id, level, the perk id and the respec count, so identical inputs repeat the same picks.
 */
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using LevelDown.Core;
using LevelDown.Core.Offerings;
using LevelDown.Networking;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

public static class StatMultiply {
    [Core.SkillSetModifier]
    public static SkillSet OnSkillSetChange(SkillSet newSkills, SkillSet oldSkills) {
        // Each attribute is paired with the capability whose id is "Multiply" followed by its
        // name.
        foreach(var attribute in new Attribute[]{
            Attribute.Strength,
            Attribute.Dexterity,
            Attribute.Luck,
            Attribute.Constitution
        }) {
            var oldMultiply = oldSkills.GetCapabilityLevel(Capability.GetById($"Multiply{attribute.Name}"));
            var newMultiply = newSkills.GetCapabilityLevel(Capability.GetById($"Multiply{attribute.Name}"));

            var oldAttributeLevel = oldSkills.GetAttributeLevel(attribute);
            var newAttributeLevel = newSkills.GetAttributeLevel(attribute);

            var diffAttributeLevel = newAttributeLevel - oldAttributeLevel;

            // Recovers the unmultiplied value and reapplies the new factor. For example, old level
            // 6 with old multiply 1 gives base 3. New level 8 (diff 2) with new multiply 2 gives
            // (3+2)*3 = 15. With both multipliers at 0, the result equals the new level and
            // nothing changes.
            var baseAttribute = oldAttributeLevel / (1 + oldMultiply);
            var newAttributeValue = (baseAttribute + diffAttributeLevel) * (1 + newMultiply);

            Plugin.Logger.LogInfo($"Adjusting {attribute.Id} from {newAttributeLevel} to {newAttributeValue} due to multiplier change from {oldMultiply} to {newMultiply}");
            // Add takes a delta, so the current new level is subtracted to land exactly on the
            // target value.
            newSkills = newSkills.Add(attribute, newAttributeValue - newAttributeLevel);
        }

        return newSkills;
    }

    [Core.CapabilityTransformer(nameof(Capability.CallToChaos))]
    public static SkillSet OnCallToChaosChange(LevelDownPlayer levelDownPlayer, SkillSet skillSet, int level, int oldLevel) {
        var playerController = levelDownPlayer.GetComponent<PlayerControllerB>();
        Plugin.Logger.LogInfo($"CallToChaos level changed to {level} for player {playerController.playerUsername}");
        if (level > oldLevel) {
            // Candidates are capability offerings with no requirements that the player does not
            // yet hold.
            var availableOfferings = Offerings.skillOfferings
                .Where(to => to.Offering is CapabilityOffering co && co.Requirements.Length == 0 && skillSet.GetCapabilityLevel(co.Capability) == 0)
                .ToArray();

            var rng = CreateRandom(levelDownPlayer, Capability.CallToChaos);
            // Up to two distinct picks. The chosen index is removed each round so it cannot
            // repeat, and the loop stops early if the pool runs out.
            for (int i = 0; i < 2; i++) {
                if (availableOfferings.Length == 0) break;
                var index = rng.Next(availableOfferings.Length);
                var selected = availableOfferings[index];
                skillSet = selected.Offering.ApplySkillSet(skillSet);
                availableOfferings = availableOfferings.Where((to, idx) => idx != index).ToArray();
                Plugin.Logger.LogInfo($"Granted capability {((CapabilityOffering)selected.Offering).Capability.Id} to player {playerController.playerUsername} via CallToChaos");
            }
        }
        return skillSet;
    }

    [Core.CapabilityTransformer(nameof(Capability.CallToPower))]
    public static SkillSet OnCallToPowerChange(LevelDownPlayer levelDownPlayer, SkillSet skillSet, int level, int oldLevel) {
        var playerController = levelDownPlayer.GetComponent<PlayerControllerB>();
        Plugin.Logger.LogInfo($"CallToPower level changed to {level} for player {playerController.playerUsername}");
        if (level > oldLevel) {
            // Only offerings whose requirements are all held and that are not held yet. The list
            // is built once before granting, so anything unlocked by these grants is not added in
            // the same call.
            var availableOfferings = Offerings.skillOfferings
                .Where(to => to.Offering is CapabilityOffering co 
                    && skillSet.GetCapabilityLevel(co.Capability) == 0 
                    && co.Requirements.Length > 0 
                    && co.Requirements.All(r => skillSet.GetCapabilityLevel(r) > 0))
                .ToArray();

            // No randomness here: every matching offering is granted.
            foreach (var selected in availableOfferings) {
                skillSet = selected.Offering.ApplySkillSet(skillSet);
                Plugin.Logger.LogInfo($"Granted capability {((CapabilityOffering)selected.Offering).Capability.Id} to player {playerController.playerUsername} via CallToPower");
            }
        }
        return skillSet;
    }

    [Core.CapabilityTransformer(nameof(Capability.WildSurge))]
    public static SkillSet OnWildSurgeChange(LevelDownPlayer levelDownPlayer, SkillSet skillSet, int level, int oldLevel) {
        var playerController = levelDownPlayer.GetComponent<PlayerControllerB>();
        Plugin.Logger.LogInfo($"WildSurge level changed to {level} for player {playerController.playerUsername}");
        if (level > oldLevel) {
            // WildSurge grants one multiplier; PerfectStorm below grants two.
            skillSet = GrantMultipliers(skillSet, 1, levelDownPlayer, Capability.WildSurge);
        }
        return skillSet;
    }

    [Core.CapabilityTransformer(nameof(Capability.PerfectStorm))]
    public static SkillSet OnPerfectStormChange(LevelDownPlayer levelDownPlayer, SkillSet skillSet, int level, int oldLevel) {
        var playerController = levelDownPlayer.GetComponent<PlayerControllerB>();
        Plugin.Logger.LogInfo($"PerfectStorm level changed to {level} for player {playerController.playerUsername}");
        if (level > oldLevel) {
            skillSet = GrantMultipliers(skillSet, 2, levelDownPlayer, Capability.PerfectStorm);
        }
        return skillSet;
    }

    private static SkillSet GrantMultipliers(SkillSet skillSet, int number, LevelDownPlayer player, Capability source) {
        var allMultipliers = new (Capability cap, Attribute attr)[] {
            (Capability.GetById("MultiplyStrength"), Attribute.Strength),
            (Capability.GetById("MultiplyDexterity"), Attribute.Dexterity),
            (Capability.GetById("MultiplyLuck"), Attribute.Luck),
            (Capability.GetById("MultiplyConstitution"), Attribute.Constitution),
        };

        // Only multipliers the player does not hold yet can be granted.
        var candidates = allMultipliers
            .Where(c => skillSet.GetCapabilityLevel(c.cap) == 0)
            .ToList();

        var rng = CreateRandom(player, source);

        for (int i = 0; i < number; i++) {
            if (candidates.Count == 0) break;

            // Rebuilt each round because candidates shrink. With Strength 3 and Luck 0, and
            // neither multiplier held, only the Strength multiplier is eligible. The full
            // candidate list is used only when no candidate has a positive attribute.
            var withAttribution = candidates
                .Where(c => skillSet.GetAttributeLevel(c.attr) > 0)
                .ToList();
            var pool = withAttribution.Count > 0 ? withAttribution : candidates;

            var index = rng.Next(pool.Count);
            var selected = pool[index];

            skillSet = skillSet.Add(selected.cap, 1);
            // Removing by id keeps the same multiplier from being granted twice in one call.
            candidates.RemoveAll(c => c.cap.Id == selected.cap.Id);
            Plugin.Logger.LogInfo($"Granted capability {selected.cap.Id} via multiplier perk");
        }

        return skillSet;
    }

    /// <summary>
    /// Including the level and respec count in the seed changes the rolls after leveling or a
    /// respec, and the "perk:" prefix with the id gives each perk its own sequence.
    /// </summary>
    private static System.Random CreateRandom(LevelDownPlayer player, Capability capability) =>
        new System.Random(DeterministicSeed.ForProgressionRoll(
            LevelDownNetworking.Instance.seed,
            player.GetNetworkId(),
            player.Level,
            $"perk:{capability.Id}",
            player.RespecCount
        ));
}
