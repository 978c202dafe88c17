using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;

namespace ZalsaTro
{
    // Patches LookingGlass's two tooltip builders; each site must be unique or the patch throws.
    public static class LookingGlassEmitters
    {
        /// <summary>
        /// The finished text at GetItemDescription's single return goes through calculator with
        /// the item's index, the stack count and the hovered body.
        /// </summary>
        public static void Item(ILContext il, Func<string, int, int, object, string> calculator)
        {
            Instruction[] returns = il.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray();
            // The arguments are loaded by position, so the static signature must be exactly
            // (ItemDef, int count, CharacterBody) returning string.
            string signature = il.Method.ReturnType.FullName + "(" + string.Join(",", il.Method.Parameters.Select(p => p.ParameterType.FullName)) + ")";
            if (returns.Length != 1 || il.Method.HasThis || signature != "System.String(RoR2.ItemDef,System.Int32,RoR2.CharacterBody)")
                throw new InvalidOperationException("LookingGlass item description changed: " + signature);

            ILCursor c = new ILCursor(il);
            c.Goto(returns[0]);
            // A branch to the return must pass through the rows as well.
            c.MoveAfterLabels();
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldarg_1);
            c.Emit(OpCodes.Ldarg_2);
            c.EmitDelegate<Func<string, ItemDef, int, CharacterBody, string>>((text, def, stacks, hovered) =>
                calculator(text, (int)def.itemIndex, stacks, hovered));
        }

        /// <summary>
        /// The calculator that SkillIcon_SkillInfoCDProc loads from a definition goes through
        /// markup before LookingGlass invokes it with the skill's proc coefficient.
        /// </summary>
        public static void Skill(ILContext il, Func<Func<float, int, float, List<float>>, Func<float, int, float, List<float>>> markup)
        {
            Instruction[] loads = il.Body.Instructions.Where(i => i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference f && f.Name == "calculateValues"
                && f.FieldType.FullName == "System.Func`4<System.Single,System.Int32,System.Single,System.Collections.Generic.List`1<System.Single>>").ToArray();
            if (loads.Length != 1) throw new InvalidOperationException("LookingGlass proc calculator load changed: " + loads.Length);
            ILCursor c = new ILCursor(il);
            c.Goto(loads[0], MoveType.After);
            c.EmitDelegate(markup);
        }
    }
}
