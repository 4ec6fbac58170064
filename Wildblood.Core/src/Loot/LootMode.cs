 /*
  * Declares five loot modes, with Vanilla as the zero default.
  */
 namespace ZalraRia.Wildblood.Loot
{
    public enum LootMode { Vanilla, Scaled, Rolled, Amount, Curated }
}
