/*
 * Reads the log from Host's one-time load: two DLLs give three plug-ins, each logs its load line,
 * the truck search starts, and nothing reports "not found".
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadingBothDllsStartsTheThreePlugins()
    {
        Assert.Equal(3, Host.Plugins.Count);
        Assert.Contains("[Info   :No Gun Recoil] No Gun Recoil 1.0.0 loaded!", Host.LoadLog);
        Assert.Contains("[Info   :FirstREPOPlugin] YourName.FirstREPOPlugin v1.0 has loaded!", Host.LoadLog);
        Assert.Contains("[Info   :Virtual Inventory Slots] Virtual Inventory Slots 1.0.1 loaded.", Host.LoadLog);
        Assert.Contains("[TruckBatteryFinder] Automatic search started.", Host.LoadLog);
        Assert.DoesNotContain("not found!", Host.LoadLog);
    }
}
