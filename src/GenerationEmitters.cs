/*
 * Rewrites game method bodies through MonoMod IL contexts, splicing caller-supplied delegates into
 * fixed points of pickup generation, equipment activation, shop, gateway and transfer code. Each
 * method first finds its anchor instructions by opcode, call name, field name or string literal,
 * and throws InvalidOperationException when the expected shape is absent, so a changed target
 * fails loudly instead of being patched in the wrong place. An injected delegate either transforms
 * the value on top of the stack, replaces a removed call, or gates execution with an early return.
 * The methods share no state; each acts only on the ILContext it is given.
 */
using System;
using System.Linq;
using HG;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;

namespace ZalsaTro;

public static class GenerationEmitters
{
    public static void GuardTake<TInventory, TResult>(ILContext il, Func<bool, TInventory, TResult, TResult> filter, Func<bool, TInventory, TResult, bool> allow)
    {
        // With an instance method, ldarg_1 and ldarg_2 are its two declared parameters; a static
        // method carries three, so the same opcodes reach its second and third, the by-ref one
        // last in both cases.
        int leaf = il.Method.HasThis ? 2 : 3;
        if (il.Method.Parameters.Count != leaf || !il.Method.Parameters.Last().ParameterType.IsByReference ||
            il.Method.ReturnType.FullName != "System.Boolean" || !il.Body.Instructions.Any(i => DefensePatterns.Field(i, "temporaryStacksValue"))) throw new InvalidOperationException("Native storage-aware transformation selection changed");
        // The value type behind the by-ref parameter; ldobj and stobj below read and write through
        // that reference.
        var target = il.Method.Parameters.Last().ParameterType.GetElementType();
        var local = new VariableDefinition(target);
        il.Body.Variables.Add(local);
        // ToArray snapshots the returns, so the enumeration does not run over the list that
        // emission modifies.
        foreach (var ret in il.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray())
        {
            var c = new ILCursor(il);
            c.Goto(ret, MoveType.Before);
            // Emitting after the labels makes branches that target the ret run the inserted code
            // too.
            c.MoveAfterLabels();
            // The original boolean result is duplicated: one copy goes to filter, the other stays
            // on the stack for allow.
            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Ldarg_1);
            c.Emit(OpCodes.Ldarg_2);
            c.Emit(OpCodes.Ldobj, target);
            c.EmitDelegate(filter);
            // filter's result is kept in the local and written back through the by-ref parameter,
            // so the caller sees the filtered value.
            c.Emit(OpCodes.Stloc, local);
            c.Emit(OpCodes.Ldarg_2);
            c.Emit(OpCodes.Ldloc, local);
            c.Emit(OpCodes.Stobj, target);
            c.Emit(OpCodes.Ldarg_1);
            c.Emit(OpCodes.Ldloc, local);
            // allow receives the original result, the parameter before the by-ref one and the
            // filtered value, and its bool becomes the return value.
            c.EmitDelegate(allow);
        }
    }

    public static void Equipment<TSlot, TDef, TLocation>(ILContext il, Func<TSlot, TDef, TLocation, bool> action, bool all)
    {
        var calls = il.Body.Instructions.Where(i => DefensePatterns.Call(i, "PerformEquipmentAction")).ToArray();
        // Exactly one PerformEquipmentAction call is accepted, and the subcooldownTimer field must
        // also appear.
        if (calls.Length != 1 || !il.Body.Instructions.Any(i => DefensePatterns.Field(i, "subcooldownTimer"))) throw new InvalidOperationException("Equipped activation path changed");
        var owner = ((Mono.Cecil.MethodReference)calls[0].Operand).DeclaringType;
        var c = new ILCursor(il);
        c.Goto(calls[0], MoveType.Before);
        // The call is removed but its operands stay on the stack as action's first two arguments;
        // action's bool takes the place of the call's result.
        c.Remove();
        if (all)
        {
            // The multi-set variant expects the location already held in local slot 2.
            if (il.Body.Variables.Count < 3 || il.Body.Variables[2].VariableType.FullName != "RoR2.EquipmentLocation") throw new InvalidOperationException("Multi-set activation location changed");
            c.Emit(OpCodes.Ldloc_2);
        }
        else
        {
            // Reuses the getter reference the body already makes, or builds one on the removed
            // call's declaring type with TLocation as its type; HasThis makes it consume the
            // instance loaded by ldarg_0.
            var location = il.Body.Instructions.Select(i => i.Operand).OfType<Mono.Cecil.MethodReference>().FirstOrDefault(m => m.Name == "get_activeEquipmentLocation") ??
                new Mono.Cecil.MethodReference("get_activeEquipmentLocation", il.Method.Module.ImportReference(typeof(TLocation)), owner) { HasThis = true };
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Call, location);
        }
        c.EmitDelegate(action);
    }

    public static void AtReturns<T>(ILContext il, Func<T, T> map)
    {
        var returns = il.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToArray();
        if (returns.Length == 0) throw new InvalidOperationException("Missing generation return");
        foreach (var ret in returns)
        {
            var c = new ILCursor(il);
            c.Goto(ret, MoveType.Before);
            c.MoveAfterLabels();
            // map takes the value about to be returned and leaves its replacement in the same
            // stack slot.
            c.EmitDelegate(map);
        }
    }

    public static void GeneratedList<T>(ILContext il, Action<T> map)
    {
        if (!il.Body.Instructions.Any(i => DefensePatterns.Call(i, "GenerateDistinctPickupsPreReplacement"))) throw new InvalidOperationException("Distinct generation path changed");
        // Single throws unless the body has exactly one ret.
        var ret = il.Body.Instructions.Single(i => i.OpCode == OpCodes.Ret);
        var c = new ILCursor(il);
        c.Goto(ret, MoveType.Before);
        c.MoveAfterLabels();
        c.Emit(OpCodes.Ldarg_1);
        // map is an Action, so it consumes the loaded argument and leaves the stack as it was
        // before the ret.
        c.EmitDelegate(map);
    }

    public static void ShopFallback<T>(ILContext il, Func<T, T> map)
    {
        var set = il.Body.Instructions.Single(i => DefensePatterns.Call(i, "SetPickup"));
        // SetPickup must take local 0 followed by argument 1; emitting before ldarg_1 makes map
        // rewrite the local's value.
        if (set.Previous.OpCode != OpCodes.Ldarg_1 || set.Previous.Previous.OpCode != OpCodes.Ldloc_0) throw new InvalidOperationException("Shop generated output changed");
        var c = new ILCursor(il);
        c.Goto(set.Previous, MoveType.Before);
        c.EmitDelegate(map);
    }

    public static void Gateway<T>(ILContext il, Func<T, bool> allow)
    {
        var load = il.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "Prefabs/NetworkedObjects/Zipline");
        var c = new ILCursor(il);
        c.Goto(load, MoveType.Before);
        c.MoveAfterLabels();
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate(allow);
        // When allow returns true, execution continues at the original load; otherwise the method
        // returns zero before reaching it.
        c.Emit(OpCodes.Brtrue, load);
        c.Emit(OpCodes.Ldc_I4_0);
        c.Emit(OpCodes.Ret);
    }

    public static void GoldGate<T>(ILContext il, Func<T, bool> allow)
    {
        var construct = il.Body.Instructions.Single(i => i.Operand is Mono.Cecil.MethodReference m && m.Name == ".ctor" && m.DeclaringType.FullName == "EntityStates.GoldGat.GoldGatFire");
        // The two instructions before the constructor must be ldarg_0 and a load of field outer,
        // the start of the sequence that builds GoldGatFire.
        var slot = construct.Previous.Previous;
        if (slot.OpCode != OpCodes.Ldarg_0 || !DefensePatterns.Field(slot.Next, "outer")) throw new InvalidOperationException("Crowdfunder firing transition changed");
        var c = new ILCursor(il);
        c.Goto(slot, MoveType.Before);
        c.MoveAfterLabels();
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate(allow);
        c.Emit(OpCodes.Brtrue, slot);
        c.Emit(OpCodes.Ret);
    }

    public static void PreserveTransfer<T>(ILContext il, Func<T, T> preserve)
    {
        var current = il.Body.Instructions.Where(i => i.Operand is Mono.Cecil.MethodReference m && m.Name == ".ctor" && m.DeclaringType.FullName == "RoR2.UniquePickup").ToArray();
        if (current.Length != 1) throw new InvalidOperationException("Transferred pickup construction changed");
        var create = current[0];
        var c = new ILCursor(il);
        c.Goto(create, MoveType.After);
        // With newobj the new pickup is on the stack, so preserve transforms it in place.
        if (create.OpCode == OpCodes.Newobj) { c.EmitDelegate(preserve); return; }
        // Otherwise the constructor runs on an address; the instruction two before it must load a
        // UniquePickup local, which is then reloaded, passed through preserve and stored back.
        var local = create.Previous.Previous.Operand as VariableDefinition; if (local == null || local.VariableType.FullName != "RoR2.UniquePickup") throw new InvalidOperationException("Transfer pickup local changed");
        c.Emit(OpCodes.Ldloc, local);
        c.EmitDelegate(preserve);
        c.Emit(OpCodes.Stloc, local);
    }

    public static void SelectedIndex<T>(ILContext il, Func<T, T> map, string operation)
    {
        // Matches calls named by operation that either are generic over PickupIndex alone with a
        // non-by-ref return, or belong to a type generic over PickupIndex alone.
        var entries = il.Body.Instructions.Where(i => i.Operand is Mono.Cecil.MethodReference m && m.Name == operation &&
            (m is Mono.Cecil.GenericInstanceMethod g && g.GenericArguments.Count == 1 && g.GenericArguments[0].FullName == "RoR2.PickupIndex" && !m.ReturnType.IsByReference ||
             m.DeclaringType is Mono.Cecil.GenericInstanceType t && t.GenericArguments.Count == 1 && t.GenericArguments[0].FullName == "RoR2.PickupIndex")).ToArray();
        if (entries.Length == 0) throw new InvalidOperationException("Ordinary selected pickup path changed: " + il.Method.FullName);
        foreach (var entry in entries)
        {
            var c = new ILCursor(il);
            c.Goto(entry, MoveType.After);
            // map rewrites each matching call's result as soon as it is produced.
            c.EmitDelegate(map);
        }
    }

    public static void Recycle<T>(ILContext il, Func<T, T> map)
    {
        // Single requires exactly one PickupIndex read directly feeding WithPickupIndex; map
        // rewrites that value.
        var convert = il.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldobj && i.Operand is Mono.Cecil.TypeReference t && t.FullName == "RoR2.PickupIndex" && DefensePatterns.Call(i.Next, "WithPickupIndex"));
        var c = new ILCursor(il);
        c.Goto(convert, MoveType.After);
        c.EmitDelegate(map);
    }

    public static void NewItemTargets<T>(ILContext il, Func<T,T> map, bool clover)
    {
        // clover selects the single set_newItemIndex setter; otherwise exactly three calls among
        // the three give names are required.
        var calls = il.Body.Instructions.Where(i => i.Operand is Mono.Cecil.MethodReference m && (clover ? m.Name == "set_newItemIndex" : m.Name is "GiveItemPermanent" or "GiveItemTemp" or "GiveItemRented")).ToArray();
        if (calls.Length != (clover ? 1 : 3)) throw new InvalidOperationException("Fresh-item target sites changed");
        foreach (var call in calls.AsEnumerable().Reverse())
        {
            var c = new ILCursor(il);
            // For the setter, map transforms the value being assigned; for give calls it goes
            // before the instruction pushing the last argument, so it transforms the argument
            // beneath it.
            c.Goto(clover ? call : call.Previous, MoveType.Before);
            c.EmitDelegate(map);
        }
    }

    public static void ScavSelection<T>(ILContext il, Func<T, T> map)
    {
        var field = il.Body.Instructions.Select(i => i.Operand).OfType<Mono.Cecil.FieldReference>().First(f => f.Name == "dropPickup");
        var load = il.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "PickupDisplay");
        var c = new ILCursor(il);
        // The insertion point is the instruction before the PickupDisplay literal, with branches
        // to it routed through the new code.
        c.Goto(load.Previous, MoveType.Before);
        c.MoveAfterLabels();
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldfld, field);
        c.EmitDelegate(map);
        // One ldarg_0 is the object for stfld and the other is consumed by ldfld, so dropPickup is
        // replaced by map of its current value.
        c.Emit(OpCodes.Stfld, field);
    }
}
