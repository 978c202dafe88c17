// Stand-in for RoR2 (the game): entity states and their machines, boss groups, combat squads and the final-encounter controllers whose phases the plug-in hooks.
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using MonoMod.RuntimeDetour;
using UnityEngine;

namespace EntityStates
{
    public partial class EntityState
    {
        public EntityStateMachine outer;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    public partial class BrotherEncounterPhaseBaseState : EntityState
    {
        public ScriptedCombatEncounter phaseScriptedCombatEncounter;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!phaseScriptedCombatEncounter) phaseScriptedCombatEncounter = outer.GetComponent<ScriptedCombatEncounter>();
            if (phaseScriptedCombatEncounter) phaseScriptedCombatEncounter.BeginEncounter();
        }
    }
}

namespace EntityStates.MeridianEvent
{
    public partial class FSBFPhaseBaseState : EntityState
    {
        public ScriptedCombatEncounter phaseScriptedCombatEncounter;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!phaseScriptedCombatEncounter) phaseScriptedCombatEncounter = outer.GetComponent<ScriptedCombatEncounter>();
            if (phaseScriptedCombatEncounter) phaseScriptedCombatEncounter.BeginEncounter();
        }
    }
}

namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public partial class ProvidenceBossEncounterPhaseBaseState : EntityState
    {
        public ScriptedCombatEncounter phaseScriptedCombatEncounter;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!phaseScriptedCombatEncounter) phaseScriptedCombatEncounter = outer.GetComponent<ScriptedCombatEncounter>();
            if (phaseScriptedCombatEncounter) phaseScriptedCombatEncounter.BeginEncounter();
        }
    }
}

namespace RoR2
{
    /// <summary>Runs one entity state at a time; the state's methods go through the call table.</summary>
    public partial class EntityStateMachine : MonoBehaviour
    {
        public EntityState state { get; private set; }

        public void SetState(EntityState newState)
        {
            if (state != null) Run(state, "OnExit");
            state = newState;
            if (newState == null) return;
            newState.outer = this;
            Run(newState, "OnEnter");
        }

        void FixedUpdate()
        {
            if (state != null) Run(state, "FixedUpdate");
        }

        void Update()
        {
            if (state != null) Run(state, "Update");
        }

        static void Run(EntityState target, string name) =>
            CallTable.Call(target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null), target);
    }

    public partial class CombatSquad : MonoBehaviour
    {
        readonly List<CharacterMaster> membersList = new List<CharacterMaster>();

        public void AddMember(CharacterMaster memberMaster)
        {
            if (!memberMaster || membersList.Contains(memberMaster)) return;
            membersList.Add(memberMaster);
            // A boss group's members are bosses (boss bar, native boss checks).
            CharacterBody body = memberMaster.GetBody();
            if (body && GetComponent<BossGroup>()) body.isBoss = true;
        }

        public bool ContainsMember(CharacterMaster master) => master && membersList.Contains(master);
    }

    public partial class ScriptedCombatEncounter : MonoBehaviour
    {
        public CombatSquad combatSquad;
        public bool hasSpawnedServer { get; private set; }

        void Awake()
        {
            combatSquad = GetComponent<CombatSquad>();
            if (!combatSquad) combatSquad = gameObject.AddComponent<CombatSquad>();
        }

        /// <summary>
        /// In this stub this only sets the flag and spawns nothing into combatSquad, unlike the
        /// game's encounter, which spawns its members at this call.
        /// </summary>
        public void BeginEncounter() => hasSpawnedServer = true;
    }

    public partial class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;

        void Awake()
        {
            combatSquad = GetComponent<CombatSquad>();
            if (!combatSquad) combatSquad = gameObject.AddComponent<CombatSquad>();
            InstanceTracker.Add(this);
        }

        void OnDestroy() => InstanceTracker.Remove(this);
    }

    public partial class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public BossGroup bossGroup;

        void Awake()
        {
            instance = this;
            bossGroup = GetComponent<BossGroup>();
            if (!bossGroup) bossGroup = gameObject.AddComponent<BossGroup>();
        }

        void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class SolusWebMissionController : MonoBehaviour
    {
        public CombatSquad combatSquad;

        private void Awake()
        {
            combatSquad = GetComponent<CombatSquad>();
            if (!combatSquad) combatSquad = gameObject.AddComponent<CombatSquad>();
        }
    }

    public partial class VoidRaidGauntletController : MonoBehaviour
    {
        public static VoidRaidGauntletController instance { get; private set; }
        public ScriptedCombatEncounter[] phaseEncounters = new ScriptedCombatEncounter[0];

        void Awake() => instance = this;

        void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class ChampRushMissionController : MonoBehaviour
    {
        public static ChampRushMissionController instance { get; private set; }
        public ScriptedCombatEncounter reaperFirstPhase, reaperSecondPhase;

        void Awake() => instance = this;

        void OnDestroy() { if (instance == this) instance = null; }
    }
}
