// Stand-in for RoR2 (the game): equipment (defs, catalog, content, states, the slot), the inventory and master parts of modules 17/18, the Crowdfunder states, a seeded generator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum EquipmentIndex { None = -1 }

    public enum DeployableSlot { DeathProjectile, GummyClone }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
        /// <summary>A def named after the content field it initializes.</summary>
        internal static EquipmentDef Make([CallerMemberName] string name = null) { EquipmentDef def = CreateInstance<EquipmentDef>(); def.name = name; return def; }
    }

    public static partial class EquipmentCatalog
    {
        public static EquipmentDef[] equipmentDefs = new EquipmentDef[0];
        public static int equipmentCount => equipmentDefs.Length;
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
        public static EquipmentDef CommandMissile = EquipmentDef.Make(), Fruit = EquipmentDef.Make(), DroneBackup = EquipmentDef.Make(), Meteor = EquipmentDef.Make(),
            Blackhole = EquipmentDef.Make(), Saw = EquipmentDef.Make(), CritOnUse = EquipmentDef.Make(), BFG = EquipmentDef.Make(), Jetpack = EquipmentDef.Make(),
            Lightning = EquipmentDef.Make(), PassiveHealing = EquipmentDef.Make(), BurnNearby = EquipmentDef.Make(), Scanner = EquipmentDef.Make(),
            CrippleWard = EquipmentDef.Make(), Gateway = EquipmentDef.Make(), Tonic = EquipmentDef.Make(), Cleanse = EquipmentDef.Make(), FireBallDash = EquipmentDef.Make(),
            Recycle = EquipmentDef.Make(), GainArmor = EquipmentDef.Make(), LifestealOnHit = EquipmentDef.Make(), TeamWarCry = EquipmentDef.Make(),
            DeathProjectile = EquipmentDef.Make(), GoldGat = EquipmentDef.Make(), AffixRed = EquipmentDef.Make();
    } }

    public static partial class JunkContent { public static partial class Equipment {
        public static EquipmentDef OrbitalLaser = EquipmentDef.Make(), GhostGun = EquipmentDef.Make(), SoulCorruptor = EquipmentDef.Make();
    } }

    public static partial class DLC1Content { public static partial class Equipment {
        public static EquipmentDef Molotov = EquipmentDef.Make(), VendingMachine = EquipmentDef.Make(), BossHunter = EquipmentDef.Make(),
            BossHunterConsumed = EquipmentDef.Make(), GummyClone = EquipmentDef.Make(), LunarPortalOnUse = EquipmentDef.Make();
    } }

    public static partial class DLC2Content { public static partial class Equipment {
        public static EquipmentDef HealAndRevive = EquipmentDef.Make(), HealAndReviveConsumed = EquipmentDef.Make(), EliteAurelioniteEquipment = EquipmentDef.Make();
    } }

    public static partial class DLC3Content { public static partial class Equipment {
        public static EquipmentDef GroundEnemies = EquipmentDef.Make(), DroneShockDamage = EquipmentDef.Make(), Parry = EquipmentDef.Make();
    } }

    public static partial class DLC4Content { public static partial class Equipment { public static EquipmentDef SpawnAltar = EquipmentDef.Make(); } }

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
    }

    public struct EquipmentLocation
    {
        public uint slot, set;
        public EquipmentLocation(uint slot, uint set) { this.slot = slot; this.set = set; }
        public bool Equals(ref EquipmentLocation other) => slot == other.slot && set == other.set;
    }

    /// <summary>The equipment sets, and the stack kinds the transformations read.</summary>
    public partial class Inventory
    {
        public struct ItemStackValues { public int permanentStacks, rentalStacks, totalStacks; public float temporaryStacksValue; }
        public struct ItemAndStackValues { public ItemIndex itemIndex; public ItemStackValues stackValues; }
        public struct GiveRandomItemsArgs { }

        public partial class ItemTransformation
        {
            public struct CanTakeResult { public ItemAndStackValues takenItem; }
            public ItemIndex originalItemIndex = ItemIndex.None;

            public bool CanTake(Inventory inventory, out CanTakeResult result)
            {
                int count = inventory.GetItemCountPermanent(originalItemIndex);
                result = new CanTakeResult { takenItem = { itemIndex = originalItemIndex, stackValues = { permanentStacks = count, totalStacks = count } } };
                return count > 0;
            }
        }

        readonly Dictionary<(uint slot, uint set), EquipmentState> equipmentStates = new Dictionary<(uint, uint), EquipmentState>();
        // The stand-in game hands out no rented or temporary stacks.
        public int GetItemCountRented(ItemIndex itemIndex) => 0;
        public float GetTempItemRawValue(ItemIndex itemIndex) => 0f;
        public void GiveRandomItems(GiveRandomItemsArgs args) { }

        public EquipmentState GetEquipment(ref EquipmentLocation location) =>
            equipmentStates.TryGetValue((location.slot, location.set), out EquipmentState state) ? state : EquipmentState.empty;

        public bool SetEquipment(ref EquipmentState equipmentState, ref EquipmentLocation location)
        {
            equipmentStates[(location.slot, location.set)] = equipmentState;
            HandleInventoryChanged();
            return true;
        }
    }

    public partial class CharacterMaster
    {
        public uint money;
        // The stand-in game spawns no deployables.
        public bool IsDeployableLimited(DeployableSlot slot) => false;
        public bool IsDeadAndOutOfLivesServer() => !GetBody() || !GetBody().healthComponent.alive;
        /// <summary>
        /// These three bodies are empty in this stub. The stage-begin work, the sale-star check and
        /// the void clover upgrades that the game runs here do nothing.
        /// </summary>
        void OnServerStageBegin(Stage stage) { }
        void TrySaleStar() { }
        void TryCloverVoidUpgrades() { }
    }

    public partial class Run
    {
        /// <summary>
        /// Empty in this stub, whereas the game hands out the rebirth items at this call.
        /// </summary>
        void ServerGiveRebirthItems() { }
    }

    public static partial class Util
    {
        /// <summary>
        /// bodyObject is ignored, so a hit on the caster's own colliders counts. The game's version
        /// skips the caller's own body.
        /// </summary>
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Physics.Raycast(ray, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    }

    /// <summary>Fires the body's equipment from its inventory.</summary>
    public partial class EquipmentSlot : MonoBehaviour
    {
        public struct UserTargetInfo { public HurtBox hurtBox; public GenericPickupController pickupController; }

        /// <summary>Put on a revived player's master while the heal-and-revive runs.</summary>
        public sealed class HealAndReviveLock : MonoBehaviour { }

        Inventory inventory;
        UserTargetInfo currentTarget;
        public Xoroshiro128Plus rng;
        public CharacterBody characterBody { get; private set; }
        public EquipmentLocation activeEquipmentLocation { get; }
        EquipmentState state { get { EquipmentLocation location = activeEquipmentLocation; return inventory ? inventory.GetEquipment(ref location) : EquipmentState.empty; } }
        public EquipmentIndex equipmentIndex => state.equipmentIndex;
        public int stock => state.charges;
        bool equipmentDisabled => !inventory || state.isDisabled;
        void Awake() => (characterBody, rng) = (GetComponent<CharacterBody>(), new Xoroshiro128Plus((ulong)GetHashCode()));
        void Update() => UpdateInventory();
        void UpdateInventory() => inventory = characterBody ? characterBody.inventory : null;
        /// <summary>
        /// A fixed ray from the slot's position along world +z, where the game aims along the
        /// body's input direction.
        /// </summary>
        public Ray GetAimRay() => new Ray(transform.position, new Vector3(0f, 0f, 1f));
        /// <summary>
        /// Both are empty in this stub, so no equipment fires and no charge is spent, unlike the
        /// game's slot.
        /// </summary>
        public void Execute() { }
        public void ExecuteAllIfReady() { }
        /// <summary>
        /// Succeeds for any non-null def and does nothing, where the game runs that equipment's own
        /// action.
        /// </summary>
        bool PerformEquipmentAction(EquipmentDef def) => def;

        /// <summary>currentTarget becomes a live foreign hurt box (enemies) or an unrecycled pickup.</summary>
        void UpdateTargets(EquipmentIndex targetingEquipmentIndex, bool enemies)
        {
            currentTarget = default;
            if (enemies) currentTarget.hurtBox = FindObjectsOfType<HurtBox>().FirstOrDefault(h => h.healthComponent && h.healthComponent.alive && h.healthComponent.body != characterBody);
            else currentTarget.pickupController = FindObjectsOfType<GenericPickupController>().FirstOrDefault(p => !p.Recycled);
        }

        /// <summary>A zipline needs world ground under the aim.</summary>
        bool FireGateway() => Physics.Raycast(GetAimRay(), out _, 1000f, LayerIndex.world.mask);

        /// <summary>Turns the targeted pickup into one of its transmutation group.</summary>
        bool FireRecycle()
        {
            UpdateTargets(equipmentIndex, false);
            GenericPickupController target = currentTarget.pickupController;
            PickupIndex[] group = target ? PickupTransmutationManager.GetAvailableGroupFromPickupIndex(target.pickup.pickupIndex) : null;
            if (group == null) return false;
            target.pickup = target.pickup.WithPickupIndex(rng.NextElementUniform(group));
            target.Recycled = true;
            return true;
        }
    }

    /// <summary>A seeded generator (xorshift64 stands in for the game's own).</summary>
    public partial class Xoroshiro128Plus
    {
        ulong state;
        public Xoroshiro128Plus(ulong seed) => state = seed | 1;
        public ulong nextUlong { get { state ^= state << 13; state ^= state >> 7; state ^= state << 17; return state; } }
        public T NextElementUniform<T>(IList<T> list) => list[(int)(nextUlong % (ulong)list.Count)];
    }
}

namespace EntityStates.GoldGat
{
    using RoR2;

    /// <summary>Crowdfunder states, run by a state machine on the body.</summary>
    public class BaseGoldGatState : EntityState
    {
        protected EquipmentSlot bodyEquipmentSlot;
        public override void OnEnter() => bodyEquipmentSlot = outer.GetComponent<EquipmentSlot>();
    }

    public class GoldGatIdle : BaseGoldGatState
    {
        public override void Update() { }
    }
}
