/*
 * Rounds a float to an adjacent integer at random, rounding up with probability equal to its
 * fractional part, so 2.3 gives 3 about 30% of the time.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace dev.evdefen.LevelDown.Utilities
{
    public static class Mathl
    {
        
        public static int RoundRandom(float value)
        {
            var floor = (int)Mathf.Floor(value);
            var fraction = value - floor;
            return fraction > Random.value ? floor + 1 : floor;
        }
    }
}
