namespace ZalsaTro
{
    /// <summary>
    /// The final encounters whose bosses Lenses treats as bosses; ProcRules.Bodies names each one's bodies.
    /// </summary>
    public enum FinalEncounter { Mithrix, FalseSon, Providence, Voidling, SolusHeart, Reaper, LunarScavenger }
}
