/*
 * Finds patch anchors in instruction lists by matching operand names, opcode sequences and nearby
 * instructions. Finders rely on One, which requires exactly one matching index and otherwise
 * throws InvalidOperationException naming the anchor.
 */
using System; using System.Collections.Generic; using System.Linq; using Mono.Cecil.Cil; namespace ZalsaTro;
/// <summary>
/// Field and Call compare only the member name, so a load, store or call of any same-named member
/// matches. Local yields -1 for non-local operands.
/// </summary>
public static class DefensePatterns { public static bool Field(Instruction i,string name)=>i.Operand is Mono.Cecil.FieldReference f&&f.Name==name; public static bool Call(Instruction i,string name)=>i.Operand is Mono.Cecil.MethodReference m&&m.Name==name; private static int Local(Instruction i)=>i.Operand is VariableDefinition v?v.Index:-1; private static int One(IList<Instruction> a,Func<int,bool>match,string label){var hits=Enumerable.Range(0,a.Count).Where(match).ToArray(); if(hits.Length!=1) throw new InvalidOperationException($"{label}: expected one match, got {hits.Length}"); return hits[0];}
 /// <summary>
 /// Only setters before the CritGlassesVoid reference count. The method needs one health write and
 /// two each for shield and barrier, and returns them highest index first.
 /// </summary>
 public static (int index,int kind)[] ResourceWrites(IList<Instruction> a){int b=One(a,i=>Field(a[i],"CritGlassesVoid"),"Damage resolution bound");var r=new List<(int,int)>();string[] names={"set_Networkhealth","set_Networkshield","set_Networkbarrier"};for(int k=0;k<3;k++){var x=Enumerable.Range(0,b).Where(i=>Call(a[i],names[k])).ToArray();if(x.Length!=(k==0?1:2)) throw new InvalidOperationException("Resource damage writes changed: "+names[k]);foreach(int i in x)r.Add((i,k));}return r.OrderByDescending(x=>x.Item1).ToArray();}
 /// <summary>
 /// Returns one past the match, which is the ldarg.1 between the timer load and sub.
 /// </summary>
 public static int BuffDelta(IList<Instruction> a)=>One(a,i=>i+3<a.Count&&Field(a[i],"timer")&&a[i+1].OpCode==OpCodes.Ldarg_1&&a[i+2].OpCode==OpCodes.Sub&&Field(a[i+3],"timer"),"Timed-buff countdown delta")+1;
 /// <summary>
 /// The window covers the call and the four instructions after it.
 /// </summary>
 public static int ShieldGate(IList<Instruction> a)=>One(a,i=>Call(a[i],"get_outOfDanger")&&a.Skip(i).Take(5).Any(x=>Field(x,"isShieldRegenForced")),"Shield recharge guard");
 public static int RaincoatBarrier(IList<Instruction> a)=>One(a,i=>Call(a[i],"AddBarrier")&&a.Take(i).Any(x=>Field(x,"ImmuneToDebuffReady")),"Raincoat charge consumption barrier");
 /// <summary>
 /// The sixth instruction must use the first one's local, as in X = X * (Y / Z). The result is one
 /// past X's load.
 /// </summary>
 public static int MovementBonus(IList<Instruction> a)=>One(a,i=>i+5<a.Count&&Local(a[i])>=0&&a[i].OpCode==OpCodes.Ldloc_S&&a[i+1].OpCode==OpCodes.Ldloc_S&&a[i+2].OpCode==OpCodes.Ldloc_S&&a[i+3].OpCode==OpCodes.Div&&a[i+4].OpCode==OpCodes.Mul&&Local(a[i+5])==Local(a[i])&&a.Skip(i).Take(45).Any(x=>Call(x,"set_moveSpeed")),"Movement bonus numerator")+1;
 /// <summary>
 /// Searches only the 59 instructions after HeadHunter, for an overload whose first parameter is a
 /// BuffIndex.
 /// </summary>
 public static int WakeSteal(IList<Instruction> a){int item=One(a,i=>Field(a[i],"HeadHunter"),"Wake item");return One(a,i=>i>item&&i<item+60&&Call(a[i],"AddTimedBuff")&&a[i].Operand is Mono.Cecil.MethodReference m&&m.Parameters[0].ParameterType.FullName=="RoR2.BuffIndex","Wake-owned stolen buff grant");}
 /// <summary>
 /// Matches a damageCalculation load that is stored, reloaded and stored again.
 /// </summary>
 public static int WakeDamage(IList<Instruction> a)=>One(a,i=>i+3<a.Count&&Field(a[i],"damageCalculation")&&a[i+1].OpCode==OpCodes.Stloc_S&&a[i+2].OpCode==OpCodes.Ldloc_S&&Local(a[i+1])==Local(a[i+2])&&a[i+3].OpCode==OpCodes.Stloc_S,"Final incoming damage calculation");
 /// <summary>
 /// Requires the damage field declared on the DOT stack type, followed by another damage reference.
 /// </summary>
 public static int DotDamage(IList<Instruction> a)=>One(a,i=>Field(a[i],"damage")&&a[i].Operand is Mono.Cecil.FieldReference f&&f.DeclaringType.FullName=="RoR2.DotController/DotStack"&&Field(a[i+1],"damage"),"Per-stack DOT amount");
 public static int DotTakeDamage(IList<Instruction> a)=>One(a,i=>Call(a[i],"TakeDamage"),"DOT damage dispatch");
}
