// Stand-in for RoR2 (the game): pickups, drop tables and the interactables, states and transfers that generate them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
    }

    public struct UniquePickup
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public PickupIndex pickupIndex;
        public bool ignoreArtifactBasedPickupReplacements;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; ignoreArtifactBasedPickupReplacements = false; }
        public UniquePickup WithPickupIndex(PickupIndex newIndex) { UniquePickup copy = this; copy.pickupIndex = newIndex; return copy; }
    }

    /// <summary>Items come first, then equipment, in their catalogs' order.</summary>
    public static partial class PickupCatalog
    {
        public static int pickupCount => ItemCatalog.itemCount + EquipmentCatalog.equipmentCount;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < ItemCatalog.itemCount ? new PickupIndex((int)itemIndex) : PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) =>
            equipmentIndex >= 0 && (int)equipmentIndex < EquipmentCatalog.equipmentCount ? new PickupIndex(ItemCatalog.itemCount + (int)equipmentIndex) : PickupIndex.none;
    }

    /// <summary>Draws uniformly from its candidate pickups.</summary>
    public partial class PickupDropTable : ScriptableObject
    {
        public PickupIndex[] candidates = new PickupIndex[0];
        PickupIndex Roll(Xoroshiro128Plus rng) => candidates.Length == 0 ? PickupIndex.none : rng.NextElementUniform(candidates);
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => new UniquePickup(Roll(rng));
        public PickupIndex GenerateDrop(Xoroshiro128Plus rng) => Roll(rng);

        public PickupIndex[] GenerateUniqueDrops(int maxDrops, Xoroshiro128Plus rng)
        {
            List<PickupIndex> left = candidates.Distinct().ToList(), drops = new List<PickupIndex>();
            while (drops.Count < maxDrops && left.Count > 0)
            {
                int index = rng.RangeInt(0, left.Count);
                drops.Add(left[index]);
                left.RemoveAt(index);
            }
            return drops.ToArray();
        }

        // Artifact-based replacements would follow; the stand-in run has no artifacts.
        public void GenerateDistinctPickups(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng, bool allowLoop = true) =>
            GenerateDistinctPickupsPreReplacement(dest, desiredCount, rng, allowLoop);

        protected void GenerateDistinctPickupsPreReplacement(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng, bool allowLoop)
        {
            foreach (PickupIndex drop in GenerateUniqueDrops(desiredCount, rng)) dest.Add(new UniquePickup(drop));
            // Once the distinct candidates run out, a looping table repeats them.
            while (allowLoop && candidates.Length > 0 && dest.Count < desiredCount) dest.Add(new UniquePickup(Roll(rng)));
        }

        internal static UniquePickup Pickup(PickupDropTable table, Xoroshiro128Plus rng) =>
            table ? (UniquePickup)CallTable.Call(typeof(PickupDropTable), "GeneratePickup", table, rng) : UniquePickup.none;
        internal static PickupIndex Drop(PickupDropTable table, Xoroshiro128Plus rng) =>
            table ? (PickupIndex)CallTable.Call(typeof(PickupDropTable), "GenerateDrop", table, rng) : PickupIndex.none;
    }

    public static partial class PickupTransmutationManager
    {
        static readonly List<PickupIndex[]> groups = new List<PickupIndex[]>();
        public static void AddGroup(PickupIndex[] group) => groups.Add(group);
        public static PickupIndex[] GetAvailableGroupFromPickupIndex(PickupIndex pickupIndex) => groups.FirstOrDefault(g => g.Contains(pickupIndex));
    }

    public partial class GenericPickupController : MonoBehaviour
    {
        public UniquePickup pickup = UniquePickup.none;
        public bool Recycled;

        public static GenericPickupController CreatePickup(UniquePickup pickup, Vector3 position)
        {
            var controller = new GameObject("GenericPickup").AddComponent<GenericPickupController>();
            controller.transform.position = position;
            controller.pickup = pickup;
            return controller;
        }
    }

    public partial class PickupPickerController : MonoBehaviour
    {
        public struct Option { public UniquePickup pickup; public bool available; }

        public Option[] options = new Option[0];
        public void SetOptionsFromPickupForCommandArtifact(UniquePickup pickup) =>
            options = (Option[])CallTable.Call(typeof(PickupPickerController), "GetOptionsFromPickupState", null, pickup);
        /// <summary>The pickup's transmutation group, or the pickup alone when it has none.</summary>
        public static Option[] GetOptionsFromPickupState(UniquePickup pickup) =>
            (PickupTransmutationManager.GetAvailableGroupFromPickupIndex(pickup.pickupIndex) ?? new[] { pickup.pickupIndex })
                .Select(i => new Option { pickup = pickup.WithPickupIndex(i), available = true }).ToArray();
    }

    public partial class ShopTerminalBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        Xoroshiro128Plus rng;
        public UniquePickup pickup { get; private set; } = UniquePickup.none;
        public bool hidden { get; private set; }

        void Awake() => rng = new Xoroshiro128Plus((ulong)GetHashCode());
        void Start() { if (NetworkServer.active && !pickup.pickupIndex.isValid) GenerateNewPickupServer(); }

        public void GenerateNewPickupServer() => CallTable.Call(typeof(ShopTerminalBehavior).GetMethod(nameof(GenerateNewPickupServer), new[] { typeof(bool) }), this, hidden);

        public void GenerateNewPickupServer(bool newHidden)
        {
            UniquePickup generated = PickupDropTable.Pickup(dropTable, rng);
            SetPickup(generated, newHidden);
        }

        public void SetPickup(UniquePickup newPickup, bool newHidden) => (pickup, hidden) = (newPickup, newHidden);
    }

    /// <summary>Builds its terminals on start; all but the first hide their pickup.</summary>
    public partial class MultiShopController : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public int terminalCount = 3;
        public bool hideDisplayContent = true;
        Xoroshiro128Plus rng;
        void Awake() => rng = new Xoroshiro128Plus((ulong)GetHashCode());
        void Start() { if (NetworkServer.active) CallTable.Call(typeof(MultiShopController), "CreateTerminals", this); }

        void CreateTerminals()
        {
            for (int i = 0; i < terminalCount; i++)
            {
                var terminal = new GameObject("ShopTerminal", typeof(ShopTerminalBehavior));
                terminal.transform.position = transform.position;
                terminal.GetComponent<ShopTerminalBehavior>().SetPickup(new UniquePickup(PickupDropTable.Drop(dropTable, rng)), hideDisplayContent && i > 0);
            }
        }
    }

    public partial class ChestBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public UniquePickup currentPickup = UniquePickup.none;
        Xoroshiro128Plus rng;
        void Awake() => rng = new Xoroshiro128Plus((ulong)GetHashCode());
        public void RollItem() => CallTable.Call(typeof(ChestBehavior), "PickFromList", this, dropTable ? dropTable.candidates.ToList() : null);
        void PickFromList(List<PickupIndex> dropList) => currentPickup = dropList?.Count > 0 ? new UniquePickup(rng.NextElementUniform(dropList)) : UniquePickup.none;
    }

    /// <summary>The scavenger's backpack: each roll adds one reward.</summary>
    public partial class ScavBackpackBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public List<UniquePickup> rewards = new List<UniquePickup>();
        Xoroshiro128Plus rng;
        void Awake() => rng = new Xoroshiro128Plus((ulong)GetHashCode());
        public void RollItem() => CallTable.Call(typeof(ScavBackpackBehavior), "PickFromList", this, dropTable ? dropTable.candidates.ToList() : null);
        void PickFromList(List<PickupIndex> dropList) { if (dropList?.Count > 0) rewards.Add(new UniquePickup(rng.NextElementUniform(dropList))); }
    }

    /// <summary>Each stack either fails or pays a reward, up to the purchase limit.</summary>
    public partial class ShrineChanceBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;
        public float failureChance = 0.45f;
        public int maxPurchaseCount = 2, successfulPurchaseCount;
        Xoroshiro128Plus rng;
        void Awake() => rng = new Xoroshiro128Plus((ulong)GetHashCode());

        public void AddShrineStack(Interactor activator)
        {
            if (!NetworkServer.active || successfulPurchaseCount >= maxPurchaseCount || rng.nextNormalizedFloat < failureChance) return;
            GenericPickupController.CreatePickup(new UniquePickup(PickupDropTable.Drop(dropTable, rng)), transform.position);
            successfulPurchaseCount++;
        }
    }

    /// <summary>A placement is good over world ground within reach below.</summary>
    public partial class SpawnAltarPlacementHandler : MonoBehaviour
    {
        public struct PlacementInfo { public bool ok; public Vector3 position; }

        public GameObject owner;
        public float maxDrop = 10f;
        public PlacementInfo placementInfo;
        public static SpawnAltarPlacementHandler FindSpawnAltarPlacementHandler(GameObject owner) => FindObjectsOfType<SpawnAltarPlacementHandler>().FirstOrDefault(h => h.owner == owner);
        void Update() => placementInfo = new PlacementInfo { ok = Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, maxDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore), position = hit.point };
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = list.AsReadOnly();
        public bool isConnected { get; set; } = true;
        public CharacterMaster master { get; private set; }

        void Awake() { master = GetComponent<CharacterMaster>(); list.Add(this); }
        void OnDestroy() => list.Remove(this);
    }

    /// <summary>Starts the stage for every master on the server.</summary>
    public partial class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        void Start()
        {
            instance = this;
            if (NetworkServer.active)
                foreach (CharacterMaster master in FindObjectsOfType<CharacterMaster>()) CallTable.Call(typeof(CharacterMaster), "OnServerStageBegin", master, this);
        }
    }

    public partial class Interactor : MonoBehaviour { }

    public partial class DeathRewards : MonoBehaviour { }
}

namespace RoR2.Orbs
{
    /// <summary>An item orb that drops its pickup where it arrives.</summary>
    public partial class ItemTransferOrbDroppable : Orb
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public override void OnArrival() => GenericPickupController.CreatePickup(new UniquePickup(pickupIndex), target ? target.transform.position : origin);
    }
}

namespace RoR2.Projectile
{
    /// <summary>A projectile carrying an item, which it drops where it ends.</summary>
    public partial class ProjectileTransferItem : MonoBehaviour
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        void OnDestroy() => CallTable.Call(typeof(ProjectileTransferItem), "DropItem", this);
        void DropItem() { if (NetworkServer.active && pickupIndex.isValid) GenericPickupController.CreatePickup(new UniquePickup(pickupIndex), transform.position); }
    }
}

namespace EntityStates.ScavMonster
{
    using RoR2;

    /// <summary>The scavenger rummages in its bag and picks the item it will hold up.</summary>
    public class FindItem : EntityState
    {
        public static PickupDropTable dropTable;
        static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)Environment.TickCount);
        PickupIndex dropPickup = PickupIndex.none;
        public PickupIndex chosenPickup => dropPickup;
        public override void OnEnter() { if (NetworkServer.active) dropPickup = PickupDropTable.Drop(dropTable, rng); }
    }
}

namespace EntityStates.HallowedCauldron
{
    using RoR2;

    public class DrainingItems : EntityState
    {
        public static PickupDropTable dropTable;
        static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)Environment.TickCount);
        public UniquePickup potential = UniquePickup.none;
        public override void OnEnter() { if (NetworkServer.active) CallTable.Call(typeof(DrainingItems), "CreatePotentialServer", this); }

        void CreatePotentialServer() => potential = PickupDropTable.Pickup(dropTable, rng);
    }

    public class GrantHexes : EntityState
    {
        public static PickupDropTable hexDropTable;
        public static int hexCount = 1;
        static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)Environment.TickCount);
        public override void OnEnter() { for (int i = 0; NetworkServer.active && i < hexCount; i++) CallTable.Call(typeof(GrantHexes), "SpawnHex", this); }

        void SpawnHex()
        {
            UniquePickup hex = PickupDropTable.Pickup(hexDropTable, rng);
            if (hex.pickupIndex.isValid) GenericPickupController.CreatePickup(hex, outer.transform.position);
        }
    }
}
