/*
 * Checks the optional LookingGlass tooltip integration by calling its ItemStats methods through
 * CallTable and reading the strings they return. One test lets the integration install and
 * compares item and skill rows. It then makes another RecalculateStats hook break one module's
 * pattern on a re-run, checks that only that module's rows fall back, and checks that
 * GameHost.Stop restores them all. The other test gives GetItemDescription a second return, so the
 * integration does not install while the gameplay hooks still apply.
 */
using System;
using System.Linq;
using System.Reflection;
using LookingGlass.ItemStatsNameSpace;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using Xunit;
using ZalsaTro.Host;

namespace ZalsaTro.Tests
{
    // The optional LookingGlass tooltips: rows for ready modules, Seed's calculator, originals restored.
    public class LookingGlassTests : GameTest
    {
        /// <summary>
        /// The tail of LookingGlass's own rows for a 2-stack item, which shows wherever a module's
        /// definition is not installed.
        /// </summary>
        const string Own = "\nStacks: 2\nStacks x proc coefficient: 2";

        static string Item(ItemDef item, int count, CharacterBody body) =>
            (string)CallTable.Call(typeof(ItemStats), "GetItemDescription", null, item, count, body);
        static string Skill(float proc, CharacterBody body) =>
            (string)CallTable.Call(typeof(ItemStats), "SkillIcon_SkillInfoCDProc", null, "Shoot", proc, body);
        static MethodInfo Method(Type type, string name) => type.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);

        /// <summary>
        /// Fifty charge buffs, with stats marked dirty so the speed from charge is recalculated.
        /// </summary>
        static CharacterBody Charged(params (ItemDef, int)[] items)
        {
            CharacterBody body = Body(TeamIndex.Player, items);
            for (int i = 0; i < 50; i++) body.AddBuff(DLC3Content.Buffs.JumpDamageStrikeCharge);
            body.MarkAllStatsDirty();
            return body;
        }

        [Fact]
        public void TooltipsShowReadyRowsAndSeedCalculatorUntilTheModuleDrops()
        {
            // Another hook on RecalculateStats that, once re-run, hides Faraday's speed read.
            bool hide = false;
            MethodInfo stats = Method(typeof(CharacterBody), "RecalculateStats");
            using var other = new ILHook(stats, il =>
            {
                // When hide is set, the re-run inserts a nop right after the
                // MoveSpeedVelocityPerCharge field reference, breaking the instruction sequence
                // Faraday's module looks for.
                if (hide) new ILCursor(il).Goto(il.Body.Instructions.First(i => (i.Operand as FieldReference)?.Name == "MoveSpeedVelocityPerCharge"), MoveType.After).Emit(OpCodes.Nop);
            });
            // Polylute is disabled, so its item keeps LookingGlass's own rows, and Leeching Seed
            // is set to 4 health per stack.
            Start(true, "[V01 Polylute]", "Enabled = false", "[G03 Leeching Seed]", "HealthPerStack = 4");
            Assert.Contains("LookingGlass 1.0.0: 18 item stat definitions installed", Log);
            CharacterBody body = Charged((DLC3Content.Items.JumpDamageStrike, 2), (RoR2Content.Items.Seed, 3));

            string faraday = Item(DLC3Content.Items.JumpDamageStrike, 2, body);
            // At 50 charge, 1.2% per charge gives 60%, and 100 charge gives 120%.
            Assert.EndsWith("\n" + Text.Highlight("Current charge: 50") + "\n" + Text.Highlight("Speed from current charge: 60%"), faraday);
            Assert.StartsWith(Language.GetString(DLC3Content.Items.JumpDamageStrike.descriptionToken) + "\n" + Text.Highlight("Movement speed at 100 charge: 120%") + "\n", faraday);
            Assert.DoesNotContain("Stacks", faraday);
            Assert.EndsWith(Own, Item(DLC1Content.Items.ChainLightningVoid, 2, body));
            Assert.EndsWith(Own, Item(DLC3Content.Items.ShieldBooster, 2, body));
            // Three Seeds at 4 each give 12 at proc 1 and 0 at proc 0.
            Assert.Contains("\nLeeching Seed: 12", Skill(1f, body));
            Assert.Contains("\nLeeching Seed: 0", Skill(0f, body));
            Assert.Contains("\nFaraday Spur: 2 / 0.5", Skill(.25f, body));

            // The re-run fails Faraday's pattern: its flag drops and its own definition comes back.
            hide = true;
            // An empty hook on the same method forces every manipulator to re-run; the other
            // hook's nop makes Faraday's fail, and the exception reaches this constructor.
            Assert.ThrowsAny<Exception>(() => new ILHook(stats, il => { }));
            // Faraday's tooltip reverts to the own rows, while Seed's calculator still shows 12.
            Assert.EndsWith(Own, Item(DLC3Content.Items.JumpDamageStrike, 2, body));
            Assert.Contains("\nLeeching Seed: 12", Skill(1f, body));
            // Teardown puts back every definition (the other hook no longer fails the re-runs).
            hide = false;
            // Stopping the host with hide off restores every definition, so Seed's tooltip with 3
            // stacks and no body shows LookingGlass's own rows.
            GameHost.Stop();
            Assert.EndsWith("\nStacks: 3\nStacks x proc coefficient: 3", Item(RoR2Content.Items.Seed, 3, null));
        }

        [Fact]
        public void MismatchedLookingGlassKeepsItsTextAndTheGameplayHooks()
        {
            // A second return: LookingGlass's text is unchanged but the item site is no longer unique.
            using var other = new ILHook(Method(typeof(ItemStats), "GetItemDescription"),
                il => new ILCursor(il).Goto(il.Body.Instructions.Last()).Emit(OpCodes.Ret));
            Start(true);
            Assert.Contains("Optional LookingGlass stats unavailable; original definitions retained.", Log);
            CharacterBody body = Charged((DLC3Content.Items.JumpDamageStrike, 2), (RoR2Content.Items.Seed, 1));
            Assert.EndsWith(Own, Item(DLC3Content.Items.JumpDamageStrike, 2, body));
            // Faraday shows the own rows, and Seed's calculator shows LookingGlass's own text for
            // one Seed.
            Assert.Contains("\nLeeching Seed: 1 / 1", Skill(1f, body));
            // Faraday's gameplay hook stays: 50 charge gives +60% (1.2 per 100), not the native +80%.
            Assert.Equal(1.6f, body.moveSpeed / body.baseMoveSpeed, 3);
        }
    }
}
