// Stand-in for RoR2 (the game): characters (body, master, inventory, health, hurt box) and their buffs.
using System;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal, onBodyDestroyGlobal;
        public event Action<CharacterBody> onRecalculateStats;

        public BodyIndex bodyIndex = BodyIndex.None;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public CharacterMaster master;
        public HealthComponent healthComponent { get; private set; }
        public HurtBox mainHurtBox { get; private set; }
        public bool isBoss { get; set; }

        public float baseMaxHealth = 100f, baseMaxShield, baseRegen = 1f, baseDamage = 12f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor,
            baseMoveSpeed = 7f, baseAcceleration = 80f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float maxBarrier { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public Vector3 corePosition => transform.position;

        public int multiKillCount { get; private set; }
        float multiKillTimer;
        public float outOfDangerStopwatch;
        bool outOfDangerValue;

        public List<TimedBuff> timedBuffs = new List<TimedBuff>();
        int[] buffs = new int[0];
        Inventory inventoryValue;

        public partial class TimedBuff { public BuffIndex buffIndex; public float timer; }

        public Inventory inventory
        {
            get => inventoryValue;
            set
            {
                if (inventoryValue) inventoryValue.onInventoryChanged -= OnInventoryChanged;
                inventoryValue = value;
                if (inventoryValue) inventoryValue.onInventoryChanged += OnInventoryChanged;
                OnInventoryChanged();
            }
        }

        public bool outOfDanger
        {
            get => outOfDangerValue;
            private set
            {
                if (outOfDangerValue == value) return;
                outOfDangerValue = value;
                CallTable.Call(typeof(CharacterBody), "OnOutOfDangerChanged", this);
            }
        }

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            if (!healthComponent) healthComponent = gameObject.AddComponent<HealthComponent>();
            healthComponent.body = this;
            mainHurtBox = GetComponent<HurtBox>();
            if (!mainHurtBox) mainHurtBox = gameObject.AddComponent<HurtBox>();
            mainHurtBox.healthComponent = healthComponent;
            InstanceTracker.Add(this);
            MarkAllStatsDirty();
            healthComponent.Networkhealth = healthComponent.fullHealth;
            healthComponent.Networkshield = healthComponent.fullShield;
        }

        void OnDestroy()
        {
            InstanceTracker.Remove(this);
            if (inventoryValue) inventoryValue.onInventoryChanged -= OnInventoryChanged;
            onBodyDestroyGlobal?.Invoke(this);
        }

        /// <summary>The server tick: danger timer, kill window, timed buffs and item buffs.</summary>
        void FixedUpdate()
        {
            float deltaTime = Time.fixedDeltaTime;
            outOfDangerStopwatch += deltaTime;
            outOfDanger = outOfDangerStopwatch >= 7f;
            if (multiKillTimer > 0f)
            {
                multiKillTimer -= deltaTime;
                if (multiKillTimer <= 0f) multiKillCount = 0;
            }
            if (!NetworkServer.active) return;
            CallTable.Call(typeof(CharacterBody), "UpdateBuffs", this, deltaTime);
            UpdateItemBuffs();
        }

        /// <summary>Recomputes the stats at once (through the call table, so stat hooks apply).</summary>
        public void MarkAllStatsDirty() => CallTable.Call(typeof(CharacterBody), "RecalculateStats", this);

        void OnInventoryChanged()
        {
            MarkAllStatsDirty();
            UpdateItemBuffs();
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        /// <summary>Item-owned buffs: Safer Spaces' ready state and Raincoat's charges.</summary>
        void UpdateItemBuffs()
        {
            Inventory inv = inventory;
            int bearVoid = inv ? inv.GetItemCountEffective(DLC1Content.Items.BearVoid) : 0;
            if (bearVoid > 0 && !HasBuff(DLC1Content.Buffs.BearVoidReady) && !HasBuff(DLC1Content.Buffs.BearVoidCooldown)) AddBuff(DLC1Content.Buffs.BearVoidReady.buffIndex);
            if (bearVoid <= 0 && HasBuff(DLC1Content.Buffs.BearVoidReady)) RemoveBuff(DLC1Content.Buffs.BearVoidReady.buffIndex);
            int raincoat = inv ? inv.GetItemCountEffective(DLC1Content.Items.ImmuneToDebuff) : 0;
            int charges = GetBuffCount(DLC1Content.Buffs.ImmuneToDebuffReady);
            for (int i = charges + GetBuffCount(DLC1Content.Buffs.ImmuneToDebuffCooldown); i < raincoat; i++) AddBuff(DLC1Content.Buffs.ImmuneToDebuffReady.buffIndex);
            for (int i = raincoat; i < charges; i++) RemoveBuff(DLC1Content.Buffs.ImmuneToDebuffReady.buffIndex);
        }

        public BuffIndex[] activeBuffsList
        {
            get
            {
                List<BuffIndex> active = new List<BuffIndex>();
                for (int i = 0; i < buffs.Length; i++) if (buffs[i] > 0) active.Add((BuffIndex)i);
                return active.ToArray();
            }
        }

        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        public bool HasBuff(BuffIndex buffIndex) => GetBuffCount(buffIndex) > 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        /// <summary>
        /// Unlike the game, this stub has no server check; the game's AddBuff logs a warning and
        /// returns without changing anything when NetworkServer is not active.
        /// </summary>
        public void AddBuff(BuffIndex buffIndex)
        {
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (!def || !def.canStack && HasBuff(buffIndex)) return;
            if (buffs.Length < BuffCatalog.buffCount) Array.Resize(ref buffs, BuffCatalog.buffCount);
            buffs[(int)buffIndex]++;
            // Each buff change recomputes the stats right away, unlike the game, where
            // MarkAllStatsDirty only flags the stats and RecalculateStats runs on the body's next
            // FixedUpdate.
            MarkAllStatsDirty();
        }

        public void AddBuff(BuffDef buffDef) => AddBuff(buffDef ? buffDef.buffIndex : BuffIndex.None);

        public void RemoveBuff(BuffIndex buffIndex)
        {
            if (!HasBuff(buffIndex)) return;
            buffs[(int)buffIndex]--;
            MarkAllStatsDirty();
        }

        public void RemoveBuff(BuffDef buffDef) => RemoveBuff(buffDef ? buffDef.buffIndex : BuffIndex.None);

        /// <summary>
        /// A debuff that Raincoat prevents is not applied. A non-stacking buff already on a timer
        /// keeps one entry with the longer time; a stacking buff gets one entry per stack.
        /// </summary>
        public void AddTimedBuff(BuffIndex buffIndex, float duration)
        {
            BuffDef def = BuffCatalog.GetBuffDef(buffIndex);
            if (!def) return;
            if (def.isDebuff && (bool)CallTable.Call(typeof(RoR2.Items.ImmuneToDebuffBehavior), "TryApplyOverride", null, this)) return;
            if (!def.canStack)
            {
                TimedBuff existing = timedBuffs.Find(b => b.buffIndex == buffIndex);
                if (existing != null)
                {
                    existing.timer = Math.Max(existing.timer, duration);
                    return;
                }
                if (HasBuff(buffIndex)) return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffIndex, timer = duration });
            AddBuff(buffIndex);
        }

        public void AddTimedBuff(BuffDef buffDef, float duration) => AddTimedBuff(buffDef ? buffDef.buffIndex : BuffIndex.None, duration);

        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].buffIndex == buffIndex)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buffIndex);
                }
        }

        public void ClearTimedBuffs(BuffDef buffDef) => ClearTimedBuffs(buffDef ? buffDef.buffIndex : BuffIndex.None);
    }

    public partial class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyInstanceObject;
        public Inventory inventory { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }

        void Awake()
        {
            inventory = GetComponent<Inventory>();
            if (!inventory) inventory = gameObject.AddComponent<Inventory>();
            minionOwnership = GetComponent<MinionOwnership>();
            if (!minionOwnership) minionOwnership = gameObject.AddComponent<MinionOwnership>();
        }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        /// <summary>
        /// Stand-in only: a master with its inventory and a live body (full health, registered
        /// body name) at `position`.
        /// </summary>
        public static CharacterBody Spawn(string bodyName, Vector3 position, TeamIndex teamIndex = TeamIndex.Monster)
        {
            CharacterMaster master = new GameObject(bodyName.Replace("Body", "") + "Master").AddComponent<CharacterMaster>();
            GameObject bodyObject = new GameObject(bodyName);
            bodyObject.transform.position = position;
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.bodyIndex = BodyCatalog.Register(bodyName);
            body.teamIndex = teamIndex;
            body.master = master;
            master.bodyInstanceObject = bodyObject;
            body.inventory = master.inventory;
            body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
            body.healthComponent.Networkshield = body.healthComponent.fullShield;
            return body;
        }
    }

    public partial class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    public partial class Inventory : MonoBehaviour
    {
        public event Action onInventoryChanged;
        int[] itemStacks = new int[0];

        public int GetItemCountPermanent(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemStacks.Length ? itemStacks[(int)itemIndex] : 0;

        /// <summary>The count that acts in game; the stand-in keeps no temporary stacks, so it is the permanent count.</summary>
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex);

        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;

        /// <summary>
        /// Unlike the game, this stub has no server check; the game's GiveItem logs a warning and
        /// gives nothing when NetworkServer is not active.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex < 0 || (int)itemIndex >= ItemCatalog.itemCount || count <= 0) return;
            if (itemStacks.Length < ItemCatalog.itemCount) Array.Resize(ref itemStacks, ItemCatalog.itemCount);
            itemStacks[(int)itemIndex] += count;
            HandleInventoryChanged();
        }

        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItem(itemDef ? itemDef.itemIndex : ItemIndex.None, count);

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            int held = GetItemCountPermanent(itemIndex);
            if (held <= 0 || count <= 0) return;
            itemStacks[(int)itemIndex] = Math.Max(0, held - count);
            HandleInventoryChanged();
        }

        public void RemoveItem(ItemDef itemDef, int count = 1) => RemoveItem(itemDef ? itemDef.itemIndex : ItemIndex.None, count);

        /// <summary>Tells the owner's body (and everyone listening) that the inventory changed.</summary>
        public void HandleInventoryChanged() => onInventoryChanged?.Invoke();
    }

    public partial class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health, shield, barrier;
        public bool isShieldRegenForced;

        /// <summary>
        /// These setters only write the field, while the game's Network setters also mark the value
        /// to be synced to clients.
        /// </summary>
        public float Networkhealth { set => health = value; }
        public float Networkshield { set => shield = value; }
        public float Networkbarrier { set => barrier = value; }
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => body ? body.maxBarrier : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? (health + shield) / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (NetworkServer.active) CallTable.Call(typeof(HealthComponent), "ServerFixedUpdate", this, Time.fixedDeltaTime);
        }

        public void TakeDamage(DamageInfo damageInfo) => CallTable.Call(typeof(HealthComponent), "TakeDamageProcess", this, damageInfo);

        /// <summary>Heals up to full health; with nonRegen, Aegis turns half the overheal per stack into barrier.</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            // Unlike the game, this stub has no server check; the game's Heal returns 0 on a
            // client without healing.
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            float overheal = health + amount - fullHealth;
            int aegis = body && body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.BarrierOnOverHeal) : 0;
            Networkhealth = Math.Min(health + amount, fullHealth);
            if (nonRegen && overheal > 0f && aegis > 0) AddBarrier(overheal * 0.5f * aegis);
            return health - before;
        }

        public void AddBarrier(float value)
        {
            if (!alive) return;
            Networkbarrier = Math.Max(0f, Math.Min(barrier + value, fullBarrier));
        }
    }

    public partial class HurtBox : MonoBehaviour { public HealthComponent healthComponent; }
}
