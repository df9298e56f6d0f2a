/*
 * Holds tiered offerings, each tagged with a priority computed once from a skill set when the pool
 * is built, and hands them out by slot. The constructor leaves the pool empty, so
 * GenerateOfferingPool is what fills it. Select draws one entry at random from the requested
 * priority, falls back from High to Low, and removes the drawn entry so the same pool cannot
 * return it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace LevelDown.Core.Offerings
{
    public class AbilityOfferingPool
    {
        /// <summary>
        /// Keyed by TieredOffering, which does not override Equals, so keys compare by reference.
        /// </summary>
        Dictionary<TieredOffering, OfferingPriority> Pool;
        public AbilityOfferingPool()
        {
            Pool = new Dictionary<TieredOffering, OfferingPriority>();
        }
        public TieredOffering[] GetAvailableForSlot(OfferingSlot slot)
        {
            // Returns both Low and High entries for the slot without removing anything, unlike
            // Select.
            return Pool.Where(o=>o.Key.Offering.Slot == slot && o.Value != OfferingPriority.NotAvailable).Select(o=>o.Key).ToArray();
        }
        public TieredOffering? Select(OfferingSlot slot, OfferingPriority priority = OfferingPriority.Low)
        {
            var availableOffers = Pool.Where(o => o.Key.Offering.Slot == slot && o.Value == priority).ToArray();
            if (availableOffers.Length == 0)
            {
                if (priority == OfferingPriority.High)
                {
                    // If there are no high priority offers fall back to low priority
                    return Select(slot, OfferingPriority.Low);
                }
                // Reached when Low, or any priority other than High, finds nothing.
                return null;
            }
            // The integer overload's upper bound is exclusive, so the index runs from 0 to Length
            // - 1.
            int index = UnityEngine.Random.Range(0, availableOffers.Length);
            var chosen = availableOffers[index];
            Pool.Remove(chosen.Key);
            return chosen.Key;

        }

        public static AbilityOfferingPool GenerateOfferingPool(TieredOffering[] offerings, SkillSet skillSet)
        {
            var pool = new AbilityOfferingPool();
            foreach (var offer in offerings)
            {
                // Dictionary.Add throws if the same TieredOffering instance appears twice in
                // offerings.
                pool.Pool.Add(offer, offer.Offering.GetPriority(skillSet));
            }
            return pool;
        }
    }
}
