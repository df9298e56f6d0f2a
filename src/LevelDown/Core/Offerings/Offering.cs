/*
 * Defines the common shape of an offering, with default members that leave state unchanged, and
 * pairs an offering with a rarity.
 */
using GameNetcodeStuff;

namespace LevelDown.Core.Offerings
{
    public interface Offering
    {
        string Name { get; }
        /// <summary>
        /// Default description is just the name; implementers replace it with details.
        /// </summary>
        public string Describe(SkillSet skills)
        {
            return Name;
        }
        OfferingSlot Slot { get; }

        /// <summary>
        /// Default leaves the skill set untouched, for offerings that act on the player instead.
        /// </summary>
        public SkillSet ApplySkillSet(SkillSet skillSet)
        {
            return skillSet;
        }

        public void ApplyPlayer(PlayerControllerB player) { }

        OfferingPriority GetPriority(SkillSet skillSet);
    }

    /// <summary>
    /// Has no Equals override, so each instance is a distinct pool key even when it wraps the same
    /// offering.
    /// </summary>
    public class TieredOffering
    {
        public Offering Offering { get; private set; }
        public Rarity Rarity { get; private set; }
        public TieredOffering(Offering offering, Rarity rarity)
        {
            Offering = offering;
            Rarity = rarity;
        }
    }
}
