/*
 * Rewrites method bodies through MonoMod: each helper finds an anchor, throwing
 * InvalidOperationException before any edit if it is missing or ambiguous, then inserts or
 * substitutes a delegate call. Most insertions pass the value already on the stack, with pushed
 * arguments, through a delegate whose result replaces it.
 */
using System; using System.Linq; using Mono.Cecil.Cil; using MonoMod.Cil;
namespace ZalsaTro;
/// <summary>
/// The delegate takes the string and T that the removed call consumed; MoveAfterLabels keeps
/// branches aimed at each call landing on its replacement.
/// </summary>
public static class DefenseEmitters { public static void ShieldSound<T>(ILContext il,Func<string,T,uint> sound){var calls=il.Body.Instructions.Where(i=>DefensePatterns.Call(i,"PlaySound")).ToArray();if(calls.Length!=2||!il.Body.Instructions.Any(i=>i.OpCode==OpCodes.Ldstr&&(string)i.Operand=="Play_item_proc_personal_shield_recharge")||!il.Body.Instructions.Any(i=>i.OpCode==OpCodes.Ldstr&&(string)i.Operand=="Play_item_use_shieldBooster_regen")) throw new InvalidOperationException("Shield start sound paths changed");foreach(var target in calls){var c=new ILCursor(il);c.Goto(target,MoveType.Before);c.MoveAfterLabels();c.Remove();c.EmitDelegate(sound);}}
 /// <summary>
 /// Placed just before the setter, so the value about to be stored passes through recharge.
 /// </summary>
 public static void ShieldRecharge<T>(ILContext il,Func<float,T,float> recharge){var shield=il.Body.Instructions.Where(i=>DefensePatterns.Call(i,"set_Networkshield")).ToArray();if(shield.Length!=1||!il.Body.Instructions.Any(i=>DefensePatterns.Field(i,"isShieldRegenForced")))throw new InvalidOperationException("Actual shield regeneration write changed");var c=new ILCursor(il);c.Goto(shield[0],MoveType.Before);c.MoveAfterLabels();c.Emit(OpCodes.Ldarg_0);c.EmitDelegate(recharge);}
 /// <summary>
 /// Writes arrive in descending index order, so each insertion leaves the earlier indices
 /// unchanged; kind 0, 1 and 2 mean health, shield and barrier.
 /// </summary>
 public static void ResourceWrites<T>(ILContext il,Func<float,T,int,float> record) { foreach(var dst in DefensePatterns.ResourceWrites(il.Body.Instructions)){var c=new ILCursor(il){Index=dst.index};c.Emit(OpCodes.Ldarg_0);c.Emit(OpCodes.Ldc_I4,dst.kind);c.EmitDelegate(record);}}
 /// <summary>
 /// Lands after the ldarg.1 load, so the amount subtracted from timer is filtered.
 /// </summary>
 public static void BuffDelta<TBody,TBuff>(ILContext il,Func<float,TBody,TBuff,float> delta) { var c=new ILCursor(il){Index=DefensePatterns.BuffDelta(il.Body.Instructions)+1};c.Emit(OpCodes.Ldarg_0);c.Emit(OpCodes.Ldloc_1);c.EmitDelegate(delta);}
 /// <summary>
 /// The forced-regeneration load lies after g inside its window, so patching it first keeps g
 /// valid.
 /// </summary>
 public static void ShieldGate<T>(ILContext il,Func<bool,T,bool> gate,Func<bool,T,bool> forcedGate) { int g=DefensePatterns.ShieldGate(il.Body.Instructions); int first=il.Body.Instructions.Select((instruction,index)=>(instruction,index)).Single(x=>DefensePatterns.Field(x.instruction,"isShieldRegenForced")).index;var c=new ILCursor(il){Index=first+1};c.Emit(OpCodes.Ldarg_0);c.EmitDelegate(forcedGate);c.Index=g+1;c.Emit(OpCodes.Ldarg_0);c.EmitDelegate(gate);}
 public static void Raincoat<T>(ILContext il,Action<T> prevention){var c=new ILCursor(il){Index=DefensePatterns.RaincoatBarrier(il.Body.Instructions)+1};c.Emit(OpCodes.Ldarg_0);c.EmitDelegate(prevention);}
 /// <summary>
 /// One past MovementBonus's result is after the numerator load, so in X * (Y / Z) only Y is
 /// adjusted.
 /// </summary>
 public static void Movement<T>(ILContext il,Func<float,T,float> bonus){var c=new ILCursor(il){Index=DefensePatterns.MovementBonus(il.Body.Instructions)+1};c.Emit(OpCodes.Ldarg_0);c.EmitDelegate(bonus);}
 /// <summary>
 /// MoveAfterLabels makes branches to the single return also pass the returned value through decay.
 /// </summary>
 public static void Decay<T>(ILContext il,Func<float,T,float> decay){if(il.Body.Instructions.Count(i=>i.OpCode==OpCodes.Ret)!=1||!il.Body.Instructions.Any(i=>DefensePatterns.Call(i,"get_fullBarrier")))throw new InvalidOperationException("Barrier decay method changed");var c=new ILCursor(il);c.Goto(il.Body.Instructions.Last(),MoveType.Before);c.MoveAfterLabels();c.Emit(OpCodes.Ldarg_0);c.EmitDelegate(decay);}
 /// <summary>
 /// grant consumes the receiver, buff and float that were pushed for the removed AddTimedBuff call.
 /// </summary>
 public static void WakeSteal<TBody,TBuff>(ILContext il,Action<TBody,TBuff,float> grant){var c=new ILCursor(il){Index=DefensePatterns.WakeSteal(il.Body.Instructions)};c.Remove();c.EmitDelegate(grant);}
 public static void WakeDamage<THealth,TInfo>(ILContext il,Func<float,THealth,TInfo,float> reduce){var c=new ILCursor(il){Index=DefensePatterns.WakeDamage(il.Body.Instructions)+1};c.Emit(OpCodes.Ldarg_0);c.Emit(OpCodes.Ldarg_1);c.EmitDelegate(reduce);}
 /// <summary>
 /// DotTakeDamage runs only to fail before editing unless exactly one TakeDamage call exists.
 /// </summary>
 public static void DotDamage<TDot,TStack>(ILContext il,Func<float,TDot,TStack,float> reduce){int i=DefensePatterns.DotDamage(il.Body.Instructions);DefensePatterns.DotTakeDamage(il.Body.Instructions);var c=new ILCursor(il){Index=i+1};c.Emit(OpCodes.Ldarg_0);c.Emit(OpCodes.Ldloc_3);c.EmitDelegate(reduce);}
 /// <summary>
 /// Placed right before TakeDamage, so its topmost argument is replaced by mark's result.
 /// </summary>
 public static void DotMark<TInfo>(ILContext il,Func<TInfo,TInfo> mark){var c=new ILCursor(il){Index=DefensePatterns.DotTakeDamage(il.Body.Instructions)};c.EmitDelegate(mark);}
 /// <summary>
 /// Inserted at index 0, so add runs on entry.
 /// </summary>
 public static void DotAdded<TStack>(ILContext il,Action<TStack> add){if(!il.Body.Instructions.Any(i=>DefensePatterns.Field(i,"dotDef")))throw new InvalidOperationException("DOT stack lifecycle changed");var c=new ILCursor(il);c.Emit(OpCodes.Ldarg_1);c.EmitDelegate(add);} }
