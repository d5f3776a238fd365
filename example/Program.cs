// The start: does the host's part. It loads the plugin as BepInEx would, makes the game's objects,
// runs the engine's frames, and takes the player's actions as typed lines, one frame after each.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BiggerPack;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core.Serizalization;

var game = new Game();
for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
    game.Do(line);

public sealed class Game
{
    public readonly Character character = new Character();
    public readonly BackpackWheel wheel;
    public readonly EmoteWheel emotes;
    public readonly BackpackVisuals visuals;
    public readonly CharacterAfflictions afflictions;

    // BepInEx loads the plugin before the game makes its objects.
    public Game()
    {
        // Under the stub loader, any Awake and OnEnable the plugin has run inside this call,
        // before the objects below exist; its Start waits for the frame that ends the constructor.
        Chainloader.LoadPlugin(typeof(Plugin));
        PhotonNetwork.OfflineMode = true;
        Character.localCharacter = character;

        var model = new GameObject("Backpack");
        visuals = model.AddComponent<BackpackVisuals>();
        visuals.backpackSlots = Enumerable.Range(1, 4).Select(i =>
        {
            var anchor = new GameObject("Slot" + i).transform;
            anchor.SetParent(model.transform, false);
            // Integer division in i / 3 makes a two-by-two grid: Slot1 at (0.1, 0.1), Slot2 at
            // (-0.1, 0.1), Slot3 at (0.1, -0.1) and Slot4 at (-0.1, -0.1), all at z 0.15.
            anchor.localPosition = new Vector3(i % 2 * 0.2f - 0.1f, 0.1f - i / 3 * 0.2f, 0.15f);
            return anchor;
        }).ToArray();
        var backpack = character.player.backpackSlot;
        backpack.data = BackpackData.Create();
        backpack.visuals = visuals;
        // Needs the anchors set first, since RefreshVisuals draws slot i under backpackSlots[i].
        visuals.SetBackpack(backpack.data);
        afflictions = new GameObject("Character").AddComponent<CharacterAfflictions>();
        // Set before the first frame, because Update sums the weight through it.
        afflictions.character = character;

        var gui = new GameObject("GUIManager").AddComponent<GUIManager>();
        wheel = Add<BackpackWheel>("BackpackWheel", gui.transform, 400f);
        wheel.chosenItemText = Add<TextMeshProUGUI>("ChosenItemText", wheel.transform, 40f);
        wheel.slices = Enumerable.Range(0, 5).Select(i => Add<BackpackWheelSlice>("Slice" + i, wheel.transform, 120f)).ToArray();
        // The wheel starts closed: it and its children are inactive in the hierarchy, so frames
        // skip their Start and Update until it opens.
        wheel.gameObject.SetActive(false);
        gui.backpackWheel = wheel;
        emotes = Add<EmoteWheel>("EmoteWheel", gui.transform, 600f);
        emotes.nextButton = Add<Button>("Next", emotes.transform, 60f);
        emotes.prevButton = Add<Button>("Prev", emotes.transform, 60f);
        emotes.nextButton.transform.localPosition = new Vector3(250f, 0f, 0f);
        emotes.prevButton.transform.localPosition = new Vector3(-250f, 0f, 0f);
        gui.emoteWheel = emotes.gameObject;
        MonoBehaviour.RunFrame();
    }

    /// <summary>
    /// sizeDelta is set before AddComponent, so any Awake and OnEnable of the new component already
    /// see the square size.
    /// </summary>
    private static T Add<T>(string name, Transform parent, float size) where T : Component
    {
        var ui = new GameObject(name, typeof(RectTransform));
        ui.transform.SetParent(parent, false);
        ((RectTransform)ui.transform).sizeDelta = new Vector2(size, size);
        return ui.AddComponent<T>();
    }

    /// <summary>
    /// The first word picks the action and later words are its arguments; a blank line gives no
    /// first word and falls to the default.
    /// </summary>
    public void Do(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var input = character.input;
        var backpack = character.player.backpackSlot;
        switch (words.FirstOrDefault())
        {
            case "hold":
                // A missing or unknown name gives null, which empties the hand.
                character.data.currentItem = ItemDatabase.items.FirstOrDefault(item => item.name == words.ElementAtOrDefault(1));
                break;
            case "open":
                GUIManager.instance.OpenBackpackWheel(new BackpackReference(backpack), 4, backpack.backpackType);
                break;
            case "point":
                input.usingGamepad = false;
                wheel.slices[int.Parse(words[1])].Hover();
                break;
            case "leave":
                wheel.slices[int.Parse(words[1])].OnPointerExit();
                break;
            case "stick":
                input.usingGamepad = true;
                // Nothing resets the stick, so it keeps this value on later frames.
                input.gamepadStick = new Vector2(float.Parse(words[1]), float.Parse(words[2]));
                break;
            case "forward":
                // Read in this action's frame and cleared right after it, so a press lasts exactly
                // one frame.
                input.selectSlotForwardWasPressed = true;
                break;
            case "back":
                input.selectSlotBackwardWasPressed = true;
                break;
            case "click":
                // Any name but next means prev; a missing arrow, or one inactive itself, is
                // skipped, and otherwise its listeners run.
                var arrow = Arrow(words[1]);
                if (arrow != null && arrow.gameObject.activeSelf)
                    arrow.GetComponent<Button>().onClick.Invoke();
                break;
            case "release":
                wheel.Choose();
                break;
            case "language":
                // Only ja picks Japanese; any other word picks English.
                LocalizedText.CURRENT_LANGUAGE = words[1] == "ja" ? LocalizedText.Language.JAPANESE : LocalizedText.Language.ENGLISH;
                break;
            case "receive":
                // Another player's backpack arrives as bytes, as many slots as ids are given.
                var sent = new BinarySerializer();
                // For example, receive 1 65535 4 gives Rope, then an empty slot (the None id
                // carries no instance data and matches no item), then Apple, and leaves slot 4 as
                // it was, since only three slots are sent.
                new InventorySyncData
                {
                    slots = words.Skip(1).Select(id => new InventorySyncData.SlotData { ItemID = ushort.Parse(id), Data = new ItemInstanceData() }).ToArray(),
                }.Serialize(sent);
                backpack.data.DeserializeValue(new BinaryDeserializer(sent.GetBytes()));
                // DeserializeValue changes only the data, so the anchors are redrawn here.
                visuals.RefreshVisuals();
                break;
            case "offline":
                PhotonNetwork.OfflineMode = true;
                break;
            case "join":
                PhotonNetwork.JoinOrCreateRoom(words[1]);
                break;
            case "player":
                if (!PhotonNetwork.InRoom)
                {
                    Console.WriteLine("Join a room first.");
                    // This leaves only the switch; the frame below still runs.
                    break;
                }
                var other = new Photon.Realtime.Player(words[1]);
                if (words.Length > 2)
                    other.SetCustomProperties(new Hashtable { { RoomCheck.PropertyKey, words[2] } });
                PhotonNetwork.CurrentRoom.AddPlayer(other);
                break;
            case "state":
                Console.WriteLine(State());
                break;
            default:
                Console.WriteLine("Unknown action; README.md lists them.");
                break;
        }
        // Every action, state and unknown ones included, ends with one frame, so behaviours react
        // before the next line is read.
        MonoBehaviour.RunFrame();
        input.selectSlotForwardWasPressed = input.selectSlotBackwardWasPressed = false;
    }

    // The plugin's copy of the emote wheel's "next" or "prev" arrow.
    private Transform Arrow(string name) => wheel.transform.Find(name == "next" ? "BiggerPackNextPage" : "BiggerPackPrevPage");

    /// <summary>
    /// Runs before this action's frame, so it shows what the previous frame left; with Lantern held
    /// and Rope and Apple packed, weight reads 4 + 3 + 1 = 8.
    /// </summary>
    public string State()
    {
        var slots = character.player.backpackSlot.data.itemSlots;
        // The page label is looked for beside the chosen-item text; it shows - when it is absent
        // or inactive in the hierarchy.
        var label = wheel.chosenItemText.transform.parent.Find("BiggerPackPageLabel");
        // Slots count from 1, and slices add one to their slotID, so both read alike. Unlike
        // click, which tests only the arrow's activeSelf, the arrows line also needs the wheel
        // above the arrow to be open. Offline mode is shown ahead of any room.
        return string.Join("\n",
            "slots: " + string.Join(", ", slots.Select((slot, i) => i + 1 + " " + (slot.IsEmpty() ? "-" : slot.prefab.name))),
            "anchors: " + string.Join(", ", visuals.backpackSlots.Select(anchor => anchor.name
                + " [" + string.Join(" ", Enumerable.Range(0, anchor.childCount).Select(i => anchor.GetChild(i).name)) + "]")),
            "hand: " + (character.data.currentItem ? character.data.currentItem.name : "-") + "; weight: " + afflictions.currentWeight,
            "wheel: " + (!wheel.gameObject.activeSelf ? "closed" : string.Join(", ", wheel.slices.Where(slice => slice.gameObject.activeSelf)
                .Select(slice => (slice.data.isStashSlice ? "stash" : "slot " + (slice.data.slotID + 1)) + (slice.chosen ? "*" : "")))),
            "text: " + wheel.chosenItemText.text,
            "label: " + (label != null && label.gameObject.activeInHierarchy ? label.GetComponent<TextMeshProUGUI>().text : "-"),
            "arrows: " + string.Join(" ", new[] { "prev", "next" }.Where(name => Arrow(name) is Transform arrow && arrow.gameObject.activeInHierarchy)),
            "room: " + (PhotonNetwork.OfflineMode ? "offline" : !PhotonNetwork.InRoom ? "none" : PhotonNetwork.CurrentRoom.Name + " " + string.Join(", ",
                PhotonNetwork.PlayerList.Select(player => player.NickName + " " + (player.CustomProperties.TryGetValue(RoomCheck.PropertyKey, out var protocol) ? protocol : "-")))));
    }
}
