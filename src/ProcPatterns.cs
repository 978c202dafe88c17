/*
 * Locates fixed points in native IL with Mono.Cecil instruction patterns and patches them through
 * MonoMod cursors. Each finder requires exactly one match through One and throws otherwise, so a
 * changed game method fails loudly instead of being patched at the wrong spot. The emitters call a
 * finder, place the cursor at or just after the returned index, and insert a delegate. That
 * delegate takes the native value from the stack plus any extra loaded arguments and leaves a
 * replacement. Checks whose index is not returned only guard the patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
namespace ZalsaTro;

public static class ProcPatterns {
 static bool Field(Instruction i,string name)=>i.Operand is FieldReference f&&f.Name==name;
 static bool Call(Instruction i,string name)=>i.Operand is MethodReference m&&m.Name==name;
 static int Local(Instruction i)=>i.Operand is VariableDefinition v?v.Index:-1;
 /// <summary>
 /// Tests every index with the predicate; zero matches or several matches both throw, with the
 /// label and the count in the message.
 /// </summary>
 static int One(IList<Instruction> ins,Func<int,bool> predicate,string label){var m=Enumerable.Range(0,ins.Count).Where(predicate).ToArray();if(m.Length!=1)throw new InvalidOperationException(label+": expected one match, got "+m.Length);return m[0];}
 /// <summary>
 /// Matches the item local converted to float and multiplied by the hit's procCoefficient, ahead of
 /// a Heal call whose last pushed argument is the int 1. The returned index is the procCoefficient
 /// load, so a delegate inserted after it rewrites only that factor.
 /// </summary>
 public static int Seed(IList<Instruction> ins){int item=Patterns.ItemLocal(ins,"Seed");return One(ins,i=>i+7<ins.Count&&Local(ins[i])==item&&ins[i].OpCode.Code.ToString().StartsWith("Ldloc")&&ins[i+1].OpCode==OpCodes.Conv_R4&&ins[i+2].OpCode==OpCodes.Ldarg_1&&Field(ins[i+3],"procCoefficient")&&ins[i+4].OpCode==OpCodes.Mul&&ins[i+6].OpCode==OpCodes.Ldc_I4_1&&Call(ins[i+7],"Heal"),"Seed heal amount")+3;}
 /// <summary>
 /// Returns the index of the value Patterns.Float matches as 1, which is multiplied by the item
 /// count, provided an OnHitProcDamage call appears within 13 instructions from it.
 /// </summary>
 public static int SingularityDamage(IList<Instruction> ins){int item=Patterns.ItemLocal(ins,"ElementalRingVoid");return One(ins,i=>i+3<ins.Count&&Patterns.Float(ins[i],1)&&Local(ins[i+1])==item&&ins[i+2].OpCode==OpCodes.Conv_R4&&ins[i+3].OpCode==OpCodes.Mul&&ins.Skip(i).Take(13).Any(x=>Call(x,"OnHitProcDamage")),"Singularity aggregate coefficient");}
 /// <summary>
 /// Finds the value 20 compared by ble.s, where the cooldown field must appear in the 20
 /// instructions before it.
 /// </summary>
 public static int SingularityCooldown(IList<Instruction> ins)=>One(ins,i=>i+1<ins.Count&&Patterns.Float(ins[i],20)&&ins[i+1].OpCode.Code==Code.Ble_S&&ins.Skip(Math.Max(0,i-20)).Take(20).Any(x=>Field(x,"ElementalRingVoidCooldown")),"Singularity cooldown loop bound");
 /// <summary>
 /// Before returning the boss check, confirms that a 0.5 value and a LocalCheckRoll call still
 /// follow the item reference within 24 and 28 instructions. The get_isBoss call must lie in the 19
 /// instructions before the item and feed a brtrue.s.
 /// </summary>
 public static int LensesBossGate(IList<Instruction> ins){int item=One(ins,i=>Field(ins[i],"CritGlassesVoid"),"Lenses item");if(!ins.Skip(item).Take(24).Any(x=>Patterns.Float(x,.5f))||!ins.Skip(item).Take(28).Any(x=>x.Operand is MethodReference m&&m.Name.Contains("LocalCheckRoll")))throw new InvalidOperationException("Native Lenses chance/roll changed");return One(ins,i=>i<item&&i>item-20&&Call(ins[i],"get_isBoss")&&ins[i+1].OpCode.Code==Code.Brtrue_S,"Lenses native boss gate");}
 /// <summary>
 /// The falloff access must be preceded by a load of 0. The returned Fire call must sit within 130
 /// instructions after the item, come after a 0.6 value, and directly follow a damageType field
 /// access.
 /// </summary>
 public static int BehemothFire(IList<Instruction> ins){int item=One(ins,i=>Field(ins[i],"Behemoth"),"Behemoth item");int falloff=One(ins,i=>i>item&&i<item+130&&Field(ins[i],"falloffModel"),"Behemoth native falloff");if(ins[falloff-1].OpCode!=OpCodes.Ldc_I4_0)throw new InvalidOperationException("Behemoth native falloff is no longer None");return One(ins,i=>i>item&&i<item+130&&ins[i].Operand is MethodReference m&&m.DeclaringType.FullName=="RoR2.BlastAttack"&&m.Name=="Fire"&&ins.Skip(item).Take(i-item).Any(x=>Patterns.Float(x,.6f))&&Field(ins[i-1],"damageType"),"Native Behemoth blast call");}
 public static int BlastBaseDamage(IList<Instruction> ins)=>One(ins,i=>i+3<ins.Count&&Field(ins[i],"baseDamage")&&ins[i+2].OpCode==OpCodes.Mul&&Field(ins[i+3],"damage"),"Blast per-hit damage");
 /// <summary>
 /// Only checks that local 3 receives the square root of distanceSqr, which BehemothDamage later
 /// loads; the index itself is discarded.
 /// </summary>
 public static void BlastDistance(IList<Instruction> ins)=>One(ins,i=>i+2<ins.Count&&Field(ins[i],"distanceSqr")&&Call(ins[i+1],"Sqrt")&&ins[i+2].OpCode==OpCodes.Stloc_3,"Native blast distance");
 /// <summary>
 /// Throws unless the method references the field and has exactly one ret.
 /// </summary>
 public static void ValidatePhase(MethodDefinition method,string field){if(!method.Body.Instructions.Any(i=>Field(i,field))||method.Body.Instructions.Count(i=>i.OpCode==OpCodes.Ret)!=1)throw new InvalidOperationException("Encounter phase ownership changed: "+method.FullName);}
}
public static class ProcEmitters {
 public static void Seed(ILContext il,Func<bool> active,float heal){var c=new ILCursor(il){Index=ProcPatterns.Seed(il.Body.Instructions)+1};c.EmitDelegate<Func<float,float>>(native=>ProcRules.SeedScale(native,active(),heal));}
 /// <summary>
 /// Edits are applied from the highest index down, so inserting at one spot cannot shift the index
 /// of the other.
 /// </summary>
 public static void Singularity(ILContext il,Func<bool> active,float damage,int cooldown){int damageIndex=ProcPatterns.SingularityDamage(il.Body.Instructions);int cooldownIndex=ProcPatterns.SingularityCooldown(il.Body.Instructions);foreach(var edit in new[]{(damageIndex,damage),(cooldownIndex,(float)cooldown)}.OrderByDescending(x=>x.Item1))Emitters.Constant(il,edit.Item1,active,edit.Item2);}
 /// <summary>
 /// Inserted after get_isBoss: the native bool and argument 0 go to the gate, and brtrue.s then
 /// tests the gate's result.
 /// </summary>
 public static void LensesGate<TVictim>(ILContext il,Func<bool,TVictim,bool> gate){int boss=ProcPatterns.LensesBossGate(il.Body.Instructions);var c=new ILCursor(il){Index=boss+1};c.Emit(OpCodes.Ldarg_0);c.EmitDelegate<Func<bool,TVictim,bool>>(gate);}
 /// <summary>
 /// Inserted right before the Fire call, so the delegate receives and returns the value on top of
 /// the stack.
 /// </summary>
 public static void BehemothMark<TBlast>(ILContext il,Func<TBlast,TBlast> mark)=>new ILCursor(il){Index=ProcPatterns.BehemothFire(il.Body.Instructions)}.EmitDelegate<Func<TBlast,TBlast>>(mark);
 public static void BehemothDamage<TBlast>(ILContext il,Func<float,TBlast,float,float> damage) {
  // The delegate gets the native base damage, argument 0 and the distance in local 3, and its
  // result replaces the base damage before the multiply.
  int baseDamage=ProcPatterns.BlastBaseDamage(il.Body.Instructions);ProcPatterns.BlastDistance(il.Body.Instructions);var c=new ILCursor(il){Index=baseDamage+1};c.Emit(OpCodes.Ldarg_0);c.Emit(OpCodes.Ldloc_3);c.EmitDelegate<Func<float,TBlast,float,float>>(damage);
 }
 /// <summary>
 /// MoveAfterLabels retargets branches that jumped to the ret onto the inserted code, so the
 /// callback runs with argument 0 on every exit path.
 /// </summary>
 public static void AtReturn<T>(ILContext il,Action<T> callback){var ret=il.Body.Instructions.Where(i=>i.OpCode==OpCodes.Ret).ToArray();if(ret.Length!=1)throw new InvalidOperationException("Expected one lifecycle return");var c=new ILCursor(il);c.Goto(ret[0]);c.MoveAfterLabels();c.Emit(OpCodes.Ldarg_0);c.EmitDelegate<Action<T>>(callback);}
}
