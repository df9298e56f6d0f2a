/*
 * Offers one capability that a player does not yet have, as an upgrade when it has prerequisite
 * capabilities and as a normal pick otherwise. Its priority depends on the player's skill set: it
 * is unavailable once owned or while any requirement is missing, and it is favoured when its
 * primary attribute is among the player's highest.
 */
using System;
using GameNetcodeStuff;

namespace LevelDown.Core.Offerings
{
    public class CapabilityOffering(string name, Capability capability, Attribute primaryAttribute, Capability[]? requirements = null) : Offering
    {
        public string Name { get; private set; } = name;
        /// <summary>
        /// Offerings with prerequisites fill the Upgrade slot, and those without fill the Normal
        /// slot.
        /// </summary>
        public OfferingSlot Slot => Requirements.Length > 0 ? OfferingSlot.Upgrade : OfferingSlot.Normal;
        public Capability Capability { get; private set; } = capability;
        public Attribute PrimaryAttribute { get; private set; } = primaryAttribute;
        public Capability[] Requirements { get; set; } = requirements ?? [];

        public SkillSet ApplySkillSet(SkillSet skillSet)
        {
            // SkillSet.Add clones first, so the caller gets a new set with this capability raised
            // by one, and the original set is unchanged.
            return skillSet.Add(Capability);
        }

        public string Describe(SkillSet skills) {
            // Describes the level the player would reach: current level plus one, so 1 for a
            // capability not yet owned.
            return Capability.Describe(skills.GetCapabilityLevel(Capability) + 1);
        }

        public OfferingPriority GetPriority(SkillSet skillSet)
        {
            if (skillSet.GetCapabilityLevel(Capability) > 0)
            {
                return OfferingPriority.NotAvailable;
            }
            foreach (var requirement in Requirements)
            {
                if (skillSet.GetCapabilityLevel(requirement) == 0)
                {
                    return OfferingPriority.NotAvailable;
                }
            }

            // Ties count as maxed, and with no attributes at all every attribute is maxed (level 0
            // equals max 0), so this returns High.
            if (skillSet.IsMaxedAttribute(PrimaryAttribute))
            {
                return OfferingPriority.High;
            }
            return OfferingPriority.Low;
        }
    }
}
