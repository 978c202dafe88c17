// Stand-in for RoR2 (the game): the HookGen On.* events for the core methods the plug-in wraps.
using System.Reflection;
using MonoMod.RuntimeDetour;

namespace On.RoR2
{
    public static partial class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken
        {
            add => HookEndpointManager.Add(typeof(global::RoR2.Language).GetMethod("GetLocalizedStringByToken", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::RoR2.Language).GetMethod("GetLocalizedStringByToken", (BindingFlags)60), value);
        }
    }

    public static partial class GlobalEventManager
    {
        public delegate void orig_OnCharacterDeath(global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnCharacterDeath(orig_OnCharacterDeath orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageReport damageReport);
        public static event hook_OnCharacterDeath OnCharacterDeath
        {
            add => HookEndpointManager.Add(typeof(global::RoR2.GlobalEventManager).GetMethod("OnCharacterDeath", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::RoR2.GlobalEventManager).GetMethod("OnCharacterDeath", (BindingFlags)60), value);
        }
    }

    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamageProcess TakeDamageProcess
        {
            add => HookEndpointManager.Add(typeof(global::RoR2.HealthComponent).GetMethod("TakeDamageProcess", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::RoR2.HealthComponent).GetMethod("TakeDamageProcess", (BindingFlags)60), value);
        }
    }
}
