// Stand-in for RoR2 (the game): the generation parts of the shared types (inventory stacks, equipment and transformations, masters, run, boss rewards, raycasts).
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2
{
    /// <summary>Rented and temporary stacks (beside the permanent ones), the equipment sets, random grants and transformations.</summary>
    public partial class Inventory
    {
        public struct ItemStackValues { public int permanentStacks, rentalStacks, totalStacks; public float temporaryStacksValue; }
        public struct ItemAndStackValues { public ItemIndex itemIndex; public ItemStackValues stackValues; }
        public enum StackType { Permanent, Temporary, Rented }

        /// <summary>count items drawn from pool (every item when null), given as stacks of one type.</summary>
        public struct GiveRandomItemsArgs { public int count; public Xoroshiro128Plus rng; public ItemIndex[] pool; public StackType stackType; }

        /// <summary>Moves up to maxToTransform stacks of one item into another, keeping their types.</summary>
        public partial class ItemTransformation
        {
            public struct CanTakeResult { public ItemAndStackValues takenItem; }
            public ItemIndex originalItemIndex = ItemIndex.None;
            public ItemIndex newItemIndex { get; set; } = ItemIndex.None;
            public int maxToTransform = int.MaxValue;

            /// <summary>Takes permanent stacks first, then rented, then temporary value.</summary>
            public bool CanTake(Inventory inventory, out CanTakeResult result)
            {
                result = default;
                result.takenItem.itemIndex = originalItemIndex;
                if (!inventory) return false;
                ref ItemStackValues taken = ref result.takenItem.stackValues;
                int left = maxToTransform;
                left -= taken.permanentStacks = Math.Max(0, Math.Min(left, inventory.GetItemCountPermanent(originalItemIndex)));
                left -= taken.rentalStacks = Math.Max(0, Math.Min(left, inventory.GetItemCountRented(originalItemIndex)));
                taken.temporaryStacksValue = Math.Max(0, Math.Min(left, inventory.GetTempItemRawValue(originalItemIndex)));
                taken.totalStacks = taken.permanentStacks + taken.rentalStacks + Mathf.CeilToInt(taken.temporaryStacksValue);
                return taken.totalStacks > 0;
            }

            public bool TryTransform(Inventory inventory, out CanTakeResult result)
            {
                object[] args = { inventory, null };
                bool canTake = (bool)CallTable.Call(typeof(ItemTransformation), "CanTake", this, args);
                result = (CanTakeResult)args[1];
                if (!canTake) return false;
                ItemStackValues taken = result.takenItem.stackValues;
                inventory.RemoveItem(originalItemIndex, taken.permanentStacks);
                inventory.Add(ref inventory.rentedStacks, originalItemIndex, -taken.rentalStacks);
                inventory.Add(ref inventory.temporaryStacks, originalItemIndex, -taken.temporaryStacksValue);
                inventory.GiveItemPermanent(newItemIndex, taken.permanentStacks);
                inventory.GiveItemRented(newItemIndex, taken.rentalStacks);
                inventory.GiveItemTemp(newItemIndex, taken.temporaryStacksValue);
                return true;
            }
        }

        float[] rentedStacks = new float[0], temporaryStacks = new float[0];
        readonly Dictionary<(uint slot, uint set), EquipmentState> equipmentStates = new Dictionary<(uint, uint), EquipmentState>();
        partial void AddTemporaryCount(ItemIndex itemIndex, ref int count) => count += GetItemCountRented(itemIndex) + Mathf.CeilToInt(GetTempItemRawValue(itemIndex));
        static float Read(float[] stacks, ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < stacks.Length ? stacks[(int)itemIndex] : 0f;
        public int GetItemCountRented(ItemIndex itemIndex) => (int)Read(rentedStacks, itemIndex);
        public float GetTempItemRawValue(ItemIndex itemIndex) => Read(temporaryStacks, itemIndex);

        void Add(ref float[] stacks, ItemIndex itemIndex, float value)
        {
            if (itemIndex < 0 || (int)itemIndex >= ItemCatalog.itemCount || value == 0f) return;
            if (stacks.Length < ItemCatalog.itemCount) Array.Resize(ref stacks, ItemCatalog.itemCount);
            stacks[(int)itemIndex] = Math.Max(0f, stacks[(int)itemIndex] + value);
            HandleInventoryChanged();
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => GiveItem(itemIndex, count);
        public void GiveItemRented(ItemIndex itemIndex, int count = 1) => Add(ref rentedStacks, itemIndex, Math.Max(0, count));
        public void GiveItemTemp(ItemIndex itemIndex, float value = 1f) => Add(ref temporaryStacks, itemIndex, Math.Max(0f, value));

        public void GiveRandomItems(GiveRandomItemsArgs args)
        {
            ItemIndex[] pool = args.pool ?? ItemCatalog.itemDefs.Select(d => d.itemIndex).ToArray();
            for (int i = 0; i < args.count && pool.Length > 0; i++)
            {
                ItemIndex item = args.rng.NextElementUniform(pool);
                switch (args.stackType)
                {
                    case StackType.Temporary: GiveItemTemp(item, 1f); break;
                    case StackType.Rented: GiveItemRented(item, 1); break;
                    default: GiveItemPermanent(item, 1); break;
                }
            }
        }

        public uint GetEquipmentSetCount(uint slot) => equipmentStates.Keys.Where(k => k.slot == slot).Select(k => k.set + 1).DefaultIfEmpty(0u).Max();
        public EquipmentState GetEquipment(ref EquipmentLocation location) =>
            equipmentStates.TryGetValue((location.slot, location.set), out EquipmentState state) ? state : EquipmentState.empty;

        /// <summary>False when the location already holds exactly this state.</summary>
        public bool SetEquipment(ref EquipmentState equipmentState, ref EquipmentLocation location)
        {
            EquipmentState current = GetEquipment(ref location);
            if (current.Equals(equipmentState) && current.isDisabled == equipmentState.isDisabled) return false;
            equipmentStates[(location.slot, location.set)] = equipmentState;
            HandleInventoryChanged();
            return true;
        }
    }

    public partial class CharacterMaster
    {
        /// <summary>Stand-in only: the item upgrades TryCloverVoidUpgrades applies, one stack each (the stand-in items have no tiers).</summary>
        public static readonly List<(ItemIndex from, ItemIndex to)> cloverVoidUpgrades = new List<(ItemIndex, ItemIndex)>();
        public uint money;
        readonly Dictionary<DeployableSlot, int> deployableCounts = new Dictionary<DeployableSlot, int>();
        public int GetDeployableCount(DeployableSlot slot) => deployableCounts.TryGetValue(slot, out int count) ? count : 0;
        public int GetDeployableSameSlotLimit(DeployableSlot slot) => slot == DeployableSlot.DeathProjectile ? 3 : 1;
        public void AddDeployable(DeployableSlot slot) => deployableCounts[slot] = GetDeployableCount(slot) + 1;
        public void RemoveDeployable(DeployableSlot slot) => deployableCounts[slot] = Math.Max(0, GetDeployableCount(slot) - 1);
        public bool IsDeployableLimited(DeployableSlot slot) => GetDeployableCount(slot) >= GetDeployableSameSlotLimit(slot);
        /// <summary>The stand-in has no extra lives: a master without a live body is out.</summary>
        public bool IsDeadAndOutOfLivesServer() => !GetBody() || !GetBody().healthComponent.alive;

        void OnServerStageBegin(Stage stage)
        {
            CallTable.Call(typeof(CharacterMaster), "TrySaleStar", this);
            CallTable.Call(typeof(CharacterMaster), "TryCloverVoidUpgrades", this);
        }

        /// <summary>Sale Star spent on the last stage comes back.</summary>
        void TrySaleStar()
        {
            var restore = new Inventory.ItemTransformation { originalItemIndex = DLC2Content.Items.LowerPricedChestsConsumed.itemIndex };
            restore.newItemIndex = DLC2Content.Items.LowerPricedChests.itemIndex;
            if (inventory) restore.TryTransform(inventory, out _);
        }

        void TryCloverVoidUpgrades()
        {
            foreach ((ItemIndex from, ItemIndex to) in cloverVoidUpgrades)
            {
                var upgrade = new Inventory.ItemTransformation { originalItemIndex = from, maxToTransform = 1 };
                upgrade.newItemIndex = to;
                if (inventory) upgrade.TryTransform(inventory, out _);
            }
        }
    }

    public partial class Run
    {
        /// <summary>The items every player gets back when the run is reborn.</summary>
        public readonly List<ItemIndex> rebirthItems = new List<ItemIndex>();

        void ServerGiveRebirthItems()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                if (player.master && player.master.inventory)
                    foreach (ItemIndex item in rebirthItems) player.master.inventory.GiveItemPermanent(item, 1);
        }
    }

    /// <summary>Each player gets a reward: a boss drop by chance, otherwise one from the table.</summary>
    public partial class BossGroup
    {
        public PickupDropTable dropTable;
        public List<PickupIndex> bossDrops = new List<PickupIndex>();
        public float bossDropChance = 0.15f;
        readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)Environment.TickCount);

        public void DropRewards()
        {
            for (int i = 0; i < Math.Max(1, PlayerCharacterMasterController.instances.Count); i++)
            {
                PickupIndex reward = bossDrops.Count > 0 && rng.nextNormalizedFloat < bossDropChance ? rng.NextElementUniform(bossDrops) : PickupDropTable.Drop(dropTable, rng);
                if (reward.isValid) GenericPickupController.CreatePickup(new UniquePickup(reward), transform.position);
            }
        }
    }

    public static partial class Util
    {
        /// <summary>The nearest hit along the ray that is not part of the casting body.</summary>
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 origin = ray.origin;
            while (Physics.Raycast(origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction))
            {
                bool own = false;
                for (Transform t = hitInfo.collider ? hitInfo.collider.transform : null; t != null && bodyObject; t = t.parent) own |= t == bodyObject.transform;
                if (!own) return true;
                // Casts on from just past the body's own collider.
                float step = hitInfo.distance + 0.01f;
                origin += ray.direction * step;
                maxDistance -= step;
            }
            return false;
        }
    }
}
