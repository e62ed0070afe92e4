/*
 * Tests the item boxes that the race places on track pieces while the race is active, and the
 * boost that a picked-up box gives. NewRace starts each scene in Countdown. Piece builds a piece
 * with a child mesh whose bounds decide where boxes go. Boxes finds the spawned boxes by name,
 * including inactive ones. Kart builds a seated vehicle with a body and a wheel collider, which is
 * used as the touching collider.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class RaceItemTests
{
    private static ArenaRace NewRace(bool inRoom = false, bool master = false)
    {
        Host.NewScene(inRoom, master);
        var race = Host.Add<ArenaRace>("Race");
        // Starting in Countdown makes the later switch to RaceActive a real change of state.
        race.StateSetRPC(ArenaRace.States.Countdown);
        return race;
    }

    /// <summary>A piece at x = 10 whose mesh, 1 up, spans local x 0..4, y -0.5..0.5, z 0..10.</summary>
    private static Renderer Piece(string name)
    {
        var piece = Host.Add<ArenaRaceTrackPiece>(name);
        piece.transform.localPosition = new Vector3(10f, 0f, 0f);
        var mesh = Host.Add<Renderer>("Mesh", piece.transform);
        mesh.transform.localPosition = new Vector3(0f, 1f, 0f);
        mesh.localBounds = new Bounds(new Vector3(2f, 0f, 5f), new Vector3(4f, 1f, 10f));
        return mesh;
    }

    private static GameObject[] Boxes() =>
        Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "FirstREPO_ItemBox").ToArray();

    private static (ItemVehicle vehicle, Rigidbody body, Collider wheel) Kart(bool kinematic = false)
    {
        var vehicle = Host.Add<ItemVehicle>("Kart");
        // Seat index 0 marks the local player as seated in this kart.
        vehicle.localSeatIndex = 0;
        var body = vehicle.gameObject.AddComponent<Rigidbody>();
        body.isKinematic = kinematic;
        return (vehicle, body, Host.Add<BoxCollider>("Wheel", vehicle.transform));
    }

    [Fact]
    public void RaceActivePlacesBoxesOnEveryPieceAndCountdownClearsThem()
    {
        var race = NewRace();
        // The starting piece gets no boxes: only Track A's three are expected.
        Piece("STARTING PIECE");
        var track = Piece("Track A").transform.parent;
        race.StateSetRPC(ArenaRace.States.RaceActive);

        var boxes = Boxes();
        // The x values sit 0.5 in from each side of the 0..4 span and at its middle. A z of 5 is
        // the middle of 0..10.
        Assert.Equal(new[] { 0.5f, 2f, 3.5f }, boxes.Select(b => b.transform.localPosition.x).OrderBy(x => x));
        Assert.All(boxes, b =>
        {
            Assert.Equal((track, 0.9f, 5f, 0.8f), (b.transform.parent, b.transform.localPosition.y, b.transform.localPosition.z, b.transform.localScale.x));
            Assert.True(b.GetComponent<BoxCollider>().isTrigger);
            Assert.Equal((true, false), (b.GetComponent<Rigidbody>().isKinematic, b.GetComponent<Rigidbody>().useGravity));
            Assert.Equal(Color.yellow, b.GetComponent<Renderer>().material.color);
        });

        Piece("Track B");
        Host.Frames(4);
        // A piece added while the race is active gets boxes within four frames, giving 3 per track
        // piece, 6 in all.
        Assert.Equal(6, Boxes().Length);

        race.StateSetRPC(ArenaRace.States.Countdown);
        Host.Frames(1);
        // Going back to Countdown removes every box within one frame.
        Assert.Empty(Boxes());
    }

    [Fact]
    public void PickedUpBoxBoostsTheKartForThreeSeconds()
    {
        var race = NewRace();
        Piece("Track A");
        race.StateSetRPC(ArenaRace.States.RaceActive);
        var (_, body, wheel) = Kart();

        // Calls the box's trigger handler directly with the wheel collider as the touching
        // collider.
        Boxes()[0].SendMessage("OnTriggerStay", wheel);
        Host.Frames(1);
        Assert.Equal(2, Boxes().Length);
        var refused = Boxes()[0];
        // A second box touched while an item is still held is refused and stays in place.
        refused.SendMessage("OnTriggerStay", wheel);

        Host.Tap(KeyCode.E);
        Host.Frames(23);
        // Velocity z grows by 18 per second, or 2.25 per 0.125 s frame, so it is 51.75 here and
        // the boost has not ended.
        Assert.Equal(23 * 18f * Host.Dt, body.velocity.z, 3);
        Assert.DoesNotContain("BOOST ENDED", Host.TakeLog());

        Host.Frames(5);
        // It stops at 24 boosted frames, 24 × 2.25 = 54, which is three seconds. The end is logged
        // once.
        Assert.Equal(24 * 18f * Host.Dt, body.velocity.z, 3);
        Assert.Equal(1, Host.Count(Host.TakeLog(), "[Info   :FirstREPOPlugin] [RaceItem] BOOST ENDED!"));
        // Once the boost is over, the box that was refused earlier can be taken.
        refused.SendMessage("OnTriggerStay", wheel);
        Host.Frames(1);
        Assert.Single(Boxes());
        race.StateSetRPC(ArenaRace.States.Countdown);
    }

    [Fact]
    public void BoxesAndItemsAreRefused()
    {
        // A client in a room that is not the master spawns no boxes.
        var race = NewRace(inRoom: true, master: false);
        Piece("Track A");
        race.StateSetRPC(ArenaRace.States.RaceActive);
        Host.Frames(4);
        Assert.Empty(Boxes());

        race = NewRace();
        var hidden = Piece("Track A");
        // A piece with a disabled renderer gets no boxes until the renderer is enabled again and
        // the next scan runs.
        hidden.enabled = false;
        race.StateSetRPC(ArenaRace.States.RaceActive);
        Assert.Empty(Boxes());
        hidden.enabled = true;
        Host.Frames(4);
        Assert.Equal(3, Boxes().Length);

        // A kinematic body leaves the boost nothing it can move.
        var (_, body, wheel) = Kart(kinematic: true);
        Boxes()[0].SendMessage("OnTriggerStay", wheel);
        Boxes()[1].SendMessage("OnTriggerStay", wheel);
        Host.Tap(KeyCode.E);
        Boxes()[1].SendMessage("OnTriggerStay", wheel);
        Host.Frames(1);
        // Only the first contact takes a box. The count stays at 2 after the use that found no
        // movable body.
        Assert.Equal(2, Boxes().Length);
        Assert.Contains("[Warning:FirstREPOPlugin] [RaceItem] No movable Rigidbody found.", Host.TakeLog());
        race.StateSetRPC(ArenaRace.States.Countdown);
    }
}
