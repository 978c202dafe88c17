// Stand-in for RoR2 (the game): the run clock, damage records, proc masks, sounds, layers, language and the small shared services.
using System;
using System.Collections;
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public enum ProcType { Behemoth, ChainLightning, Rings }

    [Flags]
    public enum DamageType : uint { BypassArmor = 2, DoT = 4, AOE = 8 }

    public partial struct ProcChainMask
    {
        public uint mask;
        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;
    }

    public partial class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position;
        public DamageType damageType;
        public ProcChainMask procChainMask;
    }

    public partial class DamageReport
    {
        public readonly CharacterBody victimBody, attackerBody;
        public readonly GameObject attacker;

        /// <summary>
        /// In this stub only the attacker and the two bodies are filled in. damageDealt and
        /// combinedHealthBeforeDamage are ignored, whereas the game's report also records them.
        /// </summary>
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            attacker = damageInfo.attacker;
            victimBody = victim ? victim.body : null;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        void Awake() => instance = this;

        void OnDestroy() { if (instance == this) instance = null; }

        public partial struct FixedTimeStamp
        {
            public readonly float t;
            public FixedTimeStamp(float t) { this.t = t; }
            public static FixedTimeStamp now => new FixedTimeStamp(Time.fixedTime);
        }

        /// <summary>
        /// Stand-in only: lets `seconds` of game time pass in fixed steps; each step advances the
        /// clock by Time.fixedDeltaTime and runs one StandIn.Tick (Start, FixedUpdate, Update).
        /// </summary>
        public static void Advance(float seconds)
        {
            int steps = Mathf.RoundToInt(seconds / Time.fixedDeltaTime);
            for (int i = 0; i < steps; i++)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                StandIn.Tick();
            }
        }
    }

    public static partial class Util
    {
        /// <summary>Stand-in only: every sound played through PlaySound, in order.</summary>
        public static readonly List<(string soundString, GameObject gameObject)> playedSounds = new List<(string, GameObject)>();
        /// <summary>Stand-in only: the generator behind CheckRoll (a test may seed it).</summary>
        public static System.Random rng = new System.Random();

        /// <summary>
        /// No sound plays in this stub. The call is only recorded, and it returns the new count of
        /// playedSounds rather than a playing ID from the sound engine as the game does.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            playedSounds.Add((soundString, gameObject));
            return (uint)playedSounds.Count;
        }

        /// <summary>
        /// effectOriginMaster is ignored here, so the roll gets no luck adjustment. The game uses
        /// the master's luck to reroll.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null) =>
            percentChance >= 100f || percentChance > 0f && rng.NextDouble() * 100.0 < percentChance;

        public static float OnHitProcDamage(float damageThatProccedIt, float damageCoefficient) => Math.Max(1f, damageThatProccedIt * damageCoefficient);
    }

    public static partial class EffectManager
    {
        /// <summary>Stand-in only: every network sound effect sent, in order.</summary>
        public static readonly List<(NetworkSoundEventIndex index, Vector3 position, bool transmit)> soundEffects = new List<(NetworkSoundEventIndex, Vector3, bool)>();

        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit) =>
            soundEffects.Add((soundEventIndex, soundPosition, transmit));
    }

    public partial struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        /// <summary>World geometry: colliders on GameObjects with layer world.intVal.</summary>
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }

    public partial class Language
    {
        public static Language currentLanguage { get; } = new Language();

        public string GetLocalizedStringByToken(string token) => english.TryGetValue(token, out string text) ? text : token;

        public static string GetString(string token) =>
            (string)CallTable.Call(typeof(Language), "GetLocalizedStringByToken", currentLanguage, token);
    }

    public static partial class NetworkModCompatibilityHelper
    {
        public static string[] networkModList { get; set; } = new string[0];
    }

    public static partial class InstanceTracker
    {
        static readonly Dictionary<Type, IList> lists = new Dictionary<Type, IList>();

        public static List<T> GetInstancesList<T>() where T : MonoBehaviour
        {
            if (!lists.TryGetValue(typeof(T), out IList list)) lists[typeof(T)] = list = new List<T>();
            return (List<T>)list;
        }

        public static void Add<T>(T instance) where T : MonoBehaviour => GetInstancesList<T>().Add(instance);
        public static void Remove<T>(T instance) where T : MonoBehaviour => GetInstancesList<T>().Remove(instance);
    }
}

namespace RoR2.Orbs
{
    public abstract partial class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    /// <summary>Orbs travel instantly here: AddOrb delivers the orb at once.</summary>
    public partial class OrbManager
    {
        public static readonly OrbManager instance = new OrbManager();

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orb.OnArrival();
        }
    }

    /// <summary>Strikes its target totalStrikes times.</summary>
    public partial class VoidLightningOrb : Orb
    {
        public GameObject attacker;
        public float damageValue, procCoefficient = 0.2f;
        public bool isCrit;
        public int totalStrikes = 3;
        public ProcChainMask procChainMask;

        public override void OnArrival()
        {
            for (int i = 0; i < totalStrikes && target && target.healthComponent; i++)
            {
                DamageInfo damageInfo = new DamageInfo { attacker = attacker, damage = damageValue, crit = isCrit, procCoefficient = procCoefficient, procChainMask = procChainMask, position = target.transform.position };
                target.healthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, target.healthComponent.gameObject);
            }
        }
    }
}

namespace HG
{
    public static partial class ArrayUtils { }
}

namespace RoR2.ConVar
{
    public abstract partial class BaseConVar
    {
    }
}

namespace RoR2.Navigation
{
    public partial class NodeGraph : ScriptableObject { }
}
