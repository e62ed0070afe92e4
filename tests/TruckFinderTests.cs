/*
 * Tests the truck battery finder. StartFinder removes finder objects left from earlier starts,
 * then calls the plug-in's non-public static Initialize by reflection. The finder should log the
 * truck's path and components once, or give up after fifteen polls. When it gives up, its
 * component is removed but its object stays.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class TruckFinderTests
{
    /// <summary>As at a game start: no finder left from before, then the one that the plug-in's Awake starts.</summary>
    private static void StartFinder()
    {
        Host.NewScene();
        foreach (var old in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "TruckBatteryFinder_Auto"))
            Object.Destroy(old);
        // One frame lets the Destroy calls take effect before the new finder is created.
        Host.Frames(1);
        var plugin = Host.Plugins.Single(p => p.Info.Metadata.GUID == "com.custom.virtualinventoryslots");
        plugin.GetType().Assembly.GetType("FirstREPOPlugin.TruckBatteryFinder").GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
    }

    [Fact]
    public void LogsTheTruckOnceOrGivesUpAfterFifteenPolls()
    {
        StartFinder();
        // Nesting the truck under Level/Body makes the logged path show the full hierarchy.
        var truck = Host.Add<Rigidbody>("CargoTRUCK", Host.Add<Transform>("Body", new GameObject("Level").transform).transform);
        // At 0.125 s per frame, 16 frames make 2 s, one poll. 48 frames give the finder three
        // polls.
        Host.Frames(16 * 3);
        string log = Host.TakeLog();
        Assert.Equal(1, Host.Count(log, "[TruckBatteryFinder] Object=CargoTRUCK | Path=Level/Body/CargoTRUCK | Components=Transform, Rigidbody"));
        Assert.Equal(1, Host.Count(log, "[TruckBatteryFinder] Search completed."));

        StartFinder();
        // 241 frames run one frame past fifteen polls.
        Host.Frames(16 * 15 + 1);
        Assert.DoesNotContain("[TruckBatteryFinder] Object=", Host.TakeLog());
        // Giving up removes the finder behaviour but keeps its named object.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<MonoBehaviour>(), b => b.GetType().Name == "TruckBatteryFinder");
        Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "TruckBatteryFinder_Auto");
    }
}
