/*
 * Patches Risk of Rain 2 through IL hooks for 21 numbered item modules, each switched on by its
 * own setting and tracked by a flag in the shared ready array. Install runs one module's setup and
 * remembers how many hooks existed before it. If setup fails, it disposes every hook added since,
 * clears the flag and logs the failure. AddIL wraps each patch so that an IL failure, at install
 * or on any later re-application, also clears the flag. Runtime callbacks, the language override
 * and the optional LookingGlass stat rows all read the flags on every call, and the flags are
 * folded into a network compatibility key. Awake registers content and defers the rest to
 * RoR2Application.onLoad, and OnDestroy undoes the hooks, the tornado prefab scaling and the key.
 */
using BepInEx;
using BepInEx.Bootstrap;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace ZalsaTro
{
    /// <summary>
    /// The R2API content-management dependency is required because ContentAddition registers the
    /// buff and sound definitions in Awake; LookingGlass is optional and is looked up at runtime
    /// through the Chainloader.
    /// </summary>
    [BepInPlugin(Guid, "ZalsaTro", Version)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the first segment of the network
        /// compatibility key.
        /// </summary>
        public const string Guid = "com.valteto.ror2.items";
        public const string Version = "1.0.0";
        public const string Author = "Valteto";

        /// <summary>
        /// Lets Method and AddIL find private, public, static and instance methods alike; AddIL
        /// takes explicit parameter types for targets that need a specific overload.
        /// </summary>
        private const BindingFlags AllMembers = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Created and registered in Awake, but only usable by module 11 when raincoatRegistered is
        /// true; its icon is assigned later in InstallDefensiveModules, which runs from onLoad.
        /// </summary>
        private BuffDef raincoatSpeed;
        private bool raincoatRegistered;
        /// <summary>
        /// The two sound definitions are registered together, and module 10 is installed only when
        /// shieldSoundsRegistered confirms both were accepted.
        /// </summary>
        private NetworkSoundEventDef shieldRechargeSound;
        private NetworkSoundEventDef shieldBoosterSound;
        private bool shieldSoundsRegistered;
        /// <summary>
        /// Stays null unless module 17 reaches its setup; Update ticks it only while ready[17] is
        /// true.
        /// </summary>
        private GoldGatApproval goldApproval;
        private LookingGlassRegistry lookingGlass;
        private Settings settings;
        /// <summary>
        /// Null until the first RefreshNetworkKey at the end of Initialize; failure handlers check
        /// it so they republish only a key that has already been published.
        /// </summary>
        private string networkKey;
        /// <summary>
        /// Prefab references and original scales captured by PrepareTornado so that RestoreTornado
        /// can put the shared prefabs back exactly.
        /// </summary>
        private GameObject tornado;
        private GameObject ghostPrefab;
        private Transform hitbox;
        private Vector3 oldHitboxScale;
        private Vector3 oldGhostScale;
        /// <summary>
        /// Guards Initialize against running twice if onLoad fires more than once.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Set once the language hook is attached, so OnDestroy only unsubscribes a handler it
        /// actually added.
        /// </summary>
        private bool languageHook;

        /// <summary>
        /// Marks BlastAttack instances that came through the Behemoth hook without keeping them
        /// alive; the stored object is only a presence marker looked up in HandleHits.
        /// </summary>
        private readonly ConditionalWeakTable<BlastAttack, object> behemothBlasts = new ConditionalWeakTable<BlastAttack, object>();
        /// <summary>
        /// Every disposable in install order. Install and InitializeLookingGlass roll back by
        /// disposing entries past a saved count, and OnDestroy disposes all of them in reverse.
        /// </summary>
        private readonly List<IDisposable> hooks = new List<IDisposable>();
        /// <summary>
        /// One flag per module id 0 to 20. A flag is true only while that module's hooks are
        /// considered valid, and callbacks read it on every call, so a module can switch itself off
        /// after startup.
        /// </summary>
        private readonly bool[] ready = new bool[21];

        /// <summary>
        /// Settings and content definitions are created at plugin load; hook installation waits for
        /// RoR2Application.onLoad, when the game's content is available to Initialize.
        /// </summary>
        private void Awake()
        {
            settings = new Settings(Config);
            RegisterDefensiveContent();
            RoR2Application.onLoad += Initialize;
        }

        private void Update()
        {
            // goldApproval is null when Gesture is off; the ready check also stops ticking an
            // approval object that a failed install has already disposed.
            if (initialized && ready[17])
            {
                goldApproval?.Tick();
            }
        }

        /// <summary>
        /// Throws instead of returning null, so a missing target makes Install disable the module
        /// rather than hooking nothing.
        /// </summary>
        private static MethodInfo Method(Type type, string name)
        {
            return type.GetMethod(name, AllMembers) ?? throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Runs once. It installs modules 0 to 4 inline, then the grouped installers for ids 5 to
        /// 20. The language hook, LookingGlass and network key come last so they see the final
        /// readiness of every module.
        /// </summary>
        private void Initialize()
        {
            if (initialized) return;
            initialized = true;

            // Module 0 finds one instruction with Patterns.Polylute and hands its position to
            // Emitters.Constant, together with a readiness check and the configured damage.
            Install(0, settings.Polylute, () =>
            {
                AddIL(0, typeof(GlobalEventManager), "ProcessHitEnemy", il =>
                    Emitters.Constant(il, Patterns.Polylute(il.Body.Instructions), () => ready[0], settings.PolyluteDamage));
            });
            Install(1, settings.LightFlux, () =>
            {
                AddIL(1, typeof(CharacterBody), "RecalculateStats", il =>
                    Emitters.LightFlux(il, () => ready[1], settings.AttackPenalty, settings.ArmorPenalty));
            });
            // PrepareTornado resizes the shared prefab before any hook exists; if anything later
            // in this setup fails, Install's id 2 branch restores the prefab.
            Install(2, settings.Kjaro, () =>
            {
                PrepareTornado();
                AddIL(2, typeof(GlobalEventManager), "ProcessHitEnemy", il =>
                    Emitters.Constant(il, Patterns.BandDamage(il.Body.Instructions, true), () => ready[2], settings.KjaroDamage));
                // Adds a per-target filter inside OverlapAttack.Fire; WithinTornado only affects
                // attacks whose inflictor is the fire tornado projectile.
                AddIL(2, typeof(OverlapAttack), "Fire", il =>
                    Emitters.Filter<OverlapAttack, HurtBox>(il, WithinTornado));
            });
            Install(3, settings.Runald, () =>
            {
                AddIL(3, typeof(GlobalEventManager), "ProcessHitEnemy", il =>
                {
                    // Both instruction positions are located from the unmodified body before
                    // either constant is emitted.
                    int damage = Patterns.BandDamage(il.Body.Instructions, false);
                    int slow = Patterns.Slow(il.Body.Instructions);
                    Emitters.Constant(il, slow, () => ready[3], settings.SlowSeconds);
                    Emitters.Constant(il, damage, () => ready[3], settings.RunaldDamage);
                });
            });
            Install(4, settings.Faraday, () =>
            {
                AddIL(4, typeof(CharacterBody), "RecalculateStats", il =>
                {
                    int speed = Patterns.Faraday(il.Body.Instructions);
                    // The setting is treated as a percentage, so a FaradaySpeed of 30 is emitted
                    // as 0.3.
                    Emitters.Constant(il, speed, () => ready[4], settings.FaradaySpeed / 100f);
                });
            });

            InstallProcModules();
            InstallDefensiveModules();
            InstallKillModules();
            InstallGenerationModules();
            InstallIntegrationModules();

            On.RoR2.Language.GetLocalizedStringByToken += Language;
            languageHook = true;
            InitializeLookingGlass();
            RefreshNetworkKey();
            // Reports each module's flag in id order as True or False. Settings are read once at
            // startup, hence the restart notice.
            Logger.LogInfo("ZalsaTro " + Version + ": V01/L03/G05/G06/G08/V02/R06/G03/V04/V03/L02/R01/R04/R03/G01/G02/R05/L01/G07/R02/R07 ready = "
                + string.Join(",", ready)
                + ". Restart after settings changes. Identical version, settings and hook readiness required on every peer.");
        }

        /// <summary>
        /// Installs the hit and proc modules, ids 5 to 8.
        /// </summary>
        private void InstallProcModules()
        {
            Install(5, settings.Lenses, () =>
            {
                // The feature is added to hooks right away, so a failure in any later AddIL of
                // this module disposes it along with the hooks; Enable runs only after every hook
                // has been added.
                LensesFeature lenses = new LensesFeature(() => ready[5], settings.LensesDamage);
                hooks.Add(lenses);
                AddIL(5, typeof(HealthComponent), "TakeDamageProcess", il =>
                    ProcEmitters.LensesGate<HealthComponent>(il, lenses.BossGate));
                foreach (string phaseName in EncounterBosses.PhaseTypes)
                {
                    // Passing throwOnError as true turns a missing phase type into an exception,
                    // which disables module 5 instead of skipping that boss phase.
                    Type phase = typeof(Run).Assembly.GetType(phaseName, true);
                    AddIL(5, phase, "OnEnter", il =>
                    {
                        ProcPatterns.ValidatePhase(il.Method, "phaseScriptedCombatEncounter");
                        // Once each phase's OnEnter returns, the entering state is handed to the
                        // boss registry used by the Lenses damage gate.
                        ProcEmitters.AtReturn<EntityStates.EntityState>(il, lenses.Bosses.RegisterPhase);
                    });
                }
                AddIL(5, typeof(SolusWebMissionController), "Awake", il =>
                {
                    ProcPatterns.ValidatePhase(il.Method, "combatSquad");
                    ProcEmitters.AtReturn<SolusWebMissionController>(il, lenses.Bosses.RegisterSolus);
                });
                lenses.Enable();
            });
            Install(6, settings.Behemoth, () =>
            {
                // A two-step scheme: OnHitAllProcess marks its BlastAttack in behemothBlasts, and
                // HandleHits rescales damage only for marked blasts. GetValue adds the marker only
                // if it is absent.
                AddIL(6, typeof(GlobalEventManager), "OnHitAllProcess", il =>
                    ProcEmitters.BehemothMark<BlastAttack>(il, blast =>
                    {
                        // Blasts are marked only while the module is ready; unmarked blasts keep
                        // their native damage in HandleHits.
                        if (ready[6]) behemothBlasts.GetValue(blast, _ => new object());
                        return blast;
                    }));
                AddIL(6, typeof(BlastAttack), "HandleHits", il =>
                    ProcEmitters.BehemothDamage<BlastAttack>(il, (native, blast, distance) =>
                        ready[6] && behemothBlasts.TryGetValue(blast, out _)
                            ? native * ProcRules.BehemothCoefficient(distance, blast.radius, settings.BehemothEdge) / 0.6f
                            : native));
            });
            Install(7, settings.Seed, () =>
            {
                AddIL(7, typeof(GlobalEventManager), "ProcessHitEnemy", il =>
                    ProcEmitters.Seed(il, () => ready[7], settings.SeedHeal));
            });
            Install(8, settings.Singularity, () =>
            {
                // Reads the shared black-hole prefab and refuses to install module 8 if its
                // explosion or fuse values differ from those this module expects.
                GameObject blackHole = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/ElementalRingVoidBlackHole");
                ProjectileExplosion explosion = blackHole.GetComponent<ProjectileExplosion>();
                ProjectileFuse fuse = blackHole.GetComponent<ProjectileFuse>();
                if (!explosion || !fuse || explosion.blastDamageCoefficient != 1f || explosion.blastRadius != 15f
                    || explosion.falloffModel != BlastAttack.FalloffModel.Linear || fuse.fuse != 5f)
                {
                    throw new InvalidOperationException("Singularity native detonation/pull timing changed; refusing to multiply a modified prefab.");
                }
                AddIL(8, typeof(GlobalEventManager), "ProcessHitEnemy", il =>
                    ProcEmitters.Singularity(il, () => ready[8], settings.SingularityDamage, settings.SingularityCooldown));
            });
        }

        /// <summary>
        /// Two independent try blocks, so a rejected buff disables only Raincoat (module 11) and
        /// rejected sounds disable only Transcendence (module 10).
        /// </summary>
        private void RegisterDefensiveContent()
        {
            try
            {
                raincoatSpeed = ScriptableObject.CreateInstance<BuffDef>();
                raincoatSpeed.name = "ZalsaTro_RaincoatSpeed";
                raincoatSpeed.canStack = false;
                raincoatSpeed.isDebuff = false;
                raincoatSpeed.isHidden = false;
                raincoatSpeed.buffColor = new Color32(197, 134, 255, 255);
                // A false return and an exception both end with raincoatRegistered false, because
                // the throw below is caught by this same block.
                raincoatRegistered = R2API.ContentAddition.AddBuffDef(raincoatSpeed);
                if (!raincoatRegistered)
                {
                    throw new InvalidOperationException("ContentAddition rejected the Raincoat speed buff");
                }
            }
            catch (Exception e)
            {
                Logger.LogError("R01 Raincoat disabled; speed buff registration failed: " + e);
                raincoatRegistered = false;
            }

            try
            {
                shieldRechargeSound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                shieldRechargeSound.name = "ZalsaTro_ShieldRecharge";
                shieldRechargeSound.eventName = "Play_item_proc_personal_shield_recharge";
                shieldBoosterSound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                shieldBoosterSound.name = "ZalsaTro_ShieldBoosterRecharge";
                shieldBoosterSound.eventName = "Play_item_use_shieldBooster_regen";
                bool rechargeAdded = R2API.ContentAddition.AddNetworkSoundEventDef(shieldRechargeSound);
                bool boosterAdded = R2API.ContentAddition.AddNetworkSoundEventDef(shieldBoosterSound);
                // Both definitions must be accepted; either rejection leaves module 10
                // uninstalled.
                shieldSoundsRegistered = rechargeAdded & boosterAdded;
                if (!shieldSoundsRegistered)
                {
                    throw new InvalidOperationException("ContentAddition rejected shield audio definitions");
                }
            }
            catch (Exception e)
            {
                Logger.LogError("L02 Transcendence disabled; shield sound registration failed: " + e);
                shieldSoundsRegistered = false;
            }
        }

        /// <summary>
        /// Installs the defensive modules, ids 9 to 13, which share one DefensiveFeature. The
        /// feature reads the ready array itself to tell which modules are active.
        /// </summary>
        private void InstallDefensiveModules()
        {
            if (raincoatRegistered)
            {
                // The icon is copied only when the buff was registered, and only here at onLoad
                // time rather than in Awake.
                raincoatSpeed.iconSprite = DLC1Content.Buffs.ImmuneToDebuffReady.iconSprite;
            }
            // Built even when every defensive module is off; it still receives the buff and sound
            // definitions when their registration failed, and the guards on modules 10 and 11 keep
            // those from being used.
            DefensiveFeature defense = new DefensiveFeature(settings, ready, raincoatSpeed, shieldRechargeSound, shieldBoosterSound);

            Install(9, settings.Spaces, () =>
            {
                AddIL(9, typeof(HealthComponent), "TakeDamageProcess", il =>
                    DefenseEmitters.ResourceWrites<HealthComponent>(il, defense.Resource));
                AddIL(9, typeof(CharacterBody), "UpdateBuffs", il =>
                    DefenseEmitters.BuffDelta<CharacterBody, CharacterBody.TimedBuff>(il, defense.BuffDelta));
            });
            // Module 10 needs both its setting and successful sound registration.
            Install(10, settings.Transcendence && shieldSoundsRegistered, () =>
            {
                // A negative index means the sound definitions were not placed in the network
                // sound catalog, so the recharge sounds could not be sent.
                if ((int)shieldRechargeSound.index < 0 || (int)shieldBoosterSound.index < 0)
                {
                    throw new InvalidOperationException("Shield recharge sound catalog is unavailable");
                }
                defense.ValidateShield();
                // Two separate ILHooks on ServerFixedUpdate: one gates when the shield may
                // recharge, the other handles the recharge itself.
                AddIL(10, typeof(HealthComponent), "ServerFixedUpdate", il =>
                    DefenseEmitters.ShieldGate<HealthComponent>(il, defense.ShieldGate, defense.ForcedShieldGate));
                AddIL(10, typeof(HealthComponent), "ServerFixedUpdate", il =>
                    DefenseEmitters.ShieldRecharge<HealthComponent>(il, defense.ShieldRecharge));
                AddIL(10, typeof(HealthComponent), "TakeDamageProcess", il =>
                    DefenseEmitters.ResourceWrites<HealthComponent>(il, defense.ShieldResource));
                AddIL(10, typeof(CharacterBody), "OnOutOfDangerChanged", il =>
                    DefenseEmitters.ShieldSound<GameObject>(il, defense.EarlyShieldSound));
            });
            Install(11, settings.Raincoat && raincoatRegistered, () =>
            {
                AddIL(11, typeof(RoR2.Items.ImmuneToDebuffBehavior), "TryApplyOverride", il =>
                    DefenseEmitters.Raincoat<CharacterBody>(il, defense.Prevention));
                AddIL(11, typeof(CharacterBody), "RecalculateStats", il =>
                    DefenseEmitters.Movement<CharacterBody>(il, defense.Speed));
            });
            Install(12, settings.Aegis, () =>
            {
                AddIL(12, typeof(HealthComponent), "GetBarrierDecayRate", il =>
                    DefenseEmitters.Decay<HealthComponent>(il, defense.Decay));
            });
            Install(13, settings.Wake, () =>
            {
                // Validates the reflected members Wake relies on before any hook is added, so a
                // mismatch fails the install cleanly.
                defense.Wake.ValidateBindings();
                AddIL(13, typeof(GlobalEventManager), "OnCharacterDeath", il =>
                    DefenseEmitters.WakeSteal<CharacterBody, BuffIndex>(il, defense.Wake.Grant));
                AddIL(13, typeof(HealthComponent), "TakeDamageProcess", il =>
                    DefenseEmitters.WakeDamage<HealthComponent, DamageInfo>(il, defense.Wake.Reduce));
                // Projectile ownership is handled both at InitializeProjectile and at SetOwner,
                // with Start passing to a separate fallback callback.
                AddIL(13, typeof(ProjectileManager), "InitializeProjectile", il =>
                    ProcEmitters.AtReturn<ProjectileController>(il, defense.Wake.Projectile));
                AddIL(13, typeof(ProjectileController), "SetOwner", il =>
                    ProcEmitters.AtReturn<ProjectileController>(il, defense.Wake.Projectile));
                AddIL(13, typeof(ProjectileController), "Start", il =>
                    ProcEmitters.AtReturn<ProjectileController>(il, defense.Wake.ProjectileFallback));
                AddIL(13, typeof(DotController), "OnDotStackAddedServer", il =>
                    DefenseEmitters.DotAdded<object>(il, defense.Wake.DotAdded));
                // Both the damage-amount emitter and the marking emitter act on the same IL
                // context, in this order.
                AddIL(13, typeof(DotController), "EvaluateDotStacksForType", il =>
                {
                    DefenseEmitters.DotDamage<DotController, object>(il, defense.Wake.DotAmount);
                    DefenseEmitters.DotMark<DamageInfo>(il, defense.Wake.MarkDot);
                });
            });
            // Added after every Install call, so no single module's rollback disposes the feature
            // that the other defensive modules share.
            hooks.Add(defense);
            defense.Enable();
        }

        /// <summary>
        /// Shares one KillFeature between ids 14 to 16; like the defensive feature, it is added to
        /// hooks only after all three installs.
        /// </summary>
        private void InstallKillModules()
        {
            KillFeature feature = new KillFeature(settings, ready);
            Install(14, settings.Berzerker, () =>
            {
                // Validation runs before the AddMultiKill and UpdateBuffs hooks, so a binding
                // mismatch disables module 14 with no hooks left behind.
                feature.Validate();
                AddIL(14, typeof(CharacterBody), "AddMultiKill", il =>
                    KillEmitters.Frenzy<CharacterBody, BuffDef>(il, feature.Kill, feature.Grant));
                AddIL(14, typeof(CharacterBody), "UpdateBuffs", il =>
                    KillEmitters.Expiry<CharacterBody, CharacterBody.TimedBuff>(il, feature.Expire));
            });
            Install(15, settings.Harpoon, () =>
            {
                // The Harpoon death hook takes its stack and duration settings directly, while the
                // movement-speed part goes through the shared feature.
                AddIL(15, typeof(GlobalEventManager), "OnCharacterDeath", il =>
                    KillEmitters.Harpoon(il, () => ready[15], settings.HarpoonStacks, settings.HarpoonFirst, settings.HarpoonAdditional));
                AddIL(15, typeof(CharacterBody), "RecalculateStats", il =>
                    KillEmitters.HarpoonSpeed<CharacterBody>(il, feature.Speed));
            });
            Install(16, settings.Nectar, () =>
            {
                AddIL(16, typeof(CharacterBody), "RecalculateStats", il =>
                    KillEmitters.Nectar<CharacterBody>(il, feature.Nectar));
            });
            hooks.Add(feature);
            feature.Enable();
        }

        /// <summary>
        /// Installs the item-generation modules: Gesture (17) and Sale Star (18).
        /// </summary>
        private void InstallGenerationModules()
        {
            Install(17, settings.Gesture, () =>
            {
                Logger.LogInfo("Gesture: validating native bindings and installing equipped-action/Gateway/Crowdfunder hooks.");
                GestureFeature gesture = new GestureFeature(settings, () => ready[17]);
                gesture.Validate();
                // The failure callback can fire after startup. It clears ready[17] and, once the
                // key has been published, republishes it so the advertised readiness matches;
                // before that, the final refresh in Initialize already includes the flag.
                goldApproval = new GoldGatApproval(gesture, () => ready[17], e =>
                {
                    ready[17] = false;
                    Logger.LogError("Gesture disabled: Crowdfunder approval transport unavailable: " + e);
                    if (networkKey != null)
                    {
                        RefreshNetworkKey();
                    }
                });
                // Disposed through hooks on rollback, but the field stays set; Update's ready[17]
                // check keeps it from being ticked after that.
                hooks.Add(goldApproval);
                // The same Gesture action handler serves both entry points; the last argument
                // distinguishes ExecuteAllIfReady from a single Execute.
                AddIL(17, typeof(EquipmentSlot), "Execute", il =>
                    GenerationEmitters.Equipment<EquipmentSlot, EquipmentDef, EquipmentLocation>(il, gesture.Action, false));
                AddIL(17, typeof(EquipmentSlot), "ExecuteAllIfReady", il =>
                    GenerationEmitters.Equipment<EquipmentSlot, EquipmentDef, EquipmentLocation>(il, gesture.Action, true));
                AddIL(17, typeof(EquipmentSlot), "FireGateway", il =>
                    GenerationEmitters.Gateway<EquipmentSlot>(il, gesture.Gateway));
                AddIL(17, typeof(EntityStates.GoldGat.GoldGatIdle), "Update", il =>
                    GenerationEmitters.GoldGate<EntityStates.GoldGat.GoldGatIdle>(il, goldApproval.Allow));
                Logger.LogInfo("Gesture hooks installed. Enabled description/misfire will be active; Crowdfunder transport is checked when networking starts.");
            });
            Install(18, settings.SaleStar, () =>
            {
                // Sale Star maps generated pickups at many drop sites. Each site gets a hook that
                // feeds its result through one of the star's mapping methods for its result type
                // (single pickup, index, array, list or item index).
                SaleStarFeature star = new SaleStarFeature(() => ready[18]);
                star.Validate();
                AddIL(18, typeof(PickupDropTable), "GeneratePickup", il =>
                    GenerationEmitters.AtReturns<UniquePickup>(il, star.Map));
                AddIL(18, typeof(PickupDropTable), "GenerateDrop", il =>
                    GenerationEmitters.AtReturns<PickupIndex>(il, star.MapIndex));
                AddIL(18, typeof(PickupDropTable), "GenerateUniqueDrops", il =>
                    GenerationEmitters.AtReturns<PickupIndex[]>(il, star.MapArray));
                AddIL(18, typeof(PickupDropTable), "GenerateDistinctPickups", il =>
                    GenerationEmitters.GeneratedList<List<UniquePickup>>(il, star.MapList));
                // The parameter list selects the GenerateNewPickupServer overload that takes one
                // bool.
                AddIL(18, typeof(ShopTerminalBehavior), "GenerateNewPickupServer", il =>
                    GenerationEmitters.ShopFallback<UniquePickup>(il, star.Map), new[] { typeof(bool) });
                AddIL(18, typeof(MultiShopController), "CreateTerminals", il =>
                    GenerationEmitters.PreserveTransfer<UniquePickup>(il, star.Map));
                AddIL(18, typeof(ChestBehavior), "PickFromList", il =>
                    GenerationEmitters.SelectedIndex<PickupIndex>(il, star.MapIndex, "NextElementUniform"));
                AddIL(18, typeof(ScavBackpackBehavior), "PickFromList", il =>
                    GenerationEmitters.SelectedIndex<PickupIndex>(il, star.MapIndex, "NextElementUniform"));
                AddIL(18, typeof(BossGroup), "DropRewards", il =>
                    GenerationEmitters.SelectedIndex<PickupIndex>(il, star.MapIndex, "NextElementUniform"));
                AddIL(18, typeof(ShrineChanceBehavior), "AddShrineStack", il =>
                    GenerationEmitters.SelectedIndex<PickupIndex>(il, star.MapIndex, "Evaluate"));
                AddIL(18, typeof(EquipmentSlot), "FireRecycle", il =>
                    GenerationEmitters.Recycle<PickupIndex>(il, star.MapIndex));
                AddIL(18, typeof(CharacterMaster), "TryCloverVoidUpgrades", il =>
                    GenerationEmitters.NewItemTargets<ItemIndex>(il, star.MapItem, true));
                AddIL(18, typeof(Inventory), "GiveRandomItems", il =>
                    GenerationEmitters.NewItemTargets<ItemIndex>(il, star.MapItem, false), new[] { typeof(Inventory.GiveRandomItemsArgs) });
                AddIL(18, typeof(EntityStates.ScavMonster.FindItem), "OnEnter", il =>
                    GenerationEmitters.ScavSelection<PickupIndex>(il, star.MapIndex));
                // MakeByRefType is needed because CanTake takes its result by reference; without
                // it the overload lookup would not match and the module would fail.
                AddIL(18, typeof(Inventory.ItemTransformation), "CanTake", il =>
                    GenerationEmitters.GuardTake<Inventory, Inventory.ItemTransformation.CanTakeResult>(il, star.GuardTake, star.AllowTake),
                    new[] { typeof(Inventory), typeof(Inventory.ItemTransformation.CanTakeResult).MakeByRefType() });
                AddIL(18, typeof(RoR2.Orbs.ItemTransferOrbDroppable), "OnArrival", il =>
                    GenerationEmitters.PreserveTransfer<UniquePickup>(il, star.Preserve));
                AddIL(18, typeof(ProjectileTransferItem), "DropItem", il =>
                    GenerationEmitters.PreserveTransfer<UniquePickup>(il, star.Preserve));
                // Added to hooks before Enable, so a failing Enable still leaves the star to be
                // disposed by Install's rollback.
                hooks.Add(star);
                star.Enable();
            });
        }

        /// <summary>
        /// Installs the integration modules: Laser Scope crit (19) and Shared Suffering occlusion
        /// (20).
        /// </summary>
        private void InstallIntegrationModules()
        {
            Install(19, settings.LaserScope, () =>
            {
                AddIL(19, typeof(CharacterBody), "RecalculateStats", il =>
                    IntegrationEmitters.Scope<CharacterBody>(il, (ordinary, body) =>
                        ready[19] && body.inventory
                            ? IntegrationRules.Crit(ordinary, body.inventory.GetItemCountEffective(DLC1Content.Items.CritDamage), settings.CritFloor)
                            : ordinary));
            });
            Install(20, settings.Suffering, () =>
            {
                // Both reflection lookups run at install time, so a missing member disables module
                // 20 before any hook is made.
                MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? throw new MissingMethodException("object.MemberwiseClone");
                FieldInfo owner = typeof(SharedSufferingBuffController).GetField("attacker", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (owner == null || owner.FieldType != typeof(CharacterBody))
                {
                    throw new MissingFieldException("SharedSufferingBuffController.attacker");
                }
                AddIL(20, typeof(SharedSufferingManager), "DealDamage", il =>
                    IntegrationEmitters.Suffering<HealthComponent, DamageInfo>(il, (victim, info) =>
                    {
                        // Only the server applies the change; on clients, or without a victim
                        // body, the original damage goes through at the end.
                        if (ready[20] && NetworkServer.active && victim && victim.body)
                        {
                            SharedSufferingBuffController controller = victim.body.GetComponent<SharedSufferingBuffController>();
                            CharacterBody attacker = controller ? (CharacterBody)owner.GetValue(controller) : null;
                            if (attacker && attacker.healthComponent && attacker.healthComponent.alive && attacker.inventory
                                && attacker.inventory.GetItemCountEffective(DLC3Content.Items.SharedSuffering) > 0
                                && victim.body.HasBuff(DLC3Content.Buffs.SharedSuffering))
                            {
                                // A linecast against world geometry between the attacker's and
                                // victim's core positions; any hit counts as occluded.
                                if (Physics.Linecast(attacker.corePosition, victim.body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                                {
                                    // MemberwiseClone makes a shallow copy, so the caller's
                                    // DamageInfo keeps its original damage and only the copy is
                                    // reduced.
                                    DamageInfo occluded = (DamageInfo)clone.Invoke(info, null);
                                    occluded.damage = IntegrationRules.Payout(info.damage, true, settings.OccludedDamage);
                                    victim.TakeDamage(occluded);
                                    return;
                                }
                            }
                        }
                        // Every case not occluded, including a missing controller or attacker,
                        // passes the original info unchanged.
                        victim.TakeDamage(info);
                    }));
            });
        }

        /// <summary>
        /// Builds the snapshot used by LookingGlass stat rows. Anything that is not a live
        /// CharacterBody yields a default context with HasBody false.
        /// </summary>
        private ItemStatContext StatContext(object source)
        {
            CharacterBody body = source as CharacterBody;
            if (!body)
            {
                return new ItemStatContext();
            }
            Inventory inventory = body.inventory;
            HealthComponent health = body.healthComponent;
            return new ItemStatContext
            {
                HasBody = true,
                Damage = body.damage,
                Crit = body.crit,
                MoveSpeed = body.moveSpeed,
                Barrier = health ? health.barrier : 0f,
                BarrierCapacity = health ? health.fullBarrier : 0f,
                SpurCharge = body.GetBuffCount(DLC3Content.Buffs.JumpDamageStrikeCharge),
                HarpoonBuffs = body.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed),
                NectarBuffs = body.GetBuffCount(DLC2Content.Buffs.BoostAllStatsBuff),
                HarpoonOwned = inventory && inventory.GetItemCountEffective(DLC1Content.Items.MoveSpeedOnKill) > 0,
                NectarOwned = inventory && inventory.GetItemCountEffective(DLC2Content.Items.BoostAllStats) > 0,
                RaincoatSpeed = raincoatSpeed && body.HasBuff(raincoatSpeed) && inventory && inventory.GetItemCountEffective(DLC1Content.Items.ImmuneToDebuff) > 0,
                ActiveStars = inventory ? inventory.GetItemCountEffective(DLC2Content.Items.LowerPricedChests) : 0,
                ConsumedStars = inventory ? inventory.GetItemCountEffective(DLC2Content.Items.LowerPricedChestsConsumed) : 0
            };
        }

        /// <summary>
        /// Only runs when the LookingGlass plugin is loaded. Everything added from firstHook onward
        /// is undone if any step throws.
        /// </summary>
        private void InitializeLookingGlass()
        {
            if (!Chainloader.PluginInfos.TryGetValue("droppod.lookingglass", out PluginInfo info))
            {
                Logger.LogInfo("LookingGlass not installed; optional item stats skipped.");
                return;
            }
            int firstHook = hooks.Count;
            try
            {
                Assembly assembly = info.Instance.GetType().Assembly;
                LookingGlassRegistry registry = new LookingGlassRegistry(assembly);
                lookingGlass = registry;
                hooks.Add(lookingGlass);

                // Wraps each LookingGlass patch so a failure disposes the registry before
                // rethrowing. The ILHook constructor then throws into the catch below, which also
                // disposes the hooks added since firstHook.
                void Guard(ILContext il, Action<ILContext> apply)
                {
                    try
                    {
                        apply(il);
                    }
                    catch (Exception e)
                    {
                        registry.Dispose();
                        Logger.LogWarning("LookingGlass UI hook unavailable; original definitions restored. " + e);
                        throw;
                    }
                }

                // Passing throwOnError as true sends a missing ItemStats type to the rollback
                // below.
                Type itemStats = assembly.GetType("LookingGlass.ItemStatsNameSpace.ItemStats", true);
                hooks.Add(new ILHook(itemStats.GetMethod("GetItemDescription", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    il => Guard(il, context => LookingGlassEmitters.Item(context, registry.ItemCalculator))));
                hooks.Add(new ILHook(itemStats.GetMethod("SkillIcon_SkillInfoCDProc", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static),
                    il => Guard(il, context => LookingGlassEmitters.Skill(context, registry.SkillMarkup))));

                // Position matters: entry i is the item for module i, 0 to 20, and the loop below
                // uses that position as the module id.
                ItemDef[] items =
                {
                    DLC1Content.Items.ChainLightningVoid,
                    DLC1Content.Items.HalfAttackSpeedHalfCooldowns,
                    RoR2Content.Items.FireRing,
                    RoR2Content.Items.IceRing,
                    DLC3Content.Items.JumpDamageStrike,
                    DLC1Content.Items.CritGlassesVoid,
                    RoR2Content.Items.Behemoth,
                    RoR2Content.Items.Seed,
                    DLC1Content.Items.ElementalRingVoid,
                    DLC1Content.Items.BearVoid,
                    RoR2Content.Items.ShieldOnly,
                    DLC1Content.Items.ImmuneToDebuff,
                    RoR2Content.Items.BarrierOnOverHeal,
                    RoR2Content.Items.HeadHunter,
                    RoR2Content.Items.WarCryOnMultiKill,
                    DLC1Content.Items.MoveSpeedOnKill,
                    DLC2Content.Items.BoostAllStats,
                    RoR2Content.Items.AutoCastEquipment,
                    DLC2Content.Items.LowerPricedChests,
                    DLC1Content.Items.CritDamage,
                    DLC3Content.Items.SharedSuffering
                };
                // Returns a single value, for example SeedHeal 1, 3 stacks and a nonzero proc give
                // 3. A zero proc gives 0, and negative stacks count as 0.
                Func<float, int, float, List<float>> seedCalculator = (_, stacks, proc) =>
                    new List<float> { proc > 0f ? settings.SeedHeal * Math.Max(0, stacks) : 0f };

                int installed = 0;
                for (int index = 0; index < items.Length; index++)
                {
                    // A per-iteration copy is needed because a for loop reuses one variable, and
                    // the lambdas below would otherwise all see the final index.
                    int module = index;
                    // Modules that are already disabled get no definition; ones disabled later are
                    // filtered out by the readiness delegate.
                    if (!ready[module]) continue;
                    // Only the Seed module (7) gets the extra calculator.
                    lookingGlass.Install((int)items[module].itemIndex,
                        () => ready[module],
                        (body, count) => ItemStatRows.Build(module, count, settings, StatContext(body), false),
                        module == 7 ? seedCalculator : null);
                    installed++;
                }
                // The consumed Sale Star item gets its own definition, built from module 18 with
                // the consumed flag set to true.
                if (ready[18])
                {
                    lookingGlass.Install((int)DLC2Content.Items.LowerPricedChestsConsumed.itemIndex,
                        () => ready[18],
                        (body, count) => ItemStatRows.Build(18, count, settings, StatContext(body), true),
                        null);
                    installed++;
                }
                Logger.LogInfo(string.Format("LookingGlass {0}: {1} item stat definitions installed (includes consumed Sale Star). Gameplay unchanged.", info.Metadata.Version, installed));
            }
            catch (Exception e)
            {
                // Disposes in reverse order and trims the list so later rollbacks and OnDestroy
                // never touch these entries again.
                for (int i = hooks.Count - 1; i >= firstHook; i--)
                {
                    hooks[i].Dispose();
                    hooks.RemoveAt(i);
                }
                lookingGlass = null;
                Logger.LogWarning("Optional LookingGlass stats unavailable; original definitions retained. " + e);
            }
        }

        /// <summary>
        /// Does nothing when the module is off, leaving its flag false. The flag is set before
        /// setup runs; the check afterwards treats a flag cleared without an exception as a failure
        /// too.
        /// </summary>
        private void Install(int id, bool enabled, Action action)
        {
            if (!enabled) return;
            int firstHook = hooks.Count;
            try
            {
                ready[id] = true;
                action();
                if (!ready[id])
                {
                    throw new InvalidOperationException("IL validation failed");
                }
            }
            catch (Exception e)
            {
                ready[id] = false;
                for (int i = hooks.Count - 1; i >= firstHook; i--)
                {
                    hooks[i].Dispose();
                    hooks.RemoveAt(i);
                }
                // Kjaro may already have resized the shared tornado prefab, so its rollback also
                // restores the original scales.
                if (id == 2)
                {
                    RestoreTornado();
                }
                Logger.LogError(string.Format("Item module {0} disabled; vanilla mechanics and descriptions retained: {1}", id, e));
            }
        }

        /// <summary>
        /// Resolves the target, by exact parameter types when given, and adds the ILHook to hooks
        /// only if construction succeeds. A patch that throws clears the flag, restores the tornado
        /// for id 2, republishes any published key and rethrows.
        /// </summary>
        private void AddIL(int id, Type type, string name, ILContext.Manipulator patch, Type[] parameters = null)
        {
            MethodInfo method = parameters != null
                ? type.GetMethod(name, AllMembers, null, parameters, null) ?? throw new MissingMethodException(type.FullName, name)
                : Method(type, name);
            hooks.Add(new ILHook(method, il =>
            {
                try
                {
                    patch(il);
                }
                catch (Exception e)
                {
                    ready[id] = false;
                    if (id == 2)
                    {
                        RestoreTornado();
                    }
                    Logger.LogError(string.Format("Item module {0} IL unavailable in {1}.{2}; active description suppressed. Restart required: {3}", id, type.Name, name, e));
                    // During Initialize the key is still null and the final refresh includes this
                    // failure; after that, republishing keeps peers in step with the changed flag.
                    if (networkKey != null)
                    {
                        RefreshNetworkKey();
                    }
                    throw;
                }
            }));
        }

        /// <summary>
        /// Checks the tornado prefab's components and values against the ones this module expects.
        /// It records the original scales before changing anything, then scales the hitbox to the
        /// configured diameter. For example, a KjaroRadius of 7 sets the hitbox x and z to 14 and
        /// multiplies the ghost's x and z scale by 7/5, or 1.4.
        /// </summary>
        private void PrepareTornado()
        {
            tornado = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FireTornado");
            HitBoxGroup group = tornado.GetComponent<HitBoxGroup>();
            ProjectileOverlapAttack overlap = tornado.GetComponent<ProjectileOverlapAttack>();
            ProjectileSimple simple = tornado.GetComponent<ProjectileSimple>();
            ProjectileController controller = tornado.GetComponent<ProjectileController>();
            if (!group || group.hitBoxes.Length != 1 || !overlap || overlap.isSphereOverlap || !simple
                || Mathf.Abs(simple.lifetime - 3.3f) > 0.001f || Mathf.Abs(overlap.resetInterval - 0.3f) > 0.001f)
            {
                throw new InvalidOperationException("FireTornado components/timing changed.");
            }
            hitbox = group.hitBoxes[0].transform;
            oldHitboxScale = hitbox.localScale;
            if (Mathf.Abs(oldHitboxScale.x - 13.09843f) > 0.001f || Mathf.Abs(oldHitboxScale.z - 13.09843f) > 0.001f || hitbox.parent != tornado.transform)
            {
                throw new InvalidOperationException("FireTornado hitbox changed or another mod resized it.");
            }
            // WaitForCompletion blocks until the ghost asset has loaded, so the check below sees
            // the final result.
            ghostPrefab = Addressables.LoadAssetAsync<GameObject>(controller.ghostPrefabAddress).WaitForCompletion();
            if (!ghostPrefab)
            {
                throw new InvalidOperationException("FireTornado ghost unavailable.");
            }
            oldGhostScale = ghostPrefab.transform.localScale;
            hitbox.localScale = new Vector3(settings.KjaroRadius * 2f, oldHitboxScale.y, settings.KjaroRadius * 2f);
            ghostPrefab.transform.localScale = new Vector3(oldGhostScale.x * settings.KjaroRadius / 5f, oldGhostScale.y, oldGhostScale.z * settings.KjaroRadius / 5f);
        }

        /// <summary>
        /// Only narrows hits. A miss the game already decided stays a miss, and only attacks from
        /// the tornado projectile, matched by catalog index, are filtered. Distance is horizontal
        /// from the target collider's closest point to the hitbox center: with radius 7, an offset
        /// of (3, 4) gives 25 ≤ 49 and hits, while (6, 6) gives 72 and misses.
        /// </summary>
        private bool WithinTornado(bool vanilla, OverlapAttack attack, HurtBox target)
        {
            if (!vanilla || !ready[2] || !attack.inflictor || !tornado)
            {
                return vanilla;
            }
            ProjectileController controller = attack.inflictor.GetComponent<ProjectileController>();
            if (!controller || controller.catalogIndex != tornado.GetComponent<ProjectileController>().catalogIndex)
            {
                return vanilla;
            }
            Collider collider = target.GetComponent<Collider>();
            Vector3 center = attack.hitBoxGroup.hitBoxes[0].transform.position;
            Vector3 point = collider ? collider.ClosestPoint(center) : target.transform.position;
            float dx = point.x - center.x;
            float dz = point.z - center.z;
            return dx * dx + dz * dz <= settings.KjaroRadius * settings.KjaroRadius;
        }

        /// <summary>
        /// Can be called repeatedly. Clearing the references after the first restore makes later
        /// calls do nothing.
        /// </summary>
        private void RestoreTornado()
        {
            if (hitbox)
            {
                hitbox.localScale = oldHitboxScale;
            }
            if (ghostPrefab)
            {
                ghostPrefab.transform.localScale = oldGhostScale;
            }
            hitbox = null;
            ghostPrefab = null;
        }

        /// <summary>
        /// Always calls the original first, so the override receives the game's text along with the
        /// current settings and readiness.
        /// </summary>
        private string Language(On.RoR2.Language.orig_GetLocalizedStringByToken orig, RoR2.Language language, string token)
        {
            string text = orig(language, token);
            return Text.Override(token, text, settings, ready);
        }

        /// <summary>
        /// Removes the previously published key before appending a new one. The new key combines
        /// the GUID, version and a settings fingerprint that includes the readiness string, so any
        /// flag change after startup changes the advertised key.
        /// </summary>
        private void RefreshNetworkKey()
        {
            lookingGlass?.RestoreInactive();
            if (networkKey != null)
            {
                NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Where(k => k != networkKey).ToArray();
            }
            networkKey = Guid + ";" + Version + ";" + settings.Fingerprint(string.Join(",", ready));
            NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Append(networkKey).ToArray();
        }

        /// <summary>
        /// Flags are cleared before the hooks are disposed, so any callback still reachable treats
        /// every module as disabled. The tornado prefab and the published key are then put back.
        /// </summary>
        private void OnDestroy()
        {
            RoR2Application.onLoad -= Initialize;
            if (languageHook)
            {
                On.RoR2.Language.GetLocalizedStringByToken -= Language;
            }
            Array.Clear(ready, 0, ready.Length);
            for (int i = hooks.Count - 1; i >= 0; i--)
            {
                hooks[i].Dispose();
            }
            hooks.Clear();
            RestoreTornado();
            if (networkKey != null)
            {
                NetworkModCompatibilityHelper.networkModList = NetworkModCompatibilityHelper.networkModList.Where(k => k != networkKey).ToArray();
            }
        }
    }
}
