/*
 * Extends the War Cry frenzy buff with kills and swaps movement values for harpoon and nectar
 * holders, gated by flags in the shared ready array and, for state changes, by running on the
 * server. Grant starts a frenzy and records its timed-buff entry in a weak per-body table, and
 * Kill lengthens that same entry. Death, inventory loss, body destruction and expiry drop the
 * record. Validate must run before any call that reads the timed-buff list, and Enable and Dispose
 * add and remove the same three hooks.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;
namespace ZalsaTro;

/// <summary>Kill-driven frenzy timers and movement bonuses.</summary>
internal sealed class KillFeature:IDisposable {
 readonly Settings s;
 readonly bool[] ready;
 FieldInfo timers;
 internal KillFeature(Settings s,bool[] ready){this.s=s;this.ready=ready;}
 /// <summary>
 /// Resolves the body's timed-buff list by reflection and fails early if it is absent or no longer
 /// a List of TimedBuff, so Timers can cast without further checks.
 /// </summary>
 internal void Validate(){timers=typeof(CharacterBody).GetField("timedBuffs",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)??throw new MissingFieldException("CharacterBody.timedBuffs");if(timers.FieldType!=typeof(List<CharacterBody.TimedBuff>))throw new InvalidOperationException("Native timed buff list changed");}
 List<CharacterBody.TimedBuff> Timers(CharacterBody body)=>(List<CharacterBody.TimedBuff>)timers.GetValue(body);
 /// <summary>
 /// Unity's bool conversion treats a destroyed body or a missing inventory as false, which gives 0.
 /// </summary>
 static int Count(CharacterBody b,ItemDef item)=>b&&b.inventory?b.inventory.GetItemCountEffective(item):0;
 static bool Alive(CharacterBody b)=>b&&b.healthComponent&&b.healthComponent.alive;
 /// <summary>
 /// Returns the recorded activation only while its entry is still a live War Cry timer in the
 /// body's list and the body still has the buff; a stale record is dropped so later calls start
 /// clean.
 /// </summary>
 Activation Current(CharacterBody body){
  Activation a;
  if(activations.TryGetValue(body,out a)&&a.entry.buffIndex==RoR2Content.Buffs.WarCryBuff.buffIndex&&a.entry.timer>0&&Timers(body).Contains(a.entry)&&body.HasBuff(RoR2Content.Buffs.WarCryBuff))return a;
  activations.Remove(body);return null;
 }
 /// <summary>
 /// Adds to the entry's remaining time whatever KillRules.Earn grants for these kills, passing the
 /// running spent total by reference so it carries across calls alongside the fixed allowance.
 /// </summary>
 void Extend(Activation a,int kills)=>a.entry.timer+=KillRules.Earn(ref a.spent,kills,s.FrenzyBonus,a.allowance);
 internal void Kill(CharacterBody body,int kills){
  if(!ready[14]||!NetworkServer.active)return;
  // Dying or losing the item ends tracking without touching the buff itself.
  if(!Alive(body)||Count(body,RoR2Content.Items.WarCryOnMultiKill)<=0){activations.Remove(body);return;}
  var a=Current(body);if(a!=null)Extend(a,kills);
 }
 internal void Grant(CharacterBody body,BuffDef buff,float native,int kills){
  // With the feature off, the native grant runs unchanged.
  if(!ready[14]){body.AddTimedBuff(buff,native);return;}
  // An existing buff blocks a new grant, so a running frenzy is not restarted here.
  if(!NetworkServer.active||!Alive(body)||Count(body,RoR2Content.Items.WarCryOnMultiKill)<=0||body.HasBuff(buff))return;
  // ConditionalWeakTable.Add throws on an existing key, so any leftover record is cleared first.
  activations.Remove(body);
  int count=Count(body,RoR2Content.Items.WarCryOnMultiKill);
  body.AddTimedBuff(buff,KillRules.FrenzyBase(count,s.FrenzyFirst,s.FrenzyAdditional));
  // The newest positive-timer entry for this buff is taken as the one just added; if none is
  // found, no activation is tracked.
  var entry=Timers(body).LastOrDefault(t=>t.buffIndex==buff.buffIndex&&t.timer>0);if(entry==null)return;
  var a=new Activation{entry=entry,allowance=KillRules.FrenzyBase(count,s.FrenzyAllowance,s.FrenzyAllowanceAdditional)};activations.Add(body,a);
  Extend(a,KillRules.SubsequentKills(kills,body.multiKillCount-kills,4));
 }
 /// <summary>
 /// The cast to object forces a reference comparison, so only the expiry of the exact tracked entry
 /// drops the record.
 /// </summary>
 internal void Expire(CharacterBody body,CharacterBody.TimedBuff entry){Activation a;if(activations.TryGetValue(body,out a)&&(object)a.entry==entry)activations.Remove(body);}
 /// <summary>
 /// Harpoon holders get the fixed setting instead of the native value; without the item or the
 /// flag, the native value passes through.
 /// </summary>
 internal float Speed(float native,CharacterBody body)=>ready[15]&&Count(body,DLC1Content.Items.MoveSpeedOnKill)>0?s.HarpoonSpeed:native;
 internal float Nectar(float native,float bonus,CharacterBody body)=>ready[16]&&Count(body,DLC2Content.Items.BoostAllStats)>0?KillRules.NectarAcceleration(native,bonus,body.moveSpeed):native;
 internal void Enable(){On.RoR2.GlobalEventManager.OnCharacterDeath+=Death;CharacterBody.onBodyInventoryChangedGlobal+=Inventory;CharacterBody.onBodyDestroyGlobal+=Destroyed;}

 void ClearFrenzy(CharacterBody body){
  // A buff stack is removed only if the tracked entry was still in the list, so a timer that
  // already ran out does not cost an extra stack.
  Activation a;if(activations.TryGetValue(body,out a)&&a.entry.buffIndex==RoR2Content.Buffs.WarCryBuff.buffIndex&&Timers(body).Remove(a.entry))body.RemoveBuff(a.entry.buffIndex);
  activations.Remove(body);
 }
 void Inventory(CharacterBody body){if(!NetworkServer.active)return;if(ready[14]&&Count(body,RoR2Content.Items.WarCryOnMultiKill)<=0)ClearFrenzy(body);if(ready[15]&&Count(body,DLC1Content.Items.MoveSpeedOnKill)<=0)body.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);}
 void Destroyed(CharacterBody body)=>activations.Remove(body);
 /// <summary>
 /// Weak keys let destroyed bodies be collected even if no hook removes their record.
 /// </summary>
 readonly ConditionalWeakTable<CharacterBody,Activation> activations=new ConditionalWeakTable<CharacterBody,Activation>();
 void Death(On.RoR2.GlobalEventManager.orig_OnCharacterDeath orig,GlobalEventManager manager,DamageReport report){
  // The native death handling runs first, and cleanup follows only for a body that is now dead, on
  // the server.
  orig(manager,report);var body=report.victimBody;if(!body||Alive(body)||!NetworkServer.active)return;
  if(ready[14])ClearFrenzy(body);
  if(ready[15])body.ClearTimedBuffs(DLC1Content.Buffs.KillMoveSpeed);
 }
 public void Dispose(){On.RoR2.GlobalEventManager.OnCharacterDeath-=Death;CharacterBody.onBodyInventoryChangedGlobal-=Inventory;CharacterBody.onBodyDestroyGlobal-=Destroyed;}
 sealed class Activation{internal CharacterBody.TimedBuff entry;internal float spent,allowance;}
}
