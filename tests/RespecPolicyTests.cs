/*
 * Exercises RespecPolicy.TryQuote, which prices a respec from the number of respecs already done.
 * It splits the spent XP into a refund and a loss and adds the refund to the banked XP. A refused
 * case returns false with a default quote.
 */
using LevelDown.Core;
using Xunit;

namespace LevelDown.Tests;

public class RespecPolicyTests
{
    [Fact]
    public void PriceDoublesPerRespecUpToTheCapAndRefundsThreeQuartersRoundedDown()
    {
        // Ten spent XP refund 7 (7.5 rounded down) and lose 3; with 5 banked the total is 12, at
        // the base price of 250.
        Assert.True(RespecPolicy.TryQuote(0, 10, 5, out RespecQuote first));
        Assert.Equal((250, 7L, 3L, 12L), (first.Credits, first.RefundedXp, first.LostXp, first.TotalXp));
        Assert.True(RespecPolicy.TryQuote(3, 0, 0, out RespecQuote fourth));
        Assert.Equal(2000, fourth.Credits);
        // 250 × 2²³ = 2,097,152,000. The refund of long.MaxValue is split as quarter × 3 plus
        // remainder × 3 / 4, so the expected value never overflows, and a 25th quote is refused.
        Assert.True(RespecPolicy.TryQuote(23, long.MaxValue, 0, out RespecQuote last));
        Assert.Equal(2_097_152_000, last.Credits);
        Assert.Equal(long.MaxValue / 4 * 3 + long.MaxValue % 4 * 3 / 4, last.RefundedXp);
        Assert.False(RespecPolicy.TryQuote(24, 0, 0, out _));
    }

    [Fact]
    public void RefusesARefundThatWouldOverflowTheBankAndNegativeInput()
    {
        // Refunding 3 of 4 onto long.MaxValue − 2 would pass long.MaxValue; onto long.MaxValue − 3
        // it lands exactly on it.
        Assert.False(RespecPolicy.TryQuote(0, 4, long.MaxValue - 2, out RespecQuote quote));
        Assert.Equal(default, quote);
        Assert.True(RespecPolicy.TryQuote(0, 4, long.MaxValue - 3, out _));
        // A negative respec count throws instead of returning false.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => RespecPolicy.TryQuote(-1, 0, 0, out _));
    }
}
