/*
 * Checks how the lens proc treats each kind of enemy by spawning 1000-health monsters and
 * measuring the health lost to one 1-damage hit. Some of them are placed in combat squads of
 * teleporter, encounter and mission objects. An ordinary monster or an owned summon loses all 1000
 * to the native instakill, and a tracked boss loses Bonus. Any other squad member, or a hit by a
 * body without lenses, loses only Native. Util.rng is replaced so every roll passes and each
 * result is fixed.
 */
using System;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace ZalsaTro.Tests
{
    // V02 Lost Seer's Lenses: native instakill on monsters, bonus damage on teleporter and final bosses.
    public class LensesTests : GameTest
    {
        /// <summary>
        /// NextDouble always gives 0, so every chance roll drawn from Util.rng passes.
        /// </summary>
        sealed class AlwaysRoll : System.Random { public override double NextDouble() => 0; }

        CharacterBody holder;

        // With BossDamageCoefficient 2 and a damage stat of 12, a 1-damage proc deals 1 + 24 to a tracked boss.
        const float Bonus = 25f, Native = 1f;

        /// <summary>
        /// The config section raises BossDamageCoefficient to 2, the value the Bonus constant is
        /// worked from.
        /// </summary>
        void StartWithLenses()
        {
            Start(false, "[V02 Lost Seers Lenses]", "BossDamageCoefficient = 2");
            Util.rng = new AlwaysRoll();
            holder = Body(TeamIndex.Player, (DLC1Content.Items.CritGlassesVoid, 1));
        }

        static CharacterBody Monster(string name, CombatSquad squad = null)
        {
            // Health is raised to 1000 and refilled after the stats recalculate, so a kill shows
            // as exactly 1000.
            CharacterBody body = CharacterMaster.Spawn(name, Vector3.zero);
            body.baseMaxHealth = 1000f;
            body.MarkAllStatsDirty();
            body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
            // UnityEngine.Object's bool conversion is false for null, so an absent squad is
            // skipped.
            if (squad) squad.AddMember(body.master);
            return body;
        }

        // The health lost to one 1-damage, proc-coefficient-1 hit; a kill loses everything.
        float Hit(CharacterBody victim, CharacterBody attacker = null)
        {
            float before = victim.healthComponent.health;
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = (attacker ?? holder).gameObject, damage = 1f, procCoefficient = 1f });
            return before - victim.healthComponent.health;
        }

        /// <summary>
        /// Each object also gets a BossGroup before T, so teleporter and encounter components find
        /// one on the same GameObject.
        /// </summary>
        static T Object<T>(string name = "Encounter") where T : Component
        {
            GameObject go = new GameObject(name);
            go.AddComponent<BossGroup>();
            return go.AddComponent<T>();
        }

        [Fact]
        public void ProcInstakillsMonstersAndHitsTrackedBossesForBonusDamage()
        {
            StartWithLenses();
            Assert.Equal(1000f, Hit(Monster("LemurianBody")));

            // The squad of the teleporter's boss group is what makes its members teleporter bosses
            // here.
            CombatSquad teleporterSquad = Object<TeleporterInteraction>("Teleporter").bossGroup.combatSquad;
            CharacterBody boss = Monster("TitanBody", teleporterSquad);
            Assert.Equal(Bonus, Hit(boss));
            // A body without the item deals only the 1 damage.
            Assert.Equal(Native, Hit(boss, Body(TeamIndex.Player)));
            // A blocked hit deals nothing, so the native roll cannot fire and there is no bonus.
            boss.AddBuff(DLC1Content.Buffs.BearVoidReady);
            Assert.Equal(0f, Hit(boss));
            CharacterBody summon = Monster("TitanGoldBody");
            // The summon is owned by the boss but in no squad, so it is instakilled like any
            // monster.
            summon.master.minionOwnership.SetOwner(boss.master);
            Assert.Equal(1000f, Hit(summon));
            // A member of an encounter squad that is neither teleporter nor final boss gets
            // neither the instakill nor the bonus.
            Assert.Equal(Native, Hit(Monster("VagrantBody", Object<ScriptedCombatEncounter>().combatSquad)));

            ScriptedCombatEncounter arena = Object<ScriptedCombatEncounter>("BrotherEncounter");
            EntityStateMachine machine = arena.gameObject.AddComponent<EntityStateMachine>();
            // The arena counts only while its state machine is in a
            // BrotherEncounterPhaseBaseState.
            machine.SetState(new BrotherEncounterPhaseBaseState());
            CharacterBody mithrix = Monster("BrotherBody", arena.combatSquad);
            Assert.Equal(Bonus, Hit(mithrix));
            // After switching to a plain EntityState, Mithrix gets only the native damage.
            machine.SetState(new EntityStates.EntityState());
            Assert.Equal(Native, Hit(mithrix));
        }

        [Fact]
        public void EncounterBossesCountOnlyLiveEncounterMembersWithTheirBodyNames()
        {
            StartWithLenses();
            ScriptedCombatEncounter gone = Object<ScriptedCombatEncounter>(), voidPhase = Object<ScriptedCombatEncounter>();
            // gone is destroyed before it goes into the phase list, so the gauntlet holds one dead
            // and one live encounter.
            UnityEngine.Object.Destroy(gone.gameObject);
            Object<VoidRaidGauntletController>().phaseEncounters = new[] { gone, voidPhase };
            // A body with a final-boss body name in the live phase's squad gets the bonus; a
            // Lemurian in the same squad does not.
            CharacterBody voidling = Monster("MiniVoidRaidCrabBodyPhase1", voidPhase.combatSquad);
            Assert.Equal(Bonus, Hit(voidling));
            Assert.Equal(Native, Hit(Monster("LemurianBody", voidPhase.combatSquad)));
            // A summon that joined its owner's squad is still no final boss, whatever its name.
            CharacterBody summon = Monster("MiniVoidRaidCrabBodyPhase2");
            summon.master.minionOwnership.SetOwner(voidling.master);
            voidPhase.combatSquad.AddMember(summon.master);
            Assert.Equal(Native, Hit(summon));

            ChampRushMissionController reaper = Object<ChampRushMissionController>();
            reaper.reaperSecondPhase = Object<ScriptedCombatEncounter>();
            // Only the encounter set as the reaper's second phase is tracked, and its member gets
            // the bonus.
            Assert.Equal(Bonus, Hit(Monster("ReaperBossBody", reaper.reaperSecondPhase.combatSquad)));

            SolusWebMissionController solus = Object<SolusWebMissionController>();
            CharacterBody heart = Monster("SolusHeartBody", solus.combatSquad);
            Assert.Equal(Bonus, Hit(heart));
            // Deactivating the mission controller's object stops its squad from counting.
            solus.gameObject.SetActive(false);
            Assert.Equal(Native, Hit(heart));

            // The scavenger encounter's name carries (Clone). While it sits in the active scene
            // its member gets only the native damage, and after the move to a newly created scene
            // it gets the bonus.
            ScriptedCombatEncounter scav = Object<ScriptedCombatEncounter>("ScavLunarEncounter(Clone)");
            CharacterBody lunar = Monster("ScavLunar1Body", scav.combatSquad);
            Assert.Equal(Native, Hit(lunar));
            SceneManager.MoveGameObjectToScene(scav.gameObject, SceneManager.CreateScene("limbo"));
            Assert.Equal(Bonus, Hit(lunar));
        }
    }
}
