namespace BiggerPack;

internal static class StashGate
{
    /// <summary>
    /// Kept ready for refusing slots 5-8 when some player lacks the mod.
    /// </summary>
    internal const string RefusedLine = "Slots 5-8 need BiggerPack on every player.";
}
