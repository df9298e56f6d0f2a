/*
 * Defines the closed set of capabilities as public static instances, each pairing a stable string
 * Id with a function that renders its player-facing description for a level. The constructor is
 * private, so these fields are the only instances. GetById resolves an Id back to one of them by
 * reflection, which ES3Type_Capability relies on when loading saves. Attribute refers to these
 * instances in its capability lists. Most descriptions scale with the level passed to Describe,
 * while several ignore it and return fixed text.
 */
using System;
using System.Linq;

namespace LevelDown.Core
{
    public class Capability
    {
        /// <summary>
        /// Each Id equals the name of its field. It is the only value written to a save, so
        /// changing an Id stops GetById from finding capabilities already stored under the old one.
        /// </summary>
        [ES3Serializable]
        public string Id { get; private set; }

        private Func<int, string> DescriptionFn { get; set; }

        private Capability(string id, Func<int, string> descriptionFn)
        {
            Id = id;
            DescriptionFn = descriptionFn;
        }

        /// <summary>
        /// The level is not checked, so zero or negative levels give zero or negative figures in
        /// the scaling descriptions; for example, CarryStrength at level 0 reads 0%.
        /// </summary>
        public string Describe(int level)
        {
            return DescriptionFn(level);
        }

        public static Capability GetById(string id)
        {
            // Reflection runs on every call. Cast requires every public static field to be a
            // Capability, and First throws InvalidOperationException when no Id matches.
            Capability[] capabilities = typeof(Capability).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select((f) => f.GetValue(null)).Cast<Capability>().ToArray();

            return capabilities.First((c) => c.Id == id);
        }

        /// <summary>
        /// The percentage is the level times 100, so level 2 reads 200% increased damage.
        /// </summary>
        public static Capability CritDamage = new Capability(
            "CritDamage",
            (level) => $"You can now crit with melee weapons for {level * 100}% increased damage"
        );
        /// <summary>
        /// CarryStrength, Stamina and BreathingCapacity all scale at 20% per level, so level 3
        /// reads 60%.
        /// </summary>
        public static Capability CarryStrength = new Capability(
            "CarryStrength",
            (level) => $"{level * 20}% increased carrying strength"
        );
        public static Capability CarrySlots = new Capability(
            "CarrySlots",
            (level) => $"{level} additional item slots"
        );
        public static Capability Stamina = new Capability(
            "Stamina",
            (level) => $"{level * 20}% increased max stamina"
        );
        public static Capability SprintSpeed = new Capability(
            "SprintSpeed",
            (level) => $"{level * 40}% increased sprint speed"
        );
        /// <summary>
        /// At 10% per level, level 5 reads a 50% chance.
        /// </summary>
        public static Capability CritChance = new Capability(
            "CritChance",
            (level) => $"{level * 10}% chance to critically strike for various effects"
        );
        /// <summary>
        /// The multiplier is the level plus one, so level 1 reads 2x loot and level 4 reads 5x.
        /// </summary>
        public static Capability CritGift = new Capability(
            "CritGift",
            (level) => $"You can now crit when opening gifts for {level + 1}x loot"
        );
        public static Capability LootValue = new Capability(
            "LootValue",
            (level) => $"{level * 5}% increased loot value"
        );
        /// <summary>
        /// The description ignores the level and always returns the same text.
        /// </summary>
        public static Capability GamblingLuck = new Capability(
            "GamblingLuck",
            (_) => $"Legacy perk: casino luck is now a passive Luck effect"
        );
        /// <summary>
        /// Dividing by the float 2f keeps halves, so level 3 reads 1.5 health per second rather
        /// than the integer 1.
        /// </summary>
        public static Capability HealthRegen = new Capability(
            "HealthRegen",
            (level) => $"Regenerate {level / 2f} health per second"
        );
        public static Capability CritEndure = new Capability(
            "CritEndure",
            (level) => $"You can now crit when taking damage for {level * 40}% reduced damage"
        );
        public static Capability BreathingCapacity = new Capability(
            "BreathingCapacity",
            (level) => $"{level * 20}% more underwater air relative to the game's native duration"
        );
        /// <summary>
        /// MonsterHunter through CannibalisticTendencies return fixed text whatever the level.
        /// </summary>
        public static Capability MonsterHunter = new Capability(
            "MonsterHunter",
            (level) => $"Killing monsters drops extra loot. Luck improves the loot dropped."
        );
        public static Capability ApexPredator = new Capability(
            "ApexPredator",
            (level) => $"Gain 10% movement speed and 10% melee crit chance, plus 5% movement speed and 10% melee crit chance per kill this round. Melee crit chance above 100% adds crit damage."
        );
        public static Capability BigHands = new Capability(
            "BigHands",
            (level) => $"Carry two-handed items as if they were one-handed"
        );
        public static Capability BigArms = new Capability(
            "BigArms",
            (level) => $"Gain the ability to throw held items. You can now grab and throw players too!"
        );
        public static Capability DoubleJump = new Capability(
            "DoubleJump",
            (level) => $"Jump a second time in mid-air"
        );
        public static Capability TripleJump = new Capability(
            "TripleJump",
            (level) => $"Jump a third time in mid-air. All jumps cost less stamina."
        );
        public static Capability SuperiorLandingTechnique = new Capability(
            "SuperiorLandingTechnique",
            (level) => $"Take no fall damage."
        );
        public static Capability SuperheroLanding = new Capability(
            "SuperheroLanding",
            (level) => $"Deal damage and knockback to nearby creatures when landing from a high fall. Jumping at max stamina is substantially more powerful."
        );
        public static Capability CallToChaos = new Capability(
            "CallToChaos",
            (level) => $"Gain two random tier 1 abilities."
        );
        public static Capability CallToPower = new Capability(
            "CallToPower",
            (level) => $"Gain the corresponding tier 2 ability for all your tier 1 abilities."
        );
        public static Capability WildSurge = new Capability(
            "WildSurge",
            (level) => $"Double a random stat, preferring non-zero stats."
        );
        public static Capability PerfectStorm = new Capability(
            "PerfectStorm",
            (level) => $"Double two additional random stats, preferring non-zero stats."
        );
        public static Capability SpatialFortitude = new Capability(
            "SpatialFortitude",
            (level) => $"Teleporting immediately restores you to full health and you retain all held items."
        );
        public static Capability AdvancedSoulGrafting = new Capability(
            "AdvancedSoulGrafting",
            (level) => $"Once per round, your corpse will be revived upon teleportation"
        );
        public static Capability PicaPower = new Capability(
            "PicaPower",
            (level) => $"Eat scrap to gain stats based on its value."
        );
        public static Capability CannibalisticTendencies = new Capability(
            "CannibalisticTendencies",
            (level) => $"Eat a player corpse to temporarily gain their attributes and abilities."
        );
        /// <summary>
        /// As with CritGift, the factor is the level plus one, so level 1 reads 2x; all four
        /// Multiply capabilities follow this rule.
        /// </summary>
        public static Capability MultiplyStrength = new Capability(
            "MultiplyStrength",
            (level) => $"Your strength is multiplied by {level + 1}x"
        );
        public static Capability MultiplyDexterity = new Capability(
            "MultiplyDexterity",
            (level) => $"Your dexterity is multiplied by {level + 1}x"
        );
        public static Capability MultiplyLuck = new Capability(
            "MultiplyLuck",
            (level) => $"Your luck is multiplied by {level + 1}x"
        );
        public static Capability MultiplyConstitution = new Capability(
            "MultiplyConstitution",
            (level) => $"Your constitution is multiplied by {level + 1}x"
        );
    }
}
