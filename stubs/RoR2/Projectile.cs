// Stand-in for RoR2 (the game): projectiles (firing, damage, lifetime, overlap attacks, fuses and explosions).
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public float damage, force;
        public bool crit;
        public ProcChainMask procChainMask;
    }

    public partial class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        /// <summary>Spawns a copy of the prefab at the position and initializes it from the info.</summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (!fireProjectileInfo.projectilePrefab) return;
            GameObject projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab);
            projectile.transform.position = fireProjectileInfo.position;
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            InstanceTracker.Add(controller);
            CallTable.Call(typeof(ProjectileManager), "InitializeProjectile", null, controller, fireProjectileInfo);
        }
    }

    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public int catalogIndex = -1;
        public string ghostPrefabAddress;
        public TeamIndex teamIndex = TeamIndex.None;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
    }

    public partial class ProjectileDamage : MonoBehaviour { public float damage, force; public bool crit; public DamageType damageType; }

    /// <summary>Removes the projectile when its lifetime is over.</summary>
    public partial class ProjectileSimple : MonoBehaviour
    {
        public float lifetime = 5f;
        float age;

        /// <summary>
        /// The stub only counts down the lifetime; the game's ProjectileSimple also drives the
        /// projectile forward each tick.
        /// </summary>
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= lifetime - 0.0001f) Destroy(gameObject);
        }
    }

    /// <summary>Fires an overlap attack with the projectile's hit boxes every tick; each target can be hit once per reset interval.</summary>
    public partial class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f, overlapProcCoefficient = 1f, resetInterval = -1f;
        public bool isSphereOverlap;
        OverlapAttack attack;
        float resetTimer;

        /// <summary>
        /// The stub fires on every FixedUpdate, while the game's component paces its fires by a
        /// fire frequency.
        /// </summary>
        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            if (attack == null) attack = new OverlapAttack { inflictor = gameObject, hitBoxGroup = GetComponent<HitBoxGroup>() };
            attack.attacker = controller ? controller.owner : null;
            attack.teamIndex = controller ? controller.teamIndex : TeamIndex.None;
            attack.procChainMask = controller ? controller.procChainMask : default;
            attack.procCoefficient = overlapProcCoefficient;
            attack.damage = projectileDamage ? projectileDamage.damage * damageCoefficient : 0f;
            attack.isCrit = projectileDamage && projectileDamage.crit;
            resetTimer -= Time.fixedDeltaTime;
            if (resetInterval >= 0f && resetTimer <= 0.0001f)
            {
                resetTimer = resetInterval;
                attack.ResetIgnoredHealthComponents();
            }
            CallTable.Call(typeof(OverlapAttack), "Fire", attack, new object[] { null });
        }
    }

    /// <summary>On detonation, a blast of the projectile's damage x blastDamageCoefficient.</summary>
    public partial class ProjectileExplosion : MonoBehaviour
    {
        public float blastDamageCoefficient = 1f, blastRadius = 1f, blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;

        public void Detonate()
        {
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null, inflictor = gameObject, teamIndex = controller ? controller.teamIndex : TeamIndex.None,
                position = transform.position, radius = blastRadius, baseDamage = projectileDamage ? projectileDamage.damage * blastDamageCoefficient : 0f,
                crit = projectileDamage && projectileDamage.crit, procCoefficient = blastProcCoefficient, procChainMask = controller ? controller.procChainMask : default, falloffModel = falloffModel
            }.Fire();
            Destroy(gameObject);
        }
    }

    /// <summary>Detonates the projectile's explosion when the fuse runs out.</summary>
    public partial class ProjectileFuse : MonoBehaviour
    {
        public float fuse = 1f;

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            fuse -= Time.fixedDeltaTime;
            if (fuse <= 0.0001f) GetComponent<ProjectileExplosion>()?.Detonate();
        }
    }
}
