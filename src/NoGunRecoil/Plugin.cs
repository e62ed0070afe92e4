/*
 * Sets up two BepInEx plugins whose Harmony patches change game behaviour. The first sets recoil
 * force and camera shake to zero on every gun after its Awake, after its Start and after each
 * Update. The second logs race and player events and, each frame while a configured key is held,
 * charges the battery being held, optionally drawing on the truck charger through cached
 * reflection fields and resyncing its segment display. It also runs a race pickup system: state
 * changes from StateSetRPC reset all pickup state at countdown and, on the host, place boxes on
 * track pieces every half second; a vehicle's Update patch turns a collected box into a timed
 * forward push.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

// ============================================================
// Patch: Disable Gun Recoil
// ============================================================
namespace NoGunRecoil
{
    [BepInPlugin("devname.NoGunRecoil", "No Gun Recoil", "1.0.0")]
    public class NoGunRecoilPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            // Only the classes of this plug-in's category: FirstREPOPlugin applies the others.
            harmony = new Harmony("devname.NoGunRecoil");
            harmony.PatchCategory(typeof(NoGunRecoilPlugin).Assembly, "NoGunRecoil");

            Logger.LogInfo("No Gun Recoil 1.0.0 loaded!");
        }

        /// <summary>
        /// The three ItemGun postfixes below share this method. It writes zero into both fields,
        /// whatever values the gun was set up with, and returns early for a null gun.
        /// </summary>
        internal static void RemoveGunRecoil(ItemGun gun)
        {
            if (gun == null)
                return;

            gun.gunRecoilForce = 0f;
            gun.cameraShakeMultiplier = 0f;
        }
    }

    [HarmonyPatch(typeof(ItemGun), "Awake")]
    [HarmonyPatchCategory("NoGunRecoil")]
    internal static class ItemGunAwakePatch
    {
        private static void Postfix(ItemGun __instance)
        {
            NoGunRecoilPlugin.RemoveGunRecoil(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemGun), "Start")]
    [HarmonyPatchCategory("NoGunRecoil")]
    internal static class ItemGunStartPatch
    {
        private static void Postfix(ItemGun __instance)
        {
            NoGunRecoilPlugin.RemoveGunRecoil(__instance);
        }
    }

    /// <summary>
    /// Running after every Update keeps both fields at zero from frame to frame, even if they are
    /// changed after Start.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "Update")]
    [HarmonyPatchCategory("NoGunRecoil")]
    internal static class ItemGunUpdatePatch
    {
        private static void Postfix(ItemGun __instance)
        {
            NoGunRecoilPlugin.RemoveGunRecoil(__instance);
        }
    }
}

// ============================================================
// Main Plugin: Race Logger + Manual Battery Charge + Item System
// ============================================================
namespace FirstREPOPlugin
{
    // ArenaRace.Start
    [HarmonyPatch(typeof(ArenaRace), "Start")]
    internal static class ArenaRacePatch
    {
        [HarmonyPostfix]
        static void Start_Postfix(ArenaRace __instance)
        {
            // The count is read once at Start, so it covers only the entries present at that
            // moment.
            int playerCount = __instance.playerVehicleMap.Count;
            FirstREPOPlugin.Logger.LogInfo($"ArenaRace started! Player count: {playerCount}");
        }
    }

    // ArenaRace.StateSetRPC - continuous scan during race
    [HarmonyPatch(typeof(ArenaRace), "StateSetRPC")]
    internal static class ArenaRaceStateLogPatch
    {
        /// <summary>
        /// Stops a second coroutine from starting when RaceActive arrives again, and also serves as
        /// the loop condition that ends ScanDuringRace.
        /// </summary>
        private static bool scanning = false;
        /// <summary>
        /// The handle is kept so StopScanning can stop the coroutine on the plugin instance that
        /// started it.
        /// </summary>
        private static Coroutine scanCoroutine = null;

        [HarmonyPostfix]
        static void Postfix(object[] __args)
        {
            // The first RPC argument is the new state, and its ToString text is matched by
            // substring below. A null argument becomes "null" and an empty argument array becomes
            // "no argument", and neither matches any branch.
            string state = __args.Length > 0 ? __args[0]?.ToString() ?? "null" : "no argument";
            FirstREPOPlugin.Logger.LogInfo("[RaceItem] State: " + state);

            // Countdown begins a fresh race: scanning stops, and boxes, held items and boost
            // timers are cleared before the next RaceActive.
            if (state.Contains("Countdown"))
            {
                StopScanning();
                RaceItemSystem.Reset();
                FirstREPOPlugin.Logger.LogInfo("[RaceItem] Ready for next race.");
            }

            if (state.Contains("RaceActive"))
            {
                // Box placement runs only on the master client or in single player, so on other
                // clients scanning stays false.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (scanning) return;
                scanning = true;
                // Boxes spawn once at once and then every 0.5 s. CreateBoxes skips pieces it has
                // already handled, so later passes only add boxes for track pieces that have
                // appeared since.
                RaceItemSystem.SpawnBoxes();
                // This static class has no MonoBehaviour of its own, so the coroutine runs on the
                // plugin instance.
                scanCoroutine = FirstREPOPlugin.Instance.StartCoroutine(ScanDuringRace());
                FirstREPOPlugin.Logger.LogInfo("[RaceItem] Continuous scanning started.");
            }

            // End states only stop scanning. Existing boxes, held items and timers stay until the
            // next Countdown calls Reset.
            if (state.Contains("Winner") || state.Contains("EveryoneLoser"))
            {
                StopScanning();
            }
        }

        private static System.Collections.IEnumerator ScanDuringRace()
        {
            while (scanning)
            {
                RaceItemSystem.SpawnBoxes();
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Clearing the flag alone would end the loop only at its next check after the wait.
        /// StopCoroutine ends it at once and drops the handle, and with no coroutine running only
        /// the flag is cleared.
        /// </summary>
        private static void StopScanning()
        {
            scanning = false;
            if (scanCoroutine != null)
            {
                FirstREPOPlugin.Instance.StopCoroutine(scanCoroutine);
                scanCoroutine = null;
            }
        }
    }

    // ArenaRace.AssignVehiclesCoroutine
    [HarmonyPatch(typeof(ArenaRace), "AssignVehiclesCoroutine")]
    internal static class ArenaRaceVehiclePatch
    {
        /// <summary>
        /// A postfix on an iterator method runs when the enumerator is created, before any of its
        /// body executes, so this log marks the call and not the assignment finishing.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(System.Collections.IEnumerator __result)
        {
            FirstREPOPlugin.Logger.LogInfo("AssignVehiclesCoroutine started!");
        }
    }

    // PlayerController.Start
    [HarmonyPatch(typeof(PlayerController))]
    internal static class ExamplePlayerControllerPatch
    {
        /// <summary>
        /// Prefix and postfix debug logs around PlayerController.Start, one line each for every
        /// player controller.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Start")]
        static void Start_Prefix(PlayerController __instance)
        {
            FirstREPOPlugin.Logger.LogDebug($"{__instance} Start Prefix");
        }

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        static void Start_Postfix(PlayerController __instance)
        {
            FirstREPOPlugin.Logger.LogDebug($"{__instance} Start Postfix");
        }
    }

    [BepInPlugin("YourName.FirstREPOPlugin", "FirstREPOPlugin", "1.0")]
    public class FirstREPOPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. The static Logger below goes through this instance, so it must be set
        /// before any patch logs.
        /// </summary>
        internal static FirstREPOPlugin Instance { get; private set; } = null!;
        /// <summary>
        /// The new modifier hides the inherited instance Logger behind a static one, so the static
        /// patch classes can log through the single plugin instance.
        /// </summary>
        internal new static ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }

        /// <summary>
        /// These reflection handles are resolved once in Awake. Any of them can be null if the game
        /// type lacks the member, and each use below checks for that first.
        /// </summary>
        private static MethodInfo? receiveChargeMethod;
        private static FieldInfo? stationChargeFloatField;
        private static FieldInfo? stationChargeTotalField;
        private static FieldInfo? stationBatteryChargeCostField;
        private static FieldInfo? stationChargeSegmentCurrentField;
        private static FieldInfo? stationLastSentSegmentField;

        private void Awake()
        {
            Instance = this;
            // Update and the race scan coroutine both run on this object, so it is detached from
            // any parent and flagged HideAndDontSave.
            this.gameObject.transform.parent = null;
            this.gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Manual Battery Charge config
            chargeKey = Config.Bind(
                "Manual Battery Charge", "ChargeKey", KeyCode.X, "充電キー"
            );
            // The value is a percent per second, limited to 0–100. Zero turns manual charging off
            // in Update.
            chargePerSecond = Config.Bind(
                "Manual Battery Charge", "ChargePerSecond", 10f,
                new ConfigDescription(
                    "1秒あたりの充電量（%）",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );
            // When true, charging runs only on the host and is capped by the energy stored in the
            // truck charger.
            consumeTruckBattery = Config.Bind(
                "Manual Battery Charge", "ConsumeTruckBattery", false,
                "充電時にトラックの共有電力を消費する"
            );

            // Cache ReceiveCharge(float)
            receiveChargeMethod = AccessTools.Method(
                typeof(ItemBattery), "ReceiveCharge", new Type[] { typeof(float) }
            );

            // Cache ChargingStation fields
            stationChargeFloatField = AccessTools.Field(typeof(ChargingStation), "chargeFloat");
            stationChargeTotalField = AccessTools.Field(typeof(ChargingStation), "chargeTotal");
            stationBatteryChargeCostField = AccessTools.Field(typeof(ChargingStation), "batteryChargeCost");
            stationChargeSegmentCurrentField = AccessTools.Field(typeof(ChargingStation), "chargeSegmentCurrent");
            stationLastSentSegmentField = AccessTools.Field(typeof(ChargingStation), "lastSentSegment");

            // A missing member is only logged here. The feature that needs it returns early at run
            // time instead.
            if (receiveChargeMethod == null)
                Logger.LogError("[ManualBatteryCharge] ReceiveCharge not found!");
            if (stationChargeFloatField == null)
                Logger.LogError("[ManualBatteryCharge] ChargingStation.chargeFloat not found!");
            if (stationChargeTotalField == null)
                Logger.LogError("[ManualBatteryCharge] ChargingStation.chargeTotal not found!");
            if (stationBatteryChargeCostField == null)
                Logger.LogError("[ManualBatteryCharge] ChargingStation.batteryChargeCost not found!");
            if (stationChargeSegmentCurrentField == null)
                Logger.LogError("[ManualBatteryCharge] chargeSegmentCurrent not found!");
            if (stationLastSentSegmentField == null)
                Logger.LogError("[ManualBatteryCharge] lastSentSegment not found!");

            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
            Logger.LogInfo("[ManualBatteryCharge] Config loaded.");
        }

        internal void Patch()
        {
            // An existing instance is reused, so calling Patch after Unpatch reapplies the patches
            // under the same ID. The gun patches carry NoGunRecoil's category and are left to it.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAllUncategorized(typeof(FirstREPOPlugin).Assembly);
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchAll(Harmony.Id);
        }

        private ConfigEntry<KeyCode> chargeKey = null!;
        private ConfigEntry<float> chargePerSecond = null!;
        private ConfigEntry<bool> consumeTruckBattery = null!;

        // ============================================================
        // Manual Battery Charge Logic
        // ============================================================
        private void Update()
        {
            // Check key
            if (!Input.GetKey(chargeKey.Value)) return;

            // Config validation
            if (chargePerSecond.Value <= 0f || receiveChargeMethod == null)
                return;

            // Must be holding an item
            var grabber = PhysGrabber.instance;
            // Only the local player's grabber can charge, and only while it is actually holding
            // something.
            if (grabber == null || !grabber.isLocal || !grabber.grabbed)
                return;

            // Get grabbed item
            PhysGrabObject? item = grabber.grabbedPhysGrabObject;
            if (item == null) return;

            // Get ItemBattery component
            ItemBattery? battery = item.GetComponent<ItemBattery>();
            // The battery component can sit on the grabbed object, on a child or on a parent, and
            // these are searched in that order.
            if (battery == null)
                battery = item.GetComponentInChildren<ItemBattery>();
            if (battery == null)
                battery = item.GetComponentInParent<ItemBattery>();
            if (battery == null)
                return;

            // Some batteries are not chargeable
            if (battery.isUnchargable)
                return;

            // Skip if already fully charged
            if (battery.batteryLife >= 100f)
                return;

            // --- Truck battery consumption (optional) ---
            ChargingStation? station = null;
            // Both stay zero when truck consumption is off, which makes the cap below skip.
            float batteryChargeCost = 0f;
            float stationCurrentFloat = 0f;

            if (consumeTruckBattery.Value)
            {
                // Only host processes truck consumption (multiplayer safe)
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                    return;

                station = ChargingStation.instance;
                if (station == null ||
                    stationChargeFloatField == null ||
                    stationChargeTotalField == null ||
                    stationBatteryChargeCostField == null)
                {
                    return; // Block charging if not in truck
                }

                // chargeFloat is the station's stored energy and batteryChargeCost is the energy
                // spent per battery percent; the cap and ConsumeStationPower both use them this
                // way.
                stationCurrentFloat = (float)stationChargeFloatField.GetValue(station);
                batteryChargeCost = (float)stationBatteryChargeCostField.GetValue(station);

                if (stationCurrentFloat <= 0f || batteryChargeCost <= 0f)
                    return; // Truck battery empty
            }

            // Calculate actual amount to charge
            float actualChargePercent = chargePerSecond.Value * Time.deltaTime;

            // Limit to truck available energy
            if (consumeTruckBattery.Value && batteryChargeCost > 0f)
            {
                // This caps the per-frame request at what the station can pay for. For example, 10
                // %/s at 0.016 s per frame asks for 0.16 %; with chargeFloat 0.05 and a cost of
                // 0.5, at most 0.1 % is allowed, so 0.1 is used.
                float maxPercentFromStation = stationCurrentFloat / batteryChargeCost;
                actualChargePercent = Mathf.Min(actualChargePercent, maxPercentFromStation);
            }

            if (actualChargePercent <= 0f) return;

            // Call ItemBattery.ReceiveCharge
            object result = receiveChargeMethod.Invoke(
                battery, new object[] { actualChargePercent }
            );
            // The return value of ReceiveCharge is taken as the percent actually added. Anything
            // that is not a float counts as zero, so nothing is drawn from the truck.
            float added = result is float f ? f : 0f;

            if (added <= 0f) return;

            // Consume truck battery
            if (consumeTruckBattery.Value && station != null)
            {
                // The truck is billed for what the battery accepted, not for what was asked, so a
                // nearly full battery draws only for the part it took.
                ConsumeStationPower(station, added, batteryChargeCost);
            }
        }

        /// <summary>
        /// Consume truck battery by 'receivedAmount % * batteryChargeCost'
        /// Also update UI + sync to other clients (host only)
        /// </summary>
        private void ConsumeStationPower(ChargingStation station, float receivedAmount, float batteryChargeCost)
        {
            if (stationChargeFloatField == null || stationChargeTotalField == null)
                return;

            // The current value is read from the station again, not passed in from Update.
            float currentFloat = (float)stationChargeFloatField.GetValue(station);

            // Truck provides batteryChargeCost of energy per 1% received
            float consumeAmount = receivedAmount * batteryChargeCost;
            // For example, currentFloat 0.05 with 0.1 % received at a cost of 0.5 gives a
            // consumption of 0.05 and a newFloat of 0. The floor at zero keeps the store from
            // going negative.
            float newFloat = Mathf.Max(0f, currentFloat - consumeAmount);

            // Update chargeFloat
            stationChargeFloatField.SetValue(station, newFloat);

            // Update chargeTotal (0~100 integer)
            int newTotal = Mathf.Clamp(Mathf.FloorToInt(newFloat * 100f), 0, 100);
            // chargeTotal is newFloat scaled to 0–100 and floored, so 0.347 becomes 34.
            stationChargeTotalField.SetValue(station, newTotal);

            // Update StatsManager
            if (StatsManager.instance != null)
            {
                // The run stats entry gets the same integer total.
                StatsManager.instance.runStats["chargingStationChargeTotal"] = newTotal;
            }

            // UI segment calculation
            int segments = station.chargeSegments;
            // With no segments, the stored values are still updated, but the display and the RPC
            // are skipped.
            if (segments <= 0) return;

            // chargeSegmentCurrent = ceil(chargeFloat * segments)
            int newSegment = Mathf.CeilToInt(newFloat * segments);

            // For example, newFloat 0.347 with 4 segments gives ceil(1.388) = 2, so a partly
            // filled segment still counts as lit.
            if (stationChargeSegmentCurrentField != null)
            {
                stationChargeSegmentCurrentField.SetValue(station, newSegment);
            }

            // Host: sync UI RPC to all clients
            if (SemiFunc.IsMasterClient())
            {
                // The fallback of -1, used when the field is missing, never equals a segment count
                // from a non-negative charge, so the RPC is then always sent.
                int lastSent = -1;
                if (stationLastSentSegmentField != null)
                {
                    lastSent = (int)stationLastSentSegmentField.GetValue(station);
                }

                // The RPC goes out only when the visible segment changes, not on every charging
                // frame.
                if (newSegment != lastSent)
                {
                    PhotonView pv = station.GetComponent<PhotonView>();
                    if (pv != null)
                    {
                        // Older buffered copies are removed before sending with AllBuffered, so
                        // players who join later get only the latest segment.
                        PhotonNetwork.RemoveBufferedRPCs(pv.ViewID, "ChargingStationSegmentChangedRPC", null);
                        pv.RPC("ChargingStationSegmentChangedRPC", RpcTarget.AllBuffered, new object[] { (byte)newSegment });
                    }

                    if (stationLastSentSegmentField != null)
                    {
                        // Recording the sent value stops the next frame from sending the same
                        // segment again.
                        stationLastSentSegmentField.SetValue(station, newSegment);
                    }
                }
            }
        }


    }

    // ============================================================
    // Race Item System (ground box pickup + throw boost)
    // ============================================================
    internal static class RaceItemSystem
    {
        /// <summary>
        /// Must match the three x offsets built in CreateBoxes.
        /// </summary>
        private const int BoxesPerPiece = 3;
        /// <summary>
        /// Read by RaceItemUsePatch, only for the local vehicle.
        /// </summary>
        internal const KeyCode UseItemKey = KeyCode.E;
        private const float BoostDuration = 3f;
        /// <summary>
        /// UpdateBoost multiplies this by Time.deltaTime before each AddForce call.
        /// </summary>
        private const float BoostForce = 18f;
        private const float BoxSize = 0.8f;

        /// <summary>
        /// IsLocalVehicle treats a non-negative int value of this field as the local vehicle.
        /// </summary>
        private static readonly FieldInfo? LocalSeatField = AccessTools.Field(typeof(ItemVehicle), "localSeatIndex");
        /// <summary>
        /// Instance IDs of track pieces that already have boxes, so repeated scans add no
        /// duplicates.
        /// </summary>
        private static readonly HashSet<int> CreatedPieces = new();
        /// <summary>
        /// IDs of vehicles holding one unused item.
        /// </summary>
        private static readonly HashSet<int> HeldItems = new();
        /// <summary>
        /// Maps a vehicle ID to its remaining boost seconds. Pickup refuses any vehicle listed
        /// here.
        /// </summary>
        private static readonly Dictionary<int, float> BoostTimers = new();
        /// <summary>
        /// Every spawned box, so Reset can destroy the ones not yet collected.
        /// </summary>
        private static readonly List<GameObject> Boxes = new();

        internal static bool IsLocalVehicle(ItemVehicle? vehicle)
        {
            // Returns false when the field is missing or the vehicle is null.
            if (vehicle == null || LocalSeatField == null) return false;
            object? v = LocalSeatField.GetValue(vehicle);
            return v is int i && i >= 0;
        }

        internal static void Reset()
        {
            // Boxes already destroyed compare equal to null in Unity and are skipped.
            foreach (var b in Boxes) if (b != null) UnityEngine.Object.Destroy(b);
            Boxes.Clear();
            CreatedPieces.Clear();
            HeldItems.Clear();
            BoostTimers.Clear();
            FirstREPOPlugin.Logger.LogInfo("[RaceItem] Race item state reset.");
        }

        internal static void SpawnBoxes()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Finds every active track piece on each call; only pieces not seen before get boxes.
            ArenaRaceTrackPiece[] pieces = UnityEngine.Object.FindObjectsOfType<ArenaRaceTrackPiece>();
            foreach (var p in pieces)
                CreateBoxes(p);
        }

        /// <summary>
        /// Builds the piece's bounds in its own local space from all enabled child renderers, so
        /// boxes can be placed with local coordinates. Each renderer's eight local corners go to
        /// world space and back into piece space, which keeps rotated or scaled children correct.
        /// Returns false when no enabled renderer exists.
        /// </summary>
        private static bool TryGetPieceBounds(ArenaRaceTrackPiece piece, out Bounds result)
        {
            result = default;
            bool found = false;
            Renderer[] renderers = piece.GetComponentsInChildren<Renderer>();
            foreach (Renderer r in renderers)
            {
                if (r == null || !r.enabled) continue;
                Bounds lb = r.localBounds;
                Vector3 mn = lb.min, mx = lb.max;
                for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                for (int z = 0; z < 2; z++)
                {
                    Vector3 corner = new Vector3(x == 0 ? mn.x : mx.x, y == 0 ? mn.y : mx.y, z == 0 ? mn.z : mx.z);
                    Vector3 world = r.transform.TransformPoint(corner);
                    Vector3 local = piece.transform.InverseTransformPoint(world);
                    if (!found)
                    {
                        // The first corner seeds a zero-size box and Encapsulate grows it from
                        // there, so the result never includes the default bounds at the origin.
                        result = new Bounds(local, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        result.Encapsulate(local);
                    }
                }
            }
            return found;
        }

        private static void CreateBoxes(ArenaRaceTrackPiece piece)
        {
            if (piece == null) return;
            // The starting piece never gets boxes.
            if (piece.name.Contains("STARTING PIECE")) return;
            int id = piece.GetInstanceID();
            if (CreatedPieces.Contains(id)) return;

            // A piece with no enabled renderer is not marked as done, so a later scan tries it
            // again.
            if (!TryGetPieceBounds(piece, out Bounds b)) return;

            CreatedPieces.Add(id);
            float centerZ = b.center.z;
            // Adding 0.4, half the 0.8 box size, puts the cube's bottom face on the lowest point
            // of the bounds.
            float boxY = b.min.y + 0.4f;
            float centerX = b.center.x;
            // Three lanes 1.5 apart across the piece's local x at its middle z. For example, a
            // centre x of 2 gives 0.5, 2 and 3.5.
            float[] boxX = new[] { centerX - 1.5f, centerX, centerX + 1.5f };

            for (int i = 0; i < BoxesPerPiece; i++)
            {
                GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                box.name = "FirstREPO_ItemBox";
                box.transform.SetParent(piece.transform, false);
                box.transform.localPosition = new Vector3(boxX[i], boxY, centerZ);
                box.transform.localScale = Vector3.one * BoxSize;

                BoxCollider col = box.GetComponent<BoxCollider>();
                // A trigger collider lets vehicles pass through while RaceItemBoxTrigger receives
                // OnTriggerStay. The kinematic, gravity-free Rigidbody keeps the box fixed in
                // place.
                col.isTrigger = true;

                Rigidbody rb = box.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;

                Renderer ren = box.GetComponent<Renderer>();
                if (ren != null)
                    ren.material.color = Color.yellow;

                box.AddComponent<RaceItemBoxTrigger>();
                Boxes.Add(box);
            }

            FirstREPOPlugin.Logger.LogInfo($"[RaceItem] Created {BoxesPerPiece} ground boxes at center of {piece.name}");
        }

        internal static bool Pickup(ItemVehicle vehicle, GameObject box)
        {
            // A vehicle that already holds an item or has a boost running is refused, and the box
            // stays for a later touch. Returns whether the box was handed out.
            if (vehicle == null || box == null) return false;
            int id = vehicle.GetInstanceID();
            if (HeldItems.Contains(id) || BoostTimers.ContainsKey(id)) return false;

            HeldItems.Add(id);
            // The box leaves the list before Destroy, so Reset does not touch it again.
            Boxes.Remove(box);
            FirstREPOPlugin.Logger.LogInfo("[RaceItem] Item acquired by " + vehicle.name);
            UnityEngine.Object.Destroy(box);
            return true;
        }

        /// <summary>
        /// Turns a held item into a boost timer, but only when the vehicle has a non-kinematic
        /// Rigidbody to push. Otherwise the item stays held and a warning is logged.
        /// </summary>
        internal static void Use(ItemVehicle vehicle)
        {
            if (vehicle == null) return;
            int id = vehicle.GetInstanceID();
            if (!HeldItems.Contains(id)) return;

            Rigidbody[] rbs = vehicle.GetComponentsInChildren<Rigidbody>();
            foreach (Rigidbody rb in rbs)
            {
                if (rb == null || rb.isKinematic) continue;

                HeldItems.Remove(id);
                BoostTimers[id] = BoostDuration;
                FirstREPOPlugin.Logger.LogInfo("[RaceItem] BOOST STARTED! Duration: " + BoostDuration + " seconds");
                return;
            }

            FirstREPOPlugin.Logger.LogWarning("[RaceItem] No movable Rigidbody found.");
        }

        /// <summary>
        /// Called every frame for the local vehicle. It pushes the first non-kinematic child
        /// Rigidbody along the vehicle's forward direction and counts the timer down; at 60 fps
        /// each frame takes about 0.0167 off the 3 s, so force is applied for about 180 frames.
        /// </summary>
        internal static void UpdateBoost(ItemVehicle vehicle)
        {
            if (vehicle == null) return;
            int id = vehicle.GetInstanceID();
            if (!BoostTimers.TryGetValue(id, out float timer)) return;

            Rigidbody[] rbs = vehicle.GetComponentsInChildren<Rigidbody>();
            Rigidbody? moving = null;
            foreach (Rigidbody rb in rbs)
            {
                if (rb != null && !rb.isKinematic) { moving = rb; break; }
            }

            // With no movable body, the boost ends at once.
            if (moving == null)
            {
                BoostTimers.Remove(id);
                return;
            }

            moving.AddForce(vehicle.transform.forward * BoostForce * Time.deltaTime, ForceMode.Acceleration);

            timer -= Time.deltaTime;
            if (timer <= 0f)
            {
                BoostTimers.Remove(id);
                FirstREPOPlugin.Logger.LogInfo("[RaceItem] BOOST ENDED!");
            }
            else
            {
                BoostTimers[id] = timer;
            }
        }
    }

    [HarmonyPatch(typeof(ItemVehicle), "Update")]
    internal static class RaceItemUsePatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemVehicle __instance)
        {
            if (__instance == null) return;
            if (!RaceItemSystem.IsLocalVehicle(__instance)) return;

            // The boost update runs before the key check, so a boost started this frame is first
            // applied on the next frame.
            RaceItemSystem.UpdateBoost(__instance);

            if (Input.GetKeyDown(RaceItemSystem.UseItemKey))
                RaceItemSystem.Use(__instance);
        }
    }

    internal sealed class RaceItemBoxTrigger : MonoBehaviour
    {
        /// <summary>
        /// Set when Pickup hands the box out, so it is handed out once even though OnTriggerStay
        /// fires on every physics step.
        /// </summary>
        private bool collected;

        private void OnTriggerStay(Collider other)
        {
            if (collected) return;
            ItemVehicle? vehicle = other.GetComponentInParent<ItemVehicle>();
            if (vehicle == null) return;
            // Only the host or a single player hands out items, which matches where the boxes are
            // created.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            collected = RaceItemSystem.Pickup(vehicle, gameObject);
        }
    }
}
