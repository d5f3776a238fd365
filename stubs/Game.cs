// Stand-in for the game: items and their database, the backpack's data and how it is sent, the
// backpack's visuals, and the character, who holds an item, wears a backpack and carries weight.
// It does the game's plain work, with no art.
using System;
using System.Linq;
using UnityEngine;
using Zorro.Core.Serizalization;

public class Item : UnityEngine.Object
{
    public ushort itemID;

    public int CarryWeight { get; set; }

    public void PutInBackpackRPC(byte slotID, BackpackReference backpackReference)
    {
        backpackReference.GetData().itemSlots[slotID].SetItem(this, new ItemInstanceData());
        backpackReference.GetVisuals().RefreshVisuals();
    }
}

public static class ItemDatabase
{
    public static readonly Item[] items =
    {
        new Item { itemID = 1, name = "Rope", CarryWeight = 3 },
        new Item { itemID = 2, name = "Lantern", CarryWeight = 4 },
        new Item { itemID = 3, name = "Compass", CarryWeight = 2 },
        new Item { itemID = 4, name = "Apple", CarryWeight = 1 },
    };

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = items.FirstOrDefault(candidate => candidate.itemID == itemID);
        return item != null;
    }
}

public class ItemInstanceData
{
    public Guid guid = Guid.NewGuid();
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) => itemSlotID = slotID;

    public void SetItem(Item item, ItemInstanceData instanceData)
    {
        prefab = item;
        data = instanceData;
    }

    public bool IsEmpty() => prefab == null;
}

// Each slot as sent: its item id (None when empty) and, for an item, its instance data.
public struct InventorySyncData
{
    public const ushort None = ushort.MaxValue;
    public SlotData[] slots;

    public struct SlotData
    {
        public ushort ItemID;
        public ItemInstanceData Data;
    }

    public void Serialize(BinarySerializer serializer)
    {
        serializer.WriteByte((byte)slots.Length);
        foreach (var slot in slots)
        {
            serializer.WriteUshort(slot.ItemID);
            if (slot.ItemID != None)
                serializer.WriteBytes(slot.Data.guid.ToByteArray());
        }
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        slots = new SlotData[deserializer.ReadByte()];
        for (var i = 0; i < slots.Length; i++)
        {
            slots[i].ItemID = deserializer.ReadUshort();
            if (slots[i].ItemID != None)
                slots[i].Data = new ItemInstanceData { guid = new Guid(deserializer.ReadBytes(16)) };
        }
    }
}

public class BackpackData
{
    public ItemSlot[] itemSlots;

    public BackpackData() => itemSlots = new ItemSlot[4];

    // A new backpack: the constructor, then Init.
    public static BackpackData Create()
    {
        var data = new BackpackData();
        data.Init();
        return data;
    }

    private void Init()
    {
        for (var i = 0; i < itemSlots.Length; i++)
            itemSlots[i] = new ItemSlot((byte)i);
    }

    public void SerializeValue(BinarySerializer serializer)
    {
        new InventorySyncData
        {
            slots = itemSlots.Select(slot => new InventorySyncData.SlotData
            {
                ItemID = slot.IsEmpty() ? InventorySyncData.None : slot.prefab.itemID,
                Data = slot.data,
            }).ToArray(),
        }.Serialize(serializer);
    }

    public void DeserializeValue(BinaryDeserializer deserializer)
    {
        var data = default(InventorySyncData);
        data.Deserialize(deserializer);
        for (var i = 0; i < data.slots.Length; i++)
            itemSlots[i].SetItem(ItemDatabase.TryGetItem(data.slots[i].ItemID, out var item) ? item : null, data.slots[i].Data);
    }
}

public class BackpackSlot
{
    public enum BackpackType { Backpack, Pouch }

    public BackpackType backpackType;
    public BackpackData data;
    public BackpackVisuals visuals;
}

public struct BackpackReference
{
    private readonly BackpackSlot slot;

    public BackpackReference(BackpackSlot slot) => this.slot = slot;

    public BackpackData GetData() => slot.data;
    public BackpackVisuals GetVisuals() => slot.visuals;
}

// Sits on the backpack's model, whose slot anchors are backpackSlots.
public class BackpackVisuals : MonoBehaviour
{
    public Transform[] backpackSlots;
    private BackpackData backpackData;

    public void SetBackpack(BackpackData data)
    {
        backpackData = data;
        RefreshVisuals();
    }

    // Draws slot i's item as a child named after it under backpackSlots[i].
    public void RefreshVisuals()
    {
        foreach (var anchor in backpackSlots)
            while (anchor.childCount > 0)
                Destroy(anchor.GetChild(0).gameObject);
        for (var i = 0; i < 4; i++)
        {
            var slot = backpackData.itemSlots[i];
            if (!slot.IsEmpty())
                new GameObject(slot.prefab.name).transform.SetParent(backpackSlots[i], false);
        }
    }
}

public class Character
{
    public static Character localCharacter;
    public CharacterData data = new CharacterData();
    public CharacterInput input = new CharacterInput();
    public Player player = new Player();
}

public class CharacterData
{
    public Item currentItem;
}

public class CharacterInput
{
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed;
    public bool usingGamepad;
    public Vector2 gamepadStick;
}

public class Player
{
    public BackpackSlot backpackSlot = new BackpackSlot();
}

public class CharacterAfflictions : MonoBehaviour
{
    public Character character;
    public int currentWeight;

    private void Update() => UpdateWeight();

    // The held item and what the worn backpack holds.
    public void UpdateWeight()
    {
        var weight = 0;
        var held = character.data.currentItem;
        if (held)
            weight += held.CarryWeight;
        var backpack = character.player.backpackSlot.data;
        for (var i = 0; i < backpack.itemSlots.Length; i++)
        {
            var slot = backpack.itemSlots[i];
            if (!slot.IsEmpty())
                weight += slot.prefab.CarryWeight;
        }
        currentWeight = weight;
    }
}
