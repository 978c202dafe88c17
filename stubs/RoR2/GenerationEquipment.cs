// Stand-in for RoR2 (the game): equipment (defs, catalog, content, states, locations, the slot that fires them), the Crowdfunder states and the seeded generator.
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex { None = -1 }

    public enum DeployableSlot { DeathProjectile, GummyClone }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
        internal static EquipmentDef Make(string name) { EquipmentDef def = CreateInstance<EquipmentDef>(); def.name = name; return def; }
    }

    public static partial class EquipmentCatalog
    {
        public static EquipmentDef[] equipmentDefs = new EquipmentDef[0];
        public static int equipmentCount => equipmentDefs.Length;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipmentDefs.Length ? equipmentDefs[(int)index] : null;
    }

    public static partial class RoR2Application
    {
        // Every equipment declared in the content classes gets its index, in name order like the items.

        static partial void LoadGeneration()
        {
            EquipmentCatalog.equipmentDefs = Declared<EquipmentDef>().OrderBy(d => d.name, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < EquipmentCatalog.equipmentDefs.Length; i++) EquipmentCatalog.equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
        }
    }

    public static partial class RoR2Content { public static partial class Equipment {
        public static EquipmentDef CommandMissile = EquipmentDef.Make("CommandMissile"), Fruit = EquipmentDef.Make("Fruit"), DroneBackup = EquipmentDef.Make("DroneBackup"),
            Meteor = EquipmentDef.Make("Meteor"), Blackhole = EquipmentDef.Make("Blackhole"), Saw = EquipmentDef.Make("Saw"), CritOnUse = EquipmentDef.Make("CritOnUse"), BFG =
            EquipmentDef.Make("BFG"), Jetpack = EquipmentDef.Make("Jetpack"), Lightning = EquipmentDef.Make("Lightning"), PassiveHealing = EquipmentDef.Make("PassiveHealing"),
            BurnNearby = EquipmentDef.Make("BurnNearby"), Scanner = EquipmentDef.Make("Scanner"), CrippleWard = EquipmentDef.Make("CrippleWard"), Gateway =
            EquipmentDef.Make("Gateway"), Tonic = EquipmentDef.Make("Tonic"), Cleanse = EquipmentDef.Make("Cleanse"), FireBallDash = EquipmentDef.Make("FireBallDash"), Recycle =
            EquipmentDef.Make("Recycle"), GainArmor = EquipmentDef.Make("GainArmor"), LifestealOnHit = EquipmentDef.Make("LifestealOnHit"), TeamWarCry =
            EquipmentDef.Make("TeamWarCry"), DeathProjectile = EquipmentDef.Make("DeathProjectile"), GoldGat = EquipmentDef.Make("GoldGat"),
            AffixRed = EquipmentDef.Make("AffixRed"), AffixBlue = EquipmentDef.Make("AffixBlue"), AffixWhite = EquipmentDef.Make("AffixWhite"), AffixPoison = EquipmentDef.Make("AffixPoison"), AffixHaunted = EquipmentDef.Make("AffixHaunted"), AffixLunar = EquipmentDef.Make("AffixLunar");
    } }

    public static partial class JunkContent { public static partial class Equipment {
        public static EquipmentDef OrbitalLaser = EquipmentDef.Make("OrbitalLaser"), GhostGun = EquipmentDef.Make("GhostGun"), SoulCorruptor = EquipmentDef.Make("SoulCorruptor");
    } }

    public static partial class DLC1Content { public static partial class Equipment {
        public static EquipmentDef Molotov = EquipmentDef.Make("Molotov"), VendingMachine = EquipmentDef.Make("VendingMachine"), BossHunter = EquipmentDef.Make("BossHunter"),
            BossHunterConsumed = EquipmentDef.Make("BossHunterConsumed"), GummyClone = EquipmentDef.Make("GummyClone"), LunarPortalOnUse = EquipmentDef.Make("LunarPortalOnUse");
    } }

    public static partial class DLC2Content { public static partial class Equipment {
        public static EquipmentDef HealAndRevive = EquipmentDef.Make("HealAndRevive"), HealAndReviveConsumed = EquipmentDef.Make("HealAndReviveConsumed"),
            EliteAurelioniteEquipment = EquipmentDef.Make("EliteAurelioniteEquipment");
    } }

    public static partial class DLC3Content { public static partial class Equipment {
        public static EquipmentDef GroundEnemies = EquipmentDef.Make("GroundEnemies"), DroneShockDamage = EquipmentDef.Make("DroneShockDamage"), Parry = EquipmentDef.Make("Parry");
    } }

    public static partial class DLC4Content { public static partial class Equipment {
        public static EquipmentDef SpawnAltar = EquipmentDef.Make("SpawnAltar");
    } }

    public struct EquipmentState
    {
        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None, default, 0, false);
        public readonly EquipmentIndex equipmentIndex;
        public readonly Run.FixedTimeStamp chargeFinishTime;
        public readonly byte charges;
        public readonly bool isDisabled;
        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges, bool isDisabled) =>
            (this.equipmentIndex, this.chargeFinishTime, this.charges, this.isDisabled) = (equipmentIndex, chargeFinishTime, charges, isDisabled);
        // The disabled flag is a separate condition and is not part of equality.
        public bool Equals(EquipmentState other) => equipmentIndex == other.equipmentIndex && chargeFinishTime.Equals(other.chargeFinishTime) && charges == other.charges;
        public override bool Equals(object obj) => obj is EquipmentState s && Equals(s);
        public override int GetHashCode() => ((int)equipmentIndex * 397) ^ charges;
    }

    public struct EquipmentLocation
    {
        public uint slot, set;
        public EquipmentLocation(uint slot, uint set) { this.slot = slot; this.set = set; }
        public bool Equals(ref EquipmentLocation other) => slot == other.slot && set == other.set;
        public override bool Equals(object obj) => obj is EquipmentLocation l && Equals(ref l);
        public override int GetHashCode() => (int)(slot * 31 + set);
    }

    /// <summary>Fires the body's equipment from its inventory; a performed action spends a charge.</summary>
    public partial class EquipmentSlot : MonoBehaviour
    {
        public struct UserTargetInfo { public HurtBox hurtBox; public GenericPickupController pickupController; }

        /// <summary>Put on a revived player's master while the heal-and-revive runs.</summary>
        public sealed class HealAndReviveLock : MonoBehaviour { }

        Inventory inventory;
        UserTargetInfo currentTarget;
        float subcooldownTimer;
        public Xoroshiro128Plus rng;
        public Vector3 aimDirection = new Vector3(0f, 0f, 1f);
        public float targetRange = 100f;
        public CharacterBody characterBody { get; private set; }
        public EquipmentIndex equipmentIndex { get; private set; } = EquipmentIndex.None;
        public int stock { get; private set; }
        public EquipmentLocation activeEquipmentLocation { get; set; }
        bool equipmentDisabled => !inventory || State(activeEquipmentLocation).isDisabled;
        void Awake() => (characterBody, rng) = (GetComponent<CharacterBody>(), new Xoroshiro128Plus((ulong)GetHashCode()));
        void Start() => UpdateInventory();
        void Update() { subcooldownTimer -= Time.deltaTime; UpdateInventory(); }

        EquipmentState State(EquipmentLocation location) => inventory ? inventory.GetEquipment(ref location) : EquipmentState.empty;

        void UpdateInventory()
        {
            inventory = characterBody ? characterBody.inventory : null;
            EquipmentState state = State(activeEquipmentLocation);
            equipmentIndex = state.equipmentIndex;
            stock = state.charges;
        }

        public Ray GetAimRay() => new Ray(characterBody ? characterBody.transform.position : transform.position, aimDirection);
        public void Execute() { if (subcooldownTimer <= 0 && !equipmentDisabled) Fire(activeEquipmentLocation); }

        /// <summary>Fires every set of the active slot.</summary>
        public void ExecuteAllIfReady()
        {
            if (subcooldownTimer > 0 || equipmentDisabled) return;
            for (uint set = 0; set < inventory.GetEquipmentSetCount(activeEquipmentLocation.slot); set++)
                Fire(new EquipmentLocation(activeEquipmentLocation.slot, set));
        }

        void Fire(EquipmentLocation location)
        {
            EquipmentState state = State(location);
            EquipmentDef def = EquipmentCatalog.GetEquipmentDef(state.equipmentIndex);
            if (!def || state.charges == 0 || state.isDisabled || !PerformEquipmentAction(def)) return;
            var spent = new EquipmentState(state.equipmentIndex, state.chargeFinishTime, (byte)(state.charges - 1), state.isDisabled);
            inventory.SetEquipment(ref spent, ref location);
            subcooldownTimer = 0.2f;
            UpdateInventory();
        }

        bool PerformEquipmentAction(EquipmentDef def)
        {
            if (def == RoR2Content.Equipment.Gateway) return (bool)CallTable.Call(typeof(EquipmentSlot), "FireGateway", this);
            if (def == RoR2Content.Equipment.Recycle) return (bool)CallTable.Call(typeof(EquipmentSlot), "FireRecycle", this);
            // Other equipment has no effect the stand-in models: it fires and spends its charge.
            return true;
        }

        /// <summary>currentTarget becomes the nearest live foreign hurt box (enemies) or unrecycled pickup in range.</summary>
        void UpdateTargets(EquipmentIndex targetingEquipmentIndex, bool enemies)
        {
            currentTarget = default;
            if (targetingEquipmentIndex == EquipmentIndex.None) return;
            Vector3 origin = GetAimRay().origin;
            float Distance(Component c) => Vector3.Distance(origin, c.transform.position);
            if (enemies)
                currentTarget.hurtBox = FindObjectsOfType<HurtBox>().Where(h => h.healthComponent && h.healthComponent.alive && h.healthComponent.body != characterBody && Distance(h) <= targetRange)
                    .OrderBy(Distance).FirstOrDefault();
            else
                currentTarget.pickupController = FindObjectsOfType<GenericPickupController>().Where(p => !p.Recycled && Distance(p) <= targetRange).OrderBy(Distance).FirstOrDefault();
        }

        /// <summary>Strings a zipline from the body to the world point under the aim.</summary>
        bool FireGateway()
        {
            Ray aim = GetAimRay();
            if (!Physics.Raycast(aim.origin, aim.direction, out RaycastHit hit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            new GameObject("Prefabs/NetworkedObjects/Zipline").transform.position = aim.origin;
            new GameObject("ZiplineEnd").transform.position = hit.point;
            return true;
        }

        /// <summary>Turns the targeted pickup into another of its transmutation group.</summary>
        bool FireRecycle()
        {
            UpdateTargets(RoR2Content.Equipment.Recycle.equipmentIndex, false);
            GenericPickupController target = currentTarget.pickupController;
            if (!target || target.Recycled) return false;
            PickupIndex[] others = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(target.pickup.pickupIndex)?.Where(i => i != target.pickup.pickupIndex).ToArray();
            if (others == null || others.Length == 0) return false;
            target.pickup = target.pickup.WithPickupIndex(rng.NextElementUniform(others));
            target.Recycled = true;
            return true;
        }
    }

    /// <summary>The xoroshiro128+ generator, seeded through splitmix64.</summary>
    public partial class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed) => (s0, s1) = (SplitMix(ref seed), SplitMix(ref seed));

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));
        public ulong nextUlong { get { ulong a = s0, b = s1 ^ s0, result = s0 + s1; s0 = Rotl(a, 24) ^ b ^ (b << 16); s1 = Rotl(b, 37); return result; } }
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1 << 24));
        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
        public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];
        public T NextElementUniform<T>(T[] array) => array[RangeInt(0, array.Length)];
    }
}

namespace EntityStates.GoldGat
{
    using RoR2;

    /// <summary>Crowdfunder states, run by a state machine on the body: it fires while the owner has money and a charge.</summary>
    public class BaseGoldGatState : EntityState
    {
        protected EquipmentSlot bodyEquipmentSlot;
        protected CharacterMaster bodyMaster;

        public override void OnEnter()
        {
            bodyEquipmentSlot = outer.GetComponent<EquipmentSlot>();
            CharacterBody body = outer.GetComponent<CharacterBody>();
            bodyMaster = body ? body.master : null;
        }

        protected bool CanFire => bodyEquipmentSlot && bodyEquipmentSlot.equipmentIndex == RoR2Content.Equipment.GoldGat.equipmentIndex && bodyEquipmentSlot.stock > 0 && bodyMaster && bodyMaster.money > 0;
    }

    public class GoldGatIdle : BaseGoldGatState
    {
        public override void Update() { if (CanFire) outer.SetState(new GoldGatFire()); }
    }

    /// <summary>Each shot costs the owner money.</summary>
    public class GoldGatFire : BaseGoldGatState
    {
        public static uint costPerShot = 1;

        public override void Update()
        {
            if (!CanFire) outer.SetState(new GoldGatIdle());
            else bodyMaster.money = bodyMaster.money > costPerShot ? bodyMaster.money - costPerShot : 0;
        }
    }
}
