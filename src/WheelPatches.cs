/*
 * Harmony patches that let BackpackWheel show its slots across pages, sharing state through static
 * fields on WheelPages. The InitWheel patches swap the array-length count for
 * WheelPages.VisibleCount, reset the page when WheelPages.Opening is set, refill the slices for
 * page 1 and keep a page label under the chosen-item text. The Update patches pass each loaded
 * slotID through WheelPages.SliceIndex and turn pages on slot-select input. If an anchor count is
 * off, the transpiler leaves the method unchanged and records Plugin.PatchProblem, which keeps
 * paging off.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BiggerPack;

[HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.InitWheel))]
internal static class WheelInit
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var lengths = code.Where(instruction => instruction.opcode == OpCodes.Ldlen).ToList();
        // Exactly one ldlen is expected; any other count could mean a changed method, so nothing
        // is rewritten.
        if (lengths.Count != 1)
        {
            Plugin.PatchProblem = "anchor not found: InitWheel ldlen count " + lengths.Count;
            return code;
        }

        // The array is already on the stack, so it becomes the argument of VisibleCount instead of
        // being measured.
        lengths[0].opcode = OpCodes.Call;
        lengths[0].operand = AccessTools.Method(typeof(WheelPages), nameof(WheelPages.VisibleCount));
        return code;
    }

    private static void Prefix()
    {
        // Opening is cleared here, so later InitWheel calls that are not openings keep the current
        // page.
        if (!WheelPages.Opening) return;
        WheelPages.Opening = false;
        SliceHover.Current = null;
        SliceHover.RefusedBy = null;
        WheelPages.Page = 0;
    }

    private static void Postfix(BackpackWheel __instance, BackpackReference bp, int slotCount, BackpackSlot.BackpackType backpackType)
    {
        WheelPages.SlotCount = slotCount;
        var slots = bp.GetData().itemSlots;
        WheelPages.Paged = Plugin.PatchProblem == null && PackSize.IsPaged(backpackType, slotCount, slots.Length);
        if (!WheelPages.Paged) WheelPages.Page = 0;

        // Slice 0 is skipped. With four slices per page, page 1 puts slot index 4 on slices[1].
        // Slices whose index is past slotCount or the data array are hidden.
        if (WheelPages.Page == 1)
            for (var i = 0; i < PackSize.SlicesPerPage; i += 1)
            {
                var index = WheelPages.Page * PackSize.SlicesPerPage + i;
                var slice = __instance.slices[i + 1];
                var visible = index < slotCount && index < slots.Length;
                slice.gameObject.SetActive(visible);
                if (visible) slice.InitItemSlot((bp, (byte)index), __instance);
            }

        var parent = __instance.chosenItemText.transform.parent;
        // A label left under an old parent is destroyed and rebuilt under the current one.
        if (WheelPages.Label != null && WheelPages.Label.transform.parent != parent)
        {
            UnityEngine.Object.Destroy(WheelPages.Label.gameObject);
            WheelPages.Label = null;
        }
        if (WheelPages.Label == null)
        {
            WheelPages.Label = UnityEngine.Object.Instantiate(__instance.chosenItemText, parent);
            WheelPages.Label.name = "BiggerPackPageLabel";
            WheelPages.Label.fontSize *= 0.6f;
            var spot = WheelPages.Label.rectTransform.anchoredPosition;
            // Shifting down by one text height places the label just below the chosen-item text.
            spot.y -= __instance.chosenItemText.rectTransform.rect.height;
            WheelPages.Label.rectTransform.anchoredPosition = spot;
        }
        WheelPages.Label.gameObject.SetActive(WheelPages.Paged);
        if (WheelPages.Paged) WheelPages.Label.text = WheelPages.PageText(WheelPages.Page);
        WheelPages.ShowArrows(__instance);
    }
}

[HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.Update))]
internal static class WheelUpdate
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var field = AccessTools.Field(typeof(BackpackWheelSlice.SliceData), nameof(BackpackWheelSlice.SliceData.slotID));
        var loads = code.Select((instruction, index) => (instruction, index))
            .Where(pair => pair.instruction.LoadsField(field))
            .Select(pair => pair.index)
            .ToList();
        if (loads.Count != 2)
        {
            Plugin.PatchProblem = "anchor not found: Update slotID count " + loads.Count;
            return code;
        }
        // Inserting from the last index backwards keeps the earlier stored indices valid.
        for (var i = loads.Count - 1; i >= 0; i -= 1)
            code.Insert(loads[i] + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(WheelPages), nameof(WheelPages.SliceIndex))));
        return code;
    }

    private static bool Prefix(BackpackWheel __instance)
    {
        // This acts only if paging is on while a patch problem is recorded. It then turns paging
        // off, closes the wheel and skips the original Update by returning false.
        if (Plugin.PatchProblem == null || !WheelPages.Paged || !__instance.gameObject.activeSelf)
            return true;
        WheelPages.Paged = false;
        WheelPages.Page = 0;
        if (WheelPages.Label != null) WheelPages.Label.gameObject.SetActive(false);
        WheelPages.ShowArrows(null);
        GUIManager.instance.CloseBackpackWheel();
        return false;
    }

    private static void Postfix(BackpackWheel __instance)
    {
        if (!__instance.gameObject.activeSelf || !WheelPages.Paged) return;
        var input = Character.localCharacter.input;
        // Forward gives 1 and backward gives -1; pressing both or neither gives 0, so no turn
        // happens.
        var turn = (input.selectSlotForwardWasPressed ? 1 : 0) - (input.selectSlotBackwardWasPressed ? 1 : 0);
        if (turn != 0) WheelPages.Turn(__instance, turn);
    }
}
