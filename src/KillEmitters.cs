/*
 * KillPatterns locates single instruction indexes in native methods by matching nearby opcodes,
 * float constants, field names and call names. It throws when a pattern matches zero or several
 * times. KillEmitters uses those indexes to insert or replace instructions so delegates can change
 * Frenzy grants, kill handling, Harpoon timing, cap and speed, Nectar acceleration, and timed-buff
 * expiry. Each emitter resolves its indexes before making its own edits. The Nectar pattern also
 * rejects a body that already has set_acceleration near the move-speed write, which a second
 * Nectar pass would add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace ZalsaTro
{
    // Locates the native Pauldrons/Harpoon/Nectar instruction sites; each pattern must match exactly once.
    public static class KillPatterns
    {
        private static bool F(Instruction i, string name) => DefensePatterns.Field(i, name);
        private static bool C(Instruction i, string name) => DefensePatterns.Call(i, name);
        /// <summary>
        /// Tolerance comparison, so a float constant stored as 0.04 matches the 0.04f literal.
        /// </summary>
        private static bool Float(Instruction i, float value) => i.OpCode == OpCodes.Ldc_R4 &&
            i.Operand is float f && Math.Abs(f - value) < 1e-5f;
        /// <summary>
        /// Tests every index, so a pattern that occurs twice fails loudly instead of silently
        /// patching the first match.
        /// </summary>
        private static int One(IList<Instruction> ins, Func<int, bool> test, string name)
        {
            int[] hits = Enumerable.Range(0, ins.Count).Where(test).ToArray();
            if (hits.Length != 1) throw new InvalidOperationException(name + ": expected one match, got " + hits.Length);
            return hits[0];
        }
        /// <summary>
        /// Expected pattern is a WarCryBuff load seven instructions back, constants 2 and 4, and an
        /// add just before the AddTimedBuff call. The i &gt;= 8 test keeps those offsets inside the
        /// body.
        /// </summary>
        public static int FrenzyGrant(IList<Instruction> ins) => One(ins, i =>
            i >= 8 && C(ins[i], "AddTimedBuff") && F(ins[i - 7], "WarCryBuff") &&
            Float(ins[i - 6], 2) && Float(ins[i - 5], 4) && ins[i - 1].OpCode == OpCodes.Add, "Pauldrons native Frenzy grant");
        /// <summary>
        /// The grant pattern is checked first only to validate the method, and its result is
        /// discarded. The returned index is the one after the store of 1.0 into multiKillTimer.
        /// </summary>
        public static int KillEntry(IList<Instruction> ins)
        { FrenzyGrant(ins); return One(ins, i => F(ins[i], "multiKillTimer") && ins[i].OpCode == OpCodes.Stfld &&
            i > 1 && Float(ins[i - 1], 1), "Native one-second kill window") + 1; }
        public static (int cap, int first, int remove) Harpoon(IList<Instruction> ins)
        {
            int grant = One(ins, i => F(ins[i], "MoveSpeedOnKill"), "Harpoon ownership branch");
            // The cap and duration searches are limited to short windows after the ownership
            // branch, 15 and 4 instructions. This keeps other 5 or 1.0 constants from counting.
            int cap = One(ins, i => i > grant && i < grant + 16 && ins[i].OpCode == OpCodes.Ldc_I4_5, "Harpoon five-stack cap");
            int first = One(ins, i => i > cap && i < cap + 5 && Float(ins[i], 1), "Harpoon native duration");
            // The 0.5 removal interval must sit three instructions after the 1.0 duration. The
            // next 40 instructions must touch KillMoveSpeed and ClearTimedBuffs.
            if (!Float(ins[first + 3], .5f) || !ins.Skip(first).Take(40).Any(x => F(x, "KillMoveSpeed")) ||
                !ins.Skip(first).Take(40).Any(x => C(x, "ClearTimedBuffs"))) throw new InvalidOperationException("Harpoon clear/decay schedule changed");
            return (cap, first, first + 3);
        }
        /// <summary>
        /// Returns the index of the 0.25 constant that is multiplied by the KillMoveSpeed buff
        /// count.
        /// </summary>
        public static int HarpoonSpeed(IList<Instruction> ins) => One(ins, i => i + 4 < ins.Count && Float(ins[i], .25f) &&
            F(ins[i + 2], "KillMoveSpeed") && C(ins[i + 3], "GetBuffCount") && ins[i + 4].OpCode == OpCodes.Conv_R4, "Harpoon movement coefficient");
        public static (int end, VariableDefinition oldMultiplier) Nectar(IList<Instruction> ins)
        {
            int end = One(ins, i => i >= 8 && C(ins[i], "set_moveSpeed") && C(ins[i - 6], "get_moveSpeed") &&
                C(ins[i - 4], "get_moveSpeed") && ins[i - 2].OpCode == OpCodes.Mul && ins[i - 1].OpCode == OpCodes.Add, "Nectar late movement multiplier");
            // The window runs from 40 instructions before to 52 after the write. The 0.04 constant
            // must sit in the first part, and no set_acceleration may appear anywhere in the
            // window, though one must exist earlier.
            int start = end - 40, stop = end + 53;
            if (start >= 0 && stop < ins.Count && ins.Skip(start).Take(40).Any(x => Float(x, .04f)) &&
                !ins.Skip(start).Take(stop - start).Any(x => C(x, "set_acceleration")) &&
                ins.Take(start).Any(x => C(x, "set_acceleration")) && ins.Any(x => F(x, "BoostAllStatsBuff")) &&
                ins[end - 3].Operand is VariableDefinition old) return (end, old);
            throw new InvalidOperationException("Nectar acceleration already corrected or native stat block changed");
        }
        public static int Expiry(IList<Instruction> ins) => One(ins, i => C(ins[i], "RemoveBuff") && i >= 2 &&
            F(ins[i - 1], "buffIndex"), "Native timed-buff expiry");
    }

    public static class KillEmitters
    {
        // Replaces the native Frenzy grant call and adds a kill hook after the one-second kill window.
        public static void Frenzy<TBody, TBuff>(ILContext il, Action<TBody, int> kill,
            Action<TBody, TBuff, float, int> grant)
        {
            int grantStart = KillPatterns.FrenzyGrant(il.Body.Instructions);
            int killStart = KillPatterns.KillEntry(il.Body.Instructions);
            ILCursor c = new ILCursor(il) { Index = grantStart };
            // The three values pushed for AddTimedBuff stay on the stack. Argument 1 is appended
            // as the delegate's int.
            c.Remove(); c.Emit(OpCodes.Ldarg_1); c.EmitDelegate(grant);
            c.Index = killStart;
            // Runs kill(this, argument 1) right after the one-second window is stored.
            c.Emit(OpCodes.Ldarg_0); c.Emit(OpCodes.Ldarg_1); c.EmitDelegate(kill);
        }
        // Overrides the Harpoon durations and stack cap while ready() holds.
        public static void Harpoon(ILContext il, Func<bool> ready, int stacks, float first, float additional)
        {
            var p = KillPatterns.Harpoon(il.Body.Instructions);
            // The removal index lies after the first-duration index, and the cap index before
            // both. Patching from the highest index down keeps the remaining indexes valid. With
            // stacks 4 and first 2, the first duration becomes 8.
            Emitters.Constant(il, p.remove, ready, stacks * additional); Emitters.Constant(il, p.first, ready, stacks * first);
            // Consumes the native 5 just pushed. It returns stacks while ready() holds, otherwise
            // 5.
            new ILCursor(il) { Index = p.cap + 1 }.EmitDelegate<Func<int, int>>(native => ready() ? stacks : native);
        }
        // Replaces Harpoon's native move-speed coefficient.
        public static void HarpoonSpeed<T>(ILContext il, Func<float, T, float> coefficient)
        {
            ILCursor c = new ILCursor(il) { Index = KillPatterns.HarpoonSpeed(il.Body.Instructions) + 1 };
            // After 0.25 is pushed, coefficient(0.25, this) replaces it for the rest of the native
            // expression.
            c.Emit(OpCodes.Ldarg_0); c.EmitDelegate(coefficient);
        }
        // Rescales acceleration right after the late move-speed write.
        public static void Nectar<T>(ILContext il, Func<float, float, T, float> scale)
        {
            var p = KillPatterns.Nectar(il.Body.Instructions);
            MethodReference setter = (MethodReference)il.Body.Instructions.First(i => DefensePatterns.Call(i, "set_acceleration")).Operand;
            // Built by hand as an instance float getter on the setter's declaring type, because
            // only the setter is referenced in the body.
            var getter = new MethodReference("get_acceleration", il.Method.Module.TypeSystem.Single, setter.DeclaringType) { HasThis = true };
            ILCursor c = new ILCursor(il) { Index = p.end + 1 };
            c.Emit(OpCodes.Ldarg_0);
            // Stack for the setter: this, then scale(current acceleration, old multiplier local,
            // this). The result is written back right after set_moveSpeed.
            c.Emit(OpCodes.Ldarg_0); c.Emit(OpCodes.Call, getter); c.Emit(OpCodes.Ldloc, p.oldMultiplier); c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<Func<float, float, T, float>>(scale); c.Emit(OpCodes.Call, setter);
        }
        public static void Expiry<TBody, TBuff>(ILContext il, Action<TBody, TBuff> expire)
        {
            ILCursor c = new ILCursor(il) { Index = KillPatterns.Expiry(il.Body.Instructions) };
            // Argument 0 and local 1 are pushed just before RemoveBuff and consumed by expire. The
            // call's own operands stay below them.
            c.Emit(OpCodes.Ldarg_0); c.Emit(OpCodes.Ldloc_1); c.EmitDelegate(expire);
        }
    }
}
