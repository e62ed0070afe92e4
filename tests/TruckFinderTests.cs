using System.Linq;
using UnityEngine;
using Xunit;

public class TruckFinderTests
{
    /// <summary>As at a game start: no finder left from before, then the scene-load hook.</summary>
    private static void StartFinder()
    {
        Host.NewScene();
        foreach (var old in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "TruckBatteryFinder_Auto"))
            Object.Destroy(old);
        Host.Frames(1);
        EngineLoop.AfterSceneLoad(Host.Plugins.Select(p => p.GetType().Assembly).Distinct().ToArray());
    }

    [Fact]
    public void LogsTheTruckOnceOrGivesUpAfterFifteenPolls()
    {
        StartFinder();
        var truck = Host.Add<Rigidbody>("CargoTRUCK", Host.Add<Transform>("Body", new GameObject("Level").transform).transform);
        Host.Frames(16 * 3);
        string log = Host.TakeLog();
        Assert.Equal(1, Host.Count(log, "[TruckBatteryFinder] Object=CargoTRUCK | Path=Level/Body/CargoTRUCK | Components=Transform, Rigidbody"));
        Assert.Equal(1, Host.Count(log, "[TruckBatteryFinder] Search completed."));

        StartFinder();
        Host.Frames(16 * 15 + 1);
        Assert.DoesNotContain("[TruckBatteryFinder] Object=", Host.TakeLog());
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<MonoBehaviour>(), b => b.GetType().Name == "TruckBatteryFinder");
        Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "TruckBatteryFinder_Auto");
    }
}
