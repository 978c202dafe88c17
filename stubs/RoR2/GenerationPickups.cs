// Stand-in for RoR2 (the game): pickups, drop tables, the generators of module 18 and their HookGen On.* events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override bool Equals(object obj) => obj is PickupIndex p && p == this;
        public override int GetHashCode() => value;
    }

    public struct UniquePickup
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public PickupIndex pickupIndex;
        public bool ignoreArtifactBasedPickupReplacements;
        public UniquePickup(PickupIndex pickupIndex) => this.pickupIndex = pickupIndex;
        public UniquePickup WithPickupIndex(PickupIndex newIndex) { UniquePickup copy = this; copy.pickupIndex = newIndex; return copy; }
    }

    /// <summary>Items come first, then equipment, in their catalogs' order.</summary>
    public static partial class PickupCatalog
    {
        public static int pickupCount => ItemCatalog.itemCount + EquipmentCatalog.equipmentCount;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < ItemCatalog.itemCount ? new PickupIndex((int)itemIndex) : PickupIndex.none;
    }

    /// <summary>Draws uniformly from its candidate pickups.</summary>
    public partial class PickupDropTable : ScriptableObject
    {
        public PickupIndex[] candidates = new PickupIndex[0];
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => new UniquePickup(GenerateDrop(rng));
        /// <summary>
        /// With no candidates this gives PickupIndex.none. Draws are uniform here, not weighted by
        /// tier as in the game's tables.
        /// </summary>
        public PickupIndex GenerateDrop(Xoroshiro128Plus rng) => candidates.Length > 0 ? rng.NextElementUniform(candidates) : PickupIndex.none;
        public PickupIndex[] GenerateUniqueDrops(int maxDrops, Xoroshiro128Plus rng) => candidates.Distinct().OrderBy(_ => rng.nextUlong).Take(maxDrops).ToArray();
        /// <summary>
        /// Empty body, so dest is left unchanged, whereas the game's table adds up to desiredCount
        /// pickups to it.
        /// </summary>
        public void GenerateDistinctPickups(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng, bool allowLoop = true) { }
    }

    public static partial class PickupTransmutationManager
    {
        static readonly List<PickupIndex[]> groups = new List<PickupIndex[]>();
        public static PickupIndex[] GetAvailableGroupFromPickupIndex(PickupIndex pickupIndex) => groups.FirstOrDefault(g => g.Contains(pickupIndex));
    }

    public partial class GenericPickupController : MonoBehaviour
    {
        public UniquePickup pickup = UniquePickup.none;
        public bool Recycled;
    }

    public partial class PickupPickerController : MonoBehaviour
    {
        public struct Option { public UniquePickup pickup; }
        public static Option[] GetOptionsFromPickupState(UniquePickup pickup) => new[] { new Option { pickup = pickup } };
    }

    public partial class ShopTerminalBehavior : MonoBehaviour { public void GenerateNewPickupServer(bool newHidden) { } }

    public partial class MultiShopController : MonoBehaviour { void CreateTerminals() { } }

    public partial class ChestBehavior : MonoBehaviour { void PickFromList(List<PickupIndex> dropList) { } }

    public partial class ScavBackpackBehavior : MonoBehaviour { void PickFromList(List<PickupIndex> dropList) { } }

    public partial class ShrineChanceBehavior : MonoBehaviour { public void AddShrineStack(Interactor activator) { } }

    public partial class BossGroup { public void DropRewards() { } }

    public partial class SpawnAltarPlacementHandler : MonoBehaviour
    {
        public struct PlacementInfo { public bool ok; }

        public GameObject owner;
        public PlacementInfo placementInfo;
        public static SpawnAltarPlacementHandler FindSpawnAltarPlacementHandler(GameObject owner) => FindObjectsOfType<SpawnAltarPlacementHandler>().FirstOrDefault(h => h.owner == owner);
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        public static List<PlayerCharacterMasterController> instances { get; } = new List<PlayerCharacterMasterController>();
        /// <summary>
        /// Fixed at true in this stub, where the game reports whether the player is still
        /// connected.
        /// </summary>
        public bool isConnected { get; } = true;
        public CharacterMaster master { get; private set; }

        void Awake() { master = GetComponent<CharacterMaster>(); instances.Add(this); }
        void OnDestroy() => instances.Remove(this);
    }

    public partial class Stage : MonoBehaviour { }

    public partial class Interactor : MonoBehaviour { }

    public partial class DeathRewards : MonoBehaviour { }
}

namespace RoR2.Orbs
{
    public partial class ItemTransferOrbDroppable : Orb { public override void OnArrival() { } }
}

namespace RoR2.Projectile
{
    public partial class ProjectileTransferItem : MonoBehaviour { void DropItem() { } }
}

namespace EntityStates.ScavMonster
{
    public class FindItem : EntityState { public override void OnEnter() { } }
}

namespace EntityStates.HallowedCauldron
{
    public class DrainingItems : EntityState { void CreatePotentialServer() { } }

    public class GrantHexes : EntityState { void SpawnHex() { } }
}

namespace On.RoR2
{
    using static HookGen;
    using G = global::RoR2;

    public static partial class Run
    {
        public delegate void orig_ServerGiveRebirthItems(G.Run self);
        public delegate void hook_ServerGiveRebirthItems(orig_ServerGiveRebirthItems orig, G.Run self);
        public static event hook_ServerGiveRebirthItems ServerGiveRebirthItems { add => Add<G.Run>(value); remove => Remove<G.Run>(value); }
    }

    public static partial class CharacterMaster
    {
        public delegate void orig_OnServerStageBegin(G.CharacterMaster self, G.Stage stage);
        public delegate void hook_OnServerStageBegin(orig_OnServerStageBegin orig, G.CharacterMaster self, G.Stage stage);
        public static event hook_OnServerStageBegin OnServerStageBegin { add => Add<G.CharacterMaster>(value); remove => Remove<G.CharacterMaster>(value); }

        public delegate void orig_TrySaleStar(G.CharacterMaster self);
        public delegate void hook_TrySaleStar(orig_TrySaleStar orig, G.CharacterMaster self);
        public static event hook_TrySaleStar TrySaleStar { add => Add<G.CharacterMaster>(value); remove => Remove<G.CharacterMaster>(value); }
    }

    public static partial class PickupPickerController
    {
        public delegate G.PickupPickerController.Option[] orig_GetOptionsFromPickupState(G.UniquePickup pickup);
        public delegate G.PickupPickerController.Option[] hook_GetOptionsFromPickupState(orig_GetOptionsFromPickupState orig, G.UniquePickup pickup);
        public static event hook_GetOptionsFromPickupState GetOptionsFromPickupState { add => Add<G.PickupPickerController>(value); remove => Remove<G.PickupPickerController>(value); }
    }
}

namespace On.EntityStates.HallowedCauldron
{
    using static HookGen;
    using G = global::EntityStates.HallowedCauldron;

    public static partial class DrainingItems
    {
        public delegate void orig_CreatePotentialServer(G.DrainingItems self);
        public delegate void hook_CreatePotentialServer(orig_CreatePotentialServer orig, G.DrainingItems self);
        public static event hook_CreatePotentialServer CreatePotentialServer { add => Add<G.DrainingItems>(value); remove => Remove<G.DrainingItems>(value); }
    }

    public static partial class GrantHexes
    {
        public delegate void orig_SpawnHex(G.GrantHexes self);
        public delegate void hook_SpawnHex(orig_SpawnHex orig, G.GrantHexes self);
        public static event hook_SpawnHex SpawnHex { add => Add<G.GrantHexes>(value); remove => Remove<G.GrantHexes>(value); }
    }
}
