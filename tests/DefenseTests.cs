/*
 * Checks four defensive item changes by driving the game's own damage, buff and barrier paths on
 * test bodies and advancing the run clock between assertions. Each test builds a body holding the
 * item beside a bare body that gets the same starting state by hand. It then applies identical
 * hits or buffs to both and compares timers, health, shield, barrier or played sounds.
 */
using System.Linq;
using RoR2;
using Xunit;

namespace ZalsaTro.Tests
{
    /// <summary>V03 Safer Spaces, L02 Transcendence, R01 Raincoat and R04 Aegis, through the game's own entry points.</summary>
    public class DefenseTests : GameTest
    {
        /// <summary>
        /// Every hit carries proc coefficient 1 and sets no attacker, so only the victim's own
        /// items react to it.
        /// </summary>
        static void Hit(CharacterBody body, float damage) => body.healthComponent.TakeDamage(new DamageInfo { damage = damage, procCoefficient = 1f });
        /// <summary>
        /// Returns the remaining time of the first timed entry for the buff, or 0 when the body has
        /// none, so a removed buff and an expired one read the same.
        /// </summary>
        static float Timer(CharacterBody body, BuffDef buff) => body.timedBuffs.Find(b => b.buffIndex == buff.buffIndex)?.timer ?? 0f;

        [Fact]
        public void SaferSpacesPausesCooldownAfterDamage()
        {
            Start();
            CharacterBody held = Body(TeamIndex.Player, (DLC1Content.Items.BearVoid, 1)), bare = Body(TeamIndex.Player);
            // The bare body gets the 13.5 s cooldown by hand, so both timers start from the same
            // value and only the held item's pause can make them differ.
            bare.AddTimedBuff(DLC1Content.Buffs.BearVoidCooldown, 13.5f);
            foreach (CharacterBody body in new[] { held, bare }) { Hit(body, 10f); Hit(body, 10f); }
            Assert.Equal(90f, held.healthComponent.health, 1);
            Run.Advance(2f);
            // Two seconds after the hits the held cooldown has not moved at all.
            Assert.Equal(13.5f, Timer(held, DLC1Content.Buffs.BearVoidCooldown), 2);
            Run.Advance(3f); // native regen heals all along, yet the pause ends 4 s after the hit
            // Worked: with the pause ending 4 s after the hit, only the last 1 s of the 5 s
            // counts, so 13.5 - 1 = 12.5; the bare body counts all 5 s, 13.5 - 5 = 8.5.
            Assert.Equal(12.5f, Timer(held, DLC1Content.Buffs.BearVoidCooldown), 1);
            Assert.Equal(8.5f, Timer(bare, DLC1Content.Buffs.BearVoidCooldown), 1);
        }

        [Fact]
        public void TranscendenceDelaysRechargeAndItsCue()
        {
            Start();
            CharacterBody held = Body(TeamIndex.Player, (RoR2Content.Items.ShieldOnly, 2), (DLC3Content.Items.ShieldBooster, 1)), bare = Body(TeamIndex.Player, (DLC3Content.Items.ShieldBooster, 1));
            // The bare body has no shield of its own, so it gets base shield 50, and its stats are
            // marked dirty to pick that up.
            bare.baseMaxShield = 50f;
            bare.MarkAllStatsDirty();
            // Clears the sounds played so far, so the assertions see only the recharge cues.
            Util.playedSounds.Clear();
            // Both start with a full shield and take the same 20 damage, leaving each below full
            // so a recharge shows as a rise.
            foreach (CharacterBody body in new[] { held, bare }) { body.healthComponent.Networkshield = body.healthComponent.fullShield; Hit(body, 20f); }
            float heldShield = held.healthComponent.shield, bareShield = bare.healthComponent.shield;
            // At 8.4 s the bare body has already started recharging while the held one has not.
            Run.Advance(8.4f);
            Assert.Equal(heldShield, held.healthComponent.shield);
            Assert.True(bare.healthComponent.shield > bareShield);
            // Only the bare body's cues go through Util's local sounds, in this order; the held
            // body has played nothing yet.
            Assert.Equal(new[] { "Play_item_proc_personal_shield_recharge", "Play_item_use_shieldBooster_regen" }, Util.playedSounds.Select(s => s.soundString));
            Assert.All(Util.playedSounds, s => Assert.Equal(bare.gameObject, s.gameObject));
            Assert.Empty(EffectManager.soundEffects);
            // One more second, 9.4 s after the hit, the held shield starts to rise, and its cues
            // arrive as network sound events in the opposite order.
            Run.Advance(1f);
            Assert.True(held.healthComponent.shield > heldShield);
            Assert.Equal(new[] { "Play_item_use_shieldBooster_regen", "Play_item_proc_personal_shield_recharge" }, EffectManager.soundEffects.Select(s => NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(s.index)));
        }

        [Fact]
        public void RaincoatPreventionStartsSpeedBuff()
        {
            Start();
            // Three bodies: held with two stacks, dying with one, bare with none; the speed buff
            // is looked up by its registered name.
            CharacterBody held = Body(TeamIndex.Player, (DLC1Content.Items.ImmuneToDebuff, 2)), dying = Body(TeamIndex.Player, (DLC1Content.Items.ImmuneToDebuff, 1)), bare = Body(TeamIndex.Player);
            BuffDef speed = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("ZalsaTro_RaincoatSpeed"));
            // The first prevented debuff removes the slow, grants barrier and starts the speed
            // buff at 3 s.
            held.AddTimedBuff(RoR2Content.Buffs.Slow80, 5f);
            foreach (CharacterBody body in new[] { dying, bare }) body.AddTimedBuff(RoR2Content.Buffs.Slow80, 5f);
            Assert.False(held.HasBuff(RoR2Content.Buffs.Slow80));
            Assert.True(held.healthComponent.barrier > 0f);
            Assert.Equal(3f, Timer(held, speed), 2);
            // Two seconds later a second prevented slow restarts the speed buff at 3 s instead of
            // adding a second timed entry.
            Run.Advance(2f);
            held.AddTimedBuff(RoR2Content.Buffs.Slow80, 5f);
            Assert.Equal(3f, Timer(held, speed), 2);
            Assert.Single(held.timedBuffs, b => b.buffIndex == speed.buffIndex);
            Assert.False(bare.HasBuff(speed));
            Assert.True(bare.HasBuff(RoR2Content.Buffs.Slow80));
            // The one-stack body also gained the speed buff, which it keeps until it dies.
            Assert.True(dying.HasBuff(speed));
            Hit(dying, 1000f);
            Assert.False(dying.HasBuff(speed));
            // Removing both stacks removes the running speed buff at once.
            held.inventory.RemoveItem(DLC1Content.Items.ImmuneToDebuff, 2);
            Assert.False(held.HasBuff(speed));
        }

        [Fact]
        public void AegisSlowsDecayOfLowBarrier()
        {
            Start();
            CharacterBody held = Body(TeamIndex.Player, (RoR2Content.Items.BarrierOnOverHeal, 1)), bare = Body(TeamIndex.Player);
            // Both bodies start with 10 barrier.
            foreach (CharacterBody body in new[] { held, bare }) body.healthComponent.AddBarrier(10f);
            Run.Advance(0.02f);
            // full is the native decay over one 0.02 s step, the whole fullBarrier spread over 30
            // s; for example a fullBarrier of 300 gives 300 / 30 x 0.02 = 0.2.
            float full = held.healthComponent.fullBarrier / 30f * 0.02f;
            // The held body loses only 0.4 of the native step: in that example 10 - 0.08, while
            // the bare body falls to 9.8.
            Assert.Equal(10f - full * 0.4f, held.healthComponent.barrier, 4);
            Assert.Equal(10f - full, bare.healthComponent.barrier, 4);
        }
    }
}
