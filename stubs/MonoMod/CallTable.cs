// Stand-in for MonoMod (MonoMod.RuntimeDetour): the call table standing in for native detours (the stand-in
// game calls every hookable method through it), with Hook, HookEndpointManager and ILHook.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour
{
    public static class CallTable
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, bool), Func<Func<object, object[], object>, Delegate>> origFactories = new Dictionary<(Type, bool), Func<Func<object, object[], object>, Delegate>>();

        public static object Call(Type type, string name, object self, params object[] args) =>
            Call(type.GetMethods(All).Single(m => m.Name == name), self, args);

        public static object Call(MethodBase method, object self, params object[] args)
        {
            // A lone null argument arrives as a null array.
            args ??= new object[method.GetParameters().Length];
            Delegate[] hooks;
            DynamicMethod body;
            lock (HookedMethod.Sync)
            {
                HookedMethod hooked = HookedMethod.Find(method);
                hooks = hooked?.Hooks.ToArray() ?? new Delegate[0];
                body = hooked?.Body;
            }
            return Run(method, body, hooks, hooks.Length - 1, self, args);
        }

        // Runs hooks[level] with an orig that continues at level - 1; below the hooks lies the body.
        static object Run(MethodBase method, DynamicMethod body, Delegate[] hooks, int level, object self, object[] args)
        {
            object[] instance = method.IsStatic ? new object[0] : new[] { self };
            if (level < 0 && body == null) return Invoke(a => method.Invoke(self, a), args);
            // The compiled body takes `this` as its first argument.
            if (level < 0) return Invoke(a => body.Invoke(null, a), args, instance);
            Delegate hook = hooks[level];
            Delegate orig = OrigFactory(hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType, method.IsStatic)(
                (s, a) => Run(method, body, hooks, level - 1, s, a));
            return Invoke(hook.DynamicInvoke, args, instance.Prepend(orig).ToArray());
        }

        // Calls with prefix + args, unwrapping TargetInvocationException; byref arguments come
        // back into args as MethodBase.Invoke does.
        static object Invoke(Func<object[], object> invoke, object[] args, params object[] prefix)
        {
            object[] call = prefix.Length == 0 ? args : prefix.Concat(args).ToArray();
            try { return invoke(call); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            finally { if (call != args) Array.Copy(call, prefix.Length, args, 0, args.Length); }
        }

        // Builds next => (orig)((self,) args...) => next(self, args) for any orig delegate type,
        // writing byref arguments back after the call.
        static Func<Func<object, object[], object>, Delegate> OrigFactory(Type origType, bool isStatic)
        {
            lock (origFactories)
            {
                if (origFactories.TryGetValue((origType, isStatic), out var factory)) return factory;
                MethodInfo invoke = origType.GetMethod("Invoke");
                ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                ParameterExpression[] arguments = parameters.Skip(isStatic ? 0 : 1).ToArray();
                ParameterExpression next = Expression.Parameter(typeof(Func<object, object[], object>), "next");
                ParameterExpression array = Expression.Variable(typeof(object[]), "args");
                ParameterExpression result = Expression.Variable(typeof(object), "result");
                var steps = new List<Expression>
                {
                    Expression.Assign(array, Expression.NewArrayInit(typeof(object), arguments.Select(p => Expression.Convert(p, typeof(object))))),
                    Expression.Assign(result, Expression.Invoke(next, isStatic ? Expression.Constant(null) : Expression.Convert(parameters[0], typeof(object)), array)),
                };
                steps.AddRange(arguments.Select((p, n) => (p, n)).Where(x => x.p.IsByRef)
                    .Select(x => Expression.Assign(x.p, Expression.Convert(Expression.ArrayIndex(array, Expression.Constant(x.n)), x.p.Type))));
                steps.Add(invoke.ReturnType == typeof(void) ? Expression.Empty() : Expression.Convert(result, invoke.ReturnType));
                LambdaExpression orig = Expression.Lambda(origType, Expression.Block(invoke.ReturnType, new[] { array, result }, steps), parameters);
                return origFactories[(origType, isStatic)] = Expression.Lambda<Func<Func<object, object[], object>, Delegate>>(orig, next).Compile();
            }
        }
    }

    // The hooks of one method: On/Hook delegates in the order added, ILHooks in the order added,
    // and the compiled body of the latter (null while the original body runs).
    internal sealed class HookedMethod
    {
        internal static readonly object Sync = new object();
        static readonly Dictionary<RuntimeMethodHandle, HookedMethod> table = new Dictionary<RuntimeMethodHandle, HookedMethod>();
        internal readonly MethodBase Method;
        internal readonly List<Delegate> Hooks = new List<Delegate>();
        internal readonly List<ILHook> ILHooks = new List<ILHook>();
        internal DynamicMethod Body;

        HookedMethod(MethodBase method) { Method = method; }

        // By handle: the same method reached through another ReflectedType is the same entry.
        internal static HookedMethod Find(MethodBase method) => table.TryGetValue(method.MethodHandle, out HookedMethod found) ? found : null;
        internal static HookedMethod Of(MethodBase method) => Find(method) ?? (table[method.MethodHandle] = new HookedMethod(method));

        // Runs every manipulator on a fresh body; Body changes only when all of them and the compile succeed.
        internal void Apply()
        {
            if (ILHooks.Count == 0) { Body = null; return; }
            string file = Method.Module.Assembly.Location;
            using (var module = Mono.Cecil.ModuleDefinition.ReadModule(file, new Mono.Cecil.ReaderParameters { InMemory = true }))
            {
                var definition = (Mono.Cecil.MethodDefinition)module.LookupToken(Method.MetadataToken);
                var context = new MonoMod.Cil.ILContext(definition);
                foreach (ILHook hook in ILHooks) hook.Manipulator(context);
                Body = ILCompiler.Compile(Method, definition);
            }
        }
    }

    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hook)
        {
            lock (HookedMethod.Sync) HookedMethod.Of(method).Hooks.Add(hook);
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            lock (HookedMethod.Sync)
            {
                List<Delegate> hooks = HookedMethod.Find(method)?.Hooks;
                int index = hooks?.LastIndexOf(hook) ?? -1;
                if (index >= 0) hooks.RemoveAt(index);
            }
        }
    }

    public class Hook : IDisposable
    {
        readonly MethodBase method;
        Delegate hook;

        public Hook(MethodBase method, Delegate hook)
        {
            HookEndpointManager.Add(method, hook);
            this.method = method;
            this.hook = hook;
        }

        public void Dispose()
        {
            if (hook != null) HookEndpointManager.Remove(method, hook);
            hook = null;
        }
    }

    public class ILHook : IDisposable
    {
        readonly HookedMethod target;
        internal readonly MonoMod.Cil.ILContext.Manipulator Manipulator;

        // Applies at once: a failing manipulator throws from here and the method keeps its body.
        public ILHook(MethodBase method, MonoMod.Cil.ILContext.Manipulator manipulator)
        {
            Manipulator = manipulator;
            lock (HookedMethod.Sync)
            {
                target = HookedMethod.Of(method);
                target.ILHooks.Add(this);
                try { target.Apply(); }
                catch { target.ILHooks.Remove(this); throw; }
            }
        }

        // Re-applies the remaining manipulators; if one fails now, the original body comes back.
        public void Dispose()
        {
            lock (HookedMethod.Sync)
            {
                if (!target.ILHooks.Remove(this)) return;
                try { target.Apply(); }
                catch { target.Body = null; }
            }
        }
    }
}
