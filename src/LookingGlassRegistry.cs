using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalsaTro
{
    /// <summary>
    /// Swaps LookingGlass's own stat definitions for the plug-in's items. LookingGlass is optional
    /// and never referenced, so its definition table and type are reached by reflection on its
    /// assembly; a LookingGlass without them throws here and keeps its own definitions.
    /// </summary>
    public sealed class LookingGlassRegistry : IDisposable
    {
        private sealed class Entry
        {
            public object Original;
            public Func<bool> Active;
            public Func<object, int, List<string>> Rows;
            public Func<float, int, float, List<float>> Calculator, Marker;
        }

        private readonly IDictionary definitions;
        private readonly Type definitionType;
        private readonly FieldInfo descriptions, calculateValues;
        private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();

        public LookingGlassRegistry(Assembly lookingGlass)
        {
            Type table = lookingGlass.GetType("LookingGlass.ItemStatsNameSpace.ItemDefinitions", true);
            definitions = table.GetField("allItemDefinitions", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as IDictionary
                ?? throw new MissingFieldException(table.FullName, "allItemDefinitions");
            Type[] key = definitions.GetType().GetGenericArguments();
            if (key.Length != 2 || key[0] != typeof(int)) throw new InvalidOperationException("LookingGlass definitions are no longer keyed by item index");
            definitionType = key[1];
            descriptions = Field("descriptions", typeof(List<string>));
            calculateValues = Field("calculateValues", typeof(Func<float, int, float, List<float>>));
        }

        private FieldInfo Field(string name, Type type)
        {
            FieldInfo field = definitionType.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return field != null && field.FieldType == type ? field : throw new MissingFieldException(definitionType.FullName, name);
        }

        /// <summary>
        /// The replacement lists no lines of its own, so LookingGlass's item text for it is the bare
        /// description and ItemCalculator appends the rows. Its calculator only forwards to the
        /// original, but it is a delegate of its own, which is how SkillMarkup recognizes the item.
        /// </summary>
        public void Install(int itemIndex, Func<bool> active, Func<object, int, List<string>> rows, Func<float, int, float, List<float>> calculator)
        {
            object original = definitions.Contains(itemIndex) ? definitions[itemIndex] : null;
            var own = original == null ? null : (Func<float, int, float, List<float>>)calculateValues.GetValue(original);
            Func<float, int, float, List<float>> marker = (luck, count, proc) => own != null ? own(luck, count, proc) : new List<float>();
            object replacement = Activator.CreateInstance(definitionType);
            descriptions.SetValue(replacement, new List<string>());
            calculateValues.SetValue(replacement, marker);
            definitions[itemIndex] = replacement;
            entries[itemIndex] = new Entry { Original = original, Active = active, Rows = rows, Calculator = calculator, Marker = marker };
        }

        /// <summary>
        /// Called with LookingGlass's finished item text. The rows are appended only while the
        /// module is active; otherwise the text passes through.
        /// </summary>
        public string ItemCalculator(string text, int itemIndex, int count, object body) =>
            entries.TryGetValue(itemIndex, out Entry entry) && entry.Active()
                ? text + string.Concat(entry.Rows(body, count).Select(row => "\n" + row))
                : text;

        /// <summary>
        /// Called with the calculator LookingGlass is about to use for a skill's proc line. Only a
        /// replacement of an active module with its own calculator (Seed) is swapped.
        /// </summary>
        public Func<float, int, float, List<float>> SkillMarkup(Func<float, int, float, List<float>> calculator) =>
            entries.Values.FirstOrDefault(e => ReferenceEquals(e.Marker, calculator) && e.Calculator != null && e.Active())?.Calculator ?? calculator;

        public void RestoreInactive()
        {
            foreach (int itemIndex in entries.Where(e => !e.Value.Active()).Select(e => e.Key).ToList()) Restore(itemIndex);
        }

        public void Dispose()
        {
            foreach (int itemIndex in entries.Keys.ToList()) Restore(itemIndex);
        }

        // An item LookingGlass had no definition for loses the replacement instead.
        private void Restore(int itemIndex)
        {
            object original = entries[itemIndex].Original;
            if (original == null) definitions.Remove(itemIndex);
            else definitions[itemIndex] = original;
            entries.Remove(itemIndex);
        }
    }
}
