namespace ZalsaTro
{
    /// <summary>
    /// The final encounters whose bosses Lenses treats as bosses; Batch2Rules.Bodies names each one's bodies.
    /// </summary>
    public enum FinalEncounter { Mithrix, FalseSon, Providence, Voidling, SolusHeart, Reaper, LunarScavenger }
}
