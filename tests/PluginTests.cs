using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BiggerPack;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Each test loads the plugin as example/ does, on a fresh game. Harmony's patches and the plugin's
// statics belong to the whole process, so the tests of this one class run one after another.
public class PluginTests
{
    private StringWriter log;

    static PluginTests() => Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "biggerpack-tests");

    // before runs ahead of the plugin's load, as another mod loaded earlier.
    private Game Start(bool enabled = true, Action before = null)
    {
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            UnityEngine.Object.Destroy(behaviour.gameObject);
        new Harmony("tests").UnpatchAll();
        Plugin.PatchProblem = null;
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.ENGLISH;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[General]\nEnabled = " + (enabled ? "true" : "false") + "\n");
        before?.Invoke();
        Console.SetOut(log = new StringWriter());
        return new Game();
    }

    private static int PatchedByPlugin() =>
        Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));

    private static IEnumerable<CodeInstruction> ExtraFour(IEnumerable<CodeInstruction> code) =>
        new[] { new CodeInstruction(OpCodes.Ldc_I4_4), new CodeInstruction(OpCodes.Pop) }.Concat(code);

    [Fact]
    public void Job1_LoadPatchesAllOrNothingAsConfigured()
    {
        Start();
        Assert.Contains("BiggerPack 1.0.1 loaded. Backpack slots: 8.", log.ToString());
        Assert.Equal(13, PatchedByPlugin());
        Assert.Equal(8, BackpackData.Create().itemSlots.Length);

        Start(enabled: false);
        Assert.Contains("BiggerPack 1.0.1 loaded. Enabled = false; nothing is patched.", log.ToString());
        Assert.Equal(0, PatchedByPlugin());
        Assert.Equal(4, BackpackData.Create().itemSlots.Length);
    }

    [Fact]
    public void Job1_AnotherModBreakingAnAnchorLeavesEverythingUnpatched()
    {
        Start(before: () => new Harmony("other.mod").Patch(AccessTools.Method(typeof(BackpackVisuals), nameof(BackpackVisuals.RefreshVisuals)),
            transpiler: new HarmonyMethod(typeof(PluginTests), nameof(ExtraFour))));
        Assert.Contains("BiggerPack is off: could not apply visuals refresh (anchor not found: RefreshVisuals ldc.i4.4 count 2).", log.ToString());
        Assert.Equal(0, PatchedByPlugin());
        Assert.Equal(4, BackpackData.Create().itemSlots.Length);
    }
}
