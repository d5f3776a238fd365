/*
 * Extends the game's normal backpack from four to eight item slots, counts its contents at half
 * weight, and shows the wheel as two pages of four. Plugin applies a fixed list of Harmony patch
 * classes at startup; an exception or a PatchProblem set by a transpiler unpatches everything. The
 * data patches size and fill the slot array, the visuals patches add anchors for the extra slots,
 * the weight patch rescales what the pack contributes, and the wheel patches page the slices and
 * gate stashing. RoomCheck announces a protocol string as a Photon player property, and slots 5-8
 * accept items only when every player in the room announced the same value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace BiggerPack
{
    [BepInPlugin(Guid, "BiggerPack", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the Harmony id and as the owner name RoomCheck accepts on the checked
        /// methods.
        /// </summary>
        internal const string Guid = "quadero.peak.biggerpack";
        internal const string Version = "1.0.1";
        /// <summary>
        /// Compared with the value other players announce; it is kept separate from Version, so two
        /// versions that announce the same protocol still count as matching.
        /// </summary>
        internal const string Protocol = "1.0.0";
        internal static ManualLogSource Log;
        /// <summary>
        /// True only after every row in PatchRows applied without an exception or a reported
        /// problem; RoomCheck will not announce while it is false.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// Set by a transpiler whose IL anchor was not found. Any non-null value makes AllReady
        /// false, so slots 5-8 lock whatever happens elsewhere.
        /// </summary>
        internal static string PatchProblem;

        /// <summary>
        /// Applied in this order, and the first failing row stops the loop. Every row already
        /// applied is removed again through TurnOff, so the game never runs with only part of the
        /// set.
        /// </summary>
        private static readonly (string Name, Type Patch)[] PatchRows =
        {
            ("data ctor", typeof(PackDataCtor)),
            ("data read", typeof(PackDataRead)),
            ("wheel open", typeof(WheelOpen)),
            ("wheel init", typeof(WheelInit)),
            ("wheel update", typeof(WheelUpdate)),
            ("wheel hover", typeof(StashHover)),
            ("wheel stash", typeof(StashAttempt)),
            ("visuals refresh", typeof(PackVisuals)),
            ("visuals rpc", typeof(PackVisualsRpc)),
            ("weight", typeof(PackWeight)),
            ("slice hover", typeof(SliceHover)),
            ("slice dehover", typeof(SliceDehover)),
            ("gamepad select", typeof(GamepadSelect)),
        };

        private static Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            // Bound once here; when the value is false the method returns before any Harmony
            // instance exists, so nothing is patched at all.
            var on = Config.Bind("General", "Enabled", true,
                "Give the normal backpack 8 slots on two wheel pages and count its contents at half weight. Read once at start; restart the game after changing it.");
            if (!on.Value)
            {
                Logger.LogInfo("BiggerPack 1.0.1 loaded. Enabled = false; nothing is patched.");
                return;
            }

            harmony = new Harmony(Guid);
            foreach (var row in PatchRows)
            {
                try
                {
                    // Transpilers run inside this call, which is why PatchProblem is checked right
                    // after each row and not only at the end.
                    harmony.CreateClassProcessor(row.Patch).Patch();
                }
                catch (Exception e)
                {
                    TurnOff(row.Name, e.GetType().Name);
                    return;
                }
                if (PatchProblem != null)
                {
                    TurnOff(row.Name, PatchProblem);
                    return;
                }
            }

            Active = true;
            var host = gameObject;
            // When the plugin's own object carries both hide flags, RoomCheck is hosted on a
            // separate object instead; DontDestroyOnLoad keeps that object across scene loads.
            if ((host.hideFlags & HideFlags.HideAndDontSave) == HideFlags.HideAndDontSave)
            {
                host = new GameObject("BiggerPack services");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }

            // RoomCheck is added only on the success path, so the room check and announcement
            // exist only while the patches are in place.
            host.AddComponent<RoomCheck>();
            Logger.LogInfo("BiggerPack 1.0.1 loaded. Backpack slots: 8.");
        }

        /// <summary>
        /// Removes every patch registered under Guid, including rows applied before the failure,
        /// and clears Active. It is reached only after Awake has created the Harmony instance.
        /// </summary>
        internal static void TurnOff(string row, string reason)
        {
            harmony.UnpatchAll(Guid);
            Active = false;
            Log.LogError("BiggerPack is off: could not apply " + row + " (" + reason + "). The game runs unchanged.");
        }
    }

    // The itemSlots array is created in BackpackData.ctor with 8 slots. The read is patched as
    // well, so a received pack fills as many of those slots as it holds and clears the rest.
    [HarmonyPatch(typeof(BackpackData), MethodType.Constructor)]
    internal static class PackDataCtor
    {
        /// <summary>
        /// Replaces the array made by the constructor with eight null entries; PackDataRead creates
        /// the ItemSlot objects the first time data is read.
        /// </summary>
        private static void Postfix(BackpackData __instance)
        {
            __instance.itemSlots = new ItemSlot[PackSize.NewSlots];
        }
    }

    [HarmonyPatch(typeof(BackpackData), nameof(BackpackData.DeserializeValue))]
    internal static class PackDataRead
    {
        /// <summary>
        /// Returning false skips the game's own read. The sync data is decoded here instead, so a
        /// pack of any received length fits into the eight local slots.
        /// </summary>
        private static bool Prefix(BackpackData __instance, BinaryDeserializer deserializer)
        {
            InventorySyncData data = default;
            data.Deserialize(deserializer);
            var slots = __instance.itemSlots;
            // Number of received slots that fit. A four-slot pack from another player gives 4, so
            // slots 4-7 are cleared; ten received slots give 8; a null array gives 0 and empties
            // the pack.
            int given = data.slots == null ? 0 : Math.Min(data.slots.Length, slots.Length);
            for (byte i = 0; i < slots.Length; i++)
            {
                // Slots left null by PackDataCtor are created here with their own index.
                if (slots[i] == null)
                    slots[i] = new ItemSlot(i);
                // When the item id is not found in the database, the slot gets a null item but
                // still receives the sent data.
                if (i < given)
                    slots[i].SetItem(ItemDatabase.TryGetItem(data.slots[i].ItemID, out var item) ? item : null,
                        data.slots[i].Data);
                else
                    slots[i].SetItem(null, null);
            }

            return false;
        }
    }

    internal static class PackSize
    {
        internal const int OldSlots = 4;
        internal const int NewSlots = 8;
        internal const int SlicesPerPage = OldSlots;
        /// <summary>
        /// 8 / 4 = 2 pages.
        /// </summary>
        internal const int PageCount = NewSlots / SlicesPerPage;
        /// <summary>
        /// Zero, so each added anchor sits exactly on the anchor it copies.
        /// </summary>
        internal static readonly Vector3 ExtraSlotOffset = Vector3.zero;

        /// <summary>
        /// True only for the normal backpack type, with both the wheel slot count and the data
        /// length at eight; any other pack keeps a single page.
        /// </summary>
        internal static bool IsPaged(BackpackSlot.BackpackType type, int slotCount, int dataLength)
        {
            return type == BackpackSlot.BackpackType.Backpack
                && slotCount == NewSlots && dataLength == NewSlots;
        }

        /// <summary>
        /// Ceiling of raw / 2; for example raw 7 gives 3.5, rounded up to 4, and raw 0 gives 0.
        /// </summary>
        internal static int ScaleContents(int raw)
        {
            return (int)Math.Ceiling(raw * (double)OldSlots / NewSlots);
        }
    }

    // Slots 5-8. Visuals with fewer than 8 slot anchors get extra anchors, each one placed like
    // the anchor four slots below it.
    [HarmonyPatch(typeof(BackpackVisuals), nameof(BackpackVisuals.RefreshVisuals))]
    internal static class PackVisuals
    {
        /// <summary>
        /// Each visuals type is logged once per outcome, not on every refresh.
        /// </summary>
        private static readonly HashSet<Type> loggedAdded = new HashSet<Type>();
        private static readonly HashSet<Type> loggedUnchanged = new HashSet<Type>();
        /// <summary>
        /// Reads the private backpackData field of BackpackVisuals without reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<BackpackVisuals, BackpackData> BackpackDataRef =
            AccessTools.FieldRefAccess<BackpackVisuals, BackpackData>("backpackData");

        // A new anchor for slot N copies the parent, position, rotation and scale of slot N - 4.
        internal static void EnsureSlots(BackpackVisuals visuals)
        {
            // Returning early at eight anchors keeps repeated refreshes from adding anchors again.
            if (visuals == null || visuals.backpackSlots == null || visuals.backpackSlots.Length == PackSize.NewSlots)
                return;
            var visualsType = visuals.GetType();
            var old = visuals.backpackSlots.Length;
            // The bounds keep the copy source in range: with 4 to 7 existing anchors, index i - 4
            // for any missing i lies between 0 and 3.
            if (old < PackSize.OldSlots || old > PackSize.NewSlots)
            {
                if (loggedUnchanged.Add(visualsType))
                    Plugin.Log.LogInfo($"Left backpack visuals with {visuals.backpackSlots.Length} slot anchors unchanged ({visualsType.Name}).");
                return;
            }

            var slots = new Transform[PackSize.NewSlots];
            for (var i = 0; i < slots.Length; i++)
            {
                if (i < old)
                {
                    slots[i] = visuals.backpackSlots[i];
                    continue;
                }

                // For example, the anchor at index 6 (slot 7) copies the one at index 2 (slot 3).
                var source = visuals.backpackSlots[i - PackSize.OldSlots];
                var slot = new GameObject("BiggerPackSlot" + (i + 1)).transform;
                // False keeps the local values set below, so the copy matches its source within
                // the same parent.
                slot.SetParent(source.parent, false);
                slot.localPosition = source.localPosition + PackSize.ExtraSlotOffset;
                slot.localRotation = source.localRotation;
                slot.localScale = source.localScale;
                slots[i] = slot;
            }

            visuals.backpackSlots = slots;
            if (loggedAdded.Add(visualsType))
                Plugin.Log.LogInfo($"Extended {visualsType.Name} slot anchors from {old} to {PackSize.NewSlots}.");
        }

        /// <summary>
        /// Smaller of the data slot count and the anchor count, so the loop never indexes past
        /// either array. Eight data slots with four unchanged anchors give 4, and a null anchor
        /// array gives 0.
        /// </summary>
        internal static int LoopCount(BackpackVisuals visuals)
        {
            return Math.Min(BackpackDataRef(visuals).itemSlots.Length,
                visuals.backpackSlots == null ? 0 : visuals.backpackSlots.Length);
        }

        // Runs before every refresh, so the loop finds an anchor for each slot.
        private static void Prefix(BackpackVisuals __instance) => EnsureSlots(__instance);

        /// <summary>
        /// Expects exactly one ldc.i4.4 in RefreshVisuals and turns it into ldarg.0 plus a call to
        /// LoopCount, so the count is computed from this visuals object. Any other count records a
        /// problem and leaves the code unchanged, and Awake then turns the mod off.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var constants = code.Select((instruction, index) => (instruction, index))
                .Where(pair => pair.instruction.opcode == OpCodes.Ldc_I4_4).ToList();
            if (constants.Count != 1)
            {
                Plugin.PatchProblem = "anchor not found: RefreshVisuals ldc.i4.4 count " + constants.Count;
                return code;
            }

            var at = constants[0].index;
            // The existing instruction is rewritten in place rather than replaced, so any labels
            // or blocks attached to it stay attached.
            code[at].opcode = OpCodes.Ldarg_0;
            code[at].operand = null;
            code.Insert(at + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(PackVisuals), nameof(LoopCount))));
            return code;
        }
    }

    // The anchors are extended before an item is put into a backpack by the RPC.
    [HarmonyPatch(typeof(Item), nameof(Item.PutInBackpackRPC))]
    internal static class PackVisualsRpc
    {
        private static void Prefix(BackpackReference backpackReference)
        {
            // EnsureSlots tolerates a null result from GetVisuals and returns without change.
            PackVisuals.EnsureSlots(backpackReference.GetVisuals());
        }
    }

    // Half weight. In UpdateWeight the first CarryWeight read after the first itemSlots load is
    // replaced, so the contents of a normal backpack count at half their total, rounded up.
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateWeight))]
    internal static class PackWeight
    {
        /// <summary>
        /// Static state shared by Prefix and ContentWeight within one UpdateWeight call; Prefix
        /// resets it each time.
        /// </summary>
        private static bool scale;
        private static int raw, given;
        /// <summary>
        /// Running totals from the most recent UpdateWeight, before and after scaling.
        /// </summary>
        internal static int LastRaw, LastScaled;

        private static void Prefix(CharacterAfflictions __instance)
        {
            var slot = __instance.character != null && __instance.character.player != null
                ? __instance.character.player.backpackSlot : null;
            // Scaling applies only when the character's player wears the normal backpack;
            // otherwise ContentWeight passes weights through unchanged.
            scale = slot != null && slot.backpackType == BackpackSlot.BackpackType.Backpack;
            raw = 0;
            given = 0;
            LastRaw = LastScaled = 0;
        }

        /// <summary>
        /// Replaces the CarryWeight getter, so the Item that was on the stack arrives as prefab. It
        /// returns the growth of the scaled running total, so the values summed by the caller equal
        /// ScaleContents of the whole. Weights 3, 3 and 1 return 2, 1 and 1, total 4 = ceil(7/2);
        /// rounding each item on its own would give 5.
        /// </summary>
        internal static int ContentWeight(Item prefab)
        {
            raw += prefab.CarryWeight;
            var now = scale ? PackSize.ScaleContents(raw) : raw;
            var delta = now - given;
            given = now;
            LastRaw = raw;
            LastScaled = given;
            return delta;
        }

        /// <summary>
        /// Requires exactly two itemSlots loads and takes the first CarryWeight call after the
        /// first load; that call must come before the second load, or a problem is recorded and the
        /// code is left as it was.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var slotsField = AccessTools.Field(typeof(BackpackData), nameof(BackpackData.itemSlots));
            var weightGetter = AccessTools.PropertyGetter(typeof(Item), nameof(Item.CarryWeight));
            var slots = code.Select((instruction, index) => (instruction, index))
                .Where(pair => pair.instruction.LoadsField(slotsField)).Select(pair => pair.index).ToList();
            var backpackBranch = slots.Count == 2 ? slots[0] : -1;
            var weightCall = backpackBranch < 0 ? -1 : code.FindIndex(backpackBranch,
                instruction => instruction.Calls(weightGetter));
            if (weightCall < 0 || weightCall > slots[1])
            {
                Plugin.PatchProblem = "anchor not found: UpdateWeight contents weight";
                return code;
            }

            // The instance getter call becomes a static call; the Item already on the stack is its
            // only argument, so the stack stays balanced.
            code[weightCall].opcode = OpCodes.Call;
            code[weightCall].operand = AccessTools.Method(typeof(PackWeight), nameof(ContentWeight));
            return code;
        }
    }

    // At start the mod checks that no other mod patches the backpack methods, then announces its
    // protocol to the room. Slots 5-8 need every room member to have announced the same protocol.
    internal sealed class RoomCheck : MonoBehaviour, IMatchmakingCallbacks
    {
        /// <summary>
        /// Key of the Photon custom player property that carries the protocol string.
        /// </summary>
        internal const string PropertyKey = "quadero.biggerpack";
        /// <summary>
        /// Static, so the conflict check is done once; Announce does nothing until it is set.
        /// </summary>
        private static bool Checked;
        private bool lateProblemHandled;

        /// <summary>
        /// Registering only while enabled lets OnJoinedRoom reach this component.
        /// </summary>
        private void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        private void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        /// <summary>
        /// Harmony rebuilds a method each time a patch is added to it and runs these transpilers
        /// again, so a PatchProblem can appear after Awake; it is handled here before the conflict
        /// check.
        /// </summary>
        private void Start()
        {
            if (Plugin.PatchProblem != null)
            {
                Plugin.TurnOff("late rebuild", Plugin.PatchProblem);
                return;
            }

            var rows = new (string Name, MethodBase Method)[]
            {
                ("BackpackData.ctor",
                    AccessTools.Constructor(typeof(BackpackData), Type.EmptyTypes)),
                ("BackpackData.Init",
                    AccessTools.Method(typeof(BackpackData), "Init")),
                ("BackpackData.DeserializeValue",
                    AccessTools.Method(typeof(BackpackData), nameof(BackpackData.DeserializeValue))),
                ("BackpackData.SerializeValue",
                    AccessTools.Method(typeof(BackpackData), nameof(BackpackData.SerializeValue))),
                ("BackpackWheel.InitWheel",
                    AccessTools.Method(typeof(BackpackWheel), nameof(BackpackWheel.InitWheel))),
            };
            foreach (var row in rows)
            {
                // Null means the method carries no patches; any owner other than Guid turns the
                // whole mod off.
                var info = Harmony.GetPatchInfo(row.Method);
                if (info != null)
                    foreach (var owner in info.Owners)
                        if (owner != Plugin.Guid)
                        {
                            Plugin.TurnOff(row.Name, "also patched by " + owner);
                            return;
                        }
            }

            Checked = true;
            // When already in a room the property is set now; otherwise OnJoinedRoom does it
            // later.
            if (PhotonNetwork.InRoom)
                Announce();
        }

        private void Update()
        {
            // Handles a problem found after the start check once. Patches stay in place, but
            // AllReady now returns false, so slots 5-8 stay locked.
            if (lateProblemHandled || !Checked || !Plugin.Active || Plugin.PatchProblem == null)
                return;
            lateProblemHandled = true;
            if (PhotonNetwork.InRoom)
            {
                // Setting the property to null removes it from the local player, so other players
                // also see this client as not ready.
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PropertyKey, null } });
            }
            Plugin.Log.LogError("BiggerPack: another mod changed a patched method after start (" + Plugin.PatchProblem + "). Slots 5-8 are locked until the game restarts.");
        }

        private static void Announce()
        {
            if (!Checked || !Plugin.Active || Plugin.PatchProblem != null)
                return;
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PropertyKey, Plugin.Protocol } });
            Plugin.Log.LogInfo("Announced BiggerPack " + Plugin.Version + " to the room.");
        }

        /// <summary>
        /// Every player, the local one included, must carry exactly the Protocol string; a player
        /// without the key or with another value makes it false. Offline play needs no
        /// announcement.
        /// </summary>
        internal static bool AllReady()
        {
            if (Plugin.PatchProblem != null)
                return false;
            if (PhotonNetwork.OfflineMode)
                return true;
            if (!PhotonNetwork.InRoom)
                return false;
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player.CustomProperties.TryGetValue(PropertyKey, out var value)
                    && value is string s && s == Plugin.Protocol)
                    continue;
                return false;
            }
            return true;
        }

        public void OnJoinedRoom() => Announce();
        /// <summary>
        /// The remaining callbacks are required by IMatchmakingCallbacks and do nothing.
        /// </summary>
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
        public void OnLeftRoom() { }
    }

    // Remembers the hovered slice, and the slice whose hover showed the refusal text, so that text
    // is cleared again when the slice loses the hover.
    [HarmonyPatch(typeof(BackpackWheelSlice), nameof(BackpackWheelSlice.Hover))]
    internal static class SliceHover
    {
        /// <summary>
        /// Slice under the cursor, used by WheelPages.Turn to re-hover after a page change.
        /// </summary>
        internal static BackpackWheelSlice Current;
        internal static BackpackWheelSlice RefusedBy;
        internal static readonly AccessTools.FieldRef<BackpackWheelSlice, BackpackWheel> Wheel =
            AccessTools.FieldRefAccess<BackpackWheelSlice, BackpackWheel>("backpackWheel");

        /// <summary>
        /// Runs after the slice's own hover, so it sees whether the wheel text became the refusal
        /// line; only then does this slice own the text, otherwise any earlier owner is forgotten.
        /// </summary>
        private static void Postfix(BackpackWheelSlice __instance)
        {
            Current = __instance;
            var wheel = Wheel(__instance);
            RefusedBy = wheel != null && wheel.chosenItemText.text == StashGate.RefusedLine
                ? __instance : null;
        }
    }

    [HarmonyPatch(typeof(BackpackWheelSlice), "Dehover")]
    internal static class SliceDehover
    {
        /// <summary>
        /// Clears the text only while it still shows the refusal line, so text written since then
        /// by the game stays.
        /// </summary>
        private static void Postfix(BackpackWheelSlice __instance)
        {
            if (SliceHover.Current == __instance)
                SliceHover.Current = null;
            if (SliceHover.RefusedBy == __instance)
            {
                var wheel = SliceHover.Wheel(__instance);
                if (wheel != null && wheel.chosenItemText.text == StashGate.RefusedLine)
                    wheel.chosenItemText.text = "";
                SliceHover.RefusedBy = null;
            }
        }
    }

    // A stick resting near the centre selects no slice, so the hover state of this wheel is dropped.
    [HarmonyPatch(typeof(BackpackWheel), "TestSelectSliceGamepad")]
    internal static class GamepadSelect
    {
        private static void Postfix(BackpackWheel __instance, Vector2 gamepadVector)
        {
            // Below a squared length of 0.5, a stick length under about 0.707, counts as resting;
            // a NaN vector also fails the test and returns.
            if (!(gamepadVector.sqrMagnitude < 0.5f))
                return;
            // Only hover state that belongs to this wheel is dropped; slices of another wheel keep
            // theirs.
            if (SliceHover.Current != null && SliceHover.Wheel(SliceHover.Current) == __instance)
                SliceHover.Current = null;
            if (SliceHover.RefusedBy != null && SliceHover.Wheel(SliceHover.RefusedBy) == __instance)
            {
                if (__instance.chosenItemText.text == StashGate.RefusedLine)
                    __instance.chosenItemText.text = "";
                SliceHover.RefusedBy = null;
            }
        }
    }

    // Slots 5-8 take a stashed item only when the slot is empty and every player in the room
    // has BiggerPack. Otherwise hovering such a slot with an item in hand shows why.
    [HarmonyPatch(typeof(BackpackWheel), "Hover")]
    internal static class StashHover
    {
        private static void Postfix(BackpackWheel __instance,
            BackpackWheelSlice.SliceData sliceData)
        {
            // Special slices, slots 1-4 and a ready room leave the game's hover untouched.
            if (sliceData.isBackpackWear || sliceData.isStashSlice || sliceData.isJetpackFuelSlice
                || sliceData.slotID < PackSize.OldSlots || RoomCheck.AllReady())
                return;
            // Shows the refusal only when the target slot is empty and the local character holds
            // an item; clearing chosenSlice means releasing the wheel picks nothing.
            if (__instance.backpack.GetData().itemSlots[sliceData.slotID].IsEmpty()
                && Character.localCharacter.data.currentItem)
            {
                __instance.chosenItemText.text = StashGate.RefusedLine;
                __instance.chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
            }
        }
    }

    [HarmonyPatch(typeof(BackpackWheel), "TryStash")]
    internal static class StashAttempt
    {
        /// <summary>
        /// Slots 1-4 run the game's TryStash unchanged. For slots 5-8 returning false skips it,
        /// first when the slot is occupied and then when the room is not ready. The log numbers
        /// slots from 1, so id 5 logs slot 6.
        /// </summary>
        private static bool Prefix(BackpackWheel __instance, byte backpackSlotID)
        {
            if (backpackSlotID < PackSize.OldSlots)
                return true;
            if (!__instance.backpack.GetData().itemSlots[backpackSlotID].IsEmpty())
            {
                Plugin.Log.LogInfo("Stash into slot " + (backpackSlotID + 1) + " refused: the slot is not empty.");
                return false;
            }
            if (RoomCheck.AllReady())
                return true;
            Plugin.Log.LogInfo("Stash into slot " + (backpackSlotID + 1) + " refused: not every player in the room has BiggerPack.");
            return false;
        }
    }

    // Two pages of four. The page arrows are copies of the emote wheel's arrows, parented to the
    // backpack wheel and turning its page.
    internal static class WheelPages
    {
        /// <summary>
        /// Shown page, 0 or 1.
        /// </summary>
        internal static int Page;
        internal static bool Paged;
        internal static TextMeshProUGUI Label;
        /// <summary>
        /// Slot count passed back to InitWheel when the page turns.
        /// </summary>
        internal static int SlotCount;
        internal static Button Next, Prev;
        private static bool arrowsMissingLogged;
        // Set while GUIManager.OpenBackpackWheel runs.
        internal static bool Opening;

        // Page label, such as "Pocket 1/2".
        internal static string PageText(int page) =>
            (LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.JAPANESE ? "ポケット " : "Pocket ")
            + (page + 1) + "/" + PackSize.PageCount;

        // The wheel shows at most one page of slices; a slot maps onto the slice at its page position.
        internal static int VisibleCount(ItemSlot[] slots) =>
            Math.Min(slots.Length, PackSize.SlicesPerPage);
        /// <summary>
        /// Slot 6 maps to slice 2 on the second page.
        /// </summary>
        internal static int SliceIndex(int slotID) => slotID % PackSize.SlicesPerPage;

        internal static void Turn(BackpackWheel wheel, int step)
        {
            if (wheel == null || !wheel.gameObject.activeSelf || !Paged)
                return;
            // Clamped to the page range; a step past either end leaves Page unchanged and returns
            // without a rebuild, as on page 1 with step +1.
            var moved = Mathf.Clamp(Page + step, 0, PackSize.PageCount - 1);
            if (moved == Page)
                return;
            Page = moved;
            // The wheel is rebuilt for the new page and the slice under the cursor is hovered
            // again, so its text and choice follow the new slot.
            wheel.InitWheel(wheel.backpack, SlotCount, wheel.backpackType);
            var last = SliceHover.Current;
            if (last != null && SliceHover.Wheel(last) == wheel && last.gameObject.activeInHierarchy)
                last.Hover();
        }

        internal static void ShowArrows(BackpackWheel wheel)
        {
            // Arrows parented to a different wheel are destroyed first, so copies are made for the
            // wheel being shown.
            if (wheel != null && ((Next != null && Next.transform.parent != wheel.transform)
                || (Prev != null && Prev.transform.parent != wheel.transform)))
            {
                if (Next != null)
                    UnityEngine.Object.Destroy(Next.gameObject);
                if (Prev != null)
                    UnityEngine.Object.Destroy(Prev.gameObject);
                Prev = Next = null;
            }
            if (wheel != null && Paged && (Next == null || Prev == null))
                MakeArrows(wheel);
            // With two pages, page 0 shows only Next and page 1 shows only Prev; an unpaged wheel
            // shows neither.
            if (Next != null)
                Next.gameObject.SetActive(Paged && Page + 1 < PackSize.PageCount);
            if (Prev != null)
                Prev.gameObject.SetActive(Paged && Page > 0);
        }

        // Copies the emote wheel's arrows that are still missing; logs once when they are not found.
        private static void MakeArrows(BackpackWheel wheel)
        {
            // The search includes inactive children, so the emote wheel need not be open.
            var emote = GUIManager.instance != null && GUIManager.instance.emoteWheel != null
                ? GUIManager.instance.emoteWheel.GetComponentInChildren<EmoteWheel>(true) : null;
            if (emote == null || emote.nextButton == null || emote.prevButton == null)
            {
                if (!arrowsMissingLogged)
                    Plugin.Log.LogWarning("BiggerPack: the emote wheel arrows were not found; pages turn with the gamepad only.");
                arrowsMissingLogged = true;
                return;
            }
            if (Next == null)
                Next = CopyArrow(emote, emote.nextButton, wheel, 1);
            if (Prev == null)
                Prev = CopyArrow(emote, emote.prevButton, wheel, -1);
        }

        // Places the copy on the backpack wheel where the source sits on the emote wheel, scaled by
        // the ratio of the two wheels' sizes.
        private static Button CopyArrow(EmoteWheel emote, Button source, BackpackWheel wheel, int step)
        {
            var arrow = UnityEngine.Object.Instantiate(source, wheel.transform);
            arrow.name = step > 0 ? "BiggerPackNextPage" : "BiggerPackPrevPage";
            // A new event drops the listeners copied from the emote arrow, so a click only turns
            // this wheel's page.
            arrow.onClick = new Button.ButtonClickedEvent();
            arrow.onClick.AddListener(() => Turn(wheel, step));
            // Keeps the arrow's rotation relative to its wheel as it was on the emote wheel.
            arrow.transform.localRotation = Quaternion.Inverse(emote.transform.rotation)
                * source.transform.rotation;
            var sourceScale = source.transform.lossyScale;
            var emoteScale = emote.transform.lossyScale;
            // Scale relative to the emote wheel; a zero axis would divide by zero, so no scaling
            // is applied then.
            var relative = emoteScale.x != 0f && emoteScale.y != 0f && emoteScale.z != 0f
                ? new Vector3(sourceScale.x / emoteScale.x, sourceScale.y / emoteScale.y,
                    sourceScale.z / emoteScale.z)
                : Vector3.one;
            var emoteRect = emote.transform as RectTransform;
            var wheelRect = wheel.transform as RectTransform;
            var sourceRect = source.transform as RectTransform;
            var arrowRect = arrow.transform as RectTransform;
            var emoteSize = emoteRect != null ? Mathf.Min(emoteRect.rect.width, emoteRect.rect.height) : 0f;
            var wheelSize = wheelRect != null ? Mathf.Min(wheelRect.rect.width, wheelRect.rect.height) : 0f;
            if (sourceRect != null && arrowRect != null && emoteSize > 0f && wheelSize > 0f)
            {
                // For example, an emote wheel 400 units wide and a backpack wheel 600 wide give
                // 1.5, so an arrow 150 right of centre is placed 225 right.
                var ratio = wheelSize / emoteSize;
                var offset = (Vector2)emoteRect.InverseTransformPoint(sourceRect.position) - emoteRect.rect.center;
                arrowRect.anchorMin = arrowRect.anchorMax = new Vector2(0.5f, 0.5f);
                arrowRect.pivot = sourceRect.pivot;
                arrowRect.sizeDelta = sourceRect.rect.size;
                arrowRect.anchoredPosition = offset * ratio;
                arrowRect.localScale = relative * ratio;
            }
            else
            {
                // Used when either wheel has no rect or a zero size; the arrow keeps its local
                // position relative to the emote wheel without rescaling by wheel size.
                arrow.transform.localPosition = emote.transform.InverseTransformPoint(source.transform.position);
                arrow.transform.localScale = relative;
            }
            return arrow;
        }
    }

    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.OpenBackpackWheel))]
    internal static class WheelOpen
    {
        private static void Prefix(ref int slotCount, BackpackSlot.BackpackType backpackType)
        {
            // Set before the problem check so Postfix always has a flag to clear.
            WheelPages.Opening = true;
            if (Plugin.PatchProblem != null)
                return;
            // After a patch problem the wheel keeps four slots; otherwise only the normal
            // backpack's four becomes eight.
            if (backpackType == BackpackSlot.BackpackType.Backpack && slotCount == PackSize.OldSlots)
                slotCount = PackSize.NewSlots;
        }

        private static void Postfix() => WheelPages.Opening = false;
    }
}
