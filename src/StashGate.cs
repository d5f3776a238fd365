namespace BiggerPack;

internal static class StashGate
{
    /// <summary>
    /// Shown on a slot 5-8 slice that refuses the item in hand because some player lacks the mod.
    /// </summary>
    internal const string RefusedLine = "Slots 5-8 need BiggerPack on every player.";
}
