/*
 * Builds a lookup from equipment definitions to the method name string paired with each one,
 * leaving out any definition that tests false.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;

namespace ZalsaTro {
    internal static class EquipmentActions {
        /// <summary>
        /// Returns a new dictionary on every call, so a caller that wants one shared map must keep
        /// the result.
        /// </summary>
        internal static Dictionary<EquipmentDef, string> Create() {
            // The strings are not derived from definition names; for example,
            // HealAndReviveConsumed maps to FireSproutOfLife and EliteAurelioniteEquipment to
            // FireAurelioniteSpike, so each pair must be edited as written. Where drops any pair
            // whose definition fails Unity's object test, such as a null definition, before keys
            // are built. ToDictionary throws if one definition appears twice, so a second pair for
            // an existing key makes Create fail.
            return new[] {
                (RoR2Content.Equipment.CommandMissile, "FireCommandMissile"), (RoR2Content.Equipment.Fruit, "FireFruit"),
                (RoR2Content.Equipment.DroneBackup, "FireDroneBackup"), (RoR2Content.Equipment.Meteor, "FireMeteor"),
                (RoR2Content.Equipment.Blackhole, "FireBlackhole"), (RoR2Content.Equipment.Saw, "FireSaw"),
                (JunkContent.Equipment.OrbitalLaser, "FireOrbitalLaser"), (JunkContent.Equipment.GhostGun, "FireGhostGun"),
                (RoR2Content.Equipment.CritOnUse, "FireCritOnUse"), (RoR2Content.Equipment.BFG, "FireBfg"),
                (RoR2Content.Equipment.Jetpack, "FireJetpack"), (RoR2Content.Equipment.Lightning, "FireLightning"),
                (RoR2Content.Equipment.PassiveHealing, "FirePassiveHealing"), (RoR2Content.Equipment.BurnNearby, "FireBurnNearby"),
                (JunkContent.Equipment.SoulCorruptor, "FireSoulCorruptor"), (RoR2Content.Equipment.Scanner, "FireScanner"),
                (RoR2Content.Equipment.CrippleWard, "FireCrippleWard"), (RoR2Content.Equipment.Gateway, "FireGateway"),
                (RoR2Content.Equipment.Tonic, "FireTonic"), (RoR2Content.Equipment.Cleanse, "FireCleanse"),
                (RoR2Content.Equipment.FireBallDash, "FireFireBallDash"), (RoR2Content.Equipment.Recycle, "FireRecycle"),
                (RoR2Content.Equipment.GainArmor, "FireGainArmor"), (RoR2Content.Equipment.LifestealOnHit, "FireLifeStealOnHit"),
                (RoR2Content.Equipment.TeamWarCry, "FireTeamWarCry"),
                (RoR2Content.Equipment.DeathProjectile, "FireDeathProjectile"), (DLC1Content.Equipment.Molotov, "FireMolotov"),
                (DLC1Content.Equipment.VendingMachine, "FireVendingMachine"), (DLC1Content.Equipment.BossHunter, "FireBossHunter"),
                (DLC1Content.Equipment.BossHunterConsumed, "FireBossHunterConsumed"), (DLC1Content.Equipment.GummyClone, "FireGummyClone"),
                (DLC1Content.Equipment.LunarPortalOnUse, "FireLunarPortalOnUse"), (DLC2Content.Equipment.HealAndRevive, "FireHealAndRevive"),
                (DLC3Content.Equipment.GroundEnemies, "FireGroundEnemies"),
                (DLC2Content.Equipment.HealAndReviveConsumed, "FireSproutOfLife"), (DLC2Content.Equipment.EliteAurelioniteEquipment, "FireAurelioniteSpike"),
                (DLC3Content.Equipment.DroneShockDamage, "FireDroneShockDamage"),
                (DLC3Content.Equipment.Parry, "FireParry"), (DLC4Content.Equipment.SpawnAltar, "FireSpawnAltarPlacement")
            }.Where(x => x.Item1).ToDictionary(x => x.Item1, x => x.Item2);
        }
    }
}
