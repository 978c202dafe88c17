/*
 * Exercises the hook engine directly on small methods of this class, invoking them through
 * CallTable so the currently applied IL hooks and On-hooks take effect. The tests stack several
 * hooks on one method and dispose them in various orders. Some manipulators throw at creation or
 * when re-run, and the returned values are checked after each step. Each test disposes its hooks
 * in finally or using blocks and ends by checking that the method gives its plain result again.
 */
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Xunit;

namespace ZalsaTro.Tests
{
    // The IL hook engine: manipulator order, failure and rollback, branch retargeting, On-hook order.
    public class EngineTests
    {
        /// <summary>
        /// Twice is an instance method reading this field, so its calls pass this as the target.
        /// </summary>
        int factor = 2;
        int Twice(int x) => x * factor;
        static int Id(int x) => x;
        static int Choose(bool b) => Id(b ? 1 : 2);
        static string Echo(string s) => s;

        /// <summary>
        /// Looks methods up by name across static, instance and non-public ones, which covers every
        /// method below.
        /// </summary>
        static MethodInfo M(string name) => typeof(EngineTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
        /// <summary>
        /// Places the cursor before the final ret and emits the delegate there, so it maps the
        /// value about to be returned; each AtReturn hook thus wraps the result of those applied
        /// before it.
        /// </summary>
        static ILContext.Manipulator AtReturn(Func<int, int> map) =>
            il => new ILCursor(il).Goto(il.Body.Instructions.Last()).EmitDelegate(map);
        int CallTwice(int x) => (int)CallTable.Call(M("Twice"), this, x);

        [Fact]
        public void ILHooksApplyInOrderAndFailuresLeaveTheMethod()
        {
            var plus = new ILHook(M("Twice"), AtReturn(v => v + 1));
            var times = new ILHook(M("Twice"), AtReturn(v => v * 10));
            try
            {
                // Manipulators run in order of creation: 3 x 2 = 6, plus makes 7, times makes 70.
                Assert.Equal(70, CallTwice(3));
                var boom = new InvalidOperationException("changed");
                // The manipulator edits the body and then throws; the same exception instance
                // reaches the caller and no hook is returned.
                Assert.Same(boom, Assert.Throws<InvalidOperationException>(() => new ILHook(M("Twice"), il => { new ILCursor(il).Emit(OpCodes.Pop); throw boom; })));
                // The half-made edit is discarded, so the result is still 70.
                Assert.Equal(70, CallTwice(3));
                plus.Dispose();
                // A second Dispose is a no-op.
                plus.Dispose();
                // Without plus: 6 x 10 = 60.
                Assert.Equal(60, CallTwice(3));
                // A manipulator that fails when re-run on dispose leaves the original body.
                bool fail = false;
                using (new ILHook(M("Twice"), il => { if (fail) throw new InvalidOperationException(); }))
                {
                    fail = true;
                    // With plus already gone, the only manipulator left is the failing one, so
                    // Twice returns the plain 3 x 2 = 6.
                    times.Dispose();
                    Assert.Equal(6, CallTwice(3));
                }
            }
            finally { plus.Dispose(); times.Dispose(); }
            // With every hook gone, including the failing one, the plain result remains.
            Assert.Equal(6, CallTwice(3));
        }

        [Fact]
        public void RemovedCallKeepsOrHandsOverItsBranches()
        {
            // Id's call is the join of both arms of `b ? 1 : 2`; the false arm branches to it.
            foreach (bool move in new[] { true, false })
                using (new ILHook(M("Choose"), il =>
                {
                    // Choose holds a single call instruction, the one to Id, which both arms of
                    // the conditional reach.
                    var c = new ILCursor(il).Goto(il.Body.Instructions.Single(i => i.OpCode == OpCodes.Call));
                    // MoveAfterLabels makes the instructions emitted next take the labels on the
                    // call, so branches land on the new delegate.
                    if (move) c.MoveAfterLabels();
                    c.Remove();
                    // The delegate takes Id's place and multiplies its argument by 7.
                    c.EmitDelegate<Func<int, int>>(v => v * 7);
                }))
                {
                    Assert.Equal(7, CallTable.Call(M("Choose"), null, true));
                    // With the labels moved, the false arm's branch reaches the delegate: 2 x 7 =
                    // 14. Without, the branch skips the inserted code and returns 2 as is. The
                    // true arm falls through to the delegate either way: 1 x 7 = 7.
                    Assert.Equal(move ? 14 : 2, CallTable.Call(M("Choose"), null, false));
                }
            // After both hooks are disposed, Choose is plain again.
            Assert.Equal(2, CallTable.Call(M("Choose"), null, false));
        }

        [Fact]
        public void LastAddedHookIsOutermostAndOrigReachesTheILBody()
        {
            // inner is added through HookEndpointManager first, outer as a Hook later, and an IL
            // hook on the body last.
            Func<Func<string, string>, string, string> inner = (orig, s) => orig(s + "A") + "a";
            HookEndpointManager.Add(M("Echo"), inner);
            var outer = new Hook(M("Echo"), (Func<Func<string, string>, string, string>)((orig, s) => orig(s + "B") + "b"));
            var il = new ILHook(M("Echo"), il => new ILCursor(il).Goto(il.Body.Instructions.Last()).EmitDelegate<Func<string, string>>(s => s + "!"));
            try
            {
                // Traced: outer runs first and passes "xB", inner passes "xBA", the IL-hooked body
                // appends "!", then inner adds "a" and outer "b": "xBA!ab".
                Assert.Equal("xBA!ab", CallTable.Call(M("Echo"), null, "x"));
                outer.Dispose();
                il.Dispose();
                // With outer and the IL hook gone, only inner remains: "xA" + "a".
                Assert.Equal("xAa", CallTable.Call(M("Echo"), null, "x"));
            }
            finally { HookEndpointManager.Remove(M("Echo"), inner); outer.Dispose(); il.Dispose(); }
            // finally removes inner and disposes the others a second time, after which Echo
            // returns its argument unchanged.
            Assert.Equal("x", CallTable.Call(M("Echo"), null, "x"));
        }
    }
}
