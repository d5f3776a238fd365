// Stand-in for the game's GUI: the backpack wheel and its slices, the GUIManager that opens it,
// the emote wheel with its page arrows, and the chosen language. It does the game's plain work.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

public class LocalizedText
{
    public enum Language { ENGLISH, JAPANESE }

    public static Language CURRENT_LANGUAGE;
}

public class EmoteWheel : MonoBehaviour
{
    public Button nextButton, prevButton;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public BackpackWheel backpackWheel;
    public GameObject emoteWheel;

    private void Awake() => instance = this;

    public void OpenBackpackWheel(BackpackReference backpackReference, int slotCount, BackpackSlot.BackpackType backpackType)
    {
        backpackWheel.gameObject.SetActive(true);
        backpackWheel.InitWheel(backpackReference, slotCount, backpackType);
    }

    public void CloseBackpackWheel() => backpackWheel.gameObject.SetActive(false);
}

public class BackpackWheelSlice : MonoBehaviour
{
    public struct SliceData
    {
        public bool isBackpackWear, isStashSlice, isJetpackFuelSlice;
        public byte slotID;
    }

    public SliceData data;
    public bool chosen;
    private BackpackWheel backpackWheel;

    public void InitStashSlot(BackpackWheel wheel)
    {
        backpackWheel = wheel;
        data = new SliceData { isStashSlice = true };
    }

    public void InitItemSlot((BackpackReference, byte) slot, BackpackWheel wheel)
    {
        backpackWheel = wheel;
        data = new SliceData { slotID = slot.Item2 };
        gameObject.SetActive(true);
    }

    // The pointer is on this slice.
    public void Hover() => backpackWheel.SendMessage("Hover", data);

    public void OnPointerExit() => Dehover();

    // The pointer left: this slice is no longer the chosen one.
    private void Dehover()
    {
        if (backpackWheel.chosenSlice.IsSome && backpackWheel.chosenSlice.Value.Equals(data))
            backpackWheel.chosenSlice = Optionable<SliceData>.None;
    }
}

// slices[0] is the stash slice; slices[1..4] show slots; they go round clockwise from the top.
public class BackpackWheel : MonoBehaviour
{
    public BackpackWheelSlice[] slices;
    public TextMeshProUGUI chosenItemText;
    public Optionable<BackpackWheelSlice.SliceData> chosenSlice;
    public BackpackReference backpack;
    public BackpackSlot.BackpackType backpackType;

    public void InitWheel(BackpackReference bp, int slotCount, BackpackSlot.BackpackType backpackType)
    {
        backpack = bp;
        this.backpackType = backpackType;
        chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
        chosenItemText.text = "";
        slices[0].InitStashSlot(this);
        var itemSlots = bp.GetData().itemSlots;
        for (var i = 0; i < itemSlots.Length; i++)
            slices[i + 1].InitItemSlot((bp, (byte)i), this);
    }

    // Follows the stick on a gamepad, and keeps the chosen slot's slice marked.
    public void Update()
    {
        var input = Character.localCharacter.input;
        if (input.usingGamepad)
            TestSelectSliceGamepad(input.gamepadStick);
        foreach (var slice in slices)
            slice.chosen = false;
        if (chosenSlice.IsSome && !chosenSlice.Value.isStashSlice)
            slices[chosenSlice.Value.slotID + 1].chosen = slices[chosenSlice.Value.slotID + 1].gameObject.activeSelf;
    }

    private void TestSelectSliceGamepad(Vector2 gamepadVector)
    {
        if (gamepadVector.sqrMagnitude < 0.5f)
            return;
        var turn = Math.Atan2(gamepadVector.x, gamepadVector.y) / (2 * Math.PI) + 1;
        slices[(int)Math.Round(turn * slices.Length) % slices.Length].Hover();
    }

    private void Hover(BackpackWheelSlice.SliceData sliceData)
    {
        chosenSlice = Optionable<BackpackWheelSlice.SliceData>.Some(sliceData);
        var held = Character.localCharacter.data.currentItem;
        var slot = sliceData.isStashSlice ? null : backpack.GetData().itemSlots[sliceData.slotID];
        chosenItemText.text = slot != null && !slot.IsEmpty() ? slot.prefab.name : held ? held.name : "";
    }

    // Letting go of the backpack key: the held item goes into the chosen empty slot (the first
    // empty one for the stash slice), or a chosen slot's item comes back to an empty hand.
    public void Choose()
    {
        var held = Character.localCharacter.data.currentItem;
        if (chosenSlice.IsSome)
        {
            var chosen = chosenSlice.Value;
            var itemSlots = backpack.GetData().itemSlots;
            var empty = Array.FindIndex(itemSlots, slot => slot.IsEmpty());
            if (chosen.isStashSlice && held && empty >= 0)
                TryStash((byte)empty);
            else if (!chosen.isStashSlice && held)
                TryStash(chosen.slotID);
            else if (!chosen.isStashSlice && !itemSlots[chosen.slotID].IsEmpty())
            {
                Character.localCharacter.data.currentItem = itemSlots[chosen.slotID].prefab;
                itemSlots[chosen.slotID].SetItem(null, null);
                backpack.GetVisuals().RefreshVisuals();
            }
        }
        GUIManager.instance.CloseBackpackWheel();
    }

    // Only an empty slot takes the held item.
    private void TryStash(byte backpackSlotID)
    {
        if (!backpack.GetData().itemSlots[backpackSlotID].IsEmpty())
            return;
        var character = Character.localCharacter;
        character.data.currentItem.PutInBackpackRPC(backpackSlotID, backpack);
        character.data.currentItem = null;
    }
}
