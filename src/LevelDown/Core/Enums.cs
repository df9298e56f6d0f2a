/*
 * Declares the LevelingMode and ProvenanceKind enumerations, whose values count from zero in
 * declared order.
 */
namespace LevelDown.Core
{
    public enum LevelingMode
    {
        Xp,
        Free,
        OncePerRound
    }

    public enum ProvenanceKind
    {
        LevelUp,
        Choice,
        Granted,
        Multiplier,
        Pica
    }
}
