/*
 * Reads every item toggle and tuning number from a BepInEx ConfigFile into public fields, then
 * hashes those fields into a SHA-256 fingerprint. The constructor binds each entry through Toggle,
 * Number or RevisedNumber, which attach a description and an accepted range; the two whole-number
 * entries are bound directly. A DefaultsRevision marker lets entries that still hold an earlier
 * default move to the current default. The marker is raised to 2 only after every binding has
 * succeeded. Fingerprint joins all fields and a caller-supplied readiness string in a fixed order,
 * so two fingerprints agree only when every value and that order match.
 */
using BepInEx.Configuration;
using System;
using System.Text;

namespace ZalsaTro
{
    /// <summary>
    /// The fields are public and are set only by the file-reading constructor; the parameterless
    /// constructor leaves them all false or zero.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// Enable flags, one per item section, each read from that section's Enabled key with a
        /// default of true.
        /// </summary>
        public bool Polylute, LightFlux, Kjaro, Runald, Faraday, Lenses, Behemoth, Seed, Singularity;
        public float PolyluteDamage, AttackPenalty, ArmorPenalty, KjaroDamage, KjaroRadius, RunaldDamage, SlowSeconds, FaradaySpeed, LensesDamage, BehemothEdge, SeedHeal, SingularityDamage;
        /// <summary>
        /// Bound as an int limited to 1 to 120, so it skips the finiteness check that Number
        /// applies to floats.
        /// </summary>
        public int SingularityCooldown;
        public bool Spaces, Transcendence, Raincoat, Aegis, Wake;
        public float SpacesPause, ShieldDelayFirst, ShieldDelayAdditional, RaincoatSpeed, RaincoatSeconds, AegisThreshold, AegisMinimum, WakeReduction;
        public bool Berzerker, Harpoon, Nectar;
        public float FrenzyFirst, FrenzyAdditional, FrenzyBonus, FrenzyAllowance, FrenzyAllowanceAdditional, HarpoonSpeed, HarpoonFirst, HarpoonAdditional;
        /// <summary>
        /// Bound as an int limited to 1 to 30, and like SingularityCooldown it bypasses Number.
        /// </summary>
        public int HarpoonStacks;
        public bool Gesture;
        public bool SaleStar;
        public bool LaserScope, Suffering;
        public float CritFloor, OccludedDamage, GestureFirst, GestureAdditional;

        public Settings(ConfigFile file)
        {
            // A fresh file starts this marker at 0 and so counts as unmigrated. This does no harm,
            // because a fresh entry already holds the new default, and every new default here
            // differs from its earlier one.
            ConfigEntry<int> defaults = file.Bind("General", "DefaultsRevision", 0, "Internal one-time migration marker. Revision 1 updates pre-0.7 defaults; revision 2 updates the old Gesture first-item default. Custom numbers are preserved.");
            // Revision-1 entries migrate only when the stored marker is 0. The Gesture entry below
            // checks below 2 instead, so a file already at 1 still gets that single update.
            bool migrate = defaults.Value < 1;
            Polylute = Toggle(file, "V01 Polylute"); PolyluteDamage = Number(file, "V01 Polylute", "DamageCoefficient", .5f, 0, 100, "TOTAL damage per strike; strike count stays vanilla.");
            LightFlux = Toggle(file, "L03 Light Flux Pauldron"); AttackPenalty = Number(file, "L03 Light Flux Pauldron", "AttackSpeedPenalty", .25f, 0, .99f, "Multiplicative attack-speed penalty per item: (1 - penalty)^n."); ArmorPenalty = Number(file, "L03 Light Flux Pauldron", "ArmorPenalty", 20, 0, 1000, "Flat armor removed per item. Negative armor is allowed.");
            Kjaro = Toggle(file, "G05 Kjaros Band"); KjaroDamage = Number(file, "G05 Kjaros Band", "DamageCoefficient", 2.8f, 0, 100, "TOTAL aggregate damage per item over the native tornado duration, not per tick."); KjaroRadius = Number(file, "G05 Kjaros Band", "RadiusMetres", 7, .1f, 100, "Horizontal damaging radius. Native vertical extent is preserved.");
            Runald = Toggle(file, "G06 Runalds Band"); RunaldDamage = Number(file, "G06 Runalds Band", "DamageCoefficient", 2.4f, 0, 100, "TOTAL damage per item."); SlowSeconds = Number(file, "G06 Runalds Band", "SlowSeconds", 4, 0, 100, "80% slow duration in seconds per item.");
            Faraday = Toggle(file, "G08 Faraday Spur"); FaradaySpeed = Number(file, "G08 Faraday Spur", "MaximumSpeedBonus", 1.2f, 0, 100, "Movement-speed bonus at 100 charge; 1.2 means +120%. Jump and charging stay native.");
            Lenses = Toggle(file, "V02 Lost Seers Lenses"); LensesDamage = Number(file, "V02 Lost Seers Lenses", "BossDamageCoefficient", 20, 0, 1000, "Bonus raw damage times the holder's current damage stat; independent of the triggering hit. Native proc probability is unchanged.");
            Behemoth = Toggle(file, "R06 Brilliant Behemoth"); BehemothEdge = Number(file, "R06 Brilliant Behemoth", "EdgeDamageCoefficient", .4f, 0, .6f, "TOTAL damage at blast edge. Linear interpolation from native 0.6 at center; native radius/eligibility/proc rules.");
            Seed = Toggle(file, "G03 Leeching Seed"); SeedHeal = Number(file, "G03 Leeching Seed", "HealthPerStack", 1, 0, 1000, "Flat health per item on each native eligible hit, before healing modifiers. No proc-coefficient amount scaling.");
            Singularity = Toggle(file, "V04 Singularity Band"); SingularityDamage = Number(file, "V04 Singularity Band", "DamageCoefficient", 2f, 0, 100, "TOTAL detonation damage per item. Native pull/timing/radius remain unchanged.");
            SingularityCooldown = file.Bind("V04 Singularity Band", "CooldownSeconds", 15, new ConfigDescription("Whole seconds of native timed cooldown buff. Requires restart and matching settings on all peers.", new AcceptableValueRange<int>(1, 120))).Value;
            Spaces = Toggle(file, "V03 Safer Spaces"); SpacesPause = Number(file, "V03 Safer Spaces", "QuietSeconds", 4, 0, 60, "Pause the existing cooldown until this many gameplay seconds after accepted resource damage. Independent of stacks.");
            // Example: with marker 0, a stored FirstStackExtraSeconds of 2 is rewritten to 1,
            // while a custom 3 stays 3. Once the marker is 2, a deliberately chosen 2 is kept.
            Transcendence = Toggle(file, "L02 Transcendence"); ShieldDelayFirst = RevisedNumber(file, migrate, "L02 Transcendence", "FirstStackExtraSeconds", 1, 2, 0, 60, "Extra ordinary shield-recharge start delay for this holder only."); ShieldDelayAdditional = RevisedNumber(file, migrate, "L02 Transcendence", "AdditionalStackExtraSeconds", .5f, 1, 0, 60, "Additional delay per further item.");
            Raincoat = Toggle(file, "R01 Bens Raincoat"); RaincoatSpeed = RevisedNumber(file, migrate, "R01 Bens Raincoat", "MovementSpeedBonus", .2f, .1f, 0, 10, "Nonstacking movement-speed bonus per prevention; additional items affect native capacity only."); RaincoatSeconds = Number(file, "R01 Bens Raincoat", "MovementSpeedSeconds", 3, .1f, 60, "Refreshable speed duration. Native barrier/recharge/capacity retained.");
            Aegis = Toggle(file, "R04 Aegis"); AegisThreshold = Number(file, "R04 Aegis", "NormalDecayBarrierFraction", .25f, .001f, 1, "Barrier/full capacity fraction where decay returns to normal. No extra effect from further Aegis stacks."); AegisMinimum = Number(file, "R04 Aegis", "MinimumDecayMultiplier", .2f, .01f, 1, "Minimum fraction of normal passive decay. Curve is clamp((barrier/capacity)/threshold, minimum, 1).");
            Wake = Toggle(file, "R03 Wake of Vultures"); WakeReduction = Number(file, "R03 Wake of Vultures", "MatchingEliteDamageReduction", .3f, 0, .99f, "Applied once for a matching actual elite source. Requires Wake and a stolen buff, or the matching active-slot aspect and buff.");
            Berzerker = Toggle(file, "G01 Berzerkers Pauldron"); FrenzyFirst = Number(file, "G01 Berzerkers Pauldron", "FirstStackSeconds", 4, .1f, 120, "Base Frenzy duration on the first item; native kill threshold/window retained."); FrenzyAdditional = RevisedNumber(file, migrate, "G01 Berzerkers Pauldron", "AdditionalStackSeconds", 3, 4, 0, 120, "Base duration per additional item."); FrenzyBonus = Number(file, "G01 Berzerkers Pauldron", "BonusSecondsPerKill", 1, 0, 60, "Kills during an activation earn this many seconds, consuming its nonrefillable allowance."); FrenzyAllowance = Number(file, "G01 Berzerkers Pauldron", "BonusSecondsPerActivation", 6, 0, 120, "First-item earned-seconds allowance per activation. Snapshotted with item count at activation; never replenished. No cooldown after expiry."); FrenzyAllowanceAdditional = Number(file, "G01 Berzerkers Pauldron", "AdditionalItemBonusSeconds", 1, 0, 120, "Extra earned-seconds allowance per additional item, snapshotted at activation.");
            Harpoon = Toggle(file, "G02 Hunters Harpoon");
            HarpoonStacks = file.Bind("G02 Hunters Harpoon", "TemporaryBuffStacks", 6, new ConfigDescription("Temporary stacks replenished on each kill, never added on top. Requires restart and matching settings.", new AcceptableValueRange<int>(1, 30))).Value;
            HarpoonSpeed = Number(file, "G02 Hunters Harpoon", "SpeedPerBuffStack", .14f, 0, 10, "Movement bonus per temporary buff stack; item copies do not increase magnitude."); HarpoonFirst = Number(file, "G02 Hunters Harpoon", "FirstStackDecayInterval", .4f, .01f, 60, "Lose one temporary stack each interval. A kill restarts the full sequential schedule."); HarpoonAdditional = Number(file, "G02 Hunters Harpoon", "AdditionalItemDecayInterval", .2f, 0, 60, "Extra interval per additional Harpoon item.");
            Nectar = Toggle(file, "R05 Growth Nectar Acceleration Correction");
            // This entry is gated on the marker being below 2, so it is the only one migrated for
            // a file already at revision 1: a stored .02 becomes .01. Its upper bound stops just
            // short of one half.
            Gesture = Toggle(file, "L01 Gesture of the Drowned"); GestureFirst = RevisedNumber(file, defaults.Value < 2, "L01 Gesture of the Drowned", "FirstStackMisfireChance", .01f, .02f, 0, .499999f, "Exact first-item chance before a valid activation. Hyperbolic stacking stays strictly below 50%; failed attempts and consumed Tricorn are exempt. No luck scaling."); GestureAdditional = Number(file, "L01 Gesture of the Drowned", "AdditionalStackMisfireChance", .01f, 0, 1, "Nominal probability weight per additional Gesture; actual gains diminish hyperbolically toward, but never reach, 50%. A misfire cancels effects and replaces only the attempting slot with consumed Tricorn.");
            SaleStar = Toggle(file, "G07 Sale Star");
            LaserScope = Toggle(file, "R02 Laser Scope"); CritFloor = Number(file, "R02 Laser Scope", "MinimumCritPercent", 5, 0, 100, "Minimum ordinary crit before survivor conversion. Further items do not raise the floor.");
            Suffering = Toggle(file, "R07 Networked Suffering"); OccludedDamage = Number(file, "R07 Networked Suffering", "OccludedPayoutMultiplier", .8f, 0, 1, "Per-recipient payout multiplier for world-obstructed holder-to-target core rays. No pool or tether change.");
            // Written last. If any Number call throws on a non-finite value, construction stops
            // before this line and the marker keeps its old value, so the next load migrates
            // again.
            defaults.Value = 2;
        }

        /// <summary>
        /// Every toggle stays false and every number zero. Fingerprint still works on such an
        /// instance and gives one fixed digest for each readiness string.
        /// </summary>
        public Settings()
        {
        }

        /// <summary>
        /// Every item section uses the same key, Enabled, so the section name alone decides which
        /// item is switched.
        /// </summary>
        private static bool Toggle(ConfigFile file, string section) => file.Bind(section, "Enabled", true, "Enable this item. Requires restart and identical settings on every peer.").Value;

        /// <summary>
        /// Binds like Number with the new default as its default value. The stored value is then
        /// replaced only when migration is requested and that value exactly equals the previous
        /// default. The comparison is exact, so a hand-edited value that differs at all counts as
        /// custom and is left alone.
        /// </summary>
        private static float RevisedNumber(ConfigFile file, bool migrate, string section, string key, float value, float previous, float min, float max, string description)
        {
            float current = Number(file, section, key, value, min, max, description);
            // Writing BoxedValue puts the new default into the entry itself, and the method
            // returns that value directly instead of reading it back.
            if (migrate && current == previous) { file[section, key].BoxedValue = value; return value; }
            return current;
        }

        private static float Number(ConfigFile file, string section, string key, float value, float min, float max, string description)
        {
            // Every float entry gets the shared restart-and-peers note appended to its
            // description, and its min and max attached as an AcceptableValueRange.
            float result = file.Bind(section, key, value, new ConfigDescription(description + " Requires restart and matching settings on all peers.", new AcceptableValueRange<float>(min, max))).Value;
            // Rejects NaN and infinity, naming the section and key in the message. The exception
            // escapes the constructor, so no Settings instance is produced.
            if (float.IsNaN(result) || float.IsInfinity(result)) throw new ArgumentException(section + ": " + key + " must be finite.");
            return result;
        }

        /// <summary>
        /// Two instances give the same 64-character lowercase hex digest when every field formats
        /// to the same text and readiness is equal. Changing any value, or the order of the list
        /// below, changes the digest.
        /// </summary>
        public string Fingerprint(string readiness)
        {
            // Booleans format as True or False, while floats go through F and the two ints use the
            // invariant culture, so the joined text does not depend on the machine's locale. The
            // readiness string is appended last, after a pipe.
            string material = string.Join("|", new[] { Polylute.ToString(), LightFlux.ToString(), Kjaro.ToString(), Runald.ToString(), Faraday.ToString(), Lenses.ToString(), Behemoth.ToString(), Seed.ToString(), Singularity.ToString(), F(PolyluteDamage), F(AttackPenalty), F(ArmorPenalty), F(KjaroDamage), F(KjaroRadius), F(RunaldDamage), F(SlowSeconds), F(FaradaySpeed), Spaces.ToString(), Transcendence.ToString(), Raincoat.ToString(), Aegis.ToString(), Wake.ToString(), F(SpacesPause), F(ShieldDelayFirst), F(ShieldDelayAdditional), F(RaincoatSpeed), F(RaincoatSeconds), F(AegisThreshold), F(AegisMinimum), F(WakeReduction), F(LensesDamage), F(BehemothEdge), F(SeedHeal), F(SingularityDamage), SingularityCooldown.ToString(System.Globalization.CultureInfo.InvariantCulture), Berzerker.ToString(), Harpoon.ToString(), Nectar.ToString(), F(FrenzyFirst), F(FrenzyAdditional), F(FrenzyBonus), F(FrenzyAllowance), F(FrenzyAllowanceAdditional), HarpoonStacks.ToString(System.Globalization.CultureInfo.InvariantCulture), F(HarpoonSpeed), F(HarpoonFirst), F(HarpoonAdditional), Gesture.ToString(), SaleStar.ToString(), F(GestureFirst), F(GestureAdditional), LaserScope.ToString(), Suffering.ToString(), F(CritFloor), F(OccludedDamage), readiness });
            using var hash = System.Security.Cryptography.SHA256.Create();
            byte[] bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(material));
            // Each of the 32 hash bytes becomes two lowercase hex digits.
            return string.Concat(System.Linq.Enumerable.Select(bytes, b => b.ToString("x2")));
        }

        /// <summary>
        /// Uses the R format with the invariant culture, so 0.5 is written as 0.5 and never as 0,5.
        /// </summary>
        public static string F(float value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }
}
