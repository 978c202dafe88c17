/*
 * Builds the text rows describing one of the items numbered 0 to 20. Rows mix fixed native
 * numbers, Settings values and, for some items, a snapshot of the holder's live state. Every value
 * goes through the same formatters, so output uses invariant culture and at most two decimals.
 * Each "label: value" row is passed through Text.Highlight. Stacking formulas come from
 * DefenseRules, KillRules and GenerationRules rather than being repeated here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RoR2;

namespace ZalsaTro
{
    /// <summary>
    /// Snapshot of live body values read by Build. When no snapshot is passed, a default instance
    /// leaves HasBody false, so every live-state row is skipped.
    /// </summary>
    public sealed class ItemStatContext
    {
        public bool HasBody, HarpoonOwned, NectarOwned, RaincoatSpeed;
        public float Damage, Crit, Barrier, BarrierCapacity, MoveSpeed;
        public int SpurCharge, HarpoonBuffs, NectarBuffs, ActiveStars, ConsumedStars;
    }

    public static class ItemStatRows
    {
        /// <summary>
        /// Invariant culture with up to two decimals, so 2.0 prints as "2" and 0.333 as "0.33" in
        /// any locale.
        /// </summary>
        private static string N(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Takes a fraction: 0.25 becomes "25%".
        /// </summary>
        private static string Percent(double x) => N(100 * x) + "%";

        // Rows come from the item count, the settings and, when available, the live body state.
        public static List<string> Build(int id, int count, Settings s, ItemStatContext context = null,
            bool consumedStar = false)
        {
            ItemStatContext c = context ?? new ItemStatContext();
            // Negative stack counts are treated as zero.
            int m = Math.Max(0, count); var rows = new List<string>();
            void Add(string label, string value) => rows.Add(Text.Highlight(label + ": " + value));
            void P(string label, double value) => Add(label, Percent(value));
            void Number(string label, double value, string suffix = "") => Add(label, N(value) + suffix);
            // With zero stacks only this row is returned, before the switch. An unknown id
            // therefore throws only when the count is positive.
            if (m == 0) { Number("Item stacks", 0); return rows; }

            switch (id)
            {
                case 0: Number("Damage per lightning strike (TOTAL)", s.PolyluteDamage);
                    Number("Lightning strikes", 3.0 * m); P("Base proc chance (1.0 proc, before luck)", .25); break;
                // The penalty compounds per stack. With AttackPenalty 0.2 and two stacks, 0.8² =
                // 0.64 shows as "64%".
                case 1: P("Attack speed remaining (item only)", Math.Pow(1 - s.AttackPenalty, m));
                    P("Skill cooldown remaining (item only)", Math.Pow(.5, m));
                    Number("Armor change", -s.ArmorPenalty * m); break;
                case 2: Number("Tornado damage over full duration (TOTAL)", s.KjaroDamage * m);
                    Number("Horizontal radius", s.KjaroRadius, " m"); Number("Native shared cooldown", 10, "s"); break;
                case 3: Number("Ice blast damage (TOTAL)", s.RunaldDamage * m);
                    Number("Slow duration", s.SlowSeconds * m, "s"); P("Slow", .8);
                    Number("Native shared cooldown", 10, "s"); break;
                case 4: P("Movement speed at 100 charge", s.FaradaySpeed);
                    if (c.HasBody) { Number("Current charge", c.SpurCharge);
                        // Charge is on a 0–100 scale. With FaradaySpeed 0.3 and charge 50, the row
                        // shows 15%.
                        P("Speed from current charge", s.FaradaySpeed * c.SpurCharge / 100f); } break;
                // Chance grows by 0.5% per stack and is capped at 100% from 200 stacks.
                case 5: P("Proc chance (1.0 proc, before luck)", Math.Min(1, .005 * m));
                    P("Boss bonus (holder damage stat)", s.LensesDamage);
                    if (c.HasBody) Number("Boss bonus before defenses", c.Damage * s.LensesDamage, " damage"); break;
                case 6: P("Explosion center (TOTAL)", .6); P("Explosion edge (TOTAL)", s.BehemothEdge);
                    Number("Radius at 1.0 triggering proc", 1.5 + 2.5 * m, " m"); break;
                case 7: Number("Healing per eligible hit (before modifiers)", s.SeedHeal * m, " HP"); break;
                case 8: Number("Detonation damage (TOTAL)", s.SingularityDamage * m); Number("Cooldown", s.SingularityCooldown, "s");
                    Number("Native fuse", 5, "s"); Number("Native radius", 15, " m"); break;
                // Each stack multiplies 15 s by 0.9. Two stacks give 12.15 s.
                case 9: Number("Recharge duration (excluding damage pauses)", 15.0 * Math.Pow(.9, m), "s");
                    Number("Pause after actual resource damage", s.SpacesPause, "s"); break;
                case 10: double extra = DefenseRules.ExtraShieldDelay(m, s.ShieldDelayFirst, s.ShieldDelayAdditional);
                    Number("Extra shield recharge delay", extra, "s"); Number("Ordinary recharge start after damage", 7.0 + extra, "s");
                    // One stack gives 50%; three stacks give 100%.
                    P("Native maximum-health bonus", .5 + .25 * (m - 1)); break;
                case 11: Number("Debuff prevention capacity", m); P("Speed per prevention (nonstacking)", s.RaincoatSpeed);
                    Number("Speed duration", s.RaincoatSeconds, "s"); Number("Native recharge", 5, "s");
                    if (c.HasBody) P("Speed bonus active now", c.RaincoatSpeed ? s.RaincoatSpeed : 0); break;
                case 12: P("Native overhealing converted to barrier", .5 * m); P("Normal decay at barrier capacity fraction", s.AegisThreshold);
                    P("Minimum passive decay multiplier", s.AegisMinimum);
                    // Shown only when capacity is positive.
                    if (c.HasBody && c.BarrierCapacity > 0) P("Decay multiplier at current barrier",
                        DefenseRules.BarrierMultiplier(c.Barrier, c.BarrierCapacity, s.AegisThreshold, s.AegisMinimum, m)); break;
                // One stack gives 8 s; three stacks give 18 s.
                case 13: Number("Native stolen power duration", 8 + 5.0 * (m - 1), "s");
                    P("Reduction vs matching elites while empowered", s.WakeReduction); break;
                case 14: double duration = KillRules.FrenzyBase(m, s.FrenzyFirst, s.FrenzyAdditional);
                    double cap = KillRules.FrenzyBase(m, s.FrenzyAllowance, s.FrenzyAllowanceAdditional);
                    Number("Base Frenzy duration", duration, "s"); Number("Bonus allowance at activation", cap, "s");
                    // The allowance counts toward the maximum only when kills can extend Frenzy,
                    // meaning FrenzyBonus is positive.
                    Number("Maximum duration per activation", duration + (s.FrenzyBonus > 0 ? cap : 0), "s");
                    Number("Extension per subsequent kill", s.FrenzyBonus, "s"); break;
                case 15: double interval = KillRules.HarpoonInterval(m, s.HarpoonFirst, s.HarpoonAdditional);
                    P("Maximum on-kill speed bonus", s.HarpoonStacks * s.HarpoonSpeed);
                    Number("Decay interval", interval, "s"); Number("Full decay duration", s.HarpoonStacks * interval, "s");
                    if (c.HasBody && c.HarpoonOwned) { Number("Temporary buff stacks now", c.HarpoonBuffs);
                        P("Speed from current buff stacks", c.HarpoonBuffs * s.HarpoonSpeed); } break;
                case 16: Number("Native maximum Nectar buff stacks", 4 * m); P("Native maximum all-stat bonus", .16 * m);
                    if (c.HasBody && c.NectarOwned) { Number("Nectar buff stacks now", c.NectarBuffs);
                        // Applies only while movement speed is positive, the same condition
                        // KillRules.NectarAcceleration uses. Three buffs show 112%.
                        P("Nectar acceleration multiplier now", c.MoveSpeed > 0 ? 1 + .04 * c.NectarBuffs : 1); } break;
                case 17: double chance = GenerationRules.MisfireChance(m, s.GestureFirst, s.GestureAdditional);
                    // A chance just under one half, such as 0.49999, would round to "50%". It is
                    // shown as "<50%" so it does not look like an even split.
                    Add("Misfire chance", chance < .5 && Math.Round(chance * 100, 2) >= 50 ? "<50%" : Percent(chance));
                    // One stack gives 50%, and each further stack multiplies by 0.85. Two stacks
                    // give 42.5%.
                    P("Equipment cooldown remaining (Gesture only)", .5 * Math.Pow(.85, m - 1)); break;
                case 18: Number(consumedStar ? "Consumed copies shown" : "Active copies shown", m);
                    if (!consumedStar) P("Native bonus chance per additional active copy", .05);
                    if (c.HasBody) { Number("Active Stars owned now", c.ActiveStars);
                        Number("Consumed Stars owned now", c.ConsumedStars); } break;
                // CritFloor is printed with a bare "%" suffix and is not scaled like the P rows.
                case 19: Number("Minimum ordinary crit before survivor conversion", s.CritFloor, "%");
                    // The stack count itself is the fraction, so two stacks read 200%.
                    P("Native extra critical damage", m); if (c.HasBody) Number("Current calculated crit chance", c.Crit, "%"); break;
                case 20: Number("Native infection capacity", 4 + 2.0 * (m - 1)); P("Occluded recipient payout", s.OccludedDamage);
                    P("Visible recipient payout", 1); Number("Native payout interval", 3, "s"); break;
                default: throw new ArgumentOutOfRangeException(nameof(id));
            }
            return rows;
        }
    }
}
