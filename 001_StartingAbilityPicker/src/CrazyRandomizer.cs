/*
 * Apply fills static Plugin fields with random choices: three coin-flip direction flags, skill and
 * item counts from WeightedRandom, which favours small values, and a fresh seed string, all from
 * one shared System.Random.
 */
using System;
using BepInEx.Configuration;

namespace StartingAbilityPicker
{
    public static class CrazyRandomizer
    {
        private static readonly System.Random GlobalRng = new System.Random();

        public static void Apply()
        {
            Plugin.allowUpward = GlobalRng.Next(2) == 1;
            Plugin.allowLeft = GlobalRng.Next(2) == 1;
            Plugin.allowRight = GlobalRng.Next(2) == 1;

            Plugin.skillMode = true;
            Plugin.skillV = WeightedRandom(5, GlobalRng);
            Plugin.skillH = WeightedRandom(4, GlobalRng);
            Plugin.skillS = WeightedRandom(4, GlobalRng);
            Plugin.skillA = WeightedRandom(5, GlobalRng);

            // Vertical and horizontal counts end at 1 or more, because a 0 draw becomes 1.
            if (Plugin.skillV == 0) Plugin.skillV = 1;
            if (Plugin.skillH == 0) Plugin.skillH = 1;

            Plugin.itemCount = WeightedRandom(10, GlobalRng);
            Plugin.seedInput = GlobalRng.Next(1, int.MaxValue).ToString();
        }

        // 权重公式：(max - k + 1)^2，数值越小越容易抽到。
        private static int WeightedRandom(int max, System.Random rng)
        {
            if (max <= 0) return 0;

            int sum = 0;
            for (int k = 0; k <= max; k++)
            {
                int w = max - k + 1;
                sum += w * w;
            }

            // For max 4 the weights are 25, 16, 9, 4 and 1, summing to 55; r from 0 to 24 returns
            // 0 and r of 54 returns 4.
            int r = rng.Next(sum);
            int accum = 0;
            for (int k = 0; k <= max; k++)
            {
                int w = max - k + 1;
                accum += w * w;
                if (r < accum) return k;
            }

            return 0;
        }
    }
}
