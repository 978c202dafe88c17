/*
 * Decides whether a character body belongs to a current boss fight. It checks, in turn, the
 * teleporter boss group, registered final-encounter phase states, the void raid gauntlet, the
 * reaper mission, registered Solus web missions and lunar scavenger boss groups. Private encounter
 * fields are resolved by reflection at construction and throw if a field is missing or its type
 * differs. Registered states and controllers are held weakly and pruned inside Contains, so
 * callers only need to register them. ProcRules gives the verdict from each membership and summon
 * test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Networking;

namespace ZalsaTro {
    internal sealed class EncounterBosses {
        /// <summary>
        /// Index-aligned with PhaseKinds, types and phaseEncounter; the int stored with each phase
        /// indexes all of them.
        /// </summary>
        internal static readonly string[] PhaseTypes = {
            "EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState",
            "EntityStates.MeridianEvent.FSBFPhaseBaseState",
            "EntityStates.Missions.ProvidenceBossEncounter.ProvidenceBossEncounterPhaseBaseState"
        };
        static readonly FinalEncounter[] PhaseKinds = { FinalEncounter.Mithrix, FinalEncounter.FalseSon, FinalEncounter.Providence };
        readonly List<ValueTuple<WeakReference<EntityState>, int>> phases = new List<ValueTuple<WeakReference<EntityState>, int>>();
        readonly List<WeakReference<Component>> solus = new List<WeakReference<Component>>();
        readonly Type[] types = new Type[3];
        readonly FieldInfo[] phaseEncounter = new FieldInfo[3];
        readonly FieldInfo voidPhases = Field(typeof(VoidRaidGauntletController), "phaseEncounters", typeof(ScriptedCombatEncounter[]));
        readonly FieldInfo reaperFirst = Field(typeof(ChampRushMissionController), "reaperFirstPhase", typeof(ScriptedCombatEncounter));
        readonly FieldInfo reaperSecond = Field(typeof(ChampRushMissionController), "reaperSecondPhase", typeof(ScriptedCombatEncounter));
        readonly FieldInfo solusSquad = Field(typeof(SolusWebMissionController), "combatSquad", typeof(CombatSquad));

        internal EncounterBosses() {
            for (int i = 0; i < types.Length; i++) {
                // throwOnError true makes construction fail if a phase type is absent from the
                // game assembly.
                types[i] = typeof(Run).Assembly.GetType(PhaseTypes[i], true);
                phaseEncounter[i] = Field(types[i], "phaseScriptedCombatEncounter", typeof(ScriptedCombatEncounter));
            }
        }

        static FieldInfo Field(Type type, string name, Type expected) {
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingFieldException(type.FullName, name);
            if (field.FieldType != expected) throw new InvalidOperationException("Encounter field type changed: " + field);
            return field;
        }

        internal void RegisterPhase(EntityState state) {
            for (int i = 0; i < types.Length; i++)
                if (types[i].IsInstanceOfType(state)) {
                    phases.Add(new ValueTuple<WeakReference<EntityState>, int>(new WeakReference<EntityState>(state), i));
                    return;
                }
        }

        internal void RegisterSolus(SolusWebMissionController controller) {
            solus.Add(new WeakReference<Component>(controller));
        }

        static bool Member(CombatSquad squad, CharacterMaster master) {
            return squad && squad.ContainsMember(master);
        }

        static bool Summon(CombatSquad squad, CharacterMaster master) {
            // Counts a master as a summon when its owner master is in the squad, so a boss's
            // minions are caught as well.
            return master.minionOwnership && master.minionOwnership.ownerMaster && squad.ContainsMember(master.minionOwnership.ownerMaster);
        }

        static bool Final(FinalEncounter kind, string name, CombatSquad squad, CharacterMaster master) {
            return ProcRules.FinalBoss(kind, name, Member(squad, master), squad && Summon(squad, master));
        }

        static CombatSquad Squad(object encounter) {
            ScriptedCombatEncounter scripted = encounter as ScriptedCombatEncounter;
            // The null check covers a null or non-encounter object; the Unity bool check covers a
            // destroyed one.
            return scripted == null || !scripted ? null : scripted.combatSquad;
        }

        internal bool Contains(CharacterBody body) {
            if (!body || !body.master) return false;
            CharacterMaster master = body.master;
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            if (teleporter && teleporter.bossGroup && ProcRules.TeleporterBoss(Member(teleporter.bossGroup.combatSquad, master), Summon(teleporter.bossGroup.combatSquad, master))) return true;
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            for (int i = phases.Count - 1; i >= 0; i--) {
                var phase = phases[i];
                EntityState state;
                // A phase is dropped once it is collected, its machine is gone, or its machine has
                // moved on to another state, so only live phases are tested.
                if (!phase.Item1.TryGetTarget(out state) || !state.outer || state.outer.state != state) { phases.RemoveAt(i); continue; }
                if (Final(PhaseKinds[phase.Item2], name, Squad(phaseEncounter[phase.Item2].GetValue(state)), master)) return true;
            }
            VoidRaidGauntletController voidController = VoidRaidGauntletController.instance;
            // The pattern match also skips a null array.
            if (voidController && voidPhases.GetValue(voidController) is ScriptedCombatEncounter[] phasesEncounters)
                foreach (ScriptedCombatEncounter encounter in phasesEncounters)
                    if (Final(FinalEncounter.Voidling, name, Squad(encounter), master)) return true;
            ChampRushMissionController reaper = ChampRushMissionController.instance;
            if (reaper && (Final(FinalEncounter.Reaper, name, Squad(reaperFirst.GetValue(reaper)), master) || Final(FinalEncounter.Reaper, name, Squad(reaperSecond.GetValue(reaper)), master))) return true;
            for (int i = solus.Count - 1; i >= 0; i--) {
                Component controller;
                // Destroyed or inactive controllers are removed, not skipped, so a controller
                // needs a new RegisterSolus to be checked again.
                if (!solus[i].TryGetTarget(out controller) || !controller || !controller.gameObject.activeInHierarchy) { solus.RemoveAt(i); continue; }
                if (Final(FinalEncounter.SolusHeart, name, (CombatSquad)solusSquad.GetValue(controller), master)) return true;
            }
            // Counts only boss groups that sit in the scene named limbo, carry a
            // ScriptedCombatEncounter and are named ScavLunarEncounter once the (Clone) suffix is
            // stripped.
            foreach (BossGroup group in InstanceTracker.GetInstancesList<BossGroup>())
                if (group && group.gameObject.scene.name == "limbo" && group.GetComponent<ScriptedCombatEncounter>() && group.name.Replace("(Clone)", "").Trim() == "ScavLunarEncounter" && Final(FinalEncounter.LunarScavenger, name, group.combatSquad, master)) return true;
            return false;
        }
    }
}
