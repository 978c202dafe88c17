/*
 * Checks four kill- and damage-related item changes by running each test with its module on and
 * with its config section disabled, then comparing health lost, buff timers and stack counts.
 * Elite makes monster bodies carrying buffs, Kill deals a lethal hit from a given killer, and Lost
 * refills the target and measures one hit. Every measurement therefore starts from full health.
 * The run clock is advanced between steps to let buffs expire, stacks decay and damage over time
 * tick.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace ZalsaTro.Tests
{
    // R03 Wake of Vultures, G01 Berzerker's Pauldron, G02 Hunter's Harpoon (kills) and R07 Networked Suffering.
    public class KillTests : GameTest
    {
        /// <summary>
        /// On, no config lines are written, so defaults apply; off, the named section gets Enabled
        /// = false. The first argument of the base Start is always false here.
        /// </summary>
        void Start(bool on, string section) => Start(false, on ? new string[0] : new[] { "[" + section + "]", "Enabled = false" });

        /// <summary>
        /// A monster-team body carrying the given buffs, which is how elite aspects are set up in
        /// these tests.
        /// </summary>
        static CharacterBody Elite(params BuffDef[] buffs)
        {
            CharacterBody body = Body(TeamIndex.Monster);
            foreach (BuffDef buff in buffs) body.AddBuff(buff);
            return body;
        }

        /// <summary>
        /// 1e6 damage kills any test body, and attacker makes the given body the killer, so its
        /// on-kill items fire.
        /// </summary>
        static void Kill(CharacterBody killer, params BuffDef[] buffs) =>
            Elite(buffs).healthComponent.TakeDamage(new DamageInfo { attacker = killer.gameObject, damage = 1e6f });

        // Health lost by `target` to one hit of 10 from `from` (or to `hit` when given), from full health.
        static float Lost(CharacterBody target, CharacterBody from, System.Action hit = null)
        {
            // Refills health before the hit so each call measures from the same point; the chained
            // assignment also stores the full value as before.
            float before = target.healthComponent.health = target.healthComponent.fullHealth;
            (hit ?? (() => target.healthComponent.TakeDamage(new DamageInfo { attacker = from.gameObject, damage = 10f })))();
            return before - target.healthComponent.health;
        }

        static float Timer(CharacterBody body, BuffDef buff) => body.timedBuffs.Find(t => t.buffIndex == buff.buffIndex)?.timer ?? 0f;

        [Theory, InlineData(true), InlineData(false)]
        public void WakeCutsMatchingEliteDamageWhileLeasedOrAspected(bool on)
        {
            Start(on, "R03 Wake of Vultures");
            BuffDef red = RoR2Content.Buffs.AffixRed;
            CharacterBody holder = Body(TeamIndex.Player, (RoR2Content.Items.HeadHunter, 1)), fire = Elite(red), shooter = Elite(red);
            // Killing a red elite gives the holder the red aspect buff for 8 s.
            Kill(holder, red);
            Assert.Equal(8f, Timer(holder, red), 3);
            // On, a 30% cut: 10 becomes 7.
            float cut = on ? 7f : 10f;
            Assert.Equal(cut, Lost(holder, fire), 3);
            // Damage from a blue elite or a plain monster is not cut.
            Assert.Equal(10f, Lost(holder, Elite(RoR2Content.Buffs.AffixBlue)), 3);
            Assert.Equal(10f, Lost(holder, Elite()), 3);
            // Its projectile counts as it was fired, even after the shooter lost the buff.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/ElementalRingVoidBlackHole"), owner = shooter.gameObject, damage = 10f });
            shooter.RemoveBuff(red);
            // After the buff is removed, the shooter's direct hit is the full 10, while the
            // earlier projectile's detonation is still cut.
            Assert.Equal(10f, Lost(holder, shooter), 3);
            Assert.Equal(cut, Lost(holder, shooter, () => InstanceTracker.GetInstancesList<ProjectileController>()[0].GetComponent<ProjectileExplosion>().Detonate()), 3);
            // One burn tick of 12 from the matching elite, cut once.
            Assert.Equal(on ? 8.4f : 12f, Lost(holder, fire, () => { DotController.InflictDot(holder.gameObject, fire.gameObject, DotIndex.Burn, 0.2f, 10f); Run.Advance(0.02f); }), 1);
            // The lease ends with the stolen buff; the matching aspect in the active slot with its buff on protects again.
            Run.Advance(8.5f);
            // After 8.5 s the 8 s lease has ended, so the buff is gone and fire's damage is full
            // again.
            Assert.False(holder.HasBuff(red));
            Assert.Equal(10f, Lost(holder, fire), 3);
            // An aspect equipment in slot 0, 0; SetEquipment takes both the state and the location
            // by reference.
            EquipmentState aspect = new EquipmentState(RoR2Content.Equipment.AffixRed.equipmentIndex, default, 1, false);
            EquipmentLocation slot = new EquipmentLocation(0, 0);
            holder.inventory.SetEquipment(ref aspect, ref slot);
            holder.AddBuff(red);
            Assert.Equal(cut, Lost(holder, fire), 3);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void PauldronFrenzyIsNotRefreshedAndKillsExtendItWithinTheAllowance(bool on)
        {
            Start(on, "G01 Berzerkers Pauldron");
            CharacterBody holder = Body(TeamIndex.Player, (RoR2Content.Items.WarCryOnMultiKill, 1));
            // Four kills make a multi-kill; on, Frenzy starts at 4 s, natively at 6 s.
            for (int i = 0; i < 4; i++) Kill(holder);
            Assert.Equal(on ? 4f : 6f, Timer(holder, RoR2Content.Buffs.WarCryBuff), 3);
            // Ten more kills extend the running Frenzy up to 10 s on; natively each multi-kill
            // refreshes it to 6 s.
            for (int i = 0; i < 10; i++) Kill(holder);
            Assert.Equal(on ? 10f : 6f, Timer(holder, RoR2Content.Buffs.WarCryBuff), 3);
            // With the allowance spent, a new multi-kill neither extends nor refreshes the running Frenzy.
            Run.Advance(9f);
            for (int i = 0; i < 4; i++) Kill(holder);
            // 10 - 9 leaves 1 s on; natively the new multi-kill gives a fresh 6 s.
            Assert.Equal(on ? 1f : 6f, Timer(holder, RoR2Content.Buffs.WarCryBuff), 2);
            holder.inventory.RemoveItem(RoR2Content.Items.WarCryOnMultiKill);
            // On, losing the item ends Frenzy at once; natively the buff stays.
            Assert.Equal(!on, holder.HasBuff(RoR2Content.Buffs.WarCryBuff));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void HarpoonKillSetsStacksThatDecayOnePerInterval(bool on)
        {
            Start(on, "G02 Hunters Harpoon");
            CharacterBody holder = Body(TeamIndex.Player, (DLC1Content.Items.MoveSpeedOnKill, 2));
            Kill(holder);
            // Two kills with two items: 6 stacks on, 5 natively.
            Kill(holder);
            Assert.Equal(on ? 6 : 5, holder.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed));
            // Two items: one stack lost each 0.4 + 0.2 s (native: 0.3 s).
            Run.Advance(1f);
            // After 1 s: on, one 0.6 s interval has passed, 6 - 1 = 5; natively three 0.3 s
            // intervals, 5 - 3 = 2.
            Assert.Equal(on ? 5 : 2, holder.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void SufferingPaysLessBehindWorldGeometry(bool on)
        {
            Start(on, "R07 Networked Suffering");
            // clear stands on the z axis and hidden on the x axis, both 10 m from the origin.
            CharacterBody holder = Body(TeamIndex.Player, (DLC3Content.Items.SharedSuffering, 1)), clear = Elite(), hidden = Elite();
            clear.transform.position = new Vector3(0f, 0f, 10f);
            hidden.transform.position = new Vector3(10f, 0f, 0f);
            // The wall sits at x = 5 on the world layer, between the origin and hidden but not
            // across the line to clear.
            GameObject wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = new Vector3(5f, 0f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 10f, 10f);
            foreach (CharacterBody target in new[] { clear, hidden })
            {
                // Each target takes the 10 through TakeDamage and is then passed through
                // OnHitEnemy with the same info, so the item sees the hit.
                DamageInfo info = new DamageInfo { attacker = holder.gameObject, damage = 10f };
                target.healthComponent.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
            }
            // Three seconds let the pooled damage pay out.
            Run.Advance(3f);
            // Both took 10 and regenerated alike; the payout of the pooled 20 differs by the cut.
            Assert.Equal(on ? 4f : 0f, hidden.healthComponent.health - clear.healthComponent.health, 2);
        }
    }
}
