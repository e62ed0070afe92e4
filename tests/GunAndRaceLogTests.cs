/*
 * Plays a gun and a race through the engine loop that Host drives. It checks that the gun's recoil
 * fields go back to zero on every frame, and that each race event writes its log line exactly
 * once.
 */
using Photon.Pun;
using Xunit;

public class GunAndRaceLogTests
{
    [Fact]
    public void GunHasNoRecoilAfterAwakeStartAndEveryUpdate()
    {
        Host.NewScene();
        var gun = Host.Add<ItemGun>("Gun");
        // Both values are already zero before any frame has run.
        Assert.Equal((0f, 0f), (gun.gunRecoilForce, gun.cameraShakeMultiplier));
        // Two rounds check that the reset repeats on later frames and does not happen only once.
        for (int frame = 0; frame < 2; frame++)
        {
            // The values are raised by hand each round, so only the frame itself can bring them
            // back to zero.
            gun.gunRecoilForce = 5f;
            gun.cameraShakeMultiplier = 2f;
            Host.Frames(1);
            Assert.Equal((0f, 0f), (gun.gunRecoilForce, gun.cameraShakeMultiplier));
        }
    }

    [Fact]
    public void EachRaceEventLogsItsLineOnce()
    {
        Host.NewScene();
        var race = Host.Add<ArenaRace>("Race");
        // One racer mapped to one kart is what makes "Player count: 1" in the expected start line.
        race.playerVehicleMap[Host.Add<PlayerAvatar>("Racer")] = Host.Add<ItemVehicle>("Kart");
        Host.Add<PlayerController>("Controller");
        // Two frames let the race and the controller run their start code before the state change
        // is sent.
        Host.Frames(2);
        // RpcTarget.All also delivers to the local view, so the race's StateSetRPC receives Winner
        // and logs it.
        race.gameObject.AddComponent<PhotonView>().RPC("StateSetRPC", RpcTarget.All, ArenaRace.States.Winner);

        string log = Host.TakeLog();
        // Count compares whole lines after trimming their ends, so a count of 1 fails on a missing
        // line and on a repeated line alike.
        Assert.Equal(1, Host.Count(log, "[Info   :FirstREPOPlugin] ArenaRace started! Player count: 1"));
        Assert.Equal(1, Host.Count(log, "[Info   :FirstREPOPlugin] AssignVehiclesCoroutine started!"));
        Assert.Equal(1, Host.Count(log, "[Info   :FirstREPOPlugin] [RaceItem] State: Winner"));
        Assert.Equal(1, Host.Count(log, "[Debug  :FirstREPOPlugin] Controller (PlayerController) Start Prefix"));
        Assert.Equal(1, Host.Count(log, "[Debug  :FirstREPOPlugin] Controller (PlayerController) Start Postfix"));
    }
}
