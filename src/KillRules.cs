using System;

namespace ZalsaTro
{
    // Pure arithmetic; no game state is read or changed here.
    public static class KillRules
    {
        /// <summary>
        /// Returns zero for no items: first 2, additional 1 and 3 items give 4.
        /// </summary>
        public static float FrenzyBase(int items, float first, float additional) =>
            items <= 0 ? 0 : first + additional * (items - 1);

        public static float HarpoonInterval(int items, float first, float additional) =>
            items <= 0 ? 0 : first + additional * (items - 1);

        /// <summary>
        /// The first threshold − previous kills are skipped, at least one: total 6 and previous 1
        /// give 3.
        /// </summary>
        public static int SubsequentKills(int total, int previous, int threshold = 4) =>
            Math.Max(0, total - Math.Max(1, threshold - previous));

        public static float Earn(ref float spent, int kills, float perKill, float allowance)
        {
            // Negative kills count as zero, and the result never exceeds the remaining allowance:
            // allowance 5, spent 4 and 3 kills at 1 each add 1.
            float add = Math.Min(Math.Max(0, allowance - spent), Math.Max(0, kills) * perKill);
            spent += add; return add;
        }

        // Applies the movement bonus to acceleration only while movement speed is positive.
        public static float NectarAcceleration(float native, float movementBonus, float movementSpeed) =>
            movementSpeed > 0 ? native * (1 + movementBonus) : native;
    }
}
