using System;
using RoR2;
using UnityEngine.Networking;

namespace ZalsaTro {
    /// <summary>
    /// V02: the native proc still instakills ordinary monsters; against teleporter and final
    /// bosses the same roll adds BossDamageCoefficient x the holder's damage stat instead.
    /// </summary>
    internal sealed class LensesFeature : IDisposable {
        readonly Func<bool> active;
        readonly float damage;
        internal readonly EncounterBosses Bosses = new EncounterBosses();
        /// <summary>
        /// The hit being resolved by TakeDamageProcess. The gate sits inside that method and only
        /// receives the victim, so the attacker and proc coefficient are taken from here.
        /// </summary>
        DamageInfo hit;

        internal LensesFeature(Func<bool> active, float damage) {
            this.active = active;
            this.damage = damage;
        }

        /// <summary>
        /// Returns what the native brtrue.s tests: true skips the native instakill. A tracked boss
        /// always skips it, and gets the bonus damage when the native chance rolls on a hit it could
        /// fire on: one that was not blocked and deals damage.
        /// </summary>
        internal bool BossGate(bool nativeIsBoss, HealthComponent victim) {
            if (!active() || !NetworkServer.active || hit == null || !victim || !Bosses.Contains(victim.body)) return nativeIsBoss;
            CharacterBody holder = hit.attacker ? hit.attacker.GetComponent<CharacterBody>() : null;
            int items = holder && holder.inventory ? holder.inventory.GetItemCountEffective(DLC1Content.Items.CritGlassesVoid) : 0;
            if (items > 0 && !hit.rejected && hit.damage > 0f && Util.CheckRoll(ProcRules.LensesChance(items, hit.procCoefficient), holder.master)) {
                // The bonus is a separate raw hit before defenses. Its proc coefficient is 0, so it
                // can never roll Lenses again.
                victim.TakeDamage(new DamageInfo {
                    attacker = hit.attacker,
                    inflictor = hit.attacker,
                    damage = ProcRules.BossDamage(holder.damage, damage),
                    position = hit.position,
                    procCoefficient = 0f
                });
            }
            return true;
        }

        internal void Enable() {
            On.RoR2.HealthComponent.TakeDamageProcess += Track;
        }

        void Track(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo info) {
            // The previous hit is put back afterwards, so the bonus hit nested inside a gate does
            // not hide the outer one.
            DamageInfo previous = hit;
            hit = info;
            try { orig(self, info); }
            finally { hit = previous; }
        }

        public void Dispose() {
            On.RoR2.HealthComponent.TakeDamageProcess -= Track;
        }
    }
}
