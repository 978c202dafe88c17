// Stand-in for RoR2 (the game): the HookGen On.* events for the equipment and pickup generation methods.
using System.Reflection;
using MonoMod.RuntimeDetour;

namespace On.RoR2
{
    public static partial class Run
    {
        public delegate void orig_ServerGiveRebirthItems(global::RoR2.Run self);
        public delegate void hook_ServerGiveRebirthItems(orig_ServerGiveRebirthItems orig, global::RoR2.Run self);
        public static event hook_ServerGiveRebirthItems ServerGiveRebirthItems
        {
            add => HookEndpointManager.Add(typeof(global::RoR2.Run).GetMethod("ServerGiveRebirthItems", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::RoR2.Run).GetMethod("ServerGiveRebirthItems", (BindingFlags)60), value);
        }
    }

    public static partial class CharacterMaster
    {
        public delegate void orig_OnServerStageBegin(global::RoR2.CharacterMaster self, global::RoR2.Stage stage);
        public delegate void hook_OnServerStageBegin(orig_OnServerStageBegin orig, global::RoR2.CharacterMaster self, global::RoR2.Stage stage);
        public static event hook_OnServerStageBegin OnServerStageBegin
        {
            add => HookEndpointManager.Add(typeof(global::RoR2.CharacterMaster).GetMethod("OnServerStageBegin", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::RoR2.CharacterMaster).GetMethod("OnServerStageBegin", (BindingFlags)60), value);
        }

        public delegate void orig_TrySaleStar(global::RoR2.CharacterMaster self);
        public delegate void hook_TrySaleStar(orig_TrySaleStar orig, global::RoR2.CharacterMaster self);
        public static event hook_TrySaleStar TrySaleStar
        {
            add => HookEndpointManager.Add(typeof(global::RoR2.CharacterMaster).GetMethod("TrySaleStar", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::RoR2.CharacterMaster).GetMethod("TrySaleStar", (BindingFlags)60), value);
        }
    }

    public static partial class PickupPickerController
    {
        public delegate global::RoR2.PickupPickerController.Option[] orig_GetOptionsFromPickupState(global::RoR2.UniquePickup pickup);
        public delegate global::RoR2.PickupPickerController.Option[] hook_GetOptionsFromPickupState(orig_GetOptionsFromPickupState orig, global::RoR2.UniquePickup pickup);
        public static event hook_GetOptionsFromPickupState GetOptionsFromPickupState
        {
            add => HookEndpointManager.Add(typeof(global::RoR2.PickupPickerController).GetMethod("GetOptionsFromPickupState", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::RoR2.PickupPickerController).GetMethod("GetOptionsFromPickupState", (BindingFlags)60), value);
        }
    }
}

namespace On.EntityStates.HallowedCauldron
{
    public static partial class DrainingItems
    {
        public delegate void orig_CreatePotentialServer(global::EntityStates.HallowedCauldron.DrainingItems self);
        public delegate void hook_CreatePotentialServer(orig_CreatePotentialServer orig, global::EntityStates.HallowedCauldron.DrainingItems self);
        public static event hook_CreatePotentialServer CreatePotentialServer
        {
            add => HookEndpointManager.Add(typeof(global::EntityStates.HallowedCauldron.DrainingItems).GetMethod("CreatePotentialServer", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::EntityStates.HallowedCauldron.DrainingItems).GetMethod("CreatePotentialServer", (BindingFlags)60), value);
        }
    }

    public static partial class GrantHexes
    {
        public delegate void orig_SpawnHex(global::EntityStates.HallowedCauldron.GrantHexes self);
        public delegate void hook_SpawnHex(orig_SpawnHex orig, global::EntityStates.HallowedCauldron.GrantHexes self);
        public static event hook_SpawnHex SpawnHex
        {
            add => HookEndpointManager.Add(typeof(global::EntityStates.HallowedCauldron.GrantHexes).GetMethod("SpawnHex", (BindingFlags)60), value);
            remove => HookEndpointManager.Remove(typeof(global::EntityStates.HallowedCauldron.GrantHexes).GetMethod("SpawnHex", (BindingFlags)60), value);
        }
    }
}
