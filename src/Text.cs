/*
 * Builds replacement item description strings from the current Settings and marks each changed
 * part with a highlight style. Override maps a language token to an item slot by its prefix. It
 * returns the original text unless that slot is ready, enabled and has a stored native string.
 * Otherwise it appends a sentence to the native text, swaps exact native markup fragments for
 * configured values, or writes the text from scratch.
 */
namespace ZalsaTro
{
    public static class Text
    {
        /// <summary>
        /// Wraps the text in a fixed color tag plus a bold tag; every configured value shown to the
        /// player passes through here.
        /// </summary>
        public static string Highlight(string text) => "<color=#C586FF><b>" + text + "</b></color>";

        /// <summary>
        /// Invariant culture, at most four decimals, with trailing zeros dropped: 4f gives 4 and
        /// 0.33333f gives 0.3333. It also hides float noise, so 0.14f * 100 prints as 14.
        /// </summary>
        private static string N(float n) => n.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Treats its argument as a fraction: .25f gives 25% and 20f gives 2000%.
        /// </summary>
        private static string P(float n) => N(n * 100f) + "%";

        public static string Override(string token, string original, Settings s, bool[] ready)
        {
            // Slot numbers 0 to 20 must stay in step with the enabled array below and with the
            // caller's ready array, which is indexed the same way. The chest prefix has no
            // trailing underscore, so it also matches tokens beginning
            // ITEM_LOWERPRICEDCHESTSCONSUMED_.
            int index = token.StartsWith("ITEM_CHAINLIGHTNINGVOID_") ? 0
                : token.StartsWith("ITEM_HALFATTACKSPEEDHALFCOOLDOWNS_") ? 1
                : token.StartsWith("ITEM_FIRERING_") ? 2
                : token.StartsWith("ITEM_ICERING_") ? 3
                : token.StartsWith("ITEM_JUMPDAMAGESTRIKE_") ? 4
                : token.StartsWith("ITEM_CRITGLASSESVOID_") ? 5
                : token.StartsWith("ITEM_BEHEMOTH_") ? 6
                : token.StartsWith("ITEM_SEED_") ? 7
                : token.StartsWith("ITEM_ELEMENTALRINGVOID_") ? 8
                : token.StartsWith("ITEM_BEARVOID_") ? 9
                : token.StartsWith("ITEM_SHIELDONLY_") ? 10 : token.StartsWith("ITEM_IMMUNETODEBUFF_") ? 11
                : token.StartsWith("ITEM_BARRIERONOVERHEAL_") ? 12 : token.StartsWith("ITEM_HEADHUNTER_") ? 13
                : token.StartsWith("ITEM_WARCRYONMULTIKILL_") ? 14
                : token.StartsWith("ITEM_MOVESPEEDONKILL_") ? 15
                : token.StartsWith("ITEM_BOOSTALLSTATS_") ? 16
                : token.StartsWith("ITEM_AUTOCASTEQUIPMENT_") ? 17
                : token.StartsWith("ITEM_LOWERPRICEDCHESTS") ? 18
                : token.StartsWith("ITEM_CRITDAMAGE_") ? 19
                : token.StartsWith("ITEM_SHAREDSUFFERING_") ? 20
                : -1;
            bool[] enabled = { s.Polylute, s.LightFlux, s.Kjaro, s.Runald, s.Faraday, s.Lenses, s.Behemoth, s.Seed, s.Singularity, s.Spaces, s.Transcendence, s.Raincoat, s.Aegis, s.Wake, s.Berzerker, s.Harpoon, s.Nectar, s.Gesture, s.SaleStar, s.LaserScope, s.Suffering };
            // A token that matches no slot, an unready slot, a disabled item, or a token missing
            // from NativeText.Values all return the original unchanged. The index check comes
            // first, so ready is never read at -1.
            if (index < 0 || !ready[index] || !enabled[index] || !NativeText.Values.TryGetValue(token, out string native)) return original;

            if (index == 19) return native + " " + Highlight("Raises critical strike chance to at least " + N(s.CritFloor) + "%.");
            if (index == 20) return native + " " + Highlight("Infected enemies behind walls take " + P(s.OccludedDamage) + " pooled damage.");
            if (index == 17) return native + " " + Highlight("Equipment can misfire: " + P(s.GestureFirst) + " (+" + P(s.GestureAdditional) + " per stack, hyperbolic; below 50%). Misfires replace it with a consumed Trophy Hunter's Tricorn.");
            // Both chest variants share slot 18 and are told apart here by the longer prefix.
            if (index == 18) return native + " " + Highlight(token.StartsWith("ITEM_LOWERPRICEDCHESTSCONSUMED_") ? "Ordinary drops start consumed." : "Ordinary drops start consumed; cauldrons and Rebirth are exempt.");
            if (index == 14)
            {
                // Shared tail for both Frenzy texts. With defaults 1, 6 and 1 it reads: Kills
                // extend Frenzy by 1s, up to 6s (+1s per stack) per activation.
                string after = Highlight("Kills extend Frenzy by " + N(s.FrenzyBonus) + "s, up to " + N(s.FrenzyAllowance) + "s (+" + N(s.FrenzyAllowanceAdditional) + "s per stack) per activation.");
                if (token.EndsWith("_PICKUP")) return native + " " + Highlight("Frenzy lasts " + N(s.FrenzyFirst) + "s (+" + N(s.FrenzyAdditional) + "s per stack).") + " " + after;
                // These replacements target exact native markup. If a fragment is absent, the text
                // stays as it is and only the tail is added.
                return native.Replace("<style=cIsDamage>6s</style>", Highlight(N(s.FrenzyFirst) + "s")).Replace("<style=cStack>(+4s per stack)</style>", "(" + Highlight("+" + N(s.FrenzyAdditional) + "s per stack") + ")") + " " + after;
            }
            // Ignores the native text for both pickup and description. With defaults of 6 stacks,
            // .14, .4 and .2 it shows 84% movement speed, fading over 2.4s (+1.2s per stack) in 6
            // steps.
            if (index == 15) return Highlight("Kills grant " + P(s.HarpoonStacks * s.HarpoonSpeed) + " movement speed, fading over " + N(s.HarpoonFirst * s.HarpoonStacks) + "s (+" + N(s.HarpoonAdditional * s.HarpoonStacks) + "s per stack) in " + s.HarpoonStacks + " steps.");
            if (index == 16) return native + " " + Highlight("Acceleration scales with movement speed.");
            if (index == 9) return native + " " + Highlight("Recharge pauses until " + N(s.SpacesPause) + "s after taking damage.");
            if (index == 10) return native + " " + Highlight("Shield recharge starts " + N(s.ShieldDelayFirst) + "s later (+" + N(s.ShieldDelayAdditional) + "s per stack).");
            if (index == 11) return native.Replace("seconds</style>.", "seconds.") + " " + Highlight("Preventing a debuff grants " + P(s.RaincoatSpeed) + " movement speed for " + N(s.RaincoatSeconds) + "s.");
            if (index == 12) return native + " " + Highlight("Barrier decay slows below " + P(s.AegisThreshold) + " capacity, down to " + P(s.AegisMinimum) + " of normal.");
            if (index == 13) return native + " " + Highlight("Take " + P(s.WakeReduction) + " less damage from matching elites while you have their stolen power or active aspect.");
            // With the default of 20, this shows 2000% of your damage stat.
            string lensText = "Against teleporter and final bosses, procs instead add " + P(s.LensesDamage) + " of your damage stat.";
            if (index == 5) return native + " " + Highlight(lensText);
            string behemothText = "Damage decreases linearly from 60% TOTAL damage at the center to " + P(s.BehemothEdge) + " at the edge.";
            if (index == 6)
            {
                if (token.EndsWith("_PICKUP")) return native + " " + Highlight(behemothText);
                return native.Replace("<style=cStack>(+1.5m per stack)</style>", "(" + Highlight("+2.5m per stack") + ")")
                    .Replace("TOTAL damage to nearby enemies.", "TOTAL damage " + Highlight("at the center, decreasing linearly to " + P(s.BehemothEdge) + " at the edge") + ".");
            }
            string healText = "Healing amount ignores proc coefficient.";
            if (index == 7)
            {
                // The native amount is kept when the configured heal is exactly 1. Any other value
                // rebuilds the sentence, so 2 reads as 2 (+2 per stack) health.
                if (token.EndsWith("_PICKUP") || s.SeedHeal == 1f) return native + " " + Highlight(healText);
                return "Dealing damage <style=cIsHealing>heals</style> you for " + Highlight(N(s.SeedHeal) + " (+" + N(s.SeedHeal) + " per stack) health.") + " " + Highlight(healText);
            }
            if (index == 8)
            {
                // The pickup text is left untouched. Only the full description gets the damage and
                // cooldown values, which are 200% and 15 seconds with defaults.
                if (token.EndsWith("_PICKUP")) return original;
                return native.Replace("<style=cIsDamage>100%</style>", Highlight(P(s.SingularityDamage)))
                    .Replace("<style=cStack>(+100% per stack)</style>", "(" + Highlight("+" + P(s.SingularityDamage) + " per stack") + ")")
                    .Replace("<style=cIsUtility>20</style> seconds", Highlight(N(s.SingularityCooldown) + " seconds"));
            }
            // Only slots 0 to 4 reach this point. Of their pickup texts, only slot 1 is rewritten,
            // and that text ends in a newline.
            if (token.EndsWith("_PICKUP"))
            {
                if (index != 1) return original;
                return "Halve your cooldowns. " + Highlight("BUT lose " + P(s.AttackPenalty) + " attack speed and " + N(s.ArmorPenalty) + " armor per stack.") + "\n";
            }
            if (index == 0) return native.Replace("<style=cIsDamage>60%</style>", Highlight(P(s.PolyluteDamage)));
            if (index == 1)
            {
                // Keeps the native text up to and including the period before ". Decrease". If
                // that phrase is missing, IndexOf returns -1 and nothing is kept, leaving only the
                // highlighted sentence after a space.
                string kept = native.Substring(0, native.IndexOf(". Decrease", System.StringComparison.Ordinal) + 1);
                return kept + " " + Highlight("Reduce attack speed by " + P(s.AttackPenalty) + " per stack and armor by " + N(s.ArmorPenalty) + " per stack.");
            }
            if (index == 2) return native.Replace("<style=cIsDamage>300%</style>", Highlight(P(s.KjaroDamage))).Replace("<style=cStack>(+300% per stack)</style>", "(" + Highlight("+" + P(s.KjaroDamage) + " per stack") + ")").Replace("TOTAL damage over time.", "TOTAL damage " + Highlight("over the full duration within " + N(s.KjaroRadius) + " m") + ".");
            if (index == 3) return native.Replace("<style=cIsUtility>3s</style>", Highlight(N(s.SlowSeconds) + "s")).Replace("<style=cStack>(+3s per stack)</style>", "(" + Highlight("+" + N(s.SlowSeconds) + "s per stack") + ")").Replace("<style=cIsDamage>250%</style>", Highlight(P(s.RunaldDamage))).Replace("<style=cStack>(+250% per stack)</style>", "(" + Highlight("+" + P(s.RunaldDamage) + " per stack") + ")");
            // Only slot 4 falls through to here; the default of 1.2 shows as +120%.
            return native.Replace("<style=cIsUtility>+160% movement speed</style>", Highlight("+" + P(s.FaradaySpeed)) + " <style=cIsUtility>movement speed</style>");
        }
    }
}
