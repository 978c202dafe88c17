/*
 * Checks that a target method body has an exact instruction shape, then splices in a
 * caller-supplied delegate. If the shape differs, it throws InvalidOperationException. Scope
 * rewrites a float crit local just before the guarded block of the first set_crit call. Suffering
 * swaps the single HealthComponent.TakeDamage call for a delegate. Neither method keeps state
 * beyond the ILContext it edits.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using UnityEngine;
using RoR2;
using HG;

namespace ZalsaTro
{
    // Inserts the crit floor right before the first crit setter's guarded block; no method is detoured or copied.
    public static class IntegrationEmitters
    {
        public static void Scope<TBody>(ILContext il, Func<float, TBody, float> floor)
        {
            Mono.Collections.Generic.Collection<Instruction> ins = il.Body.Instructions;
            // Pairs each instruction with its index so the first set_crit call's position can
            // anchor the fixed offsets checked below.
            var assignments = ins.Select((i, n) => (i, n))
                .Where(x => (x.i.Operand as MethodReference)?.Name == "set_crit").ToArray();
            // At least two setters must exist for the body to count as native, but only the first
            // one is patched.
            if (assignments.Length < 2) throw new InvalidOperationException("Native crit setters missing");
            int critAssignment = assignments[0].n;
            VariableDefinition crit = ins[critAssignment - 1].Operand as VariableDefinition;
            // Expected shape before the first setter is: int local load, conditional branch,
            // ldarg.0, float crit local, then the call. A set_critMultiplier call must also appear
            // within the next 12 instructions.
            if (!(crit != null && crit.VariableType.FullName == "System.Single" &&
                  ins[critAssignment - 2].OpCode == OpCodes.Ldarg_0 &&
                  ((ins[critAssignment - 3].OpCode.FlowControl == FlowControl.Cond_Branch &&
                    (ins[critAssignment - 4].Operand as VariableDefinition) is VariableDefinition isStar &&
                    isStar.VariableType.FullName == "System.Int32" &&
                    ins.Skip(critAssignment + 1).Take(12).Any(i =>
                        (i.Operand as MethodReference)?.Name == "set_critMultiplier")))))
                throw new InvalidOperationException("Ordinary crit / conversion boundary changed");

            ILCursor c = new ILCursor(il) { Index = critAssignment - 4 };
            // Labels that targeted the int load are moved to the emitted code. Every path into the
            // branch test therefore first stores floor(crit, this) back into the same local.
            c.MoveAfterLabels();
            c.Emit(OpCodes.Ldloc, crit);
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate(floor);
            c.Emit(OpCodes.Stloc, crit);
        }

        // Replaces the single HealthComponent.TakeDamage call of the affliction payout with the supplied payout.
        public static void Suffering<THealth, TInfo>(ILContext il, Action<THealth, TInfo> payout)
        {
            Instruction[] calls = il.Body.Instructions.Where(i =>
                (i.Operand as MethodReference) is { } m && m.DeclaringType.FullName == "RoR2.HealthComponent" &&
                m.Name == "TakeDamage").ToArray();
            // The method is rejected before any edit unless there is exactly one TakeDamage call
            // and a reference to afflictedBodyPools.
            if (calls.Length != 1 || !il.Body.Instructions.Any(i =>
                (i.Operand as FieldReference)?.Name == "afflictedBodyPools"))
                throw new InvalidOperationException("Native per-recipient Suffering payout changed");

            ILCursor c = new ILCursor(il);
            c.Goto(calls[0]);
            c.MoveAfterLabels();
            // The values pushed for the removed call stay on the stack and are consumed as the
            // delegate's two arguments.
            c.Remove();
            c.EmitDelegate(payout);
        }
    }
}
