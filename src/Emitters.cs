/*
 * IL rewriting helpers built on MonoMod cursors. Each takes instruction positions from Patterns,
 * then emits a delegate that checks the active callback on every run, so the patched behaviour can
 * be switched on and off without patching again.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;

namespace ZalsaTro {
    public static class Emitters {
        /// <summary>
        /// Emits right after the instruction at index, replacing the float it left on the stack
        /// with value while active.
        /// </summary>
        public static void Constant(ILContext il, int index, Func<bool> active, float value) {
            var cursor = new ILCursor(il);
            cursor.Index = index + 1;
            cursor.EmitDelegate<Func<float, float>>(vanilla => active() ? value : vanilla);
        }

        public static void LightFlux(ILContext il, Func<bool> active, float penalty, float armor) {
            var instructions = il.Body.Instructions;
            int divide = Patterns.LightFlux(instructions);
            int anchor = Patterns.ArmorAnchor(instructions);
            int index = Patterns.ItemLocal(instructions, "HalfAttackSpeedHalfCooldowns");
            var getter = instructions.Select(i => i.Operand).OfType<MethodReference>().First(m => m.Name == "get_armor");
            var setter = instructions.Select(i => i.Operand).OfType<MethodReference>().First(m => m.Name == "set_armor");

            // Emits this.armor = delegate(this.armor, item count), which lowers armor by armor
            // times count while active.
            var armorCursor = new ILCursor(il) { Index = anchor };
            armorCursor.Emit(OpCodes.Ldarg_0);
            armorCursor.Emit(OpCodes.Ldarg_0);
            armorCursor.Emit(OpCodes.Call, getter);
            armorCursor.Emit(OpCodes.Ldloc, il.Body.Variables[index]);
            armorCursor.EmitDelegate<Func<float, int, float>>((value, count) => active() ? value - armor * count : value);
            armorCursor.Emit(OpCodes.Call, setter);

            // Removes the two instructions after divide and steps over the next one. The delegate
            // then maps the float on the stack: while active, penalty 0.5 and count 2 give 1 /
            // 0.25 = 4; while inactive, count 2 gives 3.
            var division = new ILCursor(il) { Index = divide + 1 };
            division.RemoveRange(2);
            division.Index++;
            division.EmitDelegate<Func<float, float>>(count => {
                return active() ? 1 / (float)Math.Pow(1 - penalty, count) : count + 1;
            });
        }

        public static void Filter<TAttack, THurtBox>(ILContext il, Func<bool, TAttack, THurtBox, bool> filter) {
            int start = Patterns.RadiusFilter(il.Body.Instructions);
            // The instruction just before the filter start must load the overlap target local;
            // otherwise the patch throws rather than emit against another value.
            var local = il.Body.Instructions[start - 1].Operand as VariableDefinition;
            if (local == null) throw new InvalidOperationException("Overlap target local changed");
            var hurt = new ILCursor(il) { Index = start + 1 };
            // The delegate receives the bool left at start plus this and the local, and its result
            // takes that bool's place.
            hurt.Emit(OpCodes.Ldarg_0);
            hurt.Emit(OpCodes.Ldloc, local);
            hurt.EmitDelegate(filter);
        }
    }
}
