// Stand-in for MonoMod (MonoMod.Cil): ILContext and ILCursor, editing a Mono.Cecil method body in place.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using OpCode = Mono.Cecil.Cil.OpCode;
using OpCodes = Mono.Cecil.Cil.OpCodes;
using OperandType = Mono.Cecil.Cil.OperandType;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    // One manipulation pass over a freshly read method body.
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public ILContext(MethodDefinition method) { Method = method; }
        public MethodDefinition Method { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public ModuleDefinition Module => Method.Module;
    }

    public class ILCursor
    {
        readonly ILContext context;
        // Branches handed to the next emitted instruction by MoveAfterLabels.
        readonly List<Instruction> labels = new List<Instruction>();

        public ILCursor(ILContext context) { this.context = context; Next = Instructions.FirstOrDefault(); }

        Collection<Instruction> Instructions => context.Body.Instructions;
        // The cursor sits before Next (null at the end); the index follows it through other edits.
        public Instruction Next { get; private set; }
        public int Index
        {
            get => Next == null ? Instructions.Count : Instructions.IndexOf(Next);
            // A negative value throws ArgumentOutOfRangeException in this stub, whereas MonoMod's
            // ILCursor counts a negative index back from the end of the body.
            set { Next = value < Instructions.Count ? Instructions[value] : null; labels.Clear(); }
        }

        public ILCursor Goto(Instruction instruction, MoveType type = MoveType.Before)
        {
            Next = type == MoveType.After ? instruction.Next : instruction;
            labels.Clear();
            return this;
        }

        // Branches that reach Next now will reach the next emitted instruction instead.
        public ILCursor MoveAfterLabels()
        {
            labels.Clear();
            if (Next != null) labels.AddRange(Instructions.Where(i => i.Operand == Next || i.Operand is Instruction[] a && a.Contains(Next)));
            return this;
        }

        // Branches to a removed instruction go on to the one that followed it.
        public ILCursor Remove()
        {
            Instruction gone = Next;
            Next = gone.Next;
            Instructions.Remove(gone);
            foreach (Instruction i in Instructions) Retarget(i, gone, Next);
            return this;
        }

        public ILCursor RemoveRange(int count)
        {
            for (int n = 0; n < count; n++) Remove();
            return this;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(opcode));
        public ILCursor Emit(OpCode opcode, int value) =>
            Insert(opcode.OperandType == OperandType.ShortInlineI ? Instruction.Create(opcode, (sbyte)value) : Instruction.Create(opcode, value));
        public ILCursor Emit(OpCode opcode, Instruction target) => Insert(Instruction.Create(opcode, target));
        public ILCursor Emit(OpCode opcode, VariableDefinition variable) => Insert(Instruction.Create(opcode, variable));
        public ILCursor Emit(OpCode opcode, FieldReference field) => Insert(Instruction.Create(opcode, field));
        public ILCursor Emit(OpCode opcode, MethodReference method) => Insert(Instruction.Create(opcode, method));
        public ILCursor Emit(OpCode opcode, TypeReference type) => Insert(Instruction.Create(opcode, type));

        // One call to a static invoker that takes the delegate's arguments from the stack.
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate
        {
            MethodInfo invoke = typeof(T).GetMethod("Invoke");
            ModuleDefinition module = context.Module;
            var call = new MethodReference(DelegateInvokers.Prefix + DelegateInvokers.Register(callback),
                module.ImportReference(invoke.ReturnType), module.ImportReference(typeof(DelegateInvokers)));
            foreach (ParameterInfo p in invoke.GetParameters()) call.Parameters.Add(new ParameterDefinition(module.ImportReference(p.ParameterType)));
            return Emit(OpCodes.Call, call);
        }

        ILCursor Insert(Instruction instruction)
        {
            Instructions.Insert(Index, instruction);
            foreach (Instruction branch in labels) Retarget(branch, Next, instruction);
            labels.Clear();
            return this;
        }

        static void Retarget(Instruction branch, Instruction from, Instruction to)
        {
            if (branch.Operand == from) branch.Operand = to;
            else if (branch.Operand is Instruction[] targets)
                for (int n = 0; n < targets.Length; n++) if (targets[n] == from) targets[n] = to;
        }
    }

    // Delegates handed to EmitDelegate, and the invokers that compiled code calls to reach them.
    internal static class DelegateInvokers
    {
        internal const string Prefix = "InvokeDelegate#";
        static readonly List<Delegate> delegates = new List<Delegate>();
        static readonly Dictionary<Delegate, int> ids = new Dictionary<Delegate, int>();
        static readonly Dictionary<int, DynamicMethod> invokers = new Dictionary<int, DynamicMethod>();

        // Every re-run of a manipulator registers again; equal delegates share one slot.
        internal static int Register(Delegate callback)
        {
            lock (delegates)
            {
                if (!ids.TryGetValue(callback, out int id)) { ids[callback] = id = delegates.Count; delegates.Add(callback); }
                return id;
            }
        }

        internal static Delegate Get(int id) { lock (delegates) return delegates[id]; }

        // static R Invoker(args...) => ((T)Get(id)).Invoke(args...)
        internal static MethodInfo Invoker(int id)
        {
            lock (delegates)
            {
                if (invokers.TryGetValue(id, out DynamicMethod found)) return found;
                Type type = delegates[id].GetType();
                MethodInfo invoke = type.GetMethod("Invoke");
                Type[] parameters = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
                var method = new DynamicMethod(Prefix + id, invoke.ReturnType, parameters, typeof(DelegateInvokers), true);
                ILGenerator il = method.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, id);
                il.Emit(System.Reflection.Emit.OpCodes.Call, typeof(DelegateInvokers).GetMethod(nameof(Get), BindingFlags.NonPublic | BindingFlags.Static));
                il.Emit(System.Reflection.Emit.OpCodes.Castclass, type);
                for (short n = 0; n < parameters.Length; n++) il.Emit(System.Reflection.Emit.OpCodes.Ldarg, n);
                il.Emit(System.Reflection.Emit.OpCodes.Callvirt, invoke);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return invokers[id] = method;
            }
        }
    }
}
