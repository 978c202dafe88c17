/*
 * Holds a fixed lookup from item text tokens to English strings, built once when the static class
 * is first used. Each item has two entries: a _DESC text with rich-text style tags, and a _PICKUP
 * text that is one plain sentence. Nothing in this file reads or changes the table after it is
 * built, so callers work on the Values dictionary directly. Because the class is internal, only
 * code in the same assembly can reach it.
 */
namespace ZalsaTro
{
    /// <summary>The native English item texts the overrides are built on, stored so each override starts from the native wording.</summary>
    internal static class NativeText
    {
        /// <summary>
        /// The dictionary is built without a comparer, so keys match by exact, case-sensitive
        /// ordinal text: "ITEM_SEED_DESC" is found, but "item_seed_desc" is not. Reading a missing
        /// key with the indexer throws KeyNotFoundException, while TryGetValue returns false. The
        /// initializer uses indexer assignment, so a repeated key would silently replace the
        /// earlier value instead of throwing. The readonly modifier fixes only the reference, and
        /// the entries themselves stay writable. In a _DESC text, base figures sit in cIsDamage,
        /// cIsUtility or cIsHealing tags and per-stack changes sit in cStack tags; for example,
        /// ITEM_SEED_DESC wraps 1 in cIsHealing and (+1 per stack) in cStack.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, string> Values = new System.Collections.Generic.Dictionary<string, string>
        {
            ["ITEM_CHAINLIGHTNINGVOID_DESC"] = "<style=cIsDamage>25%</style> chance on hit to call lightning that strikes <style=cIsDamage>3</style> <style=cStack>(+3 per stack)</style> times for <style=cIsDamage>60%</style> TOTAL damage each.",
            ["ITEM_CHAINLIGHTNINGVOID_PICKUP"] = "Chance to strike an enemy with repeated lightning.",
            ["ITEM_HALFATTACKSPEEDHALFCOOLDOWNS_DESC"] = "<style=cIsUtility>Halve</style> your skill cooldowns <style=cStack>(halved again per stack)</style>. Decrease attack speed by <style=cIsDamage>50%</style> <style=cStack>(divided again per stack)</style>.",
            ["ITEM_HALFATTACKSPEEDHALFCOOLDOWNS_PICKUP"] = "Halve your cooldowns. BUT halve your attack speed.",
            ["ITEM_FIRERING_DESC"] = "Strong hits also create a fire tornado that deals <style=cIsDamage>300%</style> <style=cStack>(+300% per stack)</style> TOTAL damage over time. Recharges every <style=cIsUtility>10</style> seconds.",
            ["ITEM_FIRERING_PICKUP"] = "Strong hits also create a fire tornado. Recharges over time.",
            ["ITEM_ICERING_DESC"] = "Strong hits also create an ice blast that <style=cIsUtility>slows</style> enemies by <style=cIsUtility>80%</style> for <style=cIsUtility>3s</style> <style=cStack>(+3s per stack)</style> and deals <style=cIsDamage>250%</style> <style=cStack>(+250% per stack)</style> TOTAL damage. Recharges every <style=cIsUtility>10</style> seconds.",
            ["ITEM_ICERING_PICKUP"] = "Strong hits also create an ice blast that slows enemies. Recharges over time.",
            ["ITEM_JUMPDAMAGESTRIKE_DESC"] = "Jumping builds <style=cIsUtility>charge</style>. At full charge you gain up to <style=cIsUtility>+160% movement speed</style>.",
            ["ITEM_JUMPDAMAGESTRIKE_PICKUP"] = "Jumping builds charge that makes you faster.",
            ["ITEM_CRITGLASSESVOID_DESC"] = "<style=cIsDamage>0.5%</style> <style=cStack>(+0.5% per stack)</style> chance on hit to <style=cIsDamage>instantly kill</style> a non-boss enemy.",
            ["ITEM_CRITGLASSESVOID_PICKUP"] = "Small chance on hit to instantly kill a non-boss enemy.",
            ["ITEM_BEHEMOTH_DESC"] = "All your attacks <style=cIsDamage>explode</style> in a <style=cIsDamage>4m</style> <style=cStack>(+1.5m per stack)</style> radius for a bonus <style=cIsDamage>60%</style> TOTAL damage to nearby enemies.",
            ["ITEM_BEHEMOTH_PICKUP"] = "All your attacks explode.",
            ["ITEM_SEED_DESC"] = "Dealing damage <style=cIsHealing>heals</style> you for <style=cIsHealing>1</style> <style=cStack>(+1 per stack)</style> <style=cIsHealing>health</style>.",
            ["ITEM_SEED_PICKUP"] = "Dealing damage heals you.",
            ["ITEM_ELEMENTALRINGVOID_DESC"] = "Strong hits also create a black hole that <style=cIsUtility>pulls</style> enemies within <style=cIsUtility>15m</style> for 5 seconds, then explodes for <style=cIsDamage>100%</style> <style=cStack>(+100% per stack)</style> TOTAL damage. Recharges every <style=cIsUtility>20</style> seconds.",
            ["ITEM_ELEMENTALRINGVOID_PICKUP"] = "Strong hits also create a black hole. Recharges over time.",
            ["ITEM_BEARVOID_DESC"] = "<style=cIsHealing>Block</style> the next source of damage. Recharges after <style=cIsUtility>15 seconds</style> <style=cStack>(-10% per stack)</style>.",
            ["ITEM_BEARVOID_PICKUP"] = "Block the next hit. Recharges over time.",
            ["ITEM_SHIELDONLY_DESC"] = "Convert all but <style=cIsHealing>1 health</style> into <style=cIsHealing>regenerating shield</style>, which starts recharging <style=cIsUtility>7 seconds</style> after danger. Gain <style=cIsHealing>50%</style> <style=cStack>(+25% per stack)</style> maximum health.",
            ["ITEM_SHIELDONLY_PICKUP"] = "Turn almost all your health into regenerating shield.",
            ["ITEM_IMMUNETODEBUFF_DESC"] = "Prevent <style=cIsUtility>1</style> <style=cStack>(+1 per stack)</style> debuff and gain a brief <style=cIsHealing>barrier</style> instead. Recharges every <style=cIsUtility>5 seconds</style>.",
            ["ITEM_IMMUNETODEBUFF_PICKUP"] = "Prevent debuffs and gain a barrier instead. Recharges over time.",
            ["ITEM_BARRIERONOVERHEAL_DESC"] = "Healing past full grants a <style=cIsHealing>temporary barrier</style> for <style=cIsHealing>50%</style> <style=cStack>(+50% per stack)</style> of the excess.",
            ["ITEM_BARRIERONOVERHEAL_PICKUP"] = "Healing past full grants you a barrier.",
            ["ITEM_HEADHUNTER_DESC"] = "Gain the <style=cIsDamage>power</style> of any elite you kill for <style=cIsDamage>8s</style> <style=cStack>(+5s per stack)</style>.",
            ["ITEM_HEADHUNTER_PICKUP"] = "Steal the power of elites you kill.",
            ["ITEM_WARCRYONMULTIKILL_DESC"] = "Killing several enemies in quick succession sends you into a <style=cIsDamage>frenzy</style> for <style=cIsDamage>6s</style> <style=cStack>(+4s per stack)</style>, raising <style=cIsUtility>movement speed</style> and <style=cIsDamage>attack speed</style>.",
            ["ITEM_WARCRYONMULTIKILL_PICKUP"] = "Killing several enemies quickly sends you into a frenzy.",
            ["ITEM_MOVESPEEDONKILL_DESC"] = "Killing an enemy grants <style=cIsUtility>125% movement speed</style> that fades in 5 steps <style=cStack>(fades slower per stack)</style>.",
            ["ITEM_MOVESPEEDONKILL_PICKUP"] = "Killing an enemy gives a burst of speed.",
            ["ITEM_BOOSTALLSTATS_DESC"] = "Each active buff raises <style=cIsUtility>all stats</style> by <style=cIsUtility>4%</style>, counting up to <style=cIsUtility>4</style> <style=cStack>(+4 per stack)</style> buffs.",
            ["ITEM_BOOSTALLSTATS_PICKUP"] = "Each active buff raises all your stats.",
            ["ITEM_AUTOCASTEQUIPMENT_DESC"] = "<style=cIsUtility>Reduce equipment cooldown</style> by <style=cIsUtility>50%</style> <style=cStack>(+15% per stack)</style>. Your equipment <style=cIsUtility>activates automatically</style>.",
            ["ITEM_AUTOCASTEQUIPMENT_PICKUP"] = "Greatly reduce equipment cooldown, but it activates on its own.",
            ["ITEM_LOWERPRICEDCHESTS_DESC"] = "The next chest you open drops <style=cIsUtility>an extra item</style>, then the Star is consumed until the next stage. Each other Star adds a <style=cIsUtility>5%</style> chance of one more.",
            ["ITEM_LOWERPRICEDCHESTS_PICKUP"] = "The next chest you open gives an extra item.",
            ["ITEM_LOWERPRICEDCHESTSCONSUMED_DESC"] = "A spent Sale Star. It recharges at the start of the next stage.",
            ["ITEM_LOWERPRICEDCHESTSCONSUMED_PICKUP"] = "A spent Sale Star.",
            ["ITEM_CRITDAMAGE_DESC"] = "<style=cIsDamage>Critical strikes</style> deal <style=cIsDamage>100%</style> <style=cStack>(+100% per stack)</style> extra damage.",
            ["ITEM_CRITDAMAGE_PICKUP"] = "Critical strikes deal more damage.",
            ["ITEM_SHAREDSUFFERING_DESC"] = "Hits link up to <style=cIsUtility>4</style> <style=cStack>(+2 per stack)</style> enemies. Every <style=cIsUtility>3s</style>, damage dealt to linked enemies is <style=cIsDamage>pooled</style> and dealt to all of them.",
            ["ITEM_SHAREDSUFFERING_PICKUP"] = "Link the enemies you hit so they share their pain.",
        };
    }
}
