/*
 * Calls the game's on-hit and blast paths directly with fixed damage and positions, once with each
 * module enabled and once disabled. It then compares health lost, buff timers and stack counts
 * with the configured and native values. Victims have 10000 health and no regen, so Lost equals
 * the damage taken. Because Hit goes through OnHitEnemy rather than TakeDamage, only the proc
 * effects' damage counts, not the hit itself. Util.rng always rolls 0, so every chance-based proc
 * fires.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace ZalsaTro.Tests
{
    // V01, G05, G06, G03, V04 (GlobalEventManager.ProcessHitEnemy) and R06 (OnHitAllProcess, BlastAttack.HandleHits),
    // each with its module on (default settings) and off.
    public class OnHitTests : GameTest
    {
        sealed class AlwaysRoll : System.Random { public override double NextDouble() => 0; }

        CharacterBody attacker;

        void StartWith(string section, bool on, params (ItemDef, int)[] items)
        {
            // on.ToString() gives True or False, lowered to match the config value.
            Start(false, "[" + section + "]", "Enabled = " + on.ToString().ToLowerInvariant());
            Util.rng = new AlwaysRoll();
            attacker = Body(TeamIndex.Player, items);
        }

        static CharacterBody Victim(float x, float z)
        {
            // Spawned at the given x and z on the ground plane.
            CharacterBody body = CharacterMaster.Spawn("LemurianBody", new Vector3(x, 0f, z));
            body.baseMaxHealth = 10000f;
            body.baseRegen = 0f;
            body.MarkAllStatsDirty();
            body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
            return body;
        }

        static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;

        // A hit on the victim; 48 damage is a strong hit for the attacker's 12 damage (the bands' and Singularity's gate).
        void Hit(CharacterBody victim, float damage, float proc = 1f) =>
            GlobalEventManager.instance.OnHitEnemy(new DamageInfo { attacker = attacker.gameObject, damage = damage, procCoefficient = proc, position = victim.transform.position }, victim.gameObject);

        [Theory, InlineData(true), InlineData(false)]
        public void PolyluteStrikesUseConfiguredDamage(bool on)
        {
            StartWith("V01 Polylute", on, (DLC1Content.Items.ChainLightningVoid, 2));
            CharacterBody victim = Victim(0f, 10f);
            // A 10-damage hit with proc 1; none of its own damage is applied.
            Hit(victim, 10f);
            // Six strikes (3 per item) of 0.5 x 10, natively of 0.6 x 10.
            Assert.Equal(on ? 30f : 36f, Lost(victim), 3);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void KjaroTornadoDealsConfiguredDamageWithinTheHorizontalCircle(bool on)
        {
            StartWith("G05 Kjaros Band", on, (RoR2Content.Items.FireRing, 1));
            // Distances from centre: corner sqrt(6 x 6 + 6 x 6), about 8.5 m; side 6.8 m.
            CharacterBody centre = Victim(0f, 20f), corner = Victim(6f, 26f), side = Victim(6.8f, 20f);
            Hit(centre, 48f);
            // 3.4 s lets the tornado run its course.
            Run.Advance(3.4f);
            // Radius 7: the corner (8.5 m away) lies in both boxes but outside the circle; the side (6.8 m) only in the 14 m box.
            Assert.Equal(on ? 2.8f * 48f : 3f * 48f, Lost(centre), 2);
            // On, centre and side take 2.8 x 48 = 134.4 and the corner nothing; natively centre
            // and corner take 3 x 48 = 144 and the side nothing.
            Assert.Equal(on ? 0f : 144f, Lost(corner), 2);
            Assert.Equal(on ? 2.8f * 48f : 0f, Lost(side), 2);
            GameObject ghost = Addressables.LoadAssetAsync<GameObject>(RoR2Application.FireTornadoGhostAddress).WaitForCompletion();
            // The tornado ghost prefab is scaled 1.4 on and stays at 1 natively.
            Assert.Equal(on ? 1.4f : 1f, ghost.transform.localScale.x, 4);

            // Another projectile's overlap attack keeps the box, whatever the tornado filter does.
            GameObject other = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FireTornado"));
            // A different catalog index makes the copy count as another projectile.
            other.GetComponent<ProjectileController>().catalogIndex = 7;
            float before = Lost(corner);
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = other, position = centre.transform.position, owner = attacker.gameObject, damage = 11f });
            Run.Advance(3.4f);
            // The corner, outside the circle but inside the box, takes that projectile's full 11
            // in both modes.
            Assert.Equal(11f, Lost(corner) - before, 2);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void RunaldBlastAndSlowUseConfiguredValues(bool on)
        {
            StartWith("G06 Runalds Band", on, (RoR2Content.Items.IceRing, 2));
            CharacterBody victim = Victim(0f, 10f);
            Hit(victim, 48f);
            // Two items at 48: on 2.4 x 2 x 48 = 230.4, natively 2.5 x 2 x 48 = 240.
            Assert.Equal((on ? 2.4f : 2.5f) * 2 * 48f, Lost(victim), 2);
            // The slow lasts 8 s on and 6 s natively.
            Assert.Equal(on ? 8f : 6f, victim.timedBuffs.Find(b => b.buffIndex == RoR2Content.Buffs.Slow80.buffIndex).timer);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void SeedHealsPerItemWhateverTheProcCoefficient(bool on)
        {
            StartWith("G03 Leeching Seed", on, (RoR2Content.Items.Seed, 2));
            // Health is set below full so the heal shows.
            attacker.healthComponent.Networkhealth = 50f;
            Hit(Victim(0f, 10f), 10f, 0.5f);
            // Proc 0.5 with two Seeds: on, 1 per item whatever the proc, 50 + 2 = 52; natively
            // scaled by proc, 50 + 2 x 0.5 = 51.
            Assert.Equal(on ? 52f : 51f, attacker.healthComponent.health, 3);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void SingularityBlackHoleAndCooldownUseConfiguredValues(bool on)
        {
            StartWith("V04 Singularity Band", on, (DLC1Content.Items.ElementalRingVoid, 1));
            CharacterBody victim = Victim(0f, 10f);
            Hit(victim, 48f);
            // The cooldown shows as buff stacks: 15 on, 20 natively.
            Assert.Equal(on ? 15 : 20, attacker.GetBuffCount(DLC1Content.Buffs.ElementalRingVoidCooldown));
            Run.Advance(5.1f);
            // After 5.1 s the black hole has dealt 2 x 48 = 96 on and 1 x 48 natively.
            Assert.Equal(on ? 96f : 48f, Lost(victim), 2);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void BehemothBlastFallsToTheEdgeCoefficientAndOtherBlastsKeepTheirDamage(bool on)
        {
            StartWith("R06 Brilliant Behemoth", on, (RoR2Content.Items.Behemoth, 1));
            CharacterBody victim = Victim(0f, 10f);
            // Radius 4 for one item; the victim is 2 m from the centre: 0.5 with edge 0.4, native 0.6.
            GlobalEventManager.instance.OnHitAll(new DamageInfo { attacker = attacker.gameObject, damage = 100f, procCoefficient = 1f, position = new Vector3(2f, 0f, 10f) }, victim.gameObject);
            // The victim is 2 m from the blast centre, half the 4 m radius.
            Assert.Equal(on ? 50f : 60f, Lost(victim), 3);
            // A plain blast of 100 with no falloff and proc 0 adds a full 100 in both modes: 50 +
            // 100 = 150 on, 60 + 100 = 160 natively, so the edge coefficient does not reach this
            // blast.
            new BlastAttack { attacker = attacker.gameObject, teamIndex = TeamIndex.Player, position = new Vector3(2f, 0f, 10f), radius = 4f, baseDamage = 100f, procCoefficient = 0f, falloffModel = BlastAttack.FalloffModel.None }.Fire();
            Assert.Equal(on ? 150f : 160f, Lost(victim), 3);
        }
    }
}
