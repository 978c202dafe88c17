/*
 * Pure rules behind the proc patches: which body names count as a final boss for each encounter,
 * plus the plain arithmetic for boss damage, Seed healing, Lenses chance and Behemoth falloff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
namespace ZalsaTro;
public static class ProcRules {
 public static readonly IReadOnlyDictionary<FinalEncounter,string[]> Bodies=new Dictionary<FinalEncounter,string[]>{
  [FinalEncounter.Mithrix]=new[]{"BrotherBody","BrotherHurtBody","BrotherThroneBody"},
  [FinalEncounter.FalseSon]=new[]{"FalseSonBossBody","FalseSonBossBodyLunarShard","FalseSonBossBodyBrokenLunarShard"},
  [FinalEncounter.Providence]=new[]{"BrotherHauntBody"},
  [FinalEncounter.Voidling]=new[]{"MiniVoidRaidCrabBodyPhase1","MiniVoidRaidCrabBodyPhase2","MiniVoidRaidCrabBodyPhase3","MiniVoidRaidCrabBodyBase","VoidRaidCrabBody"},
  [FinalEncounter.SolusHeart]=new[]{"SolusHeartBody","SolusHeartBody_Offering"},
  [FinalEncounter.Reaper]=new[]{"ReaperBossBody"},
  [FinalEncounter.LunarScavenger]=new[]{"ScavLunar1Body","ScavLunar2Body","ScavLunar3Body","ScavLunar4Body"},
 };
 /// <summary>
 /// Only an encounter member that is not a summon and whose body name is listed for that encounter
 /// qualifies.
 /// </summary>
 public static bool FinalBoss(FinalEncounter encounter,string bodyName,bool member,bool summon)=>member&&!summon&&Array.IndexOf(Bodies[encounter],bodyName)>=0;
 public static bool TeleporterBoss(bool member,bool summonedByMember)=>member&&!summonedByMember;
 public static float BossDamage(float holderDamage,float coefficient)=>holderDamage*coefficient;
 public static float SeedScale(float nativeProc,bool active,float heal)=>active?heal:nativeProc;
 /// <summary>
 /// Scales linearly, so 3 items at proc coefficient 0.5 give 0.75.
 /// </summary>
 public static float LensesChance(int items,float procCoefficient)=>.5f*items*procCoefficient;
 /// <summary>
 /// Interpolates from 0.6 at the centre to edge at the radius, with the distance ratio clamped to
 /// 0..1. For example, edge 0.2, distance 5 and radius 10 give 0.6 - 0.4*0.5 = 0.4, and a radius of
 /// 0 or less gives 0.6.
 /// </summary>
 public static float BehemothCoefficient(float distance,float radius,float edge)=>.6f+(edge-.6f)*(radius>0?Math.Min(1,Math.Max(0,distance/radius)):0);
}
