/*
 * Adjusts shield, damage-cooldown, speed and barrier values for RoR2 bodies. Each hook takes the
 * native value and returns it either unchanged or reworked, and each path is switched by one flag
 * in the ready array. Per-body state lives in two ConditionalWeakTables: quiet periods for
 * BearVoid holders and recharge cues for ShieldOnly holders. The resource and recharge hooks
 * create that state, and the inventory, destroy and death handlers prune it. ValidateShield must
 * run before ShieldGate or ForcedShieldGate, because both read the stopwatch field it resolves;
 * Dispose removes the handlers that Enable subscribes.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ZalsaTro {
    internal sealed class DefensiveFeature : IDisposable {
        readonly Settings s;
        /// <summary>
        /// Kept by reference and indexed on every call, so writes to the array after construction
        /// change behaviour at once; Wake reads index 13 through its lambda the same way.
        /// </summary>
        readonly bool[] ready;
        readonly BuffDef speed;
        readonly NetworkSoundEventDef shieldSound;
        readonly NetworkSoundEventDef boosterSound;
        internal readonly WakeFeature Wake;
        static float Now => Run.FixedTimeStamp.now.t;
        /// <summary>
        /// Weakly keyed, so an entry never keeps its body alive; entries are still removed
        /// explicitly on item loss, destruction and death so old timing is not read later.
        /// </summary>
        readonly ConditionalWeakTable<CharacterBody, QuietPeriod> quiet = new ConditionalWeakTable<CharacterBody, QuietPeriod>();
        readonly ConditionalWeakTable<CharacterBody, ShieldRechargeCue> cues = new ConditionalWeakTable<CharacterBody, ShieldRechargeCue>();
        FieldInfo dangerWatch;

        internal DefensiveFeature(Settings s, bool[] ready, BuffDef speed, NetworkSoundEventDef shieldSound, NetworkSoundEventDef boosterSound) {
            this.s = s;
            this.ready = ready;
            this.speed = speed;
            this.shieldSound = shieldSound;
            this.boosterSound = boosterSound;
            Wake = new WakeFeature(s, () => ready[13]);
        }

        /// <summary>
        /// Stands in for a plain Util.PlaySound call. A living ShieldOnly holder hears nothing and
        /// gets 0 in place of a sound id, and on the server its cue is told the early sound was
        /// swallowed; any other target plays as normal.
        /// </summary>
        internal uint EarlyShieldSound(string name, GameObject target) {
            CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
            if (!ready[10] || !body || !body.healthComponent.alive || Count(body, RoR2Content.Items.ShieldOnly) <= 0)
                return Util.PlaySound(name, target);
            if (NetworkServer.active) cues.GetValue(body, _ => new ShieldRechargeCue()).SuppressEarly();
            return 0;
        }

        /// <summary>
        /// kind picks the value being overwritten: 1 is shield, 0 is health, anything else is
        /// barrier. Any drop discards the body's cue, so a later recharge builds a fresh one, and
        /// the new value always passes through.
        /// </summary>
        internal float ShieldResource(float next, HealthComponent health, int kind) {
            float old = kind == 1 ? health.shield : kind == 0 ? health.health : health.barrier;
            if (ready[10] && NetworkServer.active && health.body && next < old) cues.Remove(health.body);
            return next;
        }

        internal float ShieldRecharge(float next, HealthComponent health) {
            if (!ready[10] || !NetworkServer.active || !health.body) return next;
            CharacterBody body = health.body;
            bool has = Count(body, RoR2Content.Items.ShieldOnly) > 0;
            ShieldRechargeCue cue;
            // A body without a cue gets one only while it holds ShieldOnly; a body that lost the
            // item but still has a cue reaches Start with has set to false.
            if (!cues.TryGetValue(body, out cue)) {
                if (!has) return next;
                cue = cues.GetValue(body, _ => new ShieldRechargeCue());
            }
            // When Start reports true, ShieldBooster holders hear the booster sound first, then
            // the shield sound; both are networked and play at the body's centre.
            if (cue.Start(health.alive, has, health.shield, next)) {
                if (Count(body, DLC3Content.Items.ShieldBooster) > 0)
                    EffectManager.SimpleSoundEffect(boosterSound.index, body.corePosition, true);
                EffectManager.SimpleSoundEffect(shieldSound.index, body.corePosition, true);
            }
            return next;
        }

        /// <summary>
        /// A missing body or inventory counts as zero items, which lets callers pass health.body
        /// without checking it first.
        /// </summary>
        static int Count(CharacterBody body, ItemDef item) {
            return body && body.inventory ? body.inventory.GetItemCountEffective(item) : 0;
        }

        /// <summary>
        /// Only drops are recorded. A fall from 100 to 80 health calls ResourceWrite(100, 80, now,
        /// SpacesPause); a rise or an equal value records nothing.
        /// </summary>
        internal float Resource(float next, HealthComponent health, int kind) {
            if (ready[9] && NetworkServer.active && health.alive && Count(health.body, DLC1Content.Items.BearVoid) > 0) {
                float old = kind == 1 ? health.shield : kind == 0 ? health.health : health.barrier;
                if (next < old) quiet.GetValue(health.body, _ => new QuietPeriod()).ResourceWrite(old, next, Now, s.SpacesPause);
            }
            return next;
        }

        /// <summary>
        /// For living BearVoid holders, the per-tick change of the BearVoidCooldown timed buff
        /// comes from the body's quiet period; with no period stored, or for any other buff, the
        /// native delta stands.
        /// </summary>
        internal float BuffDelta(float native, CharacterBody body, CharacterBody.TimedBuff buff) {
            if (!ready[9] || buff.buffIndex != DLC1Content.Buffs.BearVoidCooldown.buffIndex || !body.healthComponent.alive || Count(body, DLC1Content.Items.BearVoid) <= 0)
                return native;
            QuietPeriod period;
            return quiet.TryGetValue(body, out period) ? period.Delta(native, Now) : native;
        }

        internal void ValidateShield() {
            dangerWatch = typeof(CharacterBody).GetField("outOfDangerStopwatch", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
                          throw new MissingFieldException("CharacterBody.outOfDangerStopwatch");
            if (dangerWatch.FieldType != typeof(float)) throw new InvalidOperationException("Shield danger stopwatch changed");
        }

        float DangerTime(CharacterBody body) {
            return (float)dangerWatch.GetValue(body);
        }

        internal bool ShieldGate(bool native, HealthComponent health) {
            int count = Count(health.body, RoR2Content.Items.ShieldOnly);
            // Both gates pass the same values to DefenseRules.ShieldReady and differ only in the
            // fourth argument (7f here, 0 in ForcedShieldGate); without the flag or the item, the
            // native answer is kept.
            return ready[10] && count > 0 ? DefenseRules.ShieldReady(native, count, DangerTime(health.body), 7f, s.ShieldDelayFirst, s.ShieldDelayAdditional) : native;
        }

        internal bool ForcedShieldGate(bool native, HealthComponent health) {
            int count = Count(health.body, RoR2Content.Items.ShieldOnly);
            return ready[10] && count > 0 ? DefenseRules.ShieldReady(native, count, DangerTime(health.body), 0, s.ShieldDelayFirst, s.ShieldDelayAdditional) : native;
        }

        internal void Prevention(CharacterBody body) {
            // Clearing before adding restarts the speed buff at RaincoatSeconds rather than
            // leaving an older copy beside the new one.
            if (!ready[11] || !NetworkServer.active || !body.healthComponent.alive || Count(body, DLC1Content.Items.ImmuneToDebuff) <= 0) return;
            body.ClearTimedBuffs(speed.buffIndex);
            body.AddTimedBuff(speed, s.RaincoatSeconds);
        }

        internal float Speed(float native, CharacterBody body) {
            return ready[11] ? native + DefenseRules.RaincoatBonus(Count(body, DLC1Content.Items.ImmuneToDebuff), body.HasBuff(speed), s.RaincoatSpeed) : native;
        }

        internal float Decay(float native, HealthComponent health) {
            return ready[12] && NetworkServer.active ? native * DefenseRules.BarrierMultiplier(health.barrier, health.fullBarrier, s.AegisThreshold, s.AegisMinimum, Count(health.body, RoR2Content.Items.BarrierOnOverHeal)) : native;
        }

        internal void Enable() {
            CharacterBody.onBodyInventoryChangedGlobal += Inventory;
            CharacterBody.onBodyDestroyGlobal += Destroyed;
            On.RoR2.GlobalEventManager.OnCharacterDeath += Death;
            Wake.Enable();
        }

        void Inventory(CharacterBody body) {
            if (Count(body, DLC1Content.Items.BearVoid) <= 0) quiet.Remove(body);
            if (NetworkServer.active && speed && Count(body, DLC1Content.Items.ImmuneToDebuff) <= 0 && body.HasBuff(speed)) body.ClearTimedBuffs(speed.buffIndex);
            ShieldRechargeCue cue;
            // A cue outlives the loss of ShieldOnly only while it is still pending and shield is
            // below full, so an unfinished recharge can still reach Start.
            if (Count(body, RoR2Content.Items.ShieldOnly) <= 0 && cues.TryGetValue(body, out cue) && (!cue.Pending || (body.healthComponent && body.healthComponent.shield >= body.healthComponent.fullShield))) cues.Remove(body);
        }

        void Destroyed(CharacterBody body) {
            quiet.Remove(body);
            cues.Remove(body);
            Wake.Cleanup(body);
        }

        void Death(On.RoR2.GlobalEventManager.orig_OnCharacterDeath orig, GlobalEventManager manager, DamageReport report) {
            // The snapshot is taken before orig, so Wake sees the victim before the game's death
            // handling. Cleanup runs only if the victim is no longer alive once orig returns.
            Wake.SnapshotDeath(report.victimBody);
            orig(manager, report);
            if (report.victimBody && !report.victimBody.healthComponent.alive) {
                quiet.Remove(report.victimBody);
                Wake.Cleanup(report.victimBody);
                cues.Remove(report.victimBody);
                if (NetworkServer.active && speed && report.victimBody.HasBuff(speed)) report.victimBody.ClearTimedBuffs(speed.buffIndex);
            }
        }

        public void Dispose() {
            CharacterBody.onBodyInventoryChangedGlobal -= Inventory;
            CharacterBody.onBodyDestroyGlobal -= Destroyed;
            On.RoR2.GlobalEventManager.OnCharacterDeath -= Death;
            Wake.Dispose();
        }
    }
}
