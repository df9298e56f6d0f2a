/*
 * Offers a store item that spawns at the player's position when applied. It always fills the
 * Normal slot and always has Low priority, so no skill set makes it unavailable.
 */
using GameNetcodeStuff;
using UnityEngine;


namespace LevelDown.Core.Offerings
{
    public class ItemOffering(string name, Item item, int weight) : Offering
    {
        public string Name { get; private set; } = name;
        public Item Item { get; private set; } = item;

        public int Weight { get; private set; } = weight;

        public OfferingSlot Slot => OfferingSlot.Normal;

        public void ApplyPlayer(PlayerControllerB player)
        {
            ItemSpawning.SpawnItem(Item.spawnPrefab, player.transform.position, player, 0);
        }
        public string Describe(SkillSet skills) {
            // For example, a one-handed item worth 40 credits reads "Receive X.\nStore price: 40
            // credits. One-handed item."
            string desc = $"Receive {Name}.\nStore price: {Item.creditsWorth} credits. ";
            desc += Item.twoHanded ? "Two-handed item." : "One-handed item.";
            return desc;
        }
        /// <summary>
        /// Never NotAvailable, so items stay in GetAvailableForSlot results whatever the skill set.
        /// </summary>
        public OfferingPriority GetPriority(SkillSet skillSet)
        {
            return OfferingPriority.Low;
        }
    }
}
