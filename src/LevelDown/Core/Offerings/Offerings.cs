/*
 * Builds the choices offered to a player on level-up, reseeding UnityEngine.Random from the
 * player's progression state so the roll depends on session seed, client, level and respec count.
 * GenerateOfferings saves the global random state and seeds it through CalculateLocalSeed. It then
 * picks ability offerings from the static skillOfferings table at levels 2, 6 and 9, or weighted
 * shop items at every other level, and restores the state afterward. Both generators draw from
 * UnityEngine.Random, so their draws follow the seed set in that window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LevelDown.Networking;
using UnityEngine;

namespace LevelDown.Core.Offerings
{
    public static class Offerings
    {
        /// <summary>
        /// Four Epic/Legendary pairs per attribute across Strength, Dexterity, Luck and
        /// Constitution; each Legendary entry passes its Epic partner's capability in its list
        /// argument. AbilityOfferingPool reads this table together with the player's skills to
        /// build the pool.
        /// </summary>
        public static TieredOffering[] skillOfferings = 
            [
                new TieredOffering(new CapabilityOffering("Monster Hunter", Capability.MonsterHunter, Attribute.Strength), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Apex Predator", Capability.ApexPredator, Attribute.Strength, [Capability.MonsterHunter]),
                    Rarity.Legendary),
                new TieredOffering(new CapabilityOffering("Big Hands", Capability.BigHands, Attribute.Strength), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Big Arms", Capability.BigArms, Attribute.Strength, [Capability.BigHands]), Rarity.Legendary),
            
                new TieredOffering(new CapabilityOffering("Double Jump", Capability.DoubleJump, Attribute.Dexterity), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Triple Jump", Capability.TripleJump, Attribute.Dexterity, [Capability.DoubleJump]), Rarity.Legendary),
                new TieredOffering(new CapabilityOffering("Superior Landing Technique", Capability.SuperiorLandingTechnique, Attribute.Dexterity), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Superhero Landing", Capability.SuperheroLanding, Attribute.Dexterity, [Capability.SuperiorLandingTechnique]), Rarity.Legendary),
            
                new TieredOffering(new CapabilityOffering("Call to Chaos", Capability.CallToChaos, Attribute.Luck), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Call to Power", Capability.CallToPower, Attribute.Luck, [Capability.CallToChaos]), Rarity.Legendary),
                new TieredOffering(new CapabilityOffering("Wild Surge", Capability.WildSurge, Attribute.Luck), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Perfect Storm", Capability.PerfectStorm, Attribute.Luck, [Capability.WildSurge]), Rarity.Legendary),
            
                new TieredOffering(new CapabilityOffering("Spatial Fortitude", Capability.SpatialFortitude, Attribute.Constitution), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Advanced Soul Grafting", Capability.AdvancedSoulGrafting, Attribute.Constitution, [Capability.SpatialFortitude]), Rarity.Legendary),
                new TieredOffering(new CapabilityOffering("Pica Power", Capability.PicaPower, Attribute.Constitution), Rarity.Epic),
                new TieredOffering(new CapabilityOffering("Cannibalistic Tendencies", Capability.CannibalisticTendencies, Attribute.Constitution, [Capability.PicaPower]), Rarity.Legendary)
            ];

        private static int CalculateLocalSeed(LevelDownPlayer player)
        {
            // Mixes the shared session seed, the owning client id, the current level, a fixed
            // "offerings" tag and the respec count, so a new level or a respec feeds a different
            // value into the roll.
            return DeterministicSeed.ForProgressionRoll(
                LevelDownNetworking.Instance.seed,
                player.GetComponent<GameNetcodeStuff.PlayerControllerB>().NetworkObject.OwnerClientId,
                player.Level,
                "offerings",
                player.RespecCount);
        }

        private static TieredOffering[] GenerateItemOfferings()
        {
            var offeringCount = 3;
            // Each shop item's weight is 1000 divided by its price using integer division, so
            // cheap items weigh more: 25 credits gives 40 and 200 gives 5. Anything over 1000
            // credits gives 0 and can never be drawn, because a zero weight never moves the
            // running sum past pick.
            var itemPool = UnityEngine.Object.FindAnyObjectByType<Terminal>().buyableItemsList
                .Select(item => new ItemOffering(item.itemName, item, 1000 / item.creditsWorth))
                .ToArray();

            var generated = new List<TieredOffering>();
            for (var index = 0; index < offeringCount; index++)
            {
                var totalWeight = itemPool.Sum(i => i.Weight);
                // Range with int arguments excludes the upper bound, so pick lies in
                // 0..totalWeight-1, and an item wins when the running sum first rises above pick.
                // With weights 40, 10, 5 and pick 45, the sum reaches 40 (skipped) then 50, so the
                // weight-10 item is chosen. If the remaining weight is 0, nothing wins and that
                // pass adds no offering.
                var pick = UnityEngine.Random.Range(0, totalWeight);
                var cumulative = 0;
                foreach (var item in itemPool)
                {
                    cumulative += item.Weight;
                    if (pick >= cumulative) continue;

                    // Rarity is read back from the weight, so pricier items rank higher: weight 5
                    // is Legendary, 10 Epic, 20 Rare, 40 Uncommon, and 50 or more Common.
                    var rarity = Rarity.Common;
                    if (item.Weight < 8) rarity = Rarity.Legendary;
                    else if (item.Weight < 15) rarity = Rarity.Epic;
                    else if (item.Weight < 30) rarity = Rarity.Rare;
                    else if (item.Weight < 50) rarity = Rarity.Uncommon;
                    
                    generated.Add(new TieredOffering(item, rarity));
                    // Removing the chosen item before the next pass keeps the three offerings
                    // distinct, and the next total weight is computed without it.
                    itemPool = itemPool.Where(i => i != item).ToArray();
                    break;
                }
            }
            
            return generated.ToArray();
        }

        private static TieredOffering[] GenerateAbilityOfferings(SkillSet skillSet)
        {
            var pool = AbilityOfferingPool.GenerateOfferingPool(skillOfferings, skillSet);

            // Every available upgrade-slot entry comes first, followed by up to four slot draws;
            // any null draw is filtered out at the end, so the count varies with what the skill
            // set leaves open.
            var upgrades = pool.GetAvailableForSlot(OfferingSlot.Upgrade);
            var extendedUpgrades = upgrades.Concat([
                pool.Select(OfferingSlot.Normal, OfferingPriority.High),
                pool.Select(OfferingSlot.Normal, OfferingPriority.High),
                pool.Select(OfferingSlot.Normal, OfferingPriority.Low),
                pool.Select(OfferingSlot.Special, OfferingPriority.Low)
            ]);

            return extendedUpgrades.Where(o => o != null).ToArray();
        }

        public static TieredOffering[] GenerateOfferings(LevelDownPlayer player)
        {
            // UnityEngine.Random is global, so its state is saved here and restored in finally;
            // this keeps the offering seed from changing other random draws, even if generation
            // throws.
            var currentState = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState(CalculateLocalSeed(player));
                // Levels 2, 6 and 9 get capability choices; every other level gets shop items.
                if (new[] { 2, 6, 9 }.Contains(player.Level))
                {
                    return GenerateAbilityOfferings(player.Skills);
                }
            
                return GenerateItemOfferings();
            }
            finally
            {
                UnityEngine.Random.state = currentState;
            }
        }
    }
}
