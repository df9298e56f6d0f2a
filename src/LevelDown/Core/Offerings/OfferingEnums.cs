/*
 * Declares slot, priority and rarity enumerations for offerings; values count from zero in
 * declared order, so NotAvailable is 0 and Chaos is 5.
 */
namespace LevelDown.Core.Offerings
{
    public enum OfferingSlot
    {
        Normal,
        Combat,
        Upgrade,
        Special
    }

    public enum OfferingPriority
    {
        NotAvailable,
        Low,
        High
    }

    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Chaos
    }
}
