// Stand-in for RoR2 (the game): taking damage, health/shield/barrier upkeep and timed buffs, the defensive methods the plug-in hooks.
using System;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2
{
    public partial class HealthComponent
    {
        // A death is reported once, even when a hit nested inside this one (Lenses' bonus) kills first.
        bool deathReported;

        /// <summary>Crit, armor, Safer Spaces' block, then barrier, shield and health take the rest; Lenses may instakill a non-boss.</summary>
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float combinedBefore = combinedHealth;
            float critMultiplier = attackerBody ? attackerBody.critMultiplier : 2f;
            float damageCalculation = damageInfo.damage;
            if (damageInfo.crit) damageCalculation *= critMultiplier;
            float armor = body.armor;
            if ((damageInfo.damageType & DamageType.BypassArmor) == 0) damageCalculation *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            if (damageCalculation > 0f && body.HasBuff(DLC1Content.Buffs.BearVoidReady))
            {
                int bearVoid = body.inventory ? body.inventory.GetItemCountEffective(DLC1Content.Items.BearVoid) : 0;
                body.RemoveBuff(DLC1Content.Buffs.BearVoidReady.buffIndex);
                body.AddTimedBuff(DLC1Content.Buffs.BearVoidCooldown, 15f * (float)Math.Pow(0.9, bearVoid));
                damageCalculation = 0f;
                damageInfo.rejected = true;
            }
            float finalDamage = damageCalculation;
            float remaining = finalDamage;
            if (remaining > 0f && barrier > 0f)
            {
                if (remaining <= barrier) { Networkbarrier = barrier - remaining; remaining = 0f; }
                else { remaining -= barrier; Networkbarrier = 0f; }
            }
            if (remaining > 0f && shield > 0f)
            {
                if (remaining <= shield) { Networkshield = shield - remaining; remaining = 0f; }
                else { remaining -= shield; Networkshield = 0f; }
            }
            if (remaining > 0f) Networkhealth = Math.Max(0f, health - remaining);
            if (finalDamage > 0f) body.outOfDangerStopwatch = 0f;
            if (attackerBody && alive && !body.isBoss)
            {
                int lenses = attackerBody.inventory ? attackerBody.inventory.GetItemCountEffective(DLC1Content.Items.CritGlassesVoid) : 0;
                if (lenses > 0 && LocalCheckRoll(0.5f * lenses * damageInfo.procCoefficient))
                {
                    finalDamage += health;
                    health = 0f;
                }
            }
            if (!alive && !deathReported)
            {
                deathReported = true;
                CallTable.Call(typeof(GlobalEventManager), "OnCharacterDeath", GlobalEventManager.instance, new DamageReport(damageInfo, this, finalDamage, combinedBefore));
            }

            // A hit that was fully blocked cannot instakill.
            bool LocalCheckRoll(float percentChance) => damageCalculation > 0f && Util.CheckRoll(percentChance, attackerBody.master);
        }

        /// <summary>Regeneration, shield recharge once out of danger (or forced), barrier decay.</summary>
        private void ServerFixedUpdate(float deltaTime)
        {
            if (!alive) return;
            if (health < fullHealth && body.regen > 0f) Networkhealth = Math.Min(health + body.regen * deltaTime, fullHealth);
            if ((body.outOfDanger || isShieldRegenForced) && shield < fullShield)
            {
                Networkshield = Math.Min(shield + fullShield * 0.5f * deltaTime, fullShield);
            }
            if (barrier > 0f) Networkbarrier = Math.Max(0f, barrier - (float)CallTable.Call(typeof(HealthComponent), "GetBarrierDecayRate", this) * deltaTime);
        }

        /// <summary>Barrier per second: a full barrier decays in 30 s.</summary>
        public float GetBarrierDecayRate()
        {
            return fullBarrier / 30f;
        }
    }

    public partial class CharacterBody
    {
        /// <summary>Counts every timed buff down; an expired entry leaves the list and drops one stack.</summary>
        private void UpdateBuffs(float deltaTime)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timedBuff = timedBuffs[i];
                timedBuff.timer -= deltaTime;
                if (timedBuff.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(timedBuff.buffIndex);
                }
            }
        }

        /// <summary>Leaving danger with a missing shield plays the recharge sounds (Shield Booster adds its own).</summary>
        private void OnOutOfDangerChanged()
        {
            if (outOfDanger && healthComponent && healthComponent.shield < healthComponent.fullShield)
            {
                Util.PlaySound("Play_item_proc_personal_shield_recharge", gameObject);
                if (inventory && inventory.GetItemCountEffective(DLC3Content.Items.ShieldBooster) > 0) Util.PlaySound("Play_item_use_shieldBooster_regen", gameObject);
            }
        }
    }
}

namespace RoR2.Items
{
    public partial class ImmuneToDebuffBehavior : MonoBehaviour
    {
        /// <summary>Spends a Raincoat charge to prevent a debuff: barrier of 10% combined health, 5 s recharge.</summary>
        public static bool TryApplyOverride(CharacterBody body)
        {
            if (!body || !body.HasBuff(DLC1Content.Buffs.ImmuneToDebuffReady)) return false;
            body.RemoveBuff(DLC1Content.Buffs.ImmuneToDebuffReady.buffIndex);
            body.healthComponent.AddBarrier(0.1f * body.healthComponent.fullCombinedHealth);
            body.AddTimedBuff(DLC1Content.Buffs.ImmuneToDebuffCooldown, 5f);
            return true;
        }
    }
}
