using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BiggerPack;

internal static class StashGate
{
    /// <summary>
    /// Kept ready for refusing slots 5-8 when some player lacks the mod.
    /// </summary>
    internal const string RefusedLine = "Slots 5-8 need BiggerPack on every player.";
}
