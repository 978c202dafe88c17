/*
 * Binds non-public EquipmentSlot members by reflection once, in Validate, and exposes them as
 * static calls. The inventory field is read on each call, while the action, the disabled getter
 * and the inventory refresh become typed delegates that take the slot as their first argument.
 * Validate must run before any wrapper, since each wrapper uses a binding it fills in.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine.Networking;

namespace ZalsaTro {
    internal static class EquipmentNative {
        static FieldInfo inventory;
        static Func<EquipmentSlot, EquipmentDef, bool> perform;
        static Func<EquipmentSlot, bool> disabled;
        static Action<EquipmentSlot> update;

        internal static void Validate() {
            // Throws if the field is gone or is no longer an Inventory, so the cast in Inventory
            // cannot fail later.
            inventory = typeof(EquipmentSlot).GetField("inventory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
                        throw new MissingFieldException("EquipmentSlot.inventory");
            if (inventory.FieldType != typeof(Inventory)) throw new InvalidOperationException("Equipment inventory binding changed");
            // CreateDelegate throws if the method is missing or its signature no longer matches
            // the delegate type, so Validate fails here rather than at first use.
            perform = (Func<EquipmentSlot, EquipmentDef, bool>)Delegate.CreateDelegate(typeof(Func<EquipmentSlot, EquipmentDef, bool>),
                typeof(EquipmentSlot).GetMethod("PerformEquipmentAction", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
            disabled = (Func<EquipmentSlot, bool>)Delegate.CreateDelegate(typeof(Func<EquipmentSlot, bool>),
                typeof(EquipmentSlot).GetProperty("equipmentDisabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetGetMethod(true));
            update = (Action<EquipmentSlot>)Delegate.CreateDelegate(typeof(Action<EquipmentSlot>),
                typeof(EquipmentSlot).GetMethod("UpdateInventory", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
        }

        internal static Inventory Inventory(EquipmentSlot slot) {
            return (Inventory)inventory.GetValue(slot);
        }

        internal static bool Perform(EquipmentSlot slot, EquipmentDef def) {
            return perform(slot, def);
        }

        internal static bool Disabled(EquipmentSlot slot) {
            return disabled(slot);
        }

        internal static void Update(EquipmentSlot slot) {
            update(slot);
        }
    }
}
