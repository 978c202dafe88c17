// Stand-in for the optional LookingGlass mod: its own per-item stat definitions and the item and skill tooltip texts built from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using LookingGlass.ItemStatsNameSpace;
using static LookingGlass.ItemStatsNameSpace.ItemDefinitions;
using RoR2;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin
    {
        // The item catalog is complete once the game has loaded.
        private void Awake() => RoR2Application.onLoad += ItemDefinitions.RegisterAll;

        private void OnDestroy() => RoR2Application.onLoad -= ItemDefinitions.RegisterAll;
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public class ItemStatsDef
    {
        public List<string> descriptions = new List<string>();
        // One value per description, from (luck, stack count, proc coefficient).
        public Func<float, int, float, List<float>> calculateValues;
    }

    public static class ItemDefinitions
    {
        public static Dictionary<int, ItemStatsDef> allItemDefinitions = new Dictionary<int, ItemStatsDef>();

        // Every catalog item gets its stack count and the stacks scaled by the proc coefficient.
        // An item already defined (possibly replaced by another mod) keeps its definition.
        public static void RegisterAll()
        {
            for (int index = 0; index < ItemCatalog.itemCount; index++)
            {
                if (allItemDefinitions.ContainsKey(index)) continue;
                allItemDefinitions[index] = new ItemStatsDef
                {
                    descriptions = { "Stacks: ", "Stacks x proc coefficient: " },
                    calculateValues = (luck, count, proc) => new List<float> { count, count * proc }
                };
            }
        }
    }

    public static class ItemStats
    {
        private static string N(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        // The stand-in game keeps no luck stat, so every calculator gets a luck of 0.
        private const float Luck = 0f;

        // The item's description followed by one line per description of its definition. The
        // body is the one whose inventory is hovered and may be null.
        public static string GetItemDescription(ItemDef itemDef, int count, CharacterBody body)
        {
            string text = Language.GetString(itemDef.descriptionToken);
            if (allItemDefinitions.TryGetValue((int)itemDef.itemIndex, out ItemStatsDef stats))
            {
                List<float> values = stats.calculateValues(Luck, count, 1f);
                for (int i = 0; i < stats.descriptions.Count; i++) text += "\n" + stats.descriptions[i] + N(values[i]);
            }
            return text;
        }

        // The skill's text, its proc coefficient, then a line for each held item with a definition,
        // its values computed for that coefficient.
        public static string SkillIcon_SkillInfoCDProc(string skillText, float procCoefficient, CharacterBody body)
        {
            string text = skillText + "\nProc coefficient: " + N(procCoefficient);
            // A plain loop: the hook engine compiles no try blocks, which foreach would bring.
            for (int index = 0; index < ItemCatalog.itemCount; index++)
            {
                int count = body.inventory.GetItemCountEffective((ItemIndex)index);
                if (count <= 0 || !allItemDefinitions.TryGetValue(index, out ItemStatsDef stats)) continue;
                List<float> values = stats.calculateValues(Luck, count, procCoefficient);
                if (values.Count > 0) text += "\n" + Language.GetString(ItemCatalog.GetItemDef((ItemIndex)index).nameToken) + ": " + string.Join(" / ", values.Select(N));
            }
            return text;
        }
    }
}
