namespace LevelDown.Core
{
    // Derives a generation seed from the save seed plus an entity's stable identity.
    // The mixer is pure and non-cryptographic: the goal is to make level generation reproducible
    // for a given save, not to make it unpredictable.
    public static class DeterministicSeed
    {
        public static int ForProgressionRoll(int saveSeed, ulong identity, int level, string domain, int respecCount)
        {
            if (respecCount < 0) throw new System.ArgumentOutOfRangeException(nameof(respecCount));
            // With no respec the save seed is used as is, so the rolls match ForRoll called
            // directly. Each respec count gives a different derived seed.
            int progressionSeed = respecCount == 0 ? saveSeed : ForRoll(saveSeed, unchecked((ulong)respecCount), 0, "respec-generation");
            return ForRoll(progressionSeed, identity, level, domain);
        }

        public static int ForRoll(int saveSeed, ulong identity, int level, string domain)
        {
            if (domain == null) throw new System.ArgumentNullException(nameof(domain));

            // Mix(0) is 0, so the constant keeps a zero save seed from starting at state zero.
            uint state = Mix(unchecked((uint)(0x9E3779B9 ^ saveSeed)));
            // The state holds 32 bits, so the 64-bit identity is mixed in as two halves.
            state = Mix(state ^ unchecked((uint)identity));
            state = Mix(state ^ unchecked((uint)(identity >> 32)));
            state = Mix(state ^ unchecked((uint)level));
            // Mixing in the length first means two domains with different lengths start their
            // characters from different states.
            state = Mix(state ^ unchecked((uint)domain.Length));
            foreach (char c in domain)
            {
                state = Mix(state ^ c);
            }

            return unchecked((int)state);
        }

        private static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 0x85EBCA6B;
            value ^= value >> 13;
            value *= 0xC2B2AE35;
            return value ^ (value >> 16);
        }
    }
}
