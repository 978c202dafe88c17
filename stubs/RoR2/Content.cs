// Stand-in for RoR2 (the game): item, buff and sound definitions, their catalogs, the content packs, R2API's ContentAddition and the start-up that builds them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum NetworkSoundEventIndex { Invalid = -1 }

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken;

        internal static ItemDef Make(string name)
        {
            ItemDef def = CreateInstance<ItemDef>();
            def.name = name;
            string token = "ITEM_" + name.ToUpperInvariant();
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            def.descriptionToken = token + "_DESC";
            return def;
        }
    }

    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public bool canStack, isDebuff, isHidden, isElite;
        public Color32 buffColor = new Color32(255, 255, 255, 255);
        public UnityEngine.Object iconSprite;
        public EliteDef eliteDef;

        internal static BuffDef Make(string name, bool canStack = false, bool isDebuff = false, bool isElite = false)
        {
            BuffDef def = CreateInstance<BuffDef>();
            def.name = name;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            def.isElite = isElite;
            def.iconSprite = CreateInstance<ScriptableObject>();
            def.iconSprite.name = "tex" + name;
            return def;
        }
    }

    /// <summary>An elite kind: its buff, and the aspect equipment (the equipment def named like the buff).</summary>
    public partial class EliteDef : ScriptableObject
    {
        public BuffDef eliteBuffDef;
        public EquipmentDef eliteEquipmentDef;

        internal static EliteDef Make(string name, BuffDef buff)
        {
            EliteDef def = CreateInstance<EliteDef>();
            def.name = name;
            def.eliteBuffDef = buff;
            buff.eliteDef = def;
            return def;
        }
    }

    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index { get; set; } = NetworkSoundEventIndex.Invalid;
    }

    public static partial class ItemCatalog
    {
        public static ItemDef[] itemDefs = new ItemDef[0];
        public static int itemCount => itemDefs.Length;
        public static IEnumerable<ItemDef> allItemDefs => itemDefs;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
    }

    public static partial class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string name) => Array.Find(buffDefs, d => d.name == name)?.buffIndex ?? BuffIndex.None;
    }

    public static partial class NetworkSoundEventCatalog
    {
        public static NetworkSoundEventDef[] defs = new NetworkSoundEventDef[0];
        public static NetworkSoundEventIndex FindNetworkSoundEventIndex(string eventName) => Array.Find(defs, d => d.eventName == eventName)?.index ?? NetworkSoundEventIndex.Invalid;
        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index].eventName : null;
    }

    public enum BodyIndex { None = -1 }

    public static partial class BodyCatalog
    {
        static readonly List<string> names = new List<string>();
        public static string GetBodyName(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < names.Count ? names[(int)bodyIndex] : null;
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)names.IndexOf(bodyName);

        /// <summary>Stand-in only: gives a body name its index (the real catalog reads the body prefabs).</summary>
        public static BodyIndex Register(string bodyName)
        {
            if (!names.Contains(bodyName)) names.Add(bodyName);
            return FindBodyIndex(bodyName);
        }
    }

    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef ShieldOnly = ItemDef.Make("ShieldOnly"), WarCryOnMultiKill = ItemDef.Make("WarCryOnMultiKill"), Seed = ItemDef.Make("Seed"),
                IceRing = ItemDef.Make("IceRing"), FireRing = ItemDef.Make("FireRing"), HeadHunter = ItemDef.Make("HeadHunter"), Behemoth = ItemDef.Make("Behemoth"),
                BarrierOnOverHeal = ItemDef.Make("BarrierOnOverHeal"), AutoCastEquipment = ItemDef.Make("AutoCastEquipment");
        }

        public static partial class Buffs
        {
            public static BuffDef WarCryBuff = BuffDef.Make("WarCryBuff"), Slow80 = BuffDef.Make("Slow80", isDebuff: true),
                ElementalRingsCooldown = BuffDef.Make("ElementalRingsCooldown", canStack: true), ArmorBoost = BuffDef.Make("ArmorBoost"),
                OnFire = BuffDef.Make("OnFire", true, true),
                AffixRed = BuffDef.Make("AffixRed", isElite: true), AffixBlue = BuffDef.Make("AffixBlue", isElite: true);
        }

        public static partial class Elites
        {
            public static EliteDef Fire = EliteDef.Make("EliteFire", Buffs.AffixRed), Lightning = EliteDef.Make("EliteLightning", Buffs.AffixBlue);
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Items
        {
            public static ItemDef ImmuneToDebuff = ItemDef.Make("ImmuneToDebuff"), MoveSpeedOnKill = ItemDef.Make("MoveSpeedOnKill"), BearVoid = ItemDef.Make("BearVoid"),
                CritDamage = ItemDef.Make("CritDamage"), HalfAttackSpeedHalfCooldowns = ItemDef.Make("HalfAttackSpeedHalfCooldowns"), ElementalRingVoid = ItemDef.Make("ElementalRingVoid"),
                CritGlassesVoid = ItemDef.Make("CritGlassesVoid"), ChainLightningVoid = ItemDef.Make("ChainLightningVoid"),
                ConvertCritChanceToCritDamage = ItemDef.Make("ConvertCritChanceToCritDamage");
        }

        public static partial class Buffs
        {
            public static BuffDef KillMoveSpeed = BuffDef.Make("KillMoveSpeed", canStack: true), ImmuneToDebuffReady = BuffDef.Make("ImmuneToDebuffReady", canStack: true),
                ImmuneToDebuffCooldown = BuffDef.Make("ImmuneToDebuffCooldown", canStack: true), BearVoidReady = BuffDef.Make("BearVoidReady"),
                BearVoidCooldown = BuffDef.Make("BearVoidCooldown"), ElementalRingVoidCooldown = BuffDef.Make("ElementalRingVoidCooldown", canStack: true);
        }
    }

    public static partial class DLC2Content
    {
        public static partial class Items
        {
            public static ItemDef LowerPricedChests = ItemDef.Make("LowerPricedChests"), LowerPricedChestsConsumed = ItemDef.Make("LowerPricedChestsConsumed"),
                BoostAllStats = ItemDef.Make("BoostAllStats");
        }

        public static partial class Buffs
        {
            public static BuffDef BoostAllStatsBuff = BuffDef.Make("BoostAllStatsBuff", canStack: true);
        }
    }

    public static partial class DLC3Content
    {
        public static partial class Items
        {
            public static ItemDef SharedSuffering = ItemDef.Make("SharedSuffering"), ShieldBooster = ItemDef.Make("ShieldBooster"), JumpDamageStrike = ItemDef.Make("JumpDamageStrike");
        }

        public static partial class Buffs
        {
            public static BuffDef SharedSuffering = BuffDef.Make("SharedSuffering", isDebuff: true), JumpDamageStrikeCharge = BuffDef.Make("JumpDamageStrikeCharge", canStack: true);
        }
    }

    public static partial class LegacyResourcesAPI
    {
        internal static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// Only paths put in through RoR2Application.Register are found here, and any other path
        /// gives null, while the game's LegacyResourcesAPI loads assets from the game's own
        /// resources.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => assets.TryGetValue(path, out UnityEngine.Object asset) ? asset as T : null;
    }

    public static partial class RoR2Application
    {
        public static event Action onLoad;
        public static bool loaded { get; private set; }

        /// <summary>
        /// Stand-in only: the game's start-up, called by the host. Builds the catalogs (every
        /// definition declared in the content classes plus ContentAddition's gets its index),
        /// registers the prefabs and addressables, then raises onLoad.
        /// </summary>
        public static void Load()
        {
            ItemCatalog.itemDefs = Declared<ItemDef>().OrderBy(d => d.name, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < ItemCatalog.itemDefs.Length; i++) ItemCatalog.itemDefs[i].itemIndex = (ItemIndex)i;
            BuffCatalog.buffDefs = Declared<BuffDef>().Concat(R2API.ContentAddition.buffDefs).OrderBy(d => d.name, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < BuffCatalog.buffDefs.Length; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            NetworkSoundEventCatalog.defs = Declared<NetworkSoundEventDef>().Concat(R2API.ContentAddition.networkSoundEventDefs).OrderBy(d => d.name, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < NetworkSoundEventCatalog.defs.Length; i++) NetworkSoundEventCatalog.defs[i].index = (NetworkSoundEventIndex)i;
            if (!loaded) CreatePrefabs();
            LoadGeneration();
            foreach (EliteDef elite in Declared<EliteDef>())
                if (!elite.eliteEquipmentDef) elite.eliteEquipmentDef = Declared<EquipmentDef>().FirstOrDefault(e => e.name == elite.eliteBuffDef.name);
            loaded = true;
            onLoad?.Invoke();
        }

        /// <summary>
        /// Stand-in only: a fresh game start for the next plug-in in the same process: forgets
        /// ContentAddition's definitions, the onLoad listeners, the network mod list and the
        /// recorded sounds (catalogs and prefabs stay until the next Load).
        /// </summary>
        public static void Reset()
        {
            R2API.ContentAddition.buffDefs.Clear();
            R2API.ContentAddition.networkSoundEventDefs.Clear();
            onLoad = null;
            NetworkModCompatibilityHelper.networkModList = new string[0];
            Util.playedSounds.Clear();
            EffectManager.soundEffects.Clear();
        }

        /// <summary>The other parts of the stand-in game (equipment, pickups) build their catalogs here.</summary>
        static partial void LoadGeneration();

        internal static IEnumerable<T> Declared<T>() where T : UnityEngine.Object =>
            typeof(RoR2Application).Assembly.GetTypes().Where(t => t.Namespace == "RoR2" && t.IsNested && t.DeclaringType.Name.EndsWith("Content"))
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static)).Where(f => f.FieldType == typeof(T))
                .Select(f => (T)f.GetValue(null)).Where(d => d).Distinct();

        internal static void Register(string path, GameObject prefab) => LegacyResourcesAPI.assets[path] = prefab;
        internal static void RegisterAddressable(string key, GameObject prefab) => Addressables.Register(key, prefab);
    }
}

namespace R2API
{
    using RoR2;

    public static partial class ContentAddition
    {
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        /// <summary>False for a null definition or a name the game or an earlier addition already uses.</summary>
        public static bool AddBuffDef(BuffDef buffDef) => Add(buffDef, buffDefs);

        public static bool AddNetworkSoundEventDef(NetworkSoundEventDef networkSoundEventDef) => Add(networkSoundEventDef, networkSoundEventDefs);

        static bool Add<T>(T def, List<T> added) where T : UnityEngine.Object
        {
            if (!def || string.IsNullOrEmpty(def.name) || RoR2Application.Declared<T>().Concat(added).Any(d => d.name == def.name)) return false;
            added.Add(def);
            return true;
        }
    }
}
