/*
 * Server-side gate on equipment activations for holders of the autocast item. Validate must run
 * first: it checks the game build and fills the action map and reflection handles that the other
 * methods use. Action receives each activation and snapshots it as an Attempt. It passes
 * activations that would not fire through to the native call unchanged, and rolls the rest. Roll
 * may swap the equipment for BossHunterConsumed, keeping charges and timer, and cancel the
 * activation. The Gateway action defers its roll: the attempt is parked in a field until the
 * nested Gateway hook runs. Gold applies the same roll to GoldGat for GoldGatApproval.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace ZalsaTro {

    /// <summary>Allows only the same slot, slot/set, equipment index, charge, timer, and disabled state during redirection</summary>
    internal sealed class GestureFeature
    {
      /// <summary>
      /// Supplies GestureFirst and GestureAdditional to the misfire roll.
      /// </summary>
      readonly Settings s;
      /// <summary>
      /// Read at every entry point, so the feature can be switched off between calls.
      /// </summary>
      readonly Func<bool> enabled;
      /// <summary>
      /// Maps equipment definitions to the action names that Preflight switches on. It is null
      /// until Validate runs.
      /// </summary>
      Dictionary<EquipmentDef, string> actions;
      /// <summary>
      /// Reflection handles for EquipmentSlot members. They are bound only by Validate.
      /// </summary>
      MethodInfo updateTargets, aim;
      FieldInfo target, hurtBox, pickup, rng;
      Type reviveLock;
      /// <summary>
      /// The capture for the Gateway activation in progress. Action saves and restores it, so a
      /// nested activation cannot leave another's capture behind.
      /// </summary>
      Attempt gateway;

      internal GestureFeature(Settings s, Func<bool> enabled)
      {
        this.s = s;
        this.enabled = enabled;
      }

      internal static void ValidateBuild()
      {
        // Hashes the game's RoR2.dll from BepInEx's managed folder.
        string path = System.IO.Path.Combine(BepInEx.Paths.ManagedPath, "RoR2.dll");
        using (var stream = System.IO.File.OpenRead(path))
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
          // "X2" gives uppercase hex, so the string comparison below is case-sensitive against an
          // uppercase literal.
          string hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("X2")));
          if (hash != "48F2758CCCBE1A5EFBA88CFFE0A68631953F489A71A92726572C15A4C57FF90C")
            throw new InvalidOperationException("Gesture preflight requires reinspection of this game build");
        }
      }

      /// <summary>Checks the game build and binds the native members used by the preflight and the roll</summary>
      internal void Validate()
      {
        // The build check runs first, so member lookups are only attempted on the inspected build.
        ValidateBuild();
        EquipmentNative.Validate();
        actions = EquipmentActions.Create();
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        updateTargets = typeof(EquipmentSlot).GetMethod("UpdateTargets", flags) ?? throw new MissingMethodException("EquipmentSlot.UpdateTargets");
        aim = typeof(EquipmentSlot).GetMethod("GetAimRay", flags) ?? throw new MissingMethodException("EquipmentSlot.GetAimRay");
        target = typeof(EquipmentSlot).GetField("currentTarget", flags) ?? throw new MissingFieldException("EquipmentSlot.currentTarget");
        // hurtBox and pickupController are looked up on the declared type of currentTarget, not on
        // EquipmentSlot.
        hurtBox = target.FieldType.GetField("hurtBox", flags) ?? throw new MissingFieldException("UserTargetInfo.hurtBox");
        pickup = target.FieldType.GetField("pickupController", flags) ?? throw new MissingFieldException("UserTargetInfo.pickupController");
        rng = typeof(EquipmentSlot).GetField("rng", flags) ?? throw new MissingFieldException("EquipmentSlot.rng");
        reviveLock = typeof(EquipmentSlot).GetNestedType("HealAndReviveLock", flags) ?? throw new MissingMemberException("EquipmentSlot.HealAndReviveLock");
        // Confirms the field types so that later casts of their values cannot fail.
        if (hurtBox.FieldType != typeof(HurtBox) || pickup.FieldType != typeof(GenericPickupController) || rng.FieldType != typeof(Xoroshiro128Plus))
          throw new InvalidOperationException("Gesture native bindings changed");
      }

      /// <summary>Counts the held autocast items at occupancy decision time</summary>
      static int Items(EquipmentSlot slot) =>
        EquipmentNative.Inventory(slot) ? EquipmentNative.Inventory(slot).GetItemCountEffective(RoR2Content.Items.AutoCastEquipment) : 0;

      /// <summary>Reproduces the native aim ray for hidden branch and robot targeting inputs</summary>
      Ray Aim(EquipmentSlot slot) => (Ray)aim.Invoke(slot, null);

      /// <summary>Reads the same non-consuming target snapshot used by mutually exclusive equipment branches</summary>
      object Target(EquipmentSlot slot, EquipmentDef def, bool enemies)
      {
        // UpdateTargets refreshes currentTarget for this equipment, with enemies chosen for combat
        // targets and not for pickups. The refreshed value is then read back.
        updateTargets.Invoke(slot, new object[] { def.equipmentIndex, enemies });
        return target.GetValue(slot);
      }

      /// <summary>Checks branch viability against the inspected build without mutating state</summary>
      bool Preflight(EquipmentSlot slot, EquipmentDef def, string action)
      {
        CharacterBody body = slot.characterBody;
        switch (action)
        {
          case "FireLightning":
          case "FireGroundEnemies":
            // A Unity object converts to bool, so this is true only when a live target HurtBox
            // exists.
            return (HurtBox)hurtBox.GetValue(Target(slot, def, true));
          case "FireBossHunter":
            HurtBox bossTarget = (HurtBox)hurtBox.GetValue(Target(slot, def, true));
            // Also requires that the target's body has DeathRewards.
            return bossTarget && bossTarget.healthComponent && bossTarget.healthComponent.body && bossTarget.healthComponent.body.GetComponent<DeathRewards>();
          case "FireSoulCorruptor":
            HurtBox corruptorTarget = (HurtBox)hurtBox.GetValue(Target(slot, def, true));
            // Written as a negated comparison, so 0.25 passes, 0.3 fails, and NaN passes.
            return corruptorTarget && corruptorTarget.healthComponent && !(corruptorTarget.healthComponent.combinedHealthFraction > .25f);
          case "FireRecycle":
            GenericPickupController pickupTarget = (GenericPickupController)pickup.GetValue(Target(slot, def, false));
            // A missing pickup, or one already recycled, gives the recycle branch nothing to act
            // on.
            if (!pickupTarget || pickupTarget.Recycled)
              return false;
            PickupIndex[] tier = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(pickupTarget.pickup.pickupIndex);
            // Needs at least one other pickup in the transmutation group. A group that holds only
            // this pickup fails.
            return tier != null && tier.Any(i => i != pickupTarget.pickup.pickupIndex);
          case "FireDeathProjectile":
            return body.master && !body.master.IsDeployableLimited(DeployableSlot.DeathProjectile);
          case "FireGummyClone":
            return body.master && !body.master.IsDeployableLimited(DeployableSlot.GummyClone);
          case "FireVendingMachine":
            Ray vendingAim = Aim(slot);
            // Casts straight down from the aim origin, up to 1000 units, against world geometry.
            return Util.CharacterRaycast(slot.gameObject, new Ray(vendingAim.origin, Vector3.down), out _, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.UseGlobal);
          case "FireSproutOfLife":
          case "FireAurelioniteSpike":
            // Casts from the body position along the aim direction with no range limit. Triggers
            // are ignored.
            return Physics.Raycast(body.transform.position, Aim(slot).direction, out _, float.PositiveInfinity, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
          case "FireHealAndRevive":
            // Succeeds when any connected player is dead with no lives left and has no
            // HealAndReviveLock component.
            return PlayerCharacterMasterController.instances.Any(p => p.isConnected && p.master.IsDeadAndOutOfLivesServer() && !p.master.gameObject.GetComponent(reviveLock));
          case "FireSpawnAltarPlacement":
            SpawnAltarPlacementHandler handler = SpawnAltarPlacementHandler.FindSpawnAltarPlacementHandler(slot.gameObject);
            // With no placement handler this reports viable. Otherwise it uses the handler's
            // placement result.
            return !handler || handler.placementInfo.ok;
          case "FireGateway":
            // Gateway is always viable here. Its roll happens later through the Gateway hook.
            return true;
        }
        // Mapped actions without a case here count as viable.
        return true;
      }

      /// <summary>Captures the exact occurrence whose native caller reaches the action</summary>
      Attempt Capture(EquipmentSlot slot, EquipmentLocation location) => new Attempt {
        slot = slot,
        inventory = EquipmentNative.Inventory(slot),
        location = location,
        activeAtCapture = slot.activeEquipmentLocation,
        equipment = EquipmentNative.Inventory(slot).GetEquipment(ref location)
      };

      bool Same(Attempt a)
      {
        // The occurrence becomes invalid if the slot, inventory or living body is gone, or if the
        // slot now reads a different inventory.
        if (!a.slot || !a.inventory || EquipmentNative.Inventory(a.slot) != a.inventory || !a.slot.characterBody || !a.slot.characterBody.healthComponent.alive)
          return false;
        EquipmentState now = a.inventory.GetEquipment(ref a.location);
        // Disabled state is compared separately from Equals. The active location must also be
        // unchanged since capture.
        return now.Equals(a.equipment) && now.isDisabled == a.equipment.isDisabled && a.slot.activeEquipmentLocation.Equals(ref a.activeAtCapture);
      }

      bool Roll(Attempt a)
      {
        if (!Same(a))
          return false;
        // Marked before any return, so the Gateway hook never rolls the same attempt twice.
        a.decided = true;
        int items = Items(a.slot);
        // Each of these cases returns true, which lets the native action proceed.
        if (!enabled() || !NetworkServer.active || items <= 0 || a.equipment.equipmentIndex == DLC1Content.Equipment.BossHunterConsumed.equipmentIndex)
          return true;
        // Draws one value from the slot's own rng. When Misfire reports false, the activation
        // proceeds.
        if (!GenerationRules.Misfire(GenerationRules.UniformRoll(((Xoroshiro128Plus)rng.GetValue(a.slot)).nextUlong), items, s.GestureFirst, s.GestureAdditional))
          return true;
        // Rechecks the occurrence immediately before the inventory is mutated.
        if (!Same(a))
          return false;
        // Preserve charges and timer exactly within the current cache namespace
        EquipmentState replacement = new EquipmentState(DLC1Content.Equipment.BossHunterConsumed.equipmentIndex, a.equipment.chargeFinishTime, a.equipment.charges, a.equipment.isDisabled);
        // Writes the swap back to the captured location, not to the current active location.
        a.inventory.SetEquipment(ref replacement, ref a.location);
        // Called after the swap so the slot reflects the new equipment.
        EquipmentNative.Update(a.slot);
        // False cancels the native action for this activation.
        return false;
      }

      /// <summary>Decides the exact accepted native occurrence before Roll validates hidden native inputs</summary>
      internal bool Action(EquipmentSlot slot, EquipmentDef def, EquipmentLocation location)
      {
        // These cases skip all capture and rolling and defer entirely to the native call.
        if (!enabled() || !NetworkServer.active || !EquipmentNative.Inventory(slot) || Items(slot) <= 0 || def == DLC1Content.Equipment.BossHunterConsumed)
          return EquipmentNative.Perform(slot, def);
        Attempt capture = Capture(slot, location);
        // The captured state must be this definition, charged, enabled and on a living body.
        bool eligible = capture.equipment.equipmentIndex == def.equipmentIndex && capture.equipment.charges > 0 && !capture.equipment.isDisabled && !EquipmentNative.Disabled(slot) && slot.characterBody && slot.characterBody.healthComponent.alive;
        // When GenerationRules.Eligible rejects the activation, it reports failure without running
        // the native action.
        if (!GenerationRules.Eligible(NetworkServer.active, enabled(), Items(slot), def == DLC1Content.Equipment.BossHunterConsumed, eligible, Same(capture), true))
          return false;
        if (!actions.TryGetValue(def, out string action) || !Preflight(slot, def, action))
          return EquipmentNative.Perform(slot, def);
        if (action != "FireGateway")
          return Roll(capture) && EquipmentNative.Perform(slot, def);
        Attempt old = gateway;
        // Publishes the capture for Gateway(slot), which the native call reaches while Perform is
        // running.
        gateway = capture;
        try { return EquipmentNative.Perform(slot, def); }
        finally { gateway = old; }
      }

      /// <summary>Lets the nested Gateway consequence run only after its exact-occurrence roll succeeds</summary>
      internal bool Gateway(EquipmentSlot slot) => gateway == null || gateway.slot != slot || gateway.decided || Roll(gateway);

      /// <summary>Evaluates native GoldGat and never bypasses native money</summary>
      internal bool Gold(EquipmentSlot slot)
      {
        if (!enabled() || Items(slot) <= 0)
          return true;
        EquipmentLocation location = slot.activeEquipmentLocation;
        Attempt capture = Capture(slot, location);
        return capture.equipment.equipmentIndex == RoR2Content.Equipment.GoldGat.equipmentIndex && capture.equipment.charges > 0 && !capture.equipment.isDisabled && !EquipmentNative.Disabled(slot) && Roll(capture);
      }

      /// <summary>
      /// Snapshot of one activation, compared by Same and consumed by Roll.
      /// </summary>
      sealed class Attempt
      {
        internal EquipmentSlot slot;
        internal Inventory inventory;
        /// <summary>
        /// location is where the equipment was read. activeAtCapture is the slot's active location
        /// at that moment.
        /// </summary>
        internal EquipmentLocation location, activeAtCapture;
        internal EquipmentState equipment;
        /// <summary>
        /// Set by Roll so that a deferred Gateway attempt is decided at most once.
        /// </summary>
        internal bool decided;
      }
    }
}
