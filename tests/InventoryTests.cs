/*
 * Drives the virtual inventory slots through number keys. HeldItem builds a scene with an
 * inventory, a local player and a held flashlight that has its own view. Tap holds a key for one
 * frame, and Drawn reads the GUI texts in the order they were drawn. NewScene's defaults (enabled,
 * three additional slots) put the slots under keys 4, 5 and 6. The tests cover storing and taking
 * back an item, the multiplayer host path, and each refusal message.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class InventoryTests
{
    /// <summary>
    /// With the defaults the scene is single player; inRoom and master select the host of a
    /// multiplayer game.
    /// </summary>
    private static (PhysGrabber grabber, ItemEquippable item) HeldItem(bool inRoom = false, bool master = false)
    {
        Host.NewScene(inRoom, master);
        Host.Add<Inventory>("Inventory");
        var grabber = Host.Player();
        return (grabber, Flashlight(grabber));
    }

    private static ItemEquippable Flashlight(PhysGrabber grabber)
    {
        var go = Host.Hold(grabber, "Flashlight");
        // View 9 keeps the item's view apart from the player's view 7.
        go.AddComponent<PhotonView>().ViewID = 9;
        return go.AddComponent<ItemEquippable>();
    }

    private static string[] Drawn() => GUI.Drawn.Select(d => d.text).ToArray();

    [Fact]
    public void Key4StoresTheHeldItemAndTakesItBack()
    {
        var (grabber, item) = HeldItem();
        Host.Tap(KeyCode.Alpha4);
        Assert.True(item.IsEquipped());
        Assert.False(grabber.grabbed);
        // Key 4 maps to virtual slot 1. The panel lists the rows for keys 4 to 6 and then the
        // status line.
        Assert.Equal(new[] { "Virtual Inventory", "Enabled", "4 : Flashlight", "5 : (Empty)", "6 : (Empty)", "Stored in virtual slot 1" }, Drawn());

        Host.Tap(KeyCode.Alpha4);
        Assert.False(item.IsEquipped());
        // The slice skips the title and the enabled line. The filter keeps row 4 and the status
        // line.
        Assert.Equal(new[] { "4 : (Empty)", "Retrieving virtual slot 1" }, Drawn()[2..].Where(t => t.StartsWith("4") || t.StartsWith("R")));
        Host.Frames(24);
        // 24 frames at 0.125 s make 3 s. The status line is gone by then, which leaves the title,
        // the state line and three slot rows.
        Assert.Equal(5, Drawn().Length);
    }

    [Fact]
    public void HostOfAMultiplayerGameSendsTheEquipToAllClients()
    {
        var (_, item) = HeldItem(inRoom: true, master: true);
        Host.Tap(KeyCode.Alpha4);
        Assert.True(item.IsEquipped());
        Assert.Contains("[VirtualInventorySlots] Multiplayer virtual equip synchronized.", Host.TakeLog());

        Host.Tap(KeyCode.Alpha4);
        Assert.False(item.IsEquipped());
    }

    [Fact]
    public void SlotKeysRefuseAndRecover()
    {
        var (grabber, item) = HeldItem();
        // Clearing grabbed leaves the player holding nothing.
        grabber.grabbed = false;
        Host.Tap(KeyCode.Alpha4);
        Assert.Contains("Hold an item first.", Drawn());

        // The rock has no ItemEquippable, so storing it is refused.
        Host.Hold(grabber, "Rock");
        Host.Tap(KeyCode.Alpha4);
        Assert.Contains("This item cannot be stored.", Drawn());

        Flashlight(grabber);
        // Storing into slot 2 before disabling lets the test check a retrieve while the feature is
        // off.
        Host.Tap(KeyCode.Alpha5);
        var enabled = Host.Setting("com.custom.virtualinventoryslots", "General", "Enabled", true);
        enabled.Value = false;
        var other = Flashlight(grabber);
        // While disabled, a store is refused and the item stays unequipped.
        Host.Tap(KeyCode.Alpha4);
        Assert.False(other.IsEquipped());
        Assert.Contains("Disabled (retrieve still available)", Drawn());
        Host.Tap(KeyCode.Alpha5);
        Assert.Contains("Retrieving virtual slot 2", Drawn());
        enabled.Value = true;

        var stale = Flashlight(grabber);
        Host.Tap(KeyCode.Alpha4);
        // The item is unequipped outside the inventory, so the slot counts as empty when it is
        // retrieved.
        stale.RequestUnequip();
        Host.Tap(KeyCode.Alpha4);
        Assert.Contains("Virtual slot is empty.", Drawn());

        var slots = Host.Setting("com.custom.virtualinventoryslots", "General", "AdditionalSlots", 3);
        slots.Value = 5;
        Flashlight(grabber);
        // Raising the slot count to 5 makes key 8 a valid slot.
        Host.Tap(KeyCode.Alpha8);
        slots.Value = 3;
        Host.Frames(1);
        // After the count drops back to 3, rows 4 to 8 are still drawn, up to the occupied slot
        // under key 8.
        Assert.Equal(new[] { "4 : (Empty)", "5 : (Empty)", "6 : (Empty)", "7 : (Empty)", "8 : Flashlight" }, Drawn().Where(t => t.Contains(" : ")));
    }
}
