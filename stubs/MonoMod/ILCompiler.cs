// Stand-in for MonoMod (MonoMod.RuntimeDetour): compiles a manipulated Mono.Cecil body to a DynamicMethod.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Expression = System.Linq.Expressions.Expression;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using OpCode = System.Reflection.Emit.OpCode;

namespace MonoMod.RuntimeDetour
{
    internal static class ILCompiler
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<string, OpCode> Codes = typeof(System.Reflection.Emit.OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Name);
        // Cecil names a few opcodes differently (ldelem.any, stelem.any); their values agree.
        static readonly Dictionary<short, OpCode> ByValue = Codes.Values.ToDictionary(o => o.Value);

        // `this` comes first for instance methods (by reference for value types), as the runtime passes it.
        public static DynamicMethod Compile(MethodBase method, MethodDefinition definition)
        {
            Mono.Cecil.Cil.MethodBody body = definition.Body;
            // Any try, catch, finally or fault block stops the hook in this stub, unlike MonoMod,
            // which compiles manipulated bodies with their exception handlers.
            if (body.HasExceptionHandlers) throw new NotSupportedException("IL hooks do not compile exception handlers: " + definition.FullName);
            Type owner = method.DeclaringType;
            IEnumerable<Type> parameters = method.GetParameters().Select(p => p.ParameterType);
            if (!method.IsStatic) parameters = parameters.Prepend(owner.IsValueType ? owner.MakeByRefType() : owner);
            var compiled = new DynamicMethod("ILHook<" + definition.FullName + ">", (method as MethodInfo)?.ReturnType ?? typeof(void), parameters.ToArray(), owner, true);
            var resolver = new Resolver(definition.Module, method);
            ILGenerator il = compiled.GetILGenerator();
            LocalBuilder[] locals = body.Variables.Select(v => il.DeclareLocal(resolver.Type(v.VariableType), v.IsPinned)).ToArray();
            Dictionary<Instruction, Label> labels = body.Instructions.ToDictionary(i => i, i => il.DefineLabel());
            foreach (Instruction instruction in body.Instructions)
            {
                il.MarkLabel(labels[instruction]);
                // Short forms become long ones: inserted code can push a branch or index out of range.
                string name = instruction.OpCode.Name;
                if (name.EndsWith(".s") && instruction.OpCode.OperandType is Mono.Cecil.Cil.OperandType.ShortInlineBrTarget
                    or Mono.Cecil.Cil.OperandType.ShortInlineVar or Mono.Cecil.Cil.OperandType.ShortInlineArg) name = name.Substring(0, name.Length - 2);
                OpCode op = Codes.TryGetValue(name, out OpCode named) ? named : ByValue[instruction.OpCode.Value];
                switch (instruction.Operand)
                {
                    case null: il.Emit(op); break;
                    case Instruction target: il.Emit(op, labels[target]); break;
                    case Instruction[] targets: il.Emit(op, targets.Select(t => labels[t]).ToArray()); break;
                    case VariableDefinition variable: il.Emit(op, locals[variable.Index]); break;
                    case ParameterDefinition parameter: il.Emit(op, (short)(parameter.Index + (definition.HasThis ? 1 : 0))); break;
                    case sbyte value: il.Emit(op, value); break;
                    case byte value: il.Emit(op, value); break;
                    case int value: il.Emit(op, value); break;
                    case long value: il.Emit(op, value); break;
                    case float value: il.Emit(op, value); break;
                    case double value: il.Emit(op, value); break;
                    case string value: il.Emit(op, value); break;
                    case TypeReference type: il.Emit(op, resolver.Type(type)); break;
                    case FieldReference field: il.Emit(op, resolver.Field(field)); break;
                    case MethodReference m when m.DeclaringType.FullName == typeof(DelegateInvokers).FullName && m.Name.StartsWith(DelegateInvokers.Prefix):
                        il.Emit(op, DelegateInvokers.Invoker(int.Parse(m.Name.Substring(DelegateInvokers.Prefix.Length)))); break;
                    case MethodReference m:
                        MethodBase callee = resolver.Method(m);
                        if (callee is ConstructorInfo constructor) il.Emit(op, constructor); else il.Emit(op, (MethodInfo)callee);
                        break;
                    default: throw new NotSupportedException("Operand of " + instruction + " in " + definition.FullName);
                }
            }
            // Compiled now, so invalid IL fails the hook rather than the method's first call.
            RuntimeHelpers.PrepareDelegate(compiled.CreateDelegate(Expression.GetDelegateType(parameters.Append(compiled.ReturnType).ToArray())));
            return compiled;
        }

        // Operands that came from the read module resolve by metadata token; references a
        // manipulator built or imported have no token there and resolve by name.
        sealed class Resolver
        {
            readonly ModuleDefinition read;
            readonly Module runtime;
            readonly Type[] typeArguments, methodArguments;

            public Resolver(ModuleDefinition read, MethodBase method)
            {
                this.read = read;
                runtime = method.Module;
                typeArguments = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
                methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : null;
            }

            bool HasToken(MemberReference member) => member.MetadataToken.RID != 0 && member.Module == read;

            public Type Type(TypeReference type)
            {
                if (type is GenericParameter g) return (g.Type == GenericParameterType.Method ? methodArguments : typeArguments)[g.Position];
                if (HasToken(type)) return runtime.ResolveType(type.MetadataToken.ToInt32(), typeArguments, methodArguments);
                switch (type)
                {
                    case ByReferenceType r: return Type(r.ElementType).MakeByRefType();
                    case PointerType p: return Type(p.ElementType).MakePointerType();
                    case ArrayType a: return a.IsVector ? Type(a.ElementType).MakeArrayType() : Type(a.ElementType).MakeArrayType(a.Rank);
                    case GenericInstanceType gi: return Type(gi.ElementType).MakeGenericType(gi.GenericArguments.Select(Type).ToArray());
                    case TypeSpecification s: return Type(s.ElementType); // pinned, modifiers
                }
                // Prefer the assembly the reference names, then corlib, then any loaded one.
                string name = type.FullName.Replace('/', '+');
                string scope = type.Scope is AssemblyNameReference a2 ? a2.Name : (type.Scope as ModuleDefinition)?.Assembly.Name.Name;
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                return loaded.Where(x => x.GetName().Name == scope).Append(typeof(object).Assembly).Concat(loaded)
                    .Select(x => x.GetType(name)).FirstOrDefault(t => t != null) ?? throw new TypeLoadException("Type not found: " + type.FullName);
            }

            public FieldInfo Field(FieldReference field) => HasToken(field)
                ? runtime.ResolveField(field.MetadataToken.ToInt32(), typeArguments, methodArguments)
                : Type(field.DeclaringType).GetField(field.Name, All) ?? throw new MissingFieldException(field.DeclaringType.FullName, field.Name);

            public MethodBase Method(MethodReference method)
            {
                if (HasToken(method)) return runtime.ResolveMethod(method.MetadataToken.ToInt32(), typeArguments, methodArguments);
                Type declaring = Type(method.DeclaringType);
                MethodReference element = method is GenericInstanceMethod gm ? gm.ElementMethod : method;
                // Signatures of members of generic instances speak of the definition's parameters.
                Type open = declaring.IsConstructedGenericType ? declaring.GetGenericTypeDefinition() : declaring;
                MethodBase Find(BindingFlags flags) => (element.Name == ".ctor" ? open.GetConstructors(flags) : open.GetMethods(flags).Where(m => m.Name == element.Name).Cast<MethodBase>())
                    .FirstOrDefault(m => Matches(m, element));
                MethodBase found = Find(All | BindingFlags.DeclaredOnly) ?? Find(All) ?? throw new MissingMethodException(method.DeclaringType.FullName, method.Name);
                if (open != declaring) found = MethodBase.GetMethodFromHandle(found.MethodHandle, declaring.TypeHandle);
                if (method is GenericInstanceMethod generic) found = ((MethodInfo)found).MakeGenericMethod(generic.GenericArguments.Select(Type).ToArray());
                return found;
            }

            static bool Matches(MethodBase candidate, MethodReference reference) =>
                (candidate.IsGenericMethodDefinition ? candidate.GetGenericArguments().Length : 0) == reference.GenericParameters.Count &&
                candidate.GetParameters().Select(p => Key(p.ParameterType)).SequenceEqual(reference.Parameters.Select(p => Key(p.ParameterType))) &&
                (!(candidate is MethodInfo info) || Key(info.ReturnType) == Key(reference.ReturnType));

            // One spelling of a type for both sides: generic parameters by position, nesting with '+'.
            static string Key(TypeReference type) => type switch
            {
                GenericParameter g => (g.Type == GenericParameterType.Method ? "!!" : "!") + g.Position,
                ByReferenceType r => Key(r.ElementType) + "&",
                PointerType p => Key(p.ElementType) + "*",
                ArrayType a => Key(a.ElementType) + "[" + new string(',', a.Rank - 1) + "]",
                GenericInstanceType gi => Key(gi.ElementType) + "<" + string.Join(",", gi.GenericArguments.Select(Key)) + ">",
                TypeSpecification s => Key(s.ElementType),
                _ => type.FullName.Replace('/', '+'),
            };

            static string Key(Type type) =>
                type.IsGenericParameter ? (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition
                : type.IsByRef ? Key(type.GetElementType()) + "&"
                : type.IsPointer ? Key(type.GetElementType()) + "*"
                : type.IsArray ? Key(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]"
                : type.IsConstructedGenericType ? Key(type.GetGenericTypeDefinition()) + "<" + string.Join(",", type.GenericTypeArguments.Select(Key)) + ">"
                : type.FullName;
        }
    }
}
