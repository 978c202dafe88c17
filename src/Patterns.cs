/*
 * Locates single IL instructions inside a Mono.Cecil instruction list by matching short, fixed
 * runs of opcodes, field names, method names and float constants. Each public finder returns the
 * index of the one matching instruction, or an offset from it. Finders go through One, which
 * throws when the pattern matches zero or several times, so a changed method body fails loudly
 * instead of being patched in the wrong place.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ZalsaTro;

public static class Patterns
{
    /// <summary>
    /// Matches on the field name alone; the declaring type is not checked.
    /// </summary>
    static bool Field(Instruction i, string name) => i.Operand is FieldReference f && f.Name == name;
    static bool Call(Instruction i, string name) => i.Operand is MethodReference m && m.Name == name;
    /// <summary>
    /// Uses exact float equality on the unboxed Ldc_R4 operand, so only the literal constant
    /// matches.
    /// </summary>
    public static bool Float(Instruction i, float value) => i.OpCode == OpCodes.Ldc_R4 && (float)i.Operand == value;
    /// <summary>
    /// Materializes the matches so the count can be reported; the label appears in the exception
    /// message.
    /// </summary>
    static int One(System.Collections.Generic.IEnumerable<int> indices, string label)
    {
        var all = indices.ToArray();
        if (all.Length != 1) throw new System.InvalidOperationException($"{label}: expected exactly one match, got {all.Length}");
        return all[0];
    }
    /// <summary>
    /// Yields every index whose predicate holds; each predicate does its own bounds checks before
    /// reading ins[i + n].
    /// </summary>
    static System.Collections.Generic.IEnumerable<int> Find(System.Collections.Generic.IList<Instruction> ins, System.Func<int, bool> predicate) =>
        Enumerable.Range(0, ins.Count).Where(predicate);
    /// <summary>
    /// Reads the local index from a VariableDefinition operand (the long and short forms) or from
    /// the fixed 0–3 opcodes; anything else gives -1, which never equals a real local index.
    /// </summary>
    static int Local(Instruction i) => i.Operand is VariableDefinition v ? v.Index : i.OpCode == OpCodes.Ldloc_0 || i.OpCode == OpCodes.Stloc_0 ? 0 : i.OpCode == OpCodes.Ldloc_1 || i.OpCode == OpCodes.Stloc_1 ? 1 : i.OpCode == OpCodes.Ldloc_2 || i.OpCode == OpCodes.Stloc_2 ? 2 : i.OpCode == OpCodes.Ldloc_3 || i.OpCode == OpCodes.Stloc_3 ? 3 : -1;
    public static int ItemLocal(System.Collections.Generic.IList<Instruction> ins, string item)
    {
        // Matches a load of the named field, then a GetItemCountEffective call, then any Stloc
        // variant, and returns the local that receives the count.
        var stores = One(Find(ins, i => i + 2 < ins.Count && Field(ins[i], item) && Call(ins[i + 1], "GetItemCountEffective") && ins[i + 2].OpCode.Code.ToString().StartsWith("Stloc")), item);
        return Local(ins[stores + 2]);
    }
    public static int Polylute(System.Collections.Generic.IList<Instruction> ins)
    {
        var item = One(Find(ins, i => Field(ins[i], "ChainLightningVoid")), "Polylute item");
        // The coefficient must lie within 55 instructions after the single ChainLightningVoid
        // reference and be followed, within the 10 instructions starting at it, by an
        // OnHitProcDamage call.
        var coefficient = One(Find(ins, i => i > item && i < item + 55 && Float(ins[i], .6f) && ins.Skip(i).Take(10).Any(x => Call(x, "OnHitProcDamage"))), "Polylute coefficient");
        // Confirms that some method of VoidLightningOrb is referenced within 16 instructions of
        // the coefficient; otherwise the surrounding code is treated as changed.
        if (!ins.Skip(coefficient).Take(16).Any(x => x.Operand is MethodReference m && m.DeclaringType.FullName == "RoR2.Orbs.VoidLightningOrb"))
            throw new System.InvalidOperationException("Polylute orb changed");
        return coefficient;
    }
    public static int BandDamage(System.Collections.Generic.IList<Instruction> ins, bool fire)
    {
        var local = ItemLocal(ins, fire ? "FireRing" : "IceRing");
        // Each band has its own constant, and it must be directly multiplied by that band's item
        // count.
        var expected = fire ? 3f : 2.5f;
        return One(Find(ins, i => i + 4 < ins.Count && Float(ins[i], expected) && Local(ins[i + 1]) == local && ins[i + 2].OpCode == OpCodes.Conv_R4 && ins[i + 3].OpCode == OpCodes.Mul && ins.Skip(i).Take(13).Any(x => Call(x, "OnHitProcDamage"))), "Band damage");
    }
    public static int Slow(System.Collections.Generic.IList<Instruction> ins)
    {
        var band = ItemLocal(ins, "IceRing");
        var call = One(Find(ins, i => i + 5 < ins.Count && Field(ins[i], "Slow80") && Float(ins[i + 1], 3f) && Local(ins[i + 2]) == band && ins[i + 3].OpCode == OpCodes.Conv_R4 && ins[i + 4].OpCode == OpCodes.Mul && Call(ins[i + 5], "AddTimedBuff")), "Runald slow");
        // Returns the index just past the AddTimedBuff call, i.e. the instruction that follows it.
        return call + 1;
    }
    public static int LightFlux(System.Collections.Generic.IList<Instruction> ins)
    {
        var local = ItemLocal(ins, "HalfAttackSpeedHalfCooldowns");
        // Matches count + 1 converted to float and used as a divisor, then stored; for a count of
        // 2 the value is divided by 3.
        return One(Find(ins, i => i + 5 < ins.Count && ins[i].OpCode.Code.ToString().StartsWith("Ldloc") && Local(ins[i]) == local && ins[i + 1].OpCode == OpCodes.Ldc_I4_1 && ins[i + 2].OpCode == OpCodes.Add && ins[i + 3].OpCode == OpCodes.Conv_R4 && ins[i + 4].OpCode == OpCodes.Div && ins[i + 5].OpCode.Code.ToString().StartsWith("Stloc")), "Light Flux divisor");
    }
    public static int Faraday(System.Collections.Generic.IList<Instruction> ins)
    {
        // The instruction at i + 1, between the static field load and JumpDamageStrikeCharge, is
        // not constrained.
        return One(Find(ins, i => i + 4 < ins.Count && Field(ins[i], "MoveSpeedVelocityPerCharge") && ins[i].OpCode == OpCodes.Ldsfld && Field(ins[i + 2], "JumpDamageStrikeCharge") && Call(ins[i + 3], "GetBuffCount") && ins[i + 4].OpCode == OpCodes.Conv_R4), "Faraday speed read");
    }
    public static int RadiusFilter(System.Collections.Generic.IList<Instruction> ins) =>
        One(Find(ins, i => Call(ins[i], "HurtBoxPassesFilter") && i + 1 < ins.Count && ins[i + 1].OpCode.FlowControl == FlowControl.Cond_Branch), "Overlap filter");
    public static int ArmorAnchor(System.Collections.Generic.IList<Instruction> ins) =>
        One(Find(ins, i => i + 1 < ins.Count && ins[i].OpCode == OpCodes.Ldarg_0 && Field(ins[i + 1], "onRecalculateStats")), "Final stat notification");
}
