/*
 * Drives the whole plug-in through the test host: each test starts it, then reads back the config
 * file, the log, localized strings, the network mod list and live game objects, and compares them
 * with values built from the same settings and rules the plug-in uses. Readiness comes from the
 * last "ready =" line in the log, and the expected network key is rebuilt from the settings on
 * disk plus that readiness list, so both depend on the same module order. Tests that start twice
 * call GameHost.Stop in between. A switchable IL hook on OverlapAttack.Fire breaks Kjaro's pattern
 * on demand, letting tests check how a single module fails and rolls back.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using ZalsaTro.Host;
using Lang = RoR2.Language;
using static ZalsaTro.GenerationRules;

namespace ZalsaTro.Tests;

// The plug-in-wide jobs: settings, registration, item texts, readiness and key, rollback, teardown.
public class PluginTests : GameTest
{
    /// <summary>
    /// Takes the text after the last "ready = " up to the first period and parses each
    /// comma-separated entry, so "ready = True,False." gives [true, false]; a later restart's line
    /// overrides an earlier one.
    /// </summary>
    bool[] Ready => Log.Substring(Log.LastIndexOf("ready = ") + 8).Split('.')[0].Split(',').Select(bool.Parse).ToArray();
    // Every module but 17 and 18 (refused by the build check) and the ones named.
    static bool[] AllBut(params int[] off) => Enumerable.Range(0, 21).Select(i => !off.Contains(i) && i != 17 && i != 18).ToArray();
    /// <summary>
    /// Reads the current file from disk without saving on load, so tests see what the plug-in
    /// actually wrote, including migrated and clamped values.
    /// </summary>
    Settings Loaded => new Settings(new ConfigFile(ConfigPath, false));
    /// <summary>
    /// The expected key is the plug-in GUID, its version and a fingerprint of the loaded settings
    /// combined with the readiness list, so turning off any module changes the key.
    /// </summary>
    string KeyOf(params int[] off) => Plugin.Guid + ";1.0.0;" + Loaded.Fingerprint(string.Join(",", AllBut(off)));
    /// <summary>
    /// Assert.Single fails both when no key is registered and when a stale key survives next to a
    /// new one.
    /// </summary>
    string Key => Assert.Single(NetworkModCompatibilityHelper.networkModList, k => k.StartsWith(Plugin.Guid));
    static GameObject Tornado => LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/FireTornado");
    /// <summary>
    /// The first value is the tornado's first hitbox scale and the second is its ghost prefab's
    /// scale; the ghost is loaded synchronously through Addressables.
    /// </summary>
    static (Vector3, Vector3) Scales => (Tornado.GetComponent<HitBoxGroup>().hitBoxes[0].transform.localScale,
        Addressables.LoadAssetAsync<GameObject>(Tornado.GetComponent<ProjectileController>().ghostPrefabAddress).WaitForCompletion().transform.localScale);
    /// <summary>
    /// Scales of the unpatched tornado, used to confirm that rollback and teardown restore both
    /// hitbox and ghost.
    /// </summary>
    static readonly (Vector3, Vector3) NativeScales = (new Vector3(13.09843f, 20f, 13.09843f), Vector3.one);

    // A nop between OverlapAttack.Fire's filter call and its branch breaks Kjaro's pattern.
    static ILHook BreakKjaroFilter(Func<bool> broken) => new ILHook(typeof(OverlapAttack).GetMethod("Fire"), il =>
    {
        // The flag is read every time the manipulator runs, so flipping it and forcing the method
        // to be rebuilt changes Fire's body later. MoveType.After places the nop right after the
        // filter call.
        if (broken()) new ILCursor(il).Goto(il.Body.Instructions.First(i => (i.Operand as MethodReference)?.Name == "HurtBoxPassesFilter"), MoveType.After).Emit(OpCodes.Nop);
    });

    [Fact]
    public void SettingsAreWrittenClampedAndMigrated()
    {
        Start();
        // Blank lines separate entries, and only setting entries carry a "# Default value: " line,
        // so section headers and other text are dropped here.
        string[] blocks = File.ReadAllText(ConfigPath).Split("\n\n").Where(b => b.Contains("\n# Default value: ")).ToArray();
        // Counts section headers, setting entries and the Enabled switches that default to on; the
        // 21 switches correspond to the 21 modules AllBut counts.
        Assert.Equal((22, 56, 21), (File.ReadAllLines(ConfigPath).Count(l => l.StartsWith("[")), blocks.Length, blocks.Count(b => b.EndsWith("Enabled = true"))));
        // Each entry has its description and default; a fresh file holds the defaults, the marker 2.
        foreach (string[] b in blocks.Select(b => b.Split('\n')))
            Assert.Equal((true, b[^1].EndsWith("DefaultsRevision = 2") ? "0" : b[^1].Split(" = ")[1]), (b[0].Length > 3, b.Single(l => l.StartsWith("# Default value: ")).Substring(17)));

        GameHost.Stop();
        // Writes an old-style file at revision 0 with old default values, two out-of-range values
        // in V04 and G06 switched off.
        Start(false, "[General]", "DefaultsRevision = 0", "[L02 Transcendence]", "FirstStackExtraSeconds = 2", "AdditionalStackExtraSeconds = 1",
            "[R01 Bens Raincoat]", "MovementSpeedBonus = 0.1", "[G01 Berzerkers Pauldron]", "AdditionalStackSeconds = 4", "[L01 Gesture of the Drowned]",
            "FirstStackMisfireChance = 0.02", "[V04 Singularity Band]", "CooldownSeconds = 500", "DamageCoefficient = -1", "[G06 Runalds Band]", "Enabled = false");
        string file = File.ReadAllText(ConfigPath);
        // The trailing newlines make "= 1" and "= 0" match whole values rather than prefixes such
        // as 1.5. The old defaults are rewritten (2 to 1, 1 to 0.5, 0.1 to 0.2, 4 to 3, 0.02 to
        // 0.01), and V04's 500 and -1 come back as 120 and 0.
        foreach (string line in new[] { "DefaultsRevision = 2", "FirstStackExtraSeconds = 1\n", "AdditionalStackExtraSeconds = 0.5", "MovementSpeedBonus = 0.2",
            "AdditionalStackSeconds = 3", "FirstStackMisfireChance = 0.01", "CooldownSeconds = 120", "DamageCoefficient = 0\n" })
            Assert.Contains(line, file);
        // The Singularity Band text is generated from the corrected values, so clamping reaches
        // the description too.
        Assert.Contains("<b>0%</b></color> (<color=#C586FF><b>+0% per stack</b></color>) TOTAL damage. Recharges every <color=#C586FF><b>120 seconds",
            Lang.GetString("ITEM_ELEMENTALRINGVOID_DESC"));
        // Only module 3, G06 Runald's Band, is off, since its Enabled line was kept through
        // migration.
        Assert.Equal(AllBut(3), Ready);
    }

    [Fact]
    public void MigrationRewritesOnlyOldDefaultsOfPendingRevisions()
    {
        // Uses a separate file so Settings can be tested without starting the plug-in.
        string path = Path.Combine(Directory.CreateDirectory(Root).FullName, "r.cfg");
        File.WriteAllLines(path, new[] { "[General]", "DefaultsRevision = 1", "[L02 Transcendence]", "FirstStackExtraSeconds = 2",
            "[L01 Gesture of the Drowned]", "FirstStackMisfireChance = 0.02" });
        Settings s = new Settings(new ConfigFile(path, false));
        // At revision 1 only the revision-2 rewrite runs: the misfire chance drops from 0.02 to
        // 0.01, but the shield delay keeps its value of 2.
        Assert.Equal((2f, .01f), (s.ShieldDelayFirst, s.GestureFirst));
        File.WriteAllLines(path, new[] { "[L02 Transcendence]", "FirstStackExtraSeconds = 2.5", "AdditionalStackExtraSeconds = 1" });
        // A file with no revision marker gets the earlier rewrites too, but only values equal to
        // an old default are changed: 2.5 stays and 1 becomes 0.5.
        s = new Settings(new ConfigFile(path, false));
        Assert.Equal((2.5f, .5f), (s.ShieldDelayFirst, s.ShieldDelayAdditional));
    }

    [Fact]
    public void ContentIsRegisteredAndARejectionDisablesOnlyItsModule()
    {
        Start();
        Assert.NotEqual(BuffIndex.None, BuffCatalog.FindBuffIndex("ZalsaTro_RaincoatSpeed"));
        foreach (string e in new[] { "Play_item_proc_personal_shield_recharge", "Play_item_use_shieldBooster_regen" })
            Assert.NotEqual(NetworkSoundEventIndex.Invalid, NetworkSoundEventCatalog.FindNetworkSoundEventIndex(e));
        Assert.Equal(AllBut(), Ready);

        // Names already taken: each rejection turns off its own module only.
        GameHost.Stop();
        // Registering a buff and a sound under the plug-in's own names before the next start
        // forces both of its registrations to be rejected.
        BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
        NetworkSoundEventDef sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
        (buff.name, sound.name) = ("ZalsaTro_RaincoatSpeed", "ZalsaTro_ShieldBoosterRecharge");
        Assert.True(R2API.ContentAddition.AddBuffDef(buff) && R2API.ContentAddition.AddNetworkSoundEventDef(sound));
        Start();
        Assert.Contains("R01 Raincoat disabled; speed buff registration failed", Log);
        Assert.Contains("L02 Transcendence disabled; shield sound registration failed", Log);
        // The rejected raincoat buff turns off only R01 (index 11), and the rejected sound turns
        // off only L02 (index 10).
        Assert.Equal(AllBut(10, 11), Ready);
    }

    [Fact]
    public void LanguageOverridesOnlyReadyModules()
    {
        Start(false, "[G05 Kjaros Band]", "Enabled = false");
        (Settings settings, bool[] ready) = (Loaded, Ready);
        // For every item's description and pickup token, the shown text must equal Text.Override
        // applied to the native string, so Text.Override is the only change made to item text.
        foreach (string token in ItemCatalog.allItemDefs.SelectMany(i => new[] { i.descriptionToken, i.pickupToken }))
            Assert.Equal(Text.Override(token, Lang.currentLanguage.GetLocalizedStringByToken(token), settings, ready), Lang.GetString(token));
        // Kjaro's Band is disabled in this run, so its native description stays.
        Assert.Equal(Lang.currentLanguage.GetLocalizedStringByToken("ITEM_FIRERING_DESC"), Lang.GetString("ITEM_FIRERING_DESC"));
        Assert.Contains("<color=#C586FF><b>240%</b></color>", Lang.GetString("ITEM_ICERING_DESC"));
    }

    [Fact]
    public void ReadinessLineAndNetworkKeyFollowTheModules()
    {
        bool broken = false;
        // The hook is added before Start while the flag is false, so Fire's body stays native at
        // first.
        ILHook breaker = BreakKjaroFilter(() => broken);
        try
        {
            Start();
            // The module codes appear in index order, so the Nth code matches the Nth readiness
            // entry.
            Assert.Contains("V01/L03/G05/G06/G08/V02/R06/G03/V04/V03/L02/R01/R04/R03/G01/G02/R05/L01/G07/R02/R07 ready = "
                + string.Join(",", AllBut()) + ".", Log);
            // Modules 17 and 18 always fail the same preflight check and fall back to vanilla
            // behaviour and text.
            foreach (int id in new[] { 17, 18 })
                Assert.Contains("Item module " + id + " disabled; vanilla mechanics and descriptions retained: System.InvalidOperationException: Gesture preflight", Log);
            Assert.Equal(KeyOf(), Key);
            Assert.Contains("LookingGlass not installed; optional item stats skipped.", Log);

            // Kjaro's IL re-runs on a changed body: the module drops and its key is replaced.
            broken = true;
            // Adding any new hook to Fire rebuilds it and runs every manipulator again; now the
            // nop goes in, Kjaro's manipulator fails and the exception reaches this call.
            Assert.ThrowsAny<Exception>(() => new ILHook(typeof(OverlapAttack).GetMethod("Fire"), il => { }));
            Assert.Contains("Item module 2 IL unavailable in OverlapAttack.Fire", Log);
            // The old key is swapped out for one whose fingerprint treats module 2 as off.
            Assert.Equal(KeyOf(2), Key);
        }
        finally { broken = false; breaker.Dispose(); }
    }

    [Fact]
    public void ModuleWithChangedILRollsBackAlone()
    {
        ILHook breaker = BreakKjaroFilter(() => true);
        try
        {
            Start();
            Assert.Contains("Item module 2 disabled; vanilla mechanics and descriptions retained", Log);
            Assert.Equal(AllBut(2), Ready);
            // Kjaro's module is the one that rescales the tornado, so its rollback must leave both
            // scales native.
            Assert.Equal(NativeScales, Scales);
            // Light Flux (before) and Seed (after, in Kjaro's ProcessHitEnemy body) keep working.
            CharacterBody body = Body(TeamIndex.Player, (DLC1Content.Items.HalfAttackSpeedHalfCooldowns, 1), (RoR2Content.Items.Seed, 2));
            // Light Flux is patched elsewhere and still gives its configured value of 0.75 with
            // one stack, not the native 0.5.
            Assert.Equal(.75f, body.attackSpeed, 4);
            body.healthComponent.health = 50;
            GlobalEventManager.instance.OnHitEnemy(new DamageInfo { attacker = body.gameObject, damage = 1, procCoefficient = .5f }, Body(TeamIndex.Monster).gameObject);
            // Health rises from 50 to 52 after the hit, so Seed's on-hit healing still works after
            // Kjaro's changes to that method are undone.
            Assert.Equal(52f, body.healthComponent.health, 4);
        }
        finally { breaker.Dispose(); }
    }

    [Fact]
    public void OnDestroyRemovesHooksKeyAndTornadoScale()
    {
        Start();
        CharacterBody body = Body(TeamIndex.Player, (DLC1Content.Items.HalfAttackSpeedHalfCooldowns, 1));
        string native = Lang.currentLanguage.GetLocalizedStringByToken("ITEM_SEED_DESC");
        Assert.Equal(.75f, body.attackSpeed, 4);
        Assert.NotEqual(native, Lang.GetString("ITEM_SEED_DESC"));
        // With Kjaro's module active, the hitbox x is 14 and the ghost x is 1.4.
        Assert.Equal((14f, 1.4f), (Scales.Item1.x, Scales.Item2.x));
        Assert.NotNull(Key);

        UnityEngine.Object.Destroy(Plugin);
        // Marks stats dirty so attack speed is recalculated without the removed hook, which gives
        // the native 0.5.
        body.MarkAllStatsDirty();
        Assert.Equal(.5f, body.attackSpeed, 4);
        Assert.Equal(native, Lang.GetString("ITEM_SEED_DESC"));
        Assert.Empty(NetworkModCompatibilityHelper.networkModList);
        Assert.Equal(NativeScales, Scales);
        // Nothing is left behind: a new start patches the same native bodies.
        GameHost.Stop();
        Start();
        // Every module is ready again, so the IL patterns found the native method bodies and
        // nothing patched was left behind.
        Assert.Equal(AllBut(), Ready);
    }

    [Fact]
    public void GestureAndSaleStarRulesBehindTheBuildCheck()
    {
        // Zero stacks and negative settings give 0, and one stack gives the first-stack value.
        // Three stacks at .1 and .05 give 1/6, and a .9 first stack is held at .499999, just under
        // one half.
        Assert.Equal((0.0, .1, Math.Round(1 / 6.0, 6), .499999, 0.0), (MisfireChance(0, .1f, .1f), Math.Round(MisfireChance(1, .1f, .05f), 6),
            Math.Round(MisfireChance(3, .1f, .05f), 6), Math.Round(MisfireChance(1, .9f, 0), 6), MisfireChance(2, -1, -1)));
        // Even 1000 stacks stay below one half, and a roll misfires only when it is below the
        // chance: .09 does, .11 doesn't.
        Assert.True(MisfireChance(1000, .4f, 1) < .5 && Misfire(.09, 1, .1f, 0) && !Misfire(.11, 1, .1f, 0));
        Assert.Equal((true, false, false), (Eligible(true, true, 1, false, true, true, true),
            Eligible(true, true, 1, true, true, true, true), Eligible(true, true, 0, false, true, true, true)));
        // RestorePermanent keeps its second argument within zero and the first argument: 5,3 gives
        // 3; 5,-1 gives 0; 2,7 gives 2.
        Assert.Equal((9, 1, 2, 1), (Star(1, 1, 9, true, false), Star(1, 1, 9, true, true), Star(2, 1, 9, true, false), Star(1, 1, 9, false, false)));
        Assert.Equal((3, 0, 2, 0f), (RestorePermanent(5, 3), RestorePermanent(5, -1), RestorePermanent(2, 7), RestoreTemporary(5, -1)));

        // One roll per idle state, cached until the state changes; no roll before any state.
        var decision = new ApprovalDecision();
        int rolls = 0;
        object a = new object();
        // The tuple is evaluated left to right. A null state rolls nothing and returns false, the
        // first call with a rolls once, the repeat uses the cached result, and a new object rolls
        // again, which adds up to 2 rolls.
        Assert.Equal((false, true, true, false, 2), (decision.Decide(null, () => ++rolls > 0), decision.Decide(a, () => ++rolls == 1),
            decision.Decide(a, () => ++rolls == 1), decision.Decide(new object(), () => ++rolls == 1), rolls));

        var s = new Settings { Gesture = true, SaleStar = true, GestureFirst = .01f, GestureAdditional = .01f };
        Func<string, string> H = Text.Highlight;
        Assert.Equal(new[] { H("Misfire chance: 1%"), H("Equipment cooldown remaining (Gesture only): 50%") }, ItemStatRows.Build(17, 1, s));
        // A chance just under one half is shown as "<50%" rather than rounding up to 50%.
        Assert.Equal(H("Misfire chance: <50%"), ItemStatRows.Build(17, 1, new Settings { GestureFirst = .499999f })[0]);
        var context = new ItemStatContext { HasBody = true, ActiveStars = 2, ConsumedStars = 1 };
        // When a context is given, the Sale Star rows report owned counts instead of the native
        // bonus row.
        Assert.Equal(new[] { H("Consumed copies shown: 2"), H("Active Stars owned now: 2"), H("Consumed Stars owned now: 1") }, ItemStatRows.Build(18, 2, s, context, true));
        Assert.Equal(H("Native bonus chance per additional active copy: 5%"), ItemStatRows.Build(18, 2, s)[1]);

        bool[] ready = Enumerable.Repeat(true, 21).ToArray();
        Assert.Contains("Equipment can misfire: 1% (+1% per stack", Text.Override("ITEM_AUTOCASTEQUIPMENT_DESC", "x", s, ready));
        Assert.EndsWith("Rebirth are exempt.</b></color>", Text.Override("ITEM_LOWERPRICEDCHESTS_DESC", "x", s, ready));
        Assert.EndsWith(H("Ordinary drops start consumed."), Text.Override("ITEM_LOWERPRICEDCHESTSCONSUMED_DESC", "x", s, ready));
        // With default Settings the Gesture text is returned exactly as passed in.
        Assert.Equal("x", Text.Override("ITEM_AUTOCASTEQUIPMENT_DESC", "x", new Settings(), ready));
        ready[18] = false;
        // If module 18 isn't ready, its text is left alone even when its setting is on.
        Assert.Equal("x", Text.Override("ITEM_LOWERPRICEDCHESTS_DESC", "x", s, ready));
    }
}
