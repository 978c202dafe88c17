// Stand-in for RoR2 (the game): the HookGen On.* events for the core methods the plug-in wraps.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using MonoMod.RuntimeDetour;

namespace On
{
    /// <summary>Adds or removes a hook of T's method named like the calling event.</summary>
    static class HookGen
    {
        /// <summary>
        /// The method is found by name alone, so an overloaded name makes GetMethod throw. The
        /// game's generated events each target one exact signature.
        /// </summary>
        internal static void Add<T>(Delegate hook, [CallerMemberName] string method = null) => HookEndpointManager.Add(typeof(T).GetMethod(method, (BindingFlags)60), hook);
        internal static void Remove<T>(Delegate hook, [CallerMemberName] string method = null) => HookEndpointManager.Remove(typeof(T).GetMethod(method, (BindingFlags)60), hook);
    }
}

namespace On.RoR2
{
    using static HookGen;

    public static partial class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken { add => Add<global::RoR2.Language>(value); remove => Remove<global::RoR2.Language>(value); }
    }

    public static partial class GlobalEventManager
    {
        public delegate void orig_OnCharacterDeath(global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnCharacterDeath(orig_OnCharacterDeath orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport);
        public static event hook_OnCharacterDeath OnCharacterDeath { add => Add<global::RoR2.GlobalEventManager>(value); remove => Remove<global::RoR2.GlobalEventManager>(value); }
    }

    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess { add => Add<global::RoR2.HealthComponent>(value); remove => Remove<global::RoR2.HealthComponent>(value); }
    }
}
