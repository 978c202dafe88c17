/*
 * Pure helpers decide misfire odds, eligibility and count restoration, and ApprovalDecision caches
 * one random decision per state object.
 */
using System;
using System.Collections.Generic;
using HG;
using RoR2;

namespace ZalsaTro;

public static class GenerationRules
{
    // One summed recoverable roll with all prior failures cancelled.
    public static double MisfireChance(int items, float first, float additional)
    {
        if (items <= 0) return 0;
        double f = Math.Min(0.499999, Math.Max(0, first)), s = Math.Max(0, additional), total = f + s * (items - 1);
        // Equals first for one item and rises toward one half as total grows: first 0.2,
        // additional 0.1 and three items give total 0.4 and 0.2/0.7, about 0.286.
        return total <= 0 ? 0 : Math.Min(0.4999999999999999, 0.5 * total / (0.5 - f + total));
    }
    /// <summary>
    /// Keeps the top 53 bits and scales by 2^-53, giving a double in [0, 1).
    /// </summary>
    public static double UniformRoll(ulong sample) { return (sample >> 11) * (1.0 / (1UL << 53)); }
    public static bool Misfire(double roll, int items, float first, float additional) { return roll < MisfireChance(items, first, additional); }
    public static bool Eligible(bool server, bool enabled, int items, bool consumed, bool ready, bool sameInstance, bool valid)
    {
        return server && enabled && items > 0 && !consumed && ready && sameInstance && valid;
    }
    public static T Star<T>(T value, T active, T consumed, bool enabled, bool exception)
    {
        return enabled && !exception && EqualityComparer<T>.Default.Equals(value, active) ? consumed : value;
    }
    // Constrain an authoritative post-mutation count to its tracked immediate
    // baseline; stale snapshots only matter when they are lower.
    public static int RestorePermanent(int native, int before) { return Math.Min(native, Math.Max(0, before)); }
    public static float RestoreTemporary(float native, float before) { return Math.Min(native, Math.Max(0, before)); }
}

public sealed class ApprovalDecision
{
    object? state;
    bool granted;
    public bool Decide(object idle, Func<bool> roll)
    {
        // roll runs only when idle differs by reference from the last one seen; a null idle before
        // any decision returns false without rolling.
        if (!ReferenceEquals(state, idle)) { granted = roll(); state = idle; }
        return granted;
    }
}
