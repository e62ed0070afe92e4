/*
 * Adds up to six extra inventory slots, each bound to a number key from 4 upward, where a held
 * item can be stored or taken back. Update polls those keys, and HandleSlotKey either stores the
 * currently grabbed object (StoreHeldItem) or retrieves the slot's item (RetrieveItem), both
 * sharing the virtualSlots array and the timed status message. Storing asks the item to equip into
 * spot -1, which the Harmony prefix on RPC_RequestEquip intercepts and completes itself, directly
 * in single-player or by an RPC to all clients in multiplayer. OnGUI draws the slot list and the
 * current status from that same shared state.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FirstREPOPlugin
{
    [BepInPlugin("com.custom.virtualinventoryslots", "Virtual Inventory Slots", "1.0.1")]
    public class VirtualInventorySlotsPlugin : BaseUnityPlugin
    {
        private ConfigEntry<bool>? enabledConfig = null;
        private ConfigEntry<int>? extraSlotsConfig = null;
        /// <summary>
        /// Found by name in Awake; Harmony's AccessTools.Field yields null if the field is absent,
        /// which StoreHeldItem checks before reading it.
        /// </summary>
        private static FieldInfo grabbedObjectField;
        private Harmony harmony;
        /// <summary>
        /// Always six entries whatever the configured count, so items stored while the count was
        /// higher stay in their slots.
        /// </summary>
        private readonly ItemEquippable[] virtualSlots = new ItemEquippable[6];
        private string statusMessage = "";
        private float statusMessageTimer = 0f;

        private void Awake()
        {
            enabledConfig = Config.Bind("General", "Enabled", true, "Enable or disable virtual inventory slots.");
            extraSlotsConfig = Config.Bind("General", "AdditionalSlots", 3, new ConfigDescription("Number of additional virtual slots.", new AcceptableValueRange<int>(1, 6)));

            grabbedObjectField = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
            harmony = new Harmony("com.custom.virtualinventoryslots");
            harmony.PatchAll(typeof(VirtualInventorySlotsPlugin).Assembly);
            Logger.LogInfo("Virtual Inventory Slots 1.0.1 loaded.");
            TruckBatteryFinder.Initialize();
        }

        private void Update()
        {
            if (Inventory.instance == null || PhysGrabber.instance == null)
            {
                return;
            }

            int displayCount = GetDisplayCount();
            for (int i = 0; i < displayCount; i++)
            {
                // Alpha number key codes are consecutive, so slot 0 maps to key 4 and slot 5 to
                // key 9.
                KeyCode key = KeyCode.Alpha4 + i;
                if (Input.GetKeyDown(key))
                {
                    HandleSlotKey(i);
                }

                // Unity's overloaded == reports a destroyed object as null, so this turns a
                // reference to a destroyed item into a real null.
                if (virtualSlots[i] == null)
                {
                    virtualSlots[i] = null;
                }
            }

            if (statusMessageTimer > 0f)
            {
                statusMessageTimer -= Time.deltaTime;
            }
        }

        /// <summary>
        /// A configured count of 3 with an item still in slot index 4 gives highestOccupied 5, so
        /// five rows show and the occupied slot stays reachable after the setting is lowered.
        /// </summary>
        private int GetDisplayCount()
        {
            int configured = Mathf.Clamp(extraSlotsConfig.Value, 1, 6);
            int highestOccupied = 0;
            for (int i = 0; i < virtualSlots.Length; i++)
            {
                if (virtualSlots[i] != null)
                {
                    highestOccupied = i + 1;
                }
            }

            return Mathf.Max(configured, highestOccupied);
        }

        private void HandleSlotKey(int index)
        {
            if (index < 0 || index >= virtualSlots.Length)
            {
                return;
            }

            // An occupied slot is always retrieved, even while the mod is disabled; only storing
            // needs Enabled.
            ItemEquippable existing = virtualSlots[index];
            if (existing != null)
            {
                RetrieveItem(index);
                return;
            }

            if (!enabledConfig.Value)
            {
                return;
            }

            StoreHeldItem(index);
        }

        private void StoreHeldItem(int index)
        {
            PhysGrabber grabber = PhysGrabber.instance;
            if (grabber == null || !grabber.grabbed)
            {
                SetStatus("Hold an item first.");
                return;
            }

            if (grabbedObjectField == null)
            {
                SetStatus("Could not find held item.");
                return;
            }

            PhysGrabObject grabbedObject = grabbedObjectField.GetValue(grabber) as PhysGrabObject;
            if (grabbedObject == null)
            {
                SetStatus("No valid held item.");
                return;
            }

            ItemEquippable item = grabbedObject.GetComponent<ItemEquippable>();
            if (item == null || item.IsEquipped())
            {
                SetStatus("This item cannot be stored.");
                return;
            }

            // Spot index -1 is not a real equipment spot; the RPC_RequestEquip prefix picks it out
            // and does the equip itself.
            item.RequestEquip(-1, grabber.photonView.ViewID);
            // Drops the grab at once, and the slot is recorded without waiting to see whether the
            // equip was accepted.
            grabber.ReleaseObject(-1, 0.1f);
            virtualSlots[index] = item;
            SetStatus("Stored in virtual slot " + (index + 1));
            Logger.LogInfo("Stored virtual slot " + (index + 1));
        }

        private void RetrieveItem(int index)
        {
            ItemEquippable item = virtualSlots[index];
            if (item == null)
            {
                virtualSlots[index] = null;
                return;
            }

            // If the item is no longer equipped, nothing is left to retrieve, so the stale entry
            // is just cleared.
            if (!item.IsEquipped())
            {
                virtualSlots[index] = null;
                SetStatus("Virtual slot is empty.");
                return;
            }

            PhysGrabber grabber = PhysGrabber.instance;
            // Any other object in hand is released first, before the stored item is unequipped.
            if (grabber != null && grabber.grabbed)
            {
                grabber.ReleaseObject(-1, 0.1f);
            }

            item.RequestUnequip();
            virtualSlots[index] = null;
            SetStatus("Retrieving virtual slot " + (index + 1));
            Logger.LogInfo("Retrieved virtual slot " + (index + 1));
        }

        private void SetStatus(string message)
        {
            statusMessage = message;
            // Shown for three seconds; Update counts the timer down by frame time and OnGUI hides
            // the box once it reaches zero.
            statusMessageTimer = 3f;
            Logger.LogInfo(message);
        }

        private void OnGUI()
        {
            if (Inventory.instance == null)
            {
                return;
            }

            int displayCount = GetDisplayCount();
            float width = 250f;
            float rowHeight = 28f;
            // With three rows this is 38 + 3 × 28 = 122 pixels, placed 20 pixels from the right
            // edge and 35 from the bottom.
            float height = 38f + displayCount * rowHeight;
            float x = Screen.width - width - 20f;
            float y = Screen.height - height - 35f;

            GUI.Box(new Rect(x, y, width, height), "Virtual Inventory");
            GUI.Label(new Rect(x + 10f, y + 23f, width - 20f, 20f), enabledConfig.Value ? "Enabled" : "Disabled (retrieve still available)");

            for (int i = 0; i < displayCount; i++)
            {
                ItemEquippable item = virtualSlots[i];
                string name = item != null ? item.gameObject.name : "(Empty)";
                // Labels show the key number, i + 4, not the slot index.
                GUI.Label(new Rect(x + 10f, y + 43f + i * rowHeight, width - 20f, 22f), (i + 4) + " : " + name);
            }

            if (statusMessageTimer > 0f)
            {
                // The status box sits just above the panel and is 20 pixels wider.
                GUI.Box(new Rect(x - 10f, y - 35f, width + 20f, 28f), statusMessage);
            }
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
    internal static class VirtualInventoryEquipPatch
    {
        private static readonly FieldInfo CurrentStateField = AccessTools.Field(typeof(ItemEquippable), "currentState");
        private static readonly MethodInfo UpdateStateMethod = AccessTools.Method(typeof(ItemEquippable), "RPC_UpdateItemState");

        /// <summary>
        /// Returning false skips the game's own RPC_RequestEquip; only spot -1 is handled here.
        /// </summary>
        private static bool Prefix(ItemEquippable __instance, int spotIndex, int physGrabberPhotonViewID, PhotonMessageInfo _info)
        {
            if (spotIndex != -1)
            {
                return true;
            }

            // Only the master client or a single-player game changes the state; other clients drop
            // the request.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return false;
            }

            if (CurrentStateField == null || UpdateStateMethod == null)
            {
                Debug.LogError("[VirtualInventorySlots] Required game method or field missing.");
                return false;
            }

            object currentState = CurrentStateField.GetValue(__instance);
            // The state is compared by enum name, so an item that is not idle is not equipped.
            if (currentState == null || currentState.ToString() != "Idle")
            {
                return false;
            }

            if (SemiFunc.IsMultiplayer())
            {
                PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID);
                if (!player)
                {
                    return false;
                }

                // The request must come from the master or from the owner of the grabbing player's
                // view, checked against the RPC sender info.
                if (!SemiFunc.MasterAndOwnerOnlyRPC(_info, player.photonView))
                {
                    return false;
                }

                PhotonView photonView = __instance.GetComponent<PhotonView>();
                if (!photonView)
                {
                    Debug.LogError("[VirtualInventorySlots] Item PhotonView missing.");
                    return false;
                }

                // Every client, this one included, runs the state update with 2, spot -1 and the
                // grabber's view ID.
                photonView.RPC("RPC_UpdateItemState", RpcTarget.All, new object[] { 2, -1, physGrabberPhotonViewID });
                Debug.Log("[VirtualInventorySlots] Multiplayer virtual equip synchronized.");
            }
            else
            {
                // Without a network the update method is called directly through reflection, with
                // -1 for the grabber and an empty message info.
                UpdateStateMethod.Invoke(__instance, new object[] { 2, -1, -1, new PhotonMessageInfo() });
                Debug.Log("[VirtualInventorySlots] Singleplayer virtual equip completed.");
            }

            return false;
        }
    }
}
