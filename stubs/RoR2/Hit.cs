// Stand-in for RoR2 (the game): on-hit item procs, overlap and blast attacks, and the proc projectiles' prefabs, the hit methods the plug-in hooks.
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager current;

        public static GlobalEventManager instance
        {
            get
            {
                // The manager is created on first access in this stub. In the game, instance is
                // set when the manager's own object is enabled, and no object is made on demand.
                if (!current) current = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
                return current;
            }
        }

        /// <summary>A hit that dealt damage to `victim`: the on-hit item procs.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            CallTable.Call(typeof(GlobalEventManager), "ProcessHitEnemy", this, damageInfo, victim);
            SharedSufferingManager.OnHitEnemy(damageInfo, victim);
        }

        /// <summary>Any hit, on an enemy or on the world.</summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) =>
            CallTable.Call(typeof(GlobalEventManager), "OnHitAllProcess", this, damageInfo, hitObject);

        /// <summary>
        /// Only the Polylute, Leeching Seed, Kjaro's and Runald's bands and Singularity Band procs
        /// run here, and there is no server-only check. The game's handler covers many more items
        /// and runs only on the server.
        /// </summary>
        private void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (!damageInfo.attacker || damageInfo.procCoefficient <= 0f || damageInfo.rejected) return;
            CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            CharacterBody victimBody = victim ? victim.GetComponent<CharacterBody>() : null;
            if (!attackerBody || !victimBody || !attackerBody.inventory) return;
            Inventory inventory = attackerBody.inventory;
            CharacterMaster master = attackerBody.master;
            ProcChainMask procChainMask = damageInfo.procChainMask;
            bool strongHit = damageInfo.damage / attackerBody.damage >= 4f && !procChainMask.HasProc(ProcType.Rings);

            int polylute = inventory.GetItemCountEffective(DLC1Content.Items.ChainLightningVoid);
            if (polylute > 0 && !procChainMask.HasProc(ProcType.ChainLightning) && Util.CheckRoll(25f * damageInfo.procCoefficient, master))
            {
                float orbDamage = Util.OnHitProcDamage(damageInfo.damage, 0.6f);
                VoidLightningOrb orb = new VoidLightningOrb { origin = damageInfo.position, attacker = damageInfo.attacker, damageValue = orbDamage, isCrit = damageInfo.crit, totalStrikes = 3 * polylute, procChainMask = procChainMask, target = victimBody.mainHurtBox };
                orb.procChainMask.AddProc(ProcType.ChainLightning);
                OrbManager.instance.AddOrb(orb);
            }

            int seed = inventory.GetItemCountEffective(RoR2Content.Items.Seed);
            if (seed > 0) attackerBody.healthComponent.Heal(seed * damageInfo.procCoefficient, procChainMask, true);

            int fireRing = inventory.GetItemCountEffective(RoR2Content.Items.FireRing);
            int iceRing = inventory.GetItemCountEffective(RoR2Content.Items.IceRing);
            if ((fireRing > 0 || iceRing > 0) && strongHit && !attackerBody.HasBuff(RoR2Content.Buffs.ElementalRingsCooldown))
            {
                attackerBody.AddTimedBuff(RoR2Content.Buffs.ElementalRingsCooldown, 10f);
                ProcChainMask ringMask = procChainMask;
                ringMask.AddProc(ProcType.Rings);
                if (fireRing > 0)
                {
                    float tornadoDamage = Util.OnHitProcDamage(damageInfo.damage, 3f * fireRing);
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FireTornado"), position = damageInfo.position, owner = damageInfo.attacker, damage = tornadoDamage, crit = damageInfo.crit, procChainMask = ringMask });
                }
                if (iceRing > 0)
                {
                    float blastDamage = Util.OnHitProcDamage(damageInfo.damage, 2.5f * iceRing);
                    victimBody.AddTimedBuff(RoR2Content.Buffs.Slow80, 3f * iceRing);
                    new BlastAttack { attacker = damageInfo.attacker, teamIndex = attackerBody.teamIndex, position = damageInfo.position, radius = 5f, baseDamage = blastDamage, crit = damageInfo.crit, procChainMask = ringMask, falloffModel = BlastAttack.FalloffModel.None }.Fire();
                }
            }

            int ringVoid = inventory.GetItemCountEffective(DLC1Content.Items.ElementalRingVoid);
            if (ringVoid > 0 && strongHit && !attackerBody.HasBuff(DLC1Content.Buffs.ElementalRingVoidCooldown))
            {
                for (int i = 1; (float)i <= 20f; i++) attackerBody.AddTimedBuff(DLC1Content.Buffs.ElementalRingVoidCooldown, i);
                ProcChainMask voidMask = procChainMask;
                voidMask.AddProc(ProcType.Rings);
                float blackHoleDamage = Util.OnHitProcDamage(damageInfo.damage, 1f * ringVoid);
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/ElementalRingVoidBlackHole"), position = damageInfo.position, owner = damageInfo.attacker, damage = blackHoleDamage, crit = damageInfo.crit, procChainMask = voidMask });
            }
        }

        private void OnHitAllProcess(DamageInfo damageInfo, GameObject hitObject)
        {
            if (!damageInfo.attacker || damageInfo.procCoefficient <= 0f || damageInfo.rejected) return;
            CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            if (!attackerBody || !attackerBody.inventory) return;
            int behemoth = attackerBody.inventory.GetItemCountEffective(RoR2Content.Items.Behemoth);
            if (behemoth > 0 && !damageInfo.procChainMask.HasProc(ProcType.Behemoth))
            {
                float radius = (1.5f + 2.5f * behemoth) * damageInfo.procCoefficient;
                float blastDamage = Util.OnHitProcDamage(damageInfo.damage, 0.6f);
                ProcChainMask mask = damageInfo.procChainMask;
                mask.AddProc(ProcType.Behemoth);
                new BlastAttack { attacker = damageInfo.attacker, teamIndex = attackerBody.teamIndex, position = damageInfo.position, radius = radius, baseDamage = blastDamage, crit = damageInfo.crit, procCoefficient = 0f, procChainMask = mask, falloffModel = BlastAttack.FalloffModel.None, damageType = damageInfo.damageType }.Fire();
            }
        }
    }

    public partial class HitBox : MonoBehaviour { }

    public partial class HitBoxGroup : MonoBehaviour { public HitBox[] hitBoxes = new HitBox[0]; }

    /// <summary>Hits every hurt box inside the group's boxes once (until the ignore list is reset).</summary>
    public partial class OverlapAttack
    {
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public HitBoxGroup hitBoxGroup;
        public float damage, procCoefficient = 1f;
        public bool isCrit;
        public DamageType damageType;
        public ProcChainMask procChainMask;
        readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        public void ResetIgnoredHealthComponents() => ignoredHealthComponentList.Clear();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            HurtBox[] candidates = Overlapping();
            GlobalEventManager events = GlobalEventManager.instance;
            bool hit = false;
            for (int i = 0; i < candidates.Length; i++)
            {
                HurtBox hurtBox = candidates[i];
                if (HurtBoxPassesFilter(hurtBox))
                {
                    HealthComponent healthComponent = hurtBox.healthComponent;
                    ignoredHealthComponentList.Add(healthComponent);
                    if (hitResults != null) hitResults.Add(hurtBox);
                    DamageInfo damageInfo = new DamageInfo { attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, procCoefficient = procCoefficient, procChainMask = procChainMask, damageType = damageType, position = hurtBox.transform.position };
                    healthComponent.TakeDamage(damageInfo);
                    events.OnHitEnemy(damageInfo, healthComponent.gameObject);
                    events.OnHitAll(damageInfo, healthComponent.gameObject);
                    hit = true;
                }
            }
            return hit;
        }

        bool HurtBoxPassesFilter(HurtBox hurtBox) =>
            hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive && !ignoredHealthComponentList.Contains(hurtBox.healthComponent)
            && hurtBox.healthComponent.gameObject != attacker && (teamIndex == TeamIndex.None || !hurtBox.healthComponent.body || hurtBox.healthComponent.body.teamIndex != teamIndex);

        /// <summary>Hurt boxes whose closest point (or pivot, without a collider) lies in one of the boxes.</summary>
        HurtBox[] Overlapping()
        {
            List<HurtBox> found = new List<HurtBox>();
            if (!hitBoxGroup) return found.ToArray();
            foreach (CharacterBody body in InstanceTracker.GetInstancesList<CharacterBody>().ToArray())
            {
                HurtBox hurtBox = body ? body.mainHurtBox : null;
                if (!hurtBox || found.Contains(hurtBox)) continue;
                Collider collider = hurtBox.GetComponent<Collider>();
                foreach (HitBox hitBox in hitBoxGroup.hitBoxes)
                {
                    Vector3 center = hitBox.transform.position, size = hitBox.transform.localScale;
                    Vector3 point = collider ? collider.ClosestPoint(center) : hurtBox.transform.position;
                    if (Mathf.Abs(point.x - center.x) <= size.x / 2f && Mathf.Abs(point.y - center.y) <= size.y / 2f && Mathf.Abs(point.z - center.z) <= size.z / 2f)
                    {
                        found.Add(hurtBox);
                        break;
                    }
                }
            }
            return found.ToArray();
        }
    }

    /// <summary>Damages every enemy hurt box within the radius, scaled by the falloff model.</summary>
    public partial class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public partial struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition; public float distanceSqr; }

        public partial struct Result { }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position;
        public float radius, baseDamage, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageType damageType;
        public ProcChainMask procChainMask;

        public Result Fire()
        {
            List<HitPoint> hits = new List<HitPoint>();
            // Hits are gathered from each body's main hurt box, by distance to its collider's
            // closest point. The game gathers them with a physics sphere overlap against hurt box
            // colliders.
            foreach (CharacterBody body in InstanceTracker.GetInstancesList<CharacterBody>().ToArray())
            {
                HurtBox hurtBox = body ? body.mainHurtBox : null;
                if (!hurtBox || !body.healthComponent.alive || body.gameObject == attacker || teamIndex != TeamIndex.None && body.teamIndex == teamIndex) continue;
                Collider collider = hurtBox.GetComponent<Collider>();
                Vector3 point = collider ? collider.ClosestPoint(position) : hurtBox.transform.position;
                float distanceSqr = (point - position).sqrMagnitude;
                if (distanceSqr <= radius * radius) hits.Add(new HitPoint { hurtBox = hurtBox, hitPosition = point, distanceSqr = distanceSqr });
            }
            HitPoint[] hitPoints = hits.ToArray();
            CallTable.Call(typeof(BlastAttack), "HandleHits", this, new object[] { hitPoints });
            return new Result();
        }

        private void HandleHits(HitPoint[] hitPoints)
        {
            for (int i = 0; i < hitPoints.Length; i++)
            {
                HitPoint hitPoint = hitPoints[i];
                HealthComponent healthComponent = hitPoint.hurtBox.healthComponent;
                float distance = Mathf.Sqrt(hitPoint.distanceSqr);
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius) : falloffModel == FalloffModel.SweetSpot ? (distance <= radius * 0.25f ? 1f : 0.25f) : 1f;
                DamageInfo damageInfo = new DamageInfo { attacker = attacker, inflictor = inflictor, crit = crit, procCoefficient = procCoefficient, procChainMask = procChainMask, position = hitPoint.hitPosition, damageType = damageType | DamageType.AOE, damage = baseDamage * falloff };
                healthComponent.TakeDamage(damageInfo);
                if (procCoefficient > 0f) GlobalEventManager.instance.OnHitEnemy(damageInfo, healthComponent.gameObject);
            }
        }
    }

    public static partial class RoR2Application
    {
        public const string FireTornadoGhostAddress = "RoR2/Base/ElementalRings/FireTornadoGhost.prefab";

        /// <summary>The proc projectiles: Kjaro's fire tornado (with its addressable ghost) and Singularity's black hole.</summary>
        static void CreatePrefabs()
        {
            GameObject ghost = StandIn.Prefab("FireTornadoGhost");
            ghost.transform.localScale = new Vector3(1f, 1f, 1f);
            RegisterAddressable(FireTornadoGhostAddress, ghost);

            GameObject tornado = StandIn.Prefab("FireTornado");
            ProjectileController tornadoController = tornado.AddComponent<ProjectileController>();
            tornadoController.catalogIndex = 0;
            tornadoController.ghostPrefabAddress = FireTornadoGhostAddress;
            tornado.AddComponent<ProjectileDamage>();
            tornado.AddComponent<ProjectileSimple>().lifetime = 3.3f;
            GameObject hitBox = new GameObject("Hitbox");
            hitBox.transform.SetParent(tornado.transform, false);
            hitBox.transform.localScale = new Vector3(13.09843f, 20f, 13.09843f);
            tornado.AddComponent<HitBoxGroup>().hitBoxes = new[] { hitBox.AddComponent<HitBox>() };
            ProjectileOverlapAttack overlap = tornado.AddComponent<ProjectileOverlapAttack>();
            overlap.resetInterval = 0.3f;
            overlap.damageCoefficient = 1f / 11f;
            Register("Prefabs/Projectiles/FireTornado", tornado);

            GameObject blackHole = StandIn.Prefab("ElementalRingVoidBlackHole");
            blackHole.AddComponent<ProjectileController>().catalogIndex = 1;
            blackHole.AddComponent<ProjectileDamage>();
            ProjectileExplosion explosion = blackHole.AddComponent<ProjectileExplosion>();
            explosion.blastDamageCoefficient = 1f;
            explosion.blastRadius = 15f;
            explosion.falloffModel = BlastAttack.FalloffModel.Linear;
            blackHole.AddComponent<ProjectileFuse>().fuse = 5f;
            Register("Prefabs/Projectiles/ElementalRingVoidBlackHole", blackHole);
        }
    }
}
