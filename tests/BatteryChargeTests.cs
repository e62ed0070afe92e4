/*
 * Tests the manual battery charge through the Host helpers. Each test builds a fresh scene with a
 * local grabber holding a battery, holds the X key for some 0.125 s frames, and checks the
 * battery's charge. Where a truck charging station is set up, it also checks what the station gave
 * up. Input.Press takes effect at the next frame, so HoldKey(n) charges for exactly n frames and
 * then runs one frame with the key up.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

// ChargePerSecond is 20 in the test config file: 2.5 % a frame of 0.125 s.
public class BatteryChargeTests
{
    private static (PhysGrabber grabber, ItemBattery battery) HeldBattery(float life, bool inRoom = false, bool master = false)
    {
        Host.NewScene(inRoom, master);
        var grabber = Host.Player();
        var battery = Host.Add<ItemBattery>("Battery", Host.Hold(grabber, "Grip").transform);
        battery.batteryLife = life;
        return (grabber, battery);
    }

    private static ChargingStation Charger(float charge, float cost)
    {
        Host.Setting("YourName.FirstREPOPlugin", "Manual Battery Charge", "ConsumeTruckBattery", false).Value = true;
        var go = new GameObject("Charger");
        go.AddComponent<PhotonView>().ViewID = 3;
        var station = go.AddComponent<ChargingStation>();
        (station.chargeFloat, station.batteryChargeCost, station.chargeSegments) = (charge, cost, 4);
        return station;
    }

    private static void HoldKey(int frames)
    {
        Input.Press(KeyCode.X);
        Host.Frames(frames);
        Input.Release(KeyCode.X);
        Host.Frames(1);
    }

    [Fact]
    public void HoldingTheKeyChargesTheHeldBattery()
    {
        var (_, battery) = HeldBattery(50f);
        HoldKey(4);
        // Four frames at 2.5 % each take the battery from 50 to 60.
        Assert.Equal(60f, battery.batteryLife, 3);
    }

    [Fact]
    public void TruckChargerPaysForWhatTheBatteryTook()
    {
        var (_, battery) = HeldBattery(50f);
        var stats = Host.Add<StatsManager>("Stats");
        var station = Charger(0.5f, 0.125f);

        HoldKey(1);
        Assert.Equal(52.5f, battery.batteryLife, 3);
        // In one frame, 2.5 % at a cost of 0.125 takes 0.3125 of the station's 0.5, leaving
        // 0.1875. The asserted 18 fits 0.1875 × 100 = 18.75 rounded down, and segment 1 fits
        // 0.1875 × 4 = 0.75 rounded up.
        Assert.Equal((0.1875f, 18, 18, 1), (station.chargeFloat, station.chargeTotal, stats.runStats["chargingStationChargeTotal"], station.chargeSegmentCurrent));

        HoldKey(2);
        // The 0.1875 left pays for only 1.5 % at a cost of 0.125, so the two frames add 1.5 rather
        // than 5 and empty the station.
        Assert.Equal(54f, battery.batteryLife, 3);
        Assert.Equal((0f, 0, 0, 0), (station.chargeFloat, station.chargeTotal, stats.runStats["chargingStationChargeTotal"], station.chargeSegmentCurrent));
    }

    [Fact]
    public void ChargeIsRefused()
    {
        var (_, battery) = HeldBattery(50f);
        battery.isUnchargable = true;
        HoldKey(2);
        Assert.Equal(50f, battery.batteryLife);

        var (grabber, idle) = HeldBattery(50f);
        grabber.grabbed = false;
        HoldKey(2);
        Assert.Equal(50f, idle.batteryLife);

        var (_, full) = HeldBattery(100f);
        var station = Charger(0.5f, 0.125f);
        HoldKey(2);
        Assert.Equal((100f, 0.5f), (full.batteryLife, station.chargeFloat));

        var (_, unpaid) = HeldBattery(50f);
        Charger(0f, 0.125f);
        HoldKey(2);
        Assert.Equal(50f, unpaid.batteryLife);

        var (_, client) = HeldBattery(50f, inRoom: true, master: false);
        station = Charger(0.5f, 0.125f);
        HoldKey(2);
        Assert.Equal((50f, 0.5f), (client.batteryLife, station.chargeFloat));
    }

    [Fact]
    public void HostSendsTheSegmentOncePerChange()
    {
        HeldBattery(50f, inRoom: true, master: true);
        var station = Charger(0.5f, 0.0625f);
        var sent = new List<object[]>();

        Input.Press(KeyCode.X);
        for (int frame = 0; frame < 4; frame++)
        {
            Host.Frames(1);
            var buffered = PhotonNetwork.Buffered.Single();
            // Contains compares array references, so only a new send adds an entry, and Single
            // fails if the previous buffered send was not removed.
            if (!sent.Contains(buffered.Parameters)) sent.Add(buffered.Parameters);
        }
        Input.Release(KeyCode.X);

        // At a cost of 0.0625, each frame takes 0.15625, so the station goes 0.5, 0.34375, 0.1875,
        // 0.03125, 0, which is segments 2, 1, 1 and 0 of 4. The repeated 1 must not be sent twice.
        Assert.Equal(new byte[] { 2, 1, 0 }, sent.Select(p => (byte)p[0]));
        Assert.Equal((0, 0), (station.chargeSegmentCurrent, station.lastSentSegment));
    }
}
