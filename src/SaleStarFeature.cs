/*
 * Rewrites Sale Star pickups on the server by passing the active and consumed Sale Star identities
 * to GenerationRules.Star, wherever pickups are generated or presented. An exception counter is
 * raised around lunar cauldron shop generation, rebirth items, hallowed cauldron draining and hex
 * spawning, and changes how mapping behaves inside those scopes. StageBegin records a snapshot of
 * the master's consumed-star counts while the original stage-begin runs. RestoreStars marks
 * TrySaleStar as in progress, so that GuardTake and AllowTake can rebuild the taken stacks from
 * that snapshot once a mapping has changed something. Validate must run before mapping because it
 * fills in the pickup identities. Enable installs the hooks and Dispose removes them.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using MonoMod.RuntimeDetour; using RoR2; using RoR2.Items; using RoR2.Navigation; using UnityEngine; using UnityEngine.Networking;
namespace ZalsaTro;
/// <summary>
/// enabled is re-evaluated on every call, so toggling it takes effect immediately.
/// </summary>
sealed class SaleStarFeature(Func<bool> enabled) : IDisposable
{
    /// <summary>
    /// Nesting depth rather than a flag, so overlapping scopes stay marked until the outermost one
    /// ends.
    /// </summary>
    private int exceptions;
    private PickupIndex active;
    private PickupIndex consumed;
    /// <summary>
    /// Non-null only while a StageBegin call is on the stack.
    /// </summary>
    private StageSnapshot? stage;
    private readonly List<IDisposable> hooks = new();
    public void Validate()
    {
        GestureFeature.ValidateBuild();
        active = PickupCatalog.FindPickupIndex(DLC2Content.Items.LowerPricedChests.itemIndex);
        consumed = PickupCatalog.FindPickupIndex(DLC2Content.Items.LowerPricedChestsConsumed.itemIndex);
        // Rejects unresolved or identical identities, since mapping between them would be
        // meaningless.
        if (!active.isValid || !consumed.isValid || active == consumed) throw new InvalidOperationException("Sale Star native pickup identities unavailable");
    }
    public PickupIndex MapIndex(PickupIndex value)
    {
        var replaced = GenerationRules.Star(value, active, consumed, enabled() && NetworkServer.active, exceptions > 0);
        // Records that mapping changed a reward during this stage, which Applies requires.
        if (replaced != value && stage is not null) stage.newRewards = true;
        return replaced;
    }
    public ItemIndex MapItem(ItemIndex value)
    {
        var replaced = GenerationRules.Star(value, DLC2Content.Items.LowerPricedChests.itemIndex, DLC2Content.Items.LowerPricedChestsConsumed.itemIndex, enabled() && NetworkServer.active, exceptions > 0);
        if (replaced != value && stage is not null) stage.newRewards = true;
        return replaced;
    }
    private bool Applies(bool native, Inventory? inventory, Inventory.ItemTransformation.CanTakeResult result)
    {
        var s = stage;
        // Applies only when native allows the take, the feature is on and server-side, and a
        // TrySaleStar for the snapshot master is running. A reward must also have been remapped
        // this stage, the inventory must be the snapshot master's, and the consumed star must be
        // the item being taken.
        return native && enabled() && NetworkServer.active && s is not null && s.restoring && s.newRewards && s.master.inventory == inventory && result.takenItem.itemIndex == DLC2Content.Items.LowerPricedChestsConsumed.itemIndex;
    }
    /// <summary>
    /// Outside those conditions the native decision stands; inside them the take depends on the
    /// result's totalStacks being positive.
    /// </summary>
    public bool AllowTake(bool native, Inventory? inventory, Inventory.ItemTransformation.CanTakeResult result) => Applies(native, inventory, result) ? result.takenItem.stackValues.totalStacks > 0 : native;
    public Inventory.ItemTransformation.CanTakeResult GuardTake(bool native, Inventory? inventory, Inventory.ItemTransformation.CanTakeResult result)
    {
        if (!Applies(native, inventory, result))
            return result;
        var state = stage!;
        ref var holding = ref result.takenItem.stackValues;
        // Works by ref, so the edits land in the result copy that is returned.
        holding.permanentStacks = GenerationRules.RestorePermanent(holding.permanentStacks, state.permanent);
        holding.rentalStacks = GenerationRules.RestorePermanent(holding.rentalStacks, state.rented);
        holding.temporaryStacksValue = GenerationRules.RestoreTemporary(holding.temporaryStacksValue, state.temporary);
        // Recomputes the total with temporary stacks rounded up: permanent 1, rental 0 and
        // temporary 0.4 gives 2.
        holding.totalStacks = holding.permanentStacks + holding.rentalStacks + Mathf.CeilToInt(holding.temporaryStacksValue);
        return result;
    }
    private void RestoreStars(On.RoR2.CharacterMaster.orig_TrySaleStar orig, CharacterMaster master)
    {
        // Saves the previous flag and restores it in finally, so nested calls keep the outer state
        // even if orig throws.
        var state = stage; var before = state?.restoring ?? false;
        if (state is not null && state.master == master) state.restoring = true;
        try { orig(master); } finally { if (state is not null) state.restoring = before; }
    }
    private void StageBegin(On.RoR2.CharacterMaster.orig_OnServerStageBegin orig, CharacterMaster master, Stage current)
    {
        var previous = stage; var item = DLC2Content.Items.LowerPricedChestsConsumed.itemIndex;
        // Counts are read before orig runs; a missing inventory yields zeros.
        stage = new()
        {
            master = master,
            permanent = master.inventory ? master.inventory.GetItemCountPermanent(item) : 0,
            rented = master.inventory ? master.inventory.GetItemCountRented(item) : 0,
            temporary = master.inventory ? master.inventory.GetTempItemRawValue(item) : 0
        };
        // Restores the outer snapshot afterwards, so nested stage begins do not leak state.
        try { orig(master, current); } finally { stage = previous; }
    }
    public UniquePickup Map(UniquePickup value)
    {
        // Inside an exception scope, an active star is marked to ignore artifact-based
        // replacements before mapping.
        if (enabled() && NetworkServer.active && exceptions > 0 && value.pickupIndex == active) value.ignoreArtifactBasedPickupReplacements = true;
        var mapped = MapIndex(value.pickupIndex);
        return mapped == value.pickupIndex ? value : value.WithPickupIndex(mapped);
    }
    public UniquePickup Preserve(UniquePickup value)
    {
        if (enabled() && NetworkServer.active && (value.pickupIndex == active || value.pickupIndex == consumed))
            value.ignoreArtifactBasedPickupReplacements = true;
        return value;
    }
    /// <summary>
    /// Maps only outside exception scopes and when the active star is present; otherwise returns
    /// the same array instance.
    /// </summary>
    public PickupIndex[] MapArray(PickupIndex[] value) => enabled() && NetworkServer.active && exceptions <= 0 && value.Contains(active) ? value.Select(MapIndex).ToArray() : value;
    public void MapList(List<UniquePickup> values)
    {
        for (var index = 0; index < values.Count; index++) values[index] = Map(values[index]);
    }
    private void Shop(OriginalShop orig, ShopTerminalBehavior shop, bool hidden)
    {
        // Only shops whose object name starts with this prefix, compared ordinally, open an
        // exception scope.
        var lunar = shop.gameObject.name.StartsWith("LunarCauldron, ", StringComparison.Ordinal);
        if (lunar) exceptions++;
        try { orig(shop, hidden); } finally { if (lunar) exceptions--; }
    }
    private void Rebirth(On.RoR2.Run.orig_ServerGiveRebirthItems orig, Run run)
    {
        exceptions++;
        try { orig(run); } finally { exceptions--; }
    }
    private void Hallowed(On.EntityStates.HallowedCauldron.DrainingItems.orig_CreatePotentialServer orig, EntityStates.HallowedCauldron.DrainingItems state)
    {
        exceptions++;
        try { orig(state); } finally { exceptions--; }
    }
    private void Hex(On.EntityStates.HallowedCauldron.GrantHexes.orig_SpawnHex orig, EntityStates.HallowedCauldron.GrantHexes state)
    {
        exceptions++;
        try { orig(state); } finally { exceptions--; }
    }
    private PickupPickerController.Option[] Command(On.RoR2.PickupPickerController.orig_GetOptionsFromPickupState orig, UniquePickup state)
    {
        // Falls through to the original when disabled, on a client, inside a scope, or when the
        // pickup is flagged to ignore replacements.
        if (!enabled() || !NetworkServer.active || exceptions > 0 || state.ignoreArtifactBasedPickupReplacements) return orig(state);
        // A consumed star is presented as the active one before options are built, then each
        // option is mapped.
        var options = orig(state.pickupIndex == consumed ? state.WithPickupIndex(active) : state);
        for (var index = 0; index < options.Length; index++) options[index].pickup = Map(options[index].pickup);
        return options;
    }
    public void Enable()
    {
        // Looks up the bool overload, including non-public methods, and throws if it is absent;
        // the detour is kept in hooks so Dispose can undo it.
        var method = typeof(ShopTerminalBehavior).GetMethod("GenerateNewPickupServer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(bool)], null) ?? throw new MissingMethodException("ShopTerminalBehavior.GenerateNewPickupServer(bool)");
        hooks.Add(new Hook(method, (OriginalShop original, ShopTerminalBehavior shop, bool hidden) => Shop(original, shop, hidden)));
        On.RoR2.Run.ServerGiveRebirthItems += Rebirth;
        On.RoR2.CharacterMaster.OnServerStageBegin += StageBegin;
        On.RoR2.CharacterMaster.TrySaleStar += RestoreStars;
        On.EntityStates.HallowedCauldron.DrainingItems.CreatePotentialServer += Hallowed;
        On.EntityStates.HallowedCauldron.GrantHexes.SpawnHex += Hex;
        On.RoR2.PickupPickerController.GetOptionsFromPickupState += Command;
    }
    public void Dispose()
    {
        foreach (var hook in hooks) hook.Dispose();
        hooks.Clear();
        On.RoR2.Run.ServerGiveRebirthItems -= Rebirth;
        On.RoR2.CharacterMaster.OnServerStageBegin -= StageBegin;
        On.RoR2.CharacterMaster.TrySaleStar -= RestoreStars;
        On.EntityStates.HallowedCauldron.DrainingItems.CreatePotentialServer -= Hallowed;
        On.EntityStates.HallowedCauldron.GrantHexes.SpawnHex -= Hex;
        On.RoR2.PickupPickerController.GetOptionsFromPickupState -= Command;
    }
    private sealed class StageSnapshot
    {
        internal CharacterMaster master = null!;
        internal int permanent;
        internal int rented;
        internal float temporary;
        internal bool newRewards;
        internal bool restoring;
    }
    /// <summary>
    /// Matches the hooked method's signature so the detour can receive and call the original.
    /// </summary>
    private delegate void OriginalShop(ShopTerminalBehavior shop, bool hidden);
}
