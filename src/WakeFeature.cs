using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ZalsaTro {
    /// <summary>
    /// R03: a Wake holder takes less damage from an actual elite whose power it holds, either as a
    /// stolen buff under a live Wake lease or as its active-slot aspect with the buff on.
    /// </summary>
    internal sealed class WakeFeature : IDisposable {
        readonly Settings s;
        readonly Func<bool> active;
        static float Now => Run.FixedTimeStamp.now.t;
        FieldInfo timers, dotAttacker;
        /// <summary>
        /// Elite buffs the dying victim really had, taken before the native death handler steals
        /// them. Grant only leases buffs from this set.
        /// </summary>
        HashSet<BuffIndex> dying = new HashSet<BuffIndex>();
        readonly ConditionalWeakTable<CharacterBody, Dictionary<BuffIndex, float>> leases = new ConditionalWeakTable<CharacterBody, Dictionary<BuffIndex, float>>();
        readonly ConditionalWeakTable<ProjectileController, BuffIndex[]> projectiles = new ConditionalWeakTable<ProjectileController, BuffIndex[]>();
        readonly ConditionalWeakTable<object, BuffIndex[]> dots = new ConditionalWeakTable<object, BuffIndex[]>();
        readonly ConditionalWeakTable<DamageInfo, object> reduced = new ConditionalWeakTable<DamageInfo, object>();

        internal WakeFeature(Settings s, Func<bool> active) {
            this.s = s;
            this.active = active;
        }

        /// <summary>
        /// Binds the native members read by reflection. A missing or changed member throws here,
        /// at install, instead of during a hit.
        /// </summary>
        internal void ValidateBindings() {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            timers = typeof(CharacterBody).GetField("timedBuffs", flags) ?? throw new MissingFieldException("CharacterBody.timedBuffs");
            if (timers.FieldType != typeof(List<CharacterBody.TimedBuff>)) throw new InvalidOperationException("Native timed buff list changed");
            dotAttacker = typeof(DotController.DotStack).GetField("attackerObject", flags) ?? throw new MissingFieldException("DotController.DotStack.attackerObject");
            if (dotAttacker.FieldType != typeof(GameObject)) throw new InvalidOperationException("DOT attacker binding changed");
        }

        static int Items(CharacterBody body) => body && body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.HeadHunter) : 0;

        static bool Elite(BuffIndex buff) {
            BuffDef def = BuffCatalog.GetBuffDef(buff);
            return def && def.isElite;
        }

        /// <summary>
        /// The elite buffs a body has as an elite of its own; buffs it holds under a Wake lease
        /// don't make it an elite source.
        /// </summary>
        BuffIndex[] Actual(CharacterBody body) {
            if (!body) return Array.Empty<BuffIndex>();
            leases.TryGetValue(body, out Dictionary<BuffIndex, float> held);
            return body.activeBuffsList.Where(b => Elite(b) && (held == null || !held.ContainsKey(b))).ToArray();
        }

        internal void SnapshotDeath(CharacterBody victim) {
            dying = new HashSet<BuffIndex>(Actual(victim));
        }

        /// <summary>
        /// Stands in for the native AddTimedBuff(BuffIndex, float) of the steal, which still runs
        /// unchanged; the lease never outlasts the native buff.
        /// </summary>
        internal void Grant(CharacterBody body, BuffIndex buff, float duration) {
            body.AddTimedBuff(buff, duration);
            if (!active() || !NetworkServer.active || Items(body) <= 0 || !dying.Contains(buff)) return;
            float remaining = ((List<CharacterBody.TimedBuff>)timers.GetValue(body)).Where(t => t.buffIndex == buff).Select(t => t.timer).DefaultIfEmpty(0).Max();
            Dictionary<BuffIndex, float> held = leases.GetValue(body, _ => new Dictionary<BuffIndex, float>());
            held.TryGetValue(buff, out float previous);
            held[buff] = DefenseRules.LeaseUntil(previous, Now, duration, remaining);
        }

        bool Protected(CharacterBody holder, BuffIndex[] source) {
            int items = Items(holder);
            if (items <= 0 || source == null || source.Length == 0) return false;
            leases.TryGetValue(holder, out Dictionary<BuffIndex, float> held);
            EquipmentIndex equipment = holder.inventory.currentEquipmentIndex;
            foreach (BuffIndex buff in source) {
                bool buffOn = holder.HasBuff(buff);
                bool stolen = held != null && held.TryGetValue(buff, out float until) && until > Now && buffOn;
                EliteDef elite = BuffCatalog.GetBuffDef(buff).eliteDef;
                bool aspect = elite && elite.eliteEquipmentDef && elite.eliteEquipmentDef.equipmentIndex == equipment;
                if (DefenseRules.WakeProtected(items, true, stolen, aspect, buffOn)) return true;
            }
            return false;
        }

        /// <summary>
        /// Final incoming damage. A DOT tick already reduced per stack is marked and passes
        /// unchanged, so the reduction applies once.
        /// </summary>
        internal float Reduce(float damage, HealthComponent health, DamageInfo info) {
            if (!active() || !NetworkServer.active || !health || reduced.TryGetValue(info, out _)) return damage;
            ProjectileController projectile = info.inflictor ? info.inflictor.GetComponent<ProjectileController>() : null;
            BuffIndex[] source = projectile && projectiles.TryGetValue(projectile, out BuffIndex[] fired) ? fired
                : Actual(info.attacker ? info.attacker.GetComponent<CharacterBody>() : null);
            return Protected(health.body, source) ? damage * (1 - s.WakeReduction) : damage;
        }

        /// <summary>
        /// Remembers the elite powers of the projectile's owner when it is fired, or when its
        /// owner changes.
        /// </summary>
        internal void Projectile(ProjectileController controller) {
            if (!controller) return;
            projectiles.Remove(controller);
            projectiles.Add(controller, Actual(controller.owner ? controller.owner.GetComponent<CharacterBody>() : null));
        }

        /// <summary>
        /// Covers projectiles spawned without InitializeProjectile; an earlier record is kept.
        /// </summary>
        internal void ProjectileFallback(ProjectileController controller) {
            if (controller && !projectiles.TryGetValue(controller, out _)) Projectile(controller);
        }

        internal void DotAdded(object stack) {
            GameObject attacker = (GameObject)dotAttacker.GetValue(stack);
            dots.Remove(stack);
            dots.Add(stack, Actual(attacker ? attacker.GetComponent<CharacterBody>() : null));
        }

        internal float DotAmount(float amount, DotController dot, object stack) {
            if (!active() || !NetworkServer.active || !dot || !dots.TryGetValue(stack, out BuffIndex[] source)) return amount;
            return Protected(dot.victimBody, source) ? amount * (1 - s.WakeReduction) : amount;
        }

        internal DamageInfo MarkDot(DamageInfo info) {
            // Every stack of the tick went through DotAmount, so Reduce must not apply again.
            if (active() && info != null) reduced.GetValue(info, _ => new object());
            return info;
        }

        internal void Cleanup(CharacterBody body) {
            if (body) leases.Remove(body);
        }

        internal void Enable() {
            CharacterBody.onBodyInventoryChangedGlobal += Inventory;
        }

        /// <summary>
        /// Losing the item ends every lease; gaining it again later does not revive them.
        /// </summary>
        void Inventory(CharacterBody body) {
            if (Items(body) <= 0) leases.Remove(body);
        }

        public void Dispose() {
            CharacterBody.onBodyInventoryChangedGlobal -= Inventory;
        }
    }
}
