/*
 * Stand-in for the game's own classes (global namespace, as in the game's main assembly): the fields
 * and methods that the plug-ins read, call and patch, with the plain behaviour they rest on.
 * Singletons are set in Awake, as the game does. Methods that a patch must not miss when they are
 * called directly are kept from inlining.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ItemGun : MonoBehaviour
{
    public float gunRecoilForce = 1f;
    public float cameraShakeMultiplier = 1f;

    private void Awake() { }
    private void Start() { }
    private void Update() { }
}

public class ArenaRace : MonoBehaviour
{
    public enum States { Idle, Countdown, RaceActive, Winner, EveryoneLoser }

    public Dictionary<PlayerAvatar, ItemVehicle> playerVehicleMap = new();

    private void Start() => StartCoroutine(AssignVehiclesCoroutine());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSetRPC(States state) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator AssignVehiclesCoroutine()
    {
        yield return null;
    }
}

public class ArenaRaceTrackPiece : MonoBehaviour { }

public class PlayerController : MonoBehaviour
{
    private void Start() { }
}

public class ItemVehicle : MonoBehaviour
{
    /// <summary>The local player's seat in this vehicle, -1 when not in it.</summary>
    public int localSeatIndex = -1;

    private void Update() { }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;

    private void Awake() => photonView = GetComponent<PhotonView>();
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public bool isLocal;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhotonView photonView;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public class PhysGrabObject : MonoBehaviour { }

public class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }

    private ItemState currentState;

    public bool IsEquipped() => currentState == ItemState.Equipped;

    /// <summary>By RPC to the master in a multiplayer game, directly otherwise.</summary>
    public void RequestEquip(int spot, int physGrabberPhotonViewID)
    {
        if (SemiFunc.IsMultiplayer())
            GetComponent<PhotonView>().RPC("RPC_RequestEquip", RpcTarget.MasterClient, spot, physGrabberPhotonViewID);
        else
            RPC_RequestEquip(spot, physGrabberPhotonViewID, new PhotonMessageInfo());
    }

    /// <summary>Equipping into one of the inventory's own spots is not part of the stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID, PhotonMessageInfo _info) { }

    public void RequestUnequip() => currentState = ItemState.Idle;

    public void RPC_UpdateItemState(int state, int spot, int physGrabberPhotonViewID, PhotonMessageInfo _info) =>
        currentState = (ItemState)state;
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> runStats = new();

    private void Awake() => instance = this;
}

public class ItemBattery : MonoBehaviour
{
    public bool isUnchargable;
    public float batteryLife = 100f;

    /// <summary>Adds up to 100 and returns what was added.</summary>
    public float ReceiveCharge(float amount)
    {
        float added = Mathf.Max(0f, Mathf.Min(amount, 100f - batteryLife));
        batteryLife += added;
        return added;
    }
}

public class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public int chargeSegments;
    public float chargeFloat;
    public int chargeTotal;
    public float batteryChargeCost;
    public int chargeSegmentCurrent;
    public int lastSentSegment;

    private void Awake() => instance = this;

    public void ChargingStationSegmentChangedRPC(byte segment) => chargeSegmentCurrent = segment;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        Object.FindObjectsOfType<PlayerAvatar>().FirstOrDefault(p => p.photonView && p.photonView.ViewID == id);

    /// <summary>True when the sender is the master client or owns the view.</summary>
    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo info, PhotonView photonView) =>
        info.SenderIsMasterClient || photonView.IsMine;
}
