/*
 * Tests the BiggerPack plugin end to end on a scripted game. Each test calls Start to reset the
 * process-wide state: behaviours, every Harmony patch, the plugin's PatchProblem, the language and
 * the config file. It then drives the Game with text commands through Play. Results are checked
 * against the console output captured in log, the Harmony patch owners and the text that
 * Game.State returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BiggerPack;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

// Each test loads the plugin as example/ does, on a fresh game. Harmony's patches and the plugin's
// statics belong to the whole process, so the tests of this one class run one after another.
public class PluginTests
{
    /// <summary>
    /// Replaced by every Start; only the output of the latest game is kept in it, so the assertions
    /// never see an earlier test's messages.
    /// </summary>
    private StringWriter log;

    /// <summary>
    /// Runs once, before any test, so the config file that Start writes never lands in the real
    /// config folder.
    /// </summary>
    static PluginTests() => Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "biggerpack-tests");

    // before runs ahead of the plugin's load, as another mod loaded earlier.
    private Game Start(bool enabled = true, Action before = null)
    {
        // Destroying every behaviour's object gives the new Game a scene with nothing left from
        // the last test.
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            UnityEngine.Object.Destroy(behaviour.gameObject);
        // UnpatchAll with no owner id removes the patches of every owner, including other.mod and
        // the plugin, not just those made under "tests".
        new Harmony("tests").UnpatchAll();
        // Without this reset, a failure from an earlier test would still be recorded in the
        // plugin's static.
        Plugin.PatchProblem = null;
        // Tests that switch to Japanese would otherwise leave later labels translated.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.ENGLISH;
        Directory.CreateDirectory(Paths.ConfigPath);
        // The file has only the Enabled key under General, so any other setting of the plugin
        // takes its default.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[General]\nEnabled = " + (enabled ? "true" : "false") + "\n");
        // Runs before the log writer is set, so output from the other mod's patching is not
        // captured.
        before?.Invoke();
        // The new Game is created after this, so its load messages land in log.
        Console.SetOut(log = new StringWriter());
        return new Game();
    }

    private static void Play(Game game, params string[] lines)
    {
        foreach (var line in lines)
            game.Do(line);
    }

    /// <summary>
    /// Counts patched methods that list the plugin's Guid among their owners; the plugin registers
    /// its patches under that Guid.
    /// </summary>
    private static int PatchedByPlugin() =>
        Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));

    /// <summary>
    /// Prepends a push of 4 that is popped at once, so the method behaves the same but holds one
    /// more ldc.i4.4; an anchor that expects a set count of that opcode no longer matches.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExtraFour(IEnumerable<CodeInstruction> code) =>
        new[] { new CodeInstruction(OpCodes.Ldc_I4_4), new CodeInstruction(OpCodes.Pop) }.Concat(code);

    /// <summary>
    /// Reads this.slices and its length, then drops it, adding one more ldlen to the method without
    /// changing what it does.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExtraLength(IEnumerable<CodeInstruction> code) =>
        new[] { new CodeInstruction(OpCodes.Ldarg_0), CodeInstruction.LoadField(typeof(BackpackWheel), nameof(BackpackWheel.slices)),
            new CodeInstruction(OpCodes.Ldlen), new CodeInstruction(OpCodes.Pop) }.Concat(code);

    /// <summary>
    /// Enabled, the plugin patches 13 methods and backpacks get 8 slots; disabled, nothing is
    /// patched and backpacks keep 4.
    /// </summary>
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

    /// <summary>
    /// A single broken anchor is enough for none of the 13 patches to remain, not just the one for
    /// RefreshVisuals.
    /// </summary>
    [Fact]
    public void Job1_AnotherModBreakingAnAnchorLeavesEverythingUnpatched()
    {
        Start(before: () => new Harmony("other.mod").Patch(AccessTools.Method(typeof(BackpackVisuals), nameof(BackpackVisuals.RefreshVisuals)),
            transpiler: new HarmonyMethod(typeof(PluginTests), nameof(ExtraFour))));
        Assert.Contains("BiggerPack is off: could not apply visuals refresh (anchor not found: RefreshVisuals ldc.i4.4 count 2).", log.ToString());
        Assert.Equal(0, PatchedByPlugin());
        Assert.Equal(4, BackpackData.Create().itemSlots.Length);
    }

    /// <summary>
    /// The Rope goes to slot 6 and the Lantern to slot 1. The new anchor BiggerPackSlot6 copies the
    /// position and parent of Slot2, so the second page draws over the first. After the Rope is
    /// taken back out, its anchor is empty again.
    /// </summary>
    [Fact]
    public void Job3_SlotsFiveToEightAreDrawnAtAnchorsLikeTheFourBelow()
    {
        var game = Start();
        Play(game, "hold Rope", "open", "forward", "point 2", "release", "hold Lantern", "open", "point 1", "release");
        var anchors = game.visuals.backpackSlots;
        Assert.Equal("BiggerPackSlot6", anchors[5].name);
        Assert.Equal(anchors[1].localPosition, anchors[5].localPosition);
        Assert.Same(anchors[1].parent, anchors[5].parent);
        Assert.Equal("Rope", anchors[5].GetChild(0).name);
        Assert.Equal("Lantern", anchors[0].GetChild(0).name);
        Play(game, "open", "forward", "point 2", "release");
        Assert.StartsWith("slots: 1 Lantern, 2 -, 3 -, 4 -, 5 -, 6 -, 7 -, 8 -\nanchors: Slot1 [Lantern], Slot2 [], Slot3 [], Slot4 [], "
            + "BiggerPackSlot5 [], BiggerPackSlot6 [], BiggerPackSlot7 [], BiggerPackSlot8 []\nhand: Rope", game.State());
    }

    /// <summary>
    /// With only three anchors, each received backpack redraws just those three, and the warning is
    /// logged once across two receives.
    /// </summary>
    [Fact]
    public void Job3_VisualsWithFewerThanFourAnchorsAreLeftAloneAndLoggedOnce()
    {
        var game = Start();
        game.visuals.backpackSlots = game.visuals.backpackSlots.Take(3).ToArray();
        Play(game, "receive 1 2 3 4", "receive 2 2 2 2");
        Assert.Equal(new[] { "Lantern", "Lantern", "Lantern" }, game.visuals.backpackSlots.Select(anchor => anchor.GetChild(0).name));
        Assert.Single(Regex.Matches(log.ToString(), "Left backpack visuals with 3 slot anchors unchanged"));
    }

    /// <summary>
    /// Page 1 offers only a next arrow and page 2 only a prev arrow. The label is relocalized when
    /// the language changes between page turns.
    /// </summary>
    [Fact]
    public void Job7_TheWheelShowsEightSlotsOnTwoPages()
    {
        var game = Start();
        Play(game, "open");
        Assert.Contains("wheel: stash, slot 1, slot 2, slot 3, slot 4\ntext: \nlabel: Pocket 1/2\narrows: next\n", game.State());
        Play(game, "forward");
        Assert.Contains("wheel: stash, slot 5, slot 6, slot 7, slot 8\ntext: \nlabel: Pocket 2/2\narrows: prev\n", game.State());
        Play(game, "click prev", "language ja", "click next");
        Assert.Contains("wheel: stash, slot 5, slot 6, slot 7, slot 8\ntext: \nlabel: ポケット 2/2\narrows: prev\n", game.State());
        // The emote wheel is 600 wide and the backpack wheel 400: its arrow at x 250 lands at 250 * 2/3.
        var next = (RectTransform)game.wheel.transform.Find("BiggerPackNextPage");
        Assert.Equal(250f * 400f / 600f, next.anchoredPosition.x, 3);
        Assert.Equal(400f / 600f, next.localScale.x, 3);
    }

    /// <summary>
    /// With the emote arrows gone, forward and back still turn pages but no arrows are shown, and
    /// the missing arrows are reported once. A Pouch is not paged and shows "-" as its label.
    /// </summary>
    [Fact]
    public void Job7_WithoutEmoteArrowsKeysTurnPagesAndOtherBackpacksAreNotPaged()
    {
        var game = Start();
        game.emotes.nextButton = null;
        Play(game, "open", "forward", "back", "forward");
        Assert.Contains("wheel: stash, slot 5, slot 6, slot 7, slot 8\ntext: \nlabel: Pocket 2/2\narrows: \n", game.State());
        Assert.Single(Regex.Matches(log.ToString(), "the emote wheel arrows were not found"));

        game = Start();
        game.character.player.backpackSlot.backpackType = BackpackSlot.BackpackType.Pouch;
        Play(game, "open", "forward");
        Assert.Contains("wheel: stash, slot 1, slot 2, slot 3, slot 4\ntext: \nlabel: -\narrows: \n", game.State());
    }

    /// <summary>
    /// Eight values fill all eight slots. A later receive with four values leaves slots 5 to 8
    /// empty, not keeping what they held.
    /// </summary>
    [Fact]
    public void Job2_AReceivedBackpackFillsAsManySlotsAsItHoldsAndClearsTheRest()
    {
        var game = Start();
        Play(game, "receive 4 3 2 1 1 2 3 4");
        Assert.StartsWith("slots: 1 Apple, 2 Compass, 3 Lantern, 4 Rope, 5 Rope, 6 Lantern, 7 Compass, 8 Apple\n", game.State());
        Play(game, "receive 1 2 3 4");
        Assert.StartsWith("slots: 1 Rope, 2 Lantern, 3 Compass, 4 Apple, 5 -, 6 -, 7 -, 8 -\n", game.State());
    }

    /// <summary>
    /// With the plugin, a worn normal backpack holding three items plus an Apple in hand gives
    /// weight 6. Switching to a Pouch, after one frame, gives 10, the same as with the plugin
    /// disabled.
    /// </summary>
    [Fact]
    public void Job4_AWornNormalBackpackWeighsHalfRoundedUpAndHeldItemsFull()
    {
        var game = Start();
        Play(game, "receive 1 2 3", "hold Apple");
        Assert.Equal(6, game.afflictions.currentWeight);
        game.character.player.backpackSlot.backpackType = BackpackSlot.BackpackType.Pouch;
        MonoBehaviour.RunFrame();
        Assert.Equal(10, game.afflictions.currentWeight);

        game = Start(enabled: false);
        Play(game, "receive 1 2 3", "hold Apple");
        Assert.Equal(10, game.afflictions.currentWeight);
    }

    /// <summary>
    /// Another mod's transpiler on Init makes the plugin refuse to load. A later transpiler on
    /// InitWheel, run first by its priority, breaks the anchor after load. The next frame then
    /// clears the announced version, logs the lock and hides the wheel.
    /// </summary>
    [Fact]
    public void Job5_TheModCheckTurnsOffOrAnnouncesAndALaterBrokenAnchorWithdraws()
    {
        Start(before: () => new Harmony("other.mod").Patch(AccessTools.Method(typeof(BackpackData), "Init"),
            transpiler: new HarmonyMethod(typeof(PluginTests), nameof(ExtraFour))));
        Assert.Contains("BiggerPack is off: could not apply BackpackData.Init (also patched by other.mod).", log.ToString());
        Assert.Equal(0, PatchedByPlugin());

        var game = Start();
        Play(game, "join r1", "open");
        Assert.Equal("1.0.0", PhotonNetwork.LocalPlayer.CustomProperties["quadero.biggerpack"]);
        new Harmony("other.mod").Patch(AccessTools.Method(typeof(BackpackWheel), nameof(BackpackWheel.InitWheel)),
            transpiler: new HarmonyMethod(typeof(PluginTests), nameof(ExtraLength)) { priority = Priority.First });
        MonoBehaviour.RunFrame();
        Assert.Empty(PhotonNetwork.LocalPlayer.CustomProperties);
        Assert.Contains("(anchor not found: InitWheel ldlen count 2). Slots 5-8 are locked until the game restarts.", log.ToString());
        Assert.False(game.wheel.gameObject.activeSelf);
    }

    /// <summary>
    /// Ann announces 1.0.0, so Rope may go into slot 5. Bob joins without a version, so slot 7
    /// shows the refusal text. Once player 3 leaves, the text clears, but the Lantern is still in
    /// hand because the release came first. Slot 2 on page 1 takes it, since the first four slots
    /// need no announcement.
    /// </summary>
    [Fact]
    public void Job6_SlotsFiveToEightTakeAnItemOnlyWhenEveryPlayerAnnounced()
    {
        var game = Start();
        Play(game, "join r1", "player Ann 1.0.0", "hold Rope", "open", "forward", "point 1", "release");
        Assert.StartsWith("slots: 1 -, 2 -, 3 -, 4 -, 5 Rope,", game.State());
        Assert.EndsWith("room: r1 You 1.0.0, Ann 1.0.0", game.State());
        Play(game, "player Bob", "hold Lantern", "open", "forward", "point 3");
        Assert.Contains("text: Slots 5-8 need BiggerPack on every player.\n", game.State());
        Play(game, "release", "open", "forward", "point 3", "leave 3");
        Assert.Contains("slots: 1 -, 2 -, 3 -, 4 -, 5 Rope, 6 -, 7 -, 8 -\n", game.State());
        Assert.Contains("hand: Lantern; weight: 6\nwheel: stash, slot 5, slot 6, slot 7, slot 8\ntext: \n", game.State());
        Play(game, "back", "point 2", "release");
        Assert.StartsWith("slots: 1 -, 2 Lantern, 3 -, 4 -, 5 Rope, 6 -, 7 -, 8 -\n", game.State());
    }

    /// <summary>
    /// Slot 5 already holds a Lantern from the receive. The stick at -0.6, -0.8 shows the refusal
    /// text while Bob is unannounced, and a centred stick clears it. The stick at 0.8, 0.6 then
    /// releases on the occupied slot 5, which is refused and leaves the Lantern in hand.
    /// </summary>
    [Fact]
    public void Job6_AnOccupiedSlotIsRefusedAndACentredStickClearsTheRefusal()
    {
        var game = Start();
        Play(game, "receive 1 1 1 1 1", "join r1", "player Bob", "hold Lantern", "open", "forward", "stick -0.6 -0.8");
        Assert.Contains("wheel: stash, slot 5, slot 6, slot 7, slot 8\ntext: Slots 5-8 need BiggerPack on every player.\n", game.State());
        Play(game, "stick 0 0");
        Assert.Contains("text: \n", game.State());
        Play(game, "stick 0.8 0.6", "release");
        Assert.Contains("Stash into slot 5 refused: the slot is not empty.", log.ToString());
        Assert.Contains("hand: Lantern", game.State());
    }
}
