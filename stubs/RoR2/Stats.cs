// Stand-in for RoR2 (the game): CharacterBody.RecalculateStats, the stat pass the plug-in hooks.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody
    {
        /// <summary>Faraday Spur: movement speed bonus per point of charge (100 charge: +160%).</summary>
        public static float MoveSpeedVelocityPerCharge = 0.016f;

        /// <summary>
        /// Only a handful of items and buffs feed this pass, and regen is just the base value. The
        /// game's RecalculateStats folds in level scaling and many more items and buffs before
        /// onRecalculateStats runs.
        /// </summary>
        public void RecalculateStats()
        {
            Inventory inv = inventory;
            int halfAttackSpeed = inv ? inv.GetItemCountEffective(DLC1Content.Items.HalfAttackSpeedHalfCooldowns) : 0;
            int shieldOnly = inv ? inv.GetItemCountEffective(RoR2Content.Items.ShieldOnly) : 0;
            int critDamage = inv ? inv.GetItemCountEffective(DLC1Content.Items.CritDamage) : 0;
            int convertCrit = inv ? inv.GetItemCountEffective(DLC1Content.Items.ConvertCritChanceToCritDamage) : 0;
            int boostBuffs = GetBuffCount(DLC2Content.Buffs.BoostAllStatsBuff);

            float healthValue = baseMaxHealth;
            float shieldValue = baseMaxShield;
            if (shieldOnly > 0)
            {
                shieldValue += healthValue * (1.5f + 0.25f * (shieldOnly - 1));
                healthValue = 1f;
            }
            maxHealth = healthValue;
            maxShield = shieldValue;
            damage = baseDamage;

            float attackSpeedValue = baseAttackSpeed;
            attackSpeedValue = attackSpeedValue / (float)(halfAttackSpeed + 1);
            attackSpeed = attackSpeedValue;

            float speedBonus = 1f;
            float speedPenalty = 1f;
            float speedValue = baseMoveSpeed;
            speedBonus += 0.25f * GetBuffCount(DLC1Content.Buffs.KillMoveSpeed);
            speedBonus += MoveSpeedVelocityPerCharge * GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge);
            if (HasBuff(RoR2Content.Buffs.WarCryBuff)) speedBonus += 0.5f;
            if (HasBuff(RoR2Content.Buffs.Slow80)) speedPenalty += 4f;
            speedValue = speedValue * (speedBonus / speedPenalty);
            moveSpeed = speedValue;
            acceleration = baseAcceleration * moveSpeed / baseMoveSpeed;

            float critValue = baseCrit;
            if (convertCrit == 0) crit = critValue;
            critMultiplier = 2f + critDamage;
            if (convertCrit > 0)
            {
                critMultiplier += critValue * 0.01f;
                crit = 0f;
            }

            float boostBonus = 0.04f * boostBuffs;
            maxHealth += maxHealth * boostBonus;
            damage += damage * boostBonus;
            attackSpeed += attackSpeed * boostBonus;
            moveSpeed += moveSpeed * boostBonus;

            armor = baseArmor;
            if (HasBuff(RoR2Content.Buffs.ArmorBoost)) armor += 200f;
            maxBarrier = maxHealth + maxShield;

            if (healthComponent)
            {
                healthComponent.Networkhealth = Mathf.Min(healthComponent.health, maxHealth);
                healthComponent.Networkshield = Mathf.Min(healthComponent.shield, maxShield);
                healthComponent.Networkbarrier = Mathf.Min(healthComponent.barrier, maxBarrier);
            }
            regen = baseRegen;
            onRecalculateStats?.Invoke(this);
        }
    }
}
