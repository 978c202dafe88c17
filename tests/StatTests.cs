/*
 * Checks the stat changes applied while a CharacterBody recalculates. Each theory writes a config
 * that turns one module on or off, builds bodies with and without the item, and compares speed,
 * armor, acceleration or crit against the configured value or the native one. The last test calls
 * the rule functions directly to show they return the native value when their case doesn't apply.
 */
using System.Linq;
using RoR2;
using Xunit;

namespace ZalsaTro.Tests
{
    // Modules 1, 4, 11 (speed), 15 (speed), 16 and 19: CharacterBody.RecalculateStats, all six on one body.
    public class StatTests : GameTest
    {
        /// <summary>
        /// Writes only the named section with its Enabled switch and extra settings, so every other
        /// module keeps its default.
        /// </summary>
        void Start(bool on, string section, params string[] lines) =>
            Start(false, new[] { "[" + section + "]", "Enabled = " + on }.Concat(lines).ToArray());

        static CharacterBody Buffed(BuffDef buff, int stacks, params (ItemDef, int)[] items)
        {
            CharacterBody body = Body(TeamIndex.Player, items);
            // Adds the buff once per stack, so the stack count equals the number of calls.
            for (int i = 0; i < stacks; i++) body.AddBuff(buff);
            return body;
        }

        [Theory, InlineData(true), InlineData(false)]
        public void LightFluxScalesAttackSpeedAndLowersArmorBeforeTheNotification(bool on)
        {
            Start(on, "L03 Light Flux Pauldron", "AttackSpeedPenalty = 0.5", "ArmorPenalty = 15");
            CharacterBody held = Body(TeamIndex.Player, (DLC1Content.Items.HalfAttackSpeedHalfCooldowns, 2)), bare = Body(TeamIndex.Player);
            float seen = float.NaN;
            // Armor is read inside the notification, which proves the penalty is applied before
            // onRecalculateStats fires rather than after it.
            held.onRecalculateStats += b => seen = b.armor;
            held.MarkAllStatsDirty();
            // With a penalty of 0.5 and two stacks, attack speed is 0.5 squared, or 0.25; without
            // the module the native value is one third. Armor is -15 per stack, giving -30.
            Assert.Equal(on ? .25 : 1 / 3.0, held.attackSpeed, 4);
            Assert.Equal(on ? -30f : 0f, seen);
            Assert.Equal((1f, 0f), (bare.attackSpeed, bare.armor));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void FaradayChargeGivesTheConfiguredSpeedPerCharge(bool on)
        {
            Start(on, "G08 Faraday Spur", "MaximumSpeedBonus = 2");
            CharacterBody held = Buffed(DLC3Content.Buffs.JumpDamageStrikeCharge, 50, (DLC3Content.Items.JumpDamageStrike, 1));
            // At 50 charges, base speed 7 becomes 7 times 2 with the setting, against 7 times 1.8
            // natively.
            Assert.Equal(7 * (on ? 2 : 1.8), held.moveSpeed, 4);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void RaincoatSpeedBuffAddsTheBonusOnlyWithTheItem(bool on)
        {
            Start(on, "R01 Bens Raincoat", "MovementSpeedBonus = 0.5");
            BuffDef speed = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("ZalsaTro_RaincoatSpeed"));
            Assert.NotNull(speed);
            CharacterBody held = Buffed(speed, 1, (DLC1Content.Items.ImmuneToDebuff, 1)), bare = Buffed(speed, 1);
            // A bonus of 0.5 gives 7 times 1.5, which is 10.5, only when the item is held; the
            // buff alone adds nothing.
            Assert.Equal(on ? 10.5 : 7, held.moveSpeed, 4);
            Assert.Equal(7, bare.moveSpeed, 4);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void HarpoonStacksGiveTheConfiguredSpeedWithTheItem(bool on)
        {
            Start(on, "G02 Hunters Harpoon", "SpeedPerBuffStack = 0.1");
            CharacterBody held = Buffed(DLC1Content.Buffs.KillMoveSpeed, 3, (DLC1Content.Items.MoveSpeedOnKill, 1));
            CharacterBody bare = Buffed(DLC1Content.Buffs.KillMoveSpeed, 3);
            // Three stacks at 0.1 give 7 times 1.3, which is 9.1. A body with the buff but no item
            // keeps the native 12.25.
            Assert.Equal(on ? 9.1 : 12.25, held.moveSpeed, 4);
            Assert.Equal(12.25, bare.moveSpeed, 4);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void NectarScalesAccelerationWithTheBoost(bool on)
        {
            Start(on, "R05 Growth Nectar Acceleration Correction");
            CharacterBody held = Buffed(DLC2Content.Buffs.BoostAllStatsBuff, 5, (DLC2Content.Items.BoostAllStats, 1));
            CharacterBody bare = Buffed(DLC2Content.Buffs.BoostAllStatsBuff, 5);
            // Five boost stacks give acceleration 96 with the module and the native 80 without it
            // or without the item.
            Assert.Equal(on ? 96 : 80, held.acceleration, 4);
            Assert.Equal(80, bare.acceleration, 4);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ScopeRaisesOrdinaryCritToTheFloor(bool on)
        {
            Start(on, "R02 Laser Scope", "MinimumCritPercent = 10");
            // A crit floor of 10 percent replaces the base 1 percent only when Laser Scope is
            // held.
            Assert.Equal(on ? 10f : 1f, Body(TeamIndex.Player, (DLC1Content.Items.CritDamage, 1)).crit);
            Assert.Equal(1f, Body(TeamIndex.Player).crit);
        }

        [Fact]
        public void RulesKeepTheNativeValueOutsideTheirCase()
        {
            // Each rule returns the native value when its case doesn't apply: Crit keeps 30, a
            // zero third argument keeps acceleration at 80, and the raincoat bonus is 0 when its
            // flag is false.
            Assert.Equal(30f, IntegrationRules.Crit(30, 1, 5));
            Assert.Equal(80f, KillRules.NectarAcceleration(80, .2f, 0));
            Assert.Equal(0f, DefenseRules.RaincoatBonus(1, false, .2f));
        }
    }
}
