/*
 * Prices a respec from how many have already been used and says how much invested XP returns to
 * the bank. The credit cost starts at 250 and doubles with each respec. Three quarters of the
 * invested XP, rounded down, is refunded and the rest is lost. TryQuote returns false when a price
 * or a new bank total would not fit its type.
 */
using System;

namespace LevelDown.Core;

public readonly struct RespecQuote
{
    public int Credits { get; }
    /// <summary>Three-quarter share of the invested XP, restored to the bank.</summary>
    public long RefundedXp { get; }
    public long LostXp { get; }
    public long TotalXp { get; }
    public RespecQuote(int credits, long refundedXp, long lostXp, long totalXp)
    {
        Credits = credits; RefundedXp = refundedXp; LostXp = lostXp; TotalXp = totalXp;
    }
}

/// <summary>
/// Deterministic host-authored respec price. count is the zero-based number already used.
/// </summary>
public static class RespecPolicy
{
    public static bool TryQuote(int count, long investedXp, long bankedXp, out RespecQuote quote)
    {
        quote = default;
        // All three negative cases report the parameter name "count".
        if (count < 0 || investedXp < 0 || bankedXp < 0)
            throw new ArgumentOutOfRangeException(nameof(count), "Respec accounting cannot be negative.");
        // 250 << 23 is 2,097,152,000, which still fits an int, but 250 << 24 would not, so quotes
        // stop at count 24.
        if (count >= 24)
            return false;
        int credits = checked((int)(250L << count));
        // Computes floor(3 * invested / 4) without forming 3 * invested, which could overflow.
        // Example: 10 gives 10/4*3 = 6 plus 10%4*3/4 = 1, so 7.
        long refund = investedXp / 4 * 3 + investedXp % 4 * 3 / 4;
        // Rejects the quote if adding the refund to the bank would exceed long.MaxValue.
        if (bankedXp > long.MaxValue - refund)
            return false;
        quote = new RespecQuote(credits, refund, investedXp - refund, bankedXp + refund);
        return true;
    }
}
