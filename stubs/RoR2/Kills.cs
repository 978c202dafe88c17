// Stand-in for RoR2 (the game): deaths and kills, damage over time, projectile set-up and Shared Suffering's payouts, the kill and damage-source methods the plug-in hooks.
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using RoR2.Items;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class GlobalEventManager
    {
        /// <summary>The killer counts the kill; Wake of Vultures steals elite buffs; the Harpoon grants decaying speed stacks.</summary>
        public void OnCharacterDeath(DamageReport damageReport)
        {
            // Only the multi-kill count, Wake of Vultures and the Harpoon are handled here. The
            // game's handler runs many more death effects.
            CharacterBody victimBody = damageReport.victimBody;
            CharacterBody attackerBody = damageReport.attackerBody;
            if (!attackerBody) return;
            CallTable.Call(typeof(CharacterBody), "AddMultiKill", attackerBody, 1);
            Inventory inventory = attackerBody.inventory;
            if (!inventory) return;
            int headHunter = inventory.GetItemCountEffective(RoR2Content.Items.HeadHunter);
            if (headHunter > 0 && victimBody)
            {
                float stolenDuration = 3f + 5f * headHunter;
                for (BuffIndex buffIndex = 0; (int)buffIndex < BuffCatalog.buffCount; buffIndex++)
                    if (BuffCatalog.GetBuffDef(buffIndex).isElite && victimBody.HasBuff(buffIndex)) attackerBody.AddTimedBuff(buffIndex, stolenDuration);
            }
            int harpoon = inventory.GetItemCountEffective(DLC1Content.Items.MoveSpeedOnKill);
            if (harpoon > 0)
            {
                int extraItems = harpoon - 1;
                int stacks = 5;
                float fadeDuration = 1f + extraItems * 0.5f;
                attackerBody.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
                for (int i = 1; i <= stacks; i++) attackerBody.AddTimedBuff(DLC1Content.Buffs.KillMoveSpeed, fadeDuration * i / stacks);
            }
        }
    }

    public partial class CharacterBody
    {
        /// <summary>Kills within a second of each other add up; from the 4th, Berzerker's Pauldron grants Frenzy.</summary>
        public void AddMultiKill(int kills)
        {
            multiKillTimer = 1f;
            multiKillCount += kills;
            int warCry = inventory ? inventory.GetItemCountEffective(RoR2Content.Items.WarCryOnMultiKill) : 0;
            if (warCry > 0 && multiKillCount >= 4) AddTimedBuff(RoR2Content.Buffs.WarCryBuff, 2f + 4f * warCry);
        }
    }

    /// <summary>
    /// Burn is the only kind here and has index 0. In the game, Bleed is 0, Burn is 1, and there
    /// are many more kinds.
    /// </summary>
    public enum DotIndex { None = -1, Burn }

    /// <summary>Damage over time on one victim: each stack deals its damage every interval of its kind until its timer runs out.</summary>
    public partial class DotController : MonoBehaviour
    {
        public partial class DotDef { public float interval, damageCoefficient; public BuffDef associatedBuff; }

        public partial class DotStack
        {
            public DotIndex dotIndex;
            public DotDef dotDef;
            public GameObject attackerObject;
            public float timer, damage;
            public DamageType damageType;
        }

        public static readonly DotDef[] dotDefs =
        {
            new DotDef { interval = 0.2f, damageCoefficient = 0.1f, associatedBuff = RoR2Content.Buffs.OnFire }
        };

        public CharacterBody victimBody;
        public readonly List<DotStack> dotStackList = new List<DotStack>();
        readonly float[] dotTimers = new float[dotDefs.Length];

        void Awake() => victimBody = GetComponent<CharacterBody>();

        /// <summary>Server: adds a stack of the kind to the victim, unless Raincoat prevents it.</summary>
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            CharacterBody victim = victimObject ? victimObject.GetComponent<CharacterBody>() : null;
            if (!NetworkServer.active || !victim || !victim.healthComponent.alive || dotIndex < 0) return;
            if ((bool)CallTable.Call(typeof(ImmuneToDebuffBehavior), "TryApplyOverride", null, victim)) return;
            DotController controller = victimObject.GetComponent<DotController>();
            if (!controller) controller = victimObject.AddComponent<DotController>();
            CharacterBody attackerBody = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            DotDef dotDef = dotDefs[(int)dotIndex];
            DotStack dotStack = new DotStack
            {
                dotIndex = dotIndex, dotDef = dotDef, attackerObject = attackerObject,
                timer = duration, damage = dotDef.damageCoefficient * (attackerBody ? attackerBody.damage : 0f) * damageMultiplier, damageType = DamageType.DoT
            };
            controller.dotStackList.Add(dotStack);
            CallTable.Call(typeof(DotController), "OnDotStackAddedServer", controller, dotStack);
        }

        private void OnDotStackAddedServer(DotStack dotStack)
        {
            if (dotStack.dotDef.associatedBuff) victimBody.AddBuff(dotStack.dotDef.associatedBuff.buffIndex);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !victimBody) return;
            for (int i = 0; i < dotDefs.Length; i++)
            {
                dotTimers[i] -= Time.fixedDeltaTime;
                if (dotTimers[i] > 0.0001f) continue;
                dotTimers[i] += dotDefs[i].interval;
                CallTable.Call(typeof(DotController), "EvaluateDotStacksForType", this, (DotIndex)i, dotDefs[i].interval);
            }
        }

        private void EvaluateDotStacksForType(DotIndex dotIndex, float dt)
        {
            CharacterBody victim = victimBody;
            HealthComponent healthComponent = victim.healthComponent;
            // Each stack deals its own hit every tick here. The game adds up stacks from the same
            // attacker into one pending hit per attacker.
            for (int i = dotStackList.Count - 1; i >= 0; i--)
            {
                DotStack dotStack = dotStackList[i];
                if (dotStack.dotIndex != dotIndex) continue;
                dotStack.timer -= dt;
                DamageInfo damageInfo = new DamageInfo { attacker = dotStack.attackerObject, procCoefficient = 0f, damageType = dotStack.damageType, position = victim.corePosition };
                damageInfo.damage = dotStack.damage;
                healthComponent.TakeDamage(damageInfo);
                if (dotStack.timer <= 0f)
                {
                    dotStackList.RemoveAt(i);
                    if (dotStack.dotDef.associatedBuff) victim.RemoveBuff(dotStack.dotDef.associatedBuff.buffIndex);
                }
            }
        }
    }

    /// <summary>Marks an infected body and the Shared Suffering holder that infected it.</summary>
    public partial class SharedSufferingBuffController : MonoBehaviour { public CharacterBody attacker; }

    /// <summary>
    /// Shared Suffering: the holder's hits infect up to 4 (+2 per stack) enemies; the holder's
    /// damage to them is pooled, and every 3 s each infected body takes the pool.
    /// </summary>
    public partial class SharedSufferingManager : MonoBehaviour
    {
        public partial class Pool
        {
            public CharacterBody attacker;
            public readonly List<CharacterBody> afflicted = new List<CharacterBody>();
            public float damage;
        }

        static SharedSufferingManager current;
        public readonly List<Pool> afflictedBodyPools = new List<Pool>();
        float stopwatch;

        public static SharedSufferingManager instance
        {
            get
            {
                if (!current) current = new GameObject("SharedSufferingManager").AddComponent<SharedSufferingManager>();
                return current;
            }
        }

        internal static void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (!NetworkServer.active || !damageInfo.attacker || !victim || damageInfo.procCoefficient <= 0f || damageInfo.rejected) return;
            CharacterBody attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            CharacterBody victimBody = victim.GetComponent<CharacterBody>();
            int count = attackerBody && attackerBody.inventory ? attackerBody.inventory.GetItemCountEffective(DLC3Content.Items.SharedSuffering) : 0;
            if (count <= 0 || !victimBody || !victimBody.healthComponent.alive) return;
            Pool pool = instance.afflictedBodyPools.Find(p => p.attacker == attackerBody);
            if (pool == null) instance.afflictedBodyPools.Add(pool = new Pool { attacker = attackerBody });
            pool.afflicted.RemoveAll(b => !b || !b.healthComponent.alive);
            SharedSufferingBuffController controller = victimBody.GetComponent<SharedSufferingBuffController>();
            if (!controller && pool.afflicted.Count < 4 + 2 * (count - 1))
            {
                controller = victimBody.gameObject.AddComponent<SharedSufferingBuffController>();
                controller.attacker = attackerBody;
                victimBody.AddBuff(DLC3Content.Buffs.SharedSuffering.buffIndex);
                pool.afflicted.Add(victimBody);
            }
            if (controller && controller.attacker == attackerBody) pool.damage += damageInfo.damage;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch < 3f - 0.0001f) return;
            stopwatch = 0f;
            CallTable.Call(typeof(SharedSufferingManager), "DealDamage", this);
        }

        private void DealDamage()
        {
            for (int i = afflictedBodyPools.Count - 1; i >= 0; i--)
            {
                Pool pool = afflictedBodyPools[i];
                if (!pool.attacker)
                {
                    afflictedBodyPools.RemoveAt(i);
                    continue;
                }
                float pooled = pool.damage;
                pool.damage = 0f;
                if (pooled <= 0f) continue;
                CharacterBody[] afflicted = pool.afflicted.ToArray();
                for (int j = 0; j < afflicted.Length; j++)
                {
                    CharacterBody body = afflicted[j];
                    if (!body || !body.healthComponent.alive) continue;
                    DamageInfo damageInfo = new DamageInfo { attacker = pool.attacker.gameObject, damage = pooled, procCoefficient = 0f, damageType = DamageType.DoT, position = body.corePosition };
                    body.healthComponent.TakeDamage(damageInfo);
                }
            }
        }
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileManager
    {
        /// <summary>Copies the fire info into the new projectile: damage, crit, force, proc chain, owner and team.</summary>
        private static void InitializeProjectile(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            ProjectileDamage projectileDamage = projectileController.GetComponent<ProjectileDamage>();
            if (projectileDamage)
            {
                projectileDamage.damage = fireProjectileInfo.damage;
                projectileDamage.crit = fireProjectileInfo.crit;
                projectileDamage.force = fireProjectileInfo.force;
            }
            projectileController.procChainMask = fireProjectileInfo.procChainMask;
            projectileController.owner = fireProjectileInfo.owner;
            CharacterBody ownerBody = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
            if (ownerBody) projectileController.teamIndex = ownerBody.teamIndex;
        }
    }

    public partial class ProjectileController
    {
        GameObject ghost;

        public void SetOwner(GameObject newOwner)
        {
            owner = newOwner;
            CharacterBody ownerBody = newOwner ? newOwner.GetComponent<CharacterBody>() : null;
            if (ownerBody) teamIndex = ownerBody.teamIndex;
        }

        /// <summary>Shows the ghost (the projectile's visual, loaded by address).</summary>
        private void Start()
        {
            // The ghost is placed once at the projectile's spawn position and never moves after
            // that. In the game, the ghost follows the projectile.
            GameObject ghostPrefab = string.IsNullOrEmpty(ghostPrefabAddress) ? null : Addressables.LoadAssetAsync<GameObject>(ghostPrefabAddress).WaitForCompletion();
            if (ghostPrefab)
            {
                ghost = Instantiate(ghostPrefab);
                ghost.transform.position = transform.position;
            }
        }

        void OnDestroy()
        {
            InstanceTracker.Remove(this);
            if (ghost) Destroy(ghost);
        }
    }
}
