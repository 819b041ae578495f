/*
 * Drives the mod through a shared scene and checks what each ragdoll job leaves behind: body
 * velocities and layers, collision ignores, camera and movement state, boards and vehicles, and
 * log lines. The mod's statics and the scene outlive a test. So the constructor loads once per
 * process, gives each test a fresh console writer, and rebuilds the scene through NewScene. Tests
 * that loop over cases call NewScene again for each case. Actions such as walk, key, wait, mouse
 * and drive go to Scene.Do in order, and the plug-in cases run example.dll in a child process and
 * read its output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvteLor;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The mod keeps its state in statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each job run on the example's scene, through MelonLoader's loading and frame loop.</summary>
public class JobTests
{
    /// <summary>
    /// Static so that Scene.Load runs once per process: xUnit makes a new JobTests for every test,
    /// and only the first one passes the check.
    /// </summary>
    static bool s_loaded;
    readonly StringWriter _log = new();

    public JobTests()
    {
        if (!s_loaded) Scene.Load(false);
        s_loaded = true;
        // Each test gets its own writer, so the log assertions see only that test's output;
        // running tests one at a time keeps them from sharing Console.Out.
        Console.SetOut(_log);
        NewScene();
    }

    static void NewScene()
    {
        // The mod's statics survive from the last test, so they are reset here, and the launch
        // multiplier goes back to 1 after tests that raise it.
        PlayerRagdoll.Reset();
        MotoBail.Reset();
        RagdollMod.Cfg.LaunchMultiplier.Value = 1f;
        Scene.Build();
    }

    /// <summary>
    /// Actions run in the order given, each string passed to Scene.Do as written.
    /// </summary>
    static void Run(params string[] actions) { foreach (var a in actions) Scene.Do(a); }
    /// <summary>
    /// The first bone, read as the hips: tests check its height, velocity and spin.
    /// </summary>
    static Rigidbody Hips => Scene.Bones[0];
    static Collider Col(Rigidbody rb) => rb.GetComponent<Collider>();
    /// <summary>
    /// Passes when the two points lie within 1 cm of each other.
    /// </summary>
    static void Near(Vector3 want, Vector3 have) => Assert.True(Vector3.Distance(want, have) < 0.01f, $"want {want}, have {have}");

    [Fact]
    public void KeyGoesLimp_LaunchedSolidApartFromThePlayerAndWatched()
    {
        RagdollMod.Cfg.LaunchMultiplier.Value = 2f;
        Run("walk 18 90", "key G");
        Assert.True(PlayerRagdoll.Active);
        foreach (var rb in Scene.Bones)
        {
            Near(new Vector3(10f, 0f, 0f), rb.velocity);   // 5 m/s walking, times 2
            var c = Col(rb);
            Assert.True(c.enabled && !c.isTrigger);
            Assert.False(Physics.GetIgnoreLayerCollision(c.gameObject.layer, Scene.TerrainLayer));
            Assert.True(Physics.GetIgnoreCollision(Scene.Movement.Controller, c));
        }
        // The launch also sets the hips spinning, with an angular velocity above 1.
        Assert.True(Hips.angularVelocity.magnitude > 1f);
        Assert.True(Scene.Player.ThirdPersonMeshesVisibleToLocalPlayer);
        Assert.False(Scene.Camera.CanLook);
        Assert.False(Scene.Camera.OverlayCamera.enabled);
        Run("wait 1");
        Assert.InRange(Hips.position.y, 0.1f, 0.2f);   // landed on the ground
        // In that second it also travelled along +x past x = 3.
        Assert.True(Hips.position.x > 3f);
    }

    [Fact]
    public void KeyAgainGetsUpWhereTheBodyLiesFacingTheCamera_AndGivesEverythingBack()
    {
        Run("walk 18 90", "key G", "key G");
        Assert.True(PlayerRagdoll.Active);   // under 0.25 s: the press that started it does not end it
        Run("wait 1", "mouse 200 0");
        var body = Hips.position;
        float yaw = Scene.Camera.transform.rotation.eulerAngles.y;
        Run("key G");
        Assert.False(PlayerRagdoll.Active);
        // Getting up puts the player at the x and z where the body came to rest, 5 cm up.
        Near(new Vector3(body.x, 0.05f, body.z), Scene.Player.transform.position);
        Assert.Equal(120f, yaw, 1);   // 90 + 200 px x 0.15
        // The player's yaw is matched to the camera's, which the 200 px mouse move had turned.
        Assert.Equal(yaw, Scene.Player.transform.rotation.eulerAngles.y, 1);
        Assert.Equal(Scene.RagdollLayer, Hips.gameObject.layer);
        Assert.True(Col(Scene.Bones[1]).isTrigger);
        Assert.False(Col(Scene.Bones[2]).enabled);
        Assert.All(Scene.Bones, rb => Assert.True(rb.isKinematic && rb.interpolation == RigidbodyInterpolation.None
            && rb.collisionDetectionMode == CollisionDetectionMode.Discrete && !Physics.GetIgnoreCollision(Scene.Movement.Controller, Col(rb))));
        Assert.True(Scene.Camera.OverlayCamera.enabled && Scene.Camera.CanLook);
        Assert.True(Scene.Movement.enabled && Scene.Movement.Controller.enabled && Scene.Movement.CanMove && Scene.Movement.CanJump);
        Assert.False(Scene.Player.ThirdPersonMeshesVisibleToLocalPlayer);
    }

    [Fact]
    public void CameraOrbitsWithTheMouseAtItsDistance_PulledInAtTheWall()
    {
        float Distance() => Vector3.Distance(Scene.Camera.transform.position, Hips.position + Vector3.up * 0.3f);
        Run("key G", "wait 0.5", "key V");   // third person, looking +x: the wall is 3 m behind
        Assert.InRange(Distance(), 0.4f, 2.7f);
        // At 0.15 degrees per px, 600 px is 90 degrees, taking the yaw from 90 to 180.
        Run("mouse 600 0", "wait 0.5");      // 90 degrees round, clear of it
        Assert.Equal(180f, Scene.Camera.transform.rotation.eulerAngles.y, 1);
        // Clear of the wall, the camera sits at its full 4 m from a point 0.3 m above the hips,
        // checked to two decimals.
        Assert.Equal(4f, Distance(), 2);
    }

    [Fact]
    public void ViewKeySwitchesFirstAndThirdPerson_LimpStartsInTheViewYouHad()
    {
        Run("key G");
        Assert.True(Scene.FirstPerson);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, Scene.HeadMesh.shadowCastingMode);
        Assert.Equal(ShadowCastingMode.On, Scene.Bones[1].GetComponent<Renderer>().shadowCastingMode);
        // First person uses a near plane of 0.05; third person goes back to the stub's 0.3.
        Assert.Equal(0.05f, Scene.Camera.Camera.nearClipPlane);
        Run("key V");
        Assert.False(Scene.FirstPerson);
        Assert.Equal(ShadowCastingMode.On, Scene.HeadMesh.shadowCastingMode);
        Assert.Equal(0.3f, Scene.Camera.Camera.nearClipPlane);

        // The 0.3 s wait passes the 0.25 s window noted above, so this press gets up.
        Run("wait 0.3", "key G");
        // With the camera moved 3 m back and 2.5 m up, the next limp is expected to keep third
        // person.
        Scene.Camera.transform.localPosition = new Vector3(0f, 2.5f, -3f);   // looking from behind
        Run("key G");
        Assert.True(PlayerRagdoll.Active);
        Assert.False(Scene.FirstPerson);
        Assert.Equal(ShadowCastingMode.On, Scene.HeadMesh.shadowCastingMode);
    }

    [Fact]
    public void LimpOnAMovingBoard_DismountsFirstAndKeepsTheBoardsSpeed()
    {
        Run("skate 20", "wait 0.3", "key G");
        Assert.Null(Scene.Player.ActiveSkateboard);
        Assert.True(PlayerRagdoll.Active);
        // 20 km/h is 20 / 3.6, about 5.56 m/s, all of it along +x.
        Near(new Vector3(20f / 3.6f, 0f, 0f), Hips.velocity);
    }

    [Fact]
    public void ClickWhileLimp_GetsUpThenMountsTheBoardOnALaterFrame()
    {
        Run("key G", "wait 0.3", "click");
        Assert.False(PlayerRagdoll.Active);
        Assert.False(Scene.Board.Equippable.IsRiding);
        // One more frame with no time passing is enough for the mount to finish.
        Run("wait 0");
        Assert.True(Scene.Board.Equippable.IsRiding);
    }

    [Fact]
    public void MountingWhileLimp_GetsUpFirst()
    {
        Run("key G", "wait 0.3", "skate 10");
        Assert.False(PlayerRagdoll.Active);
        Assert.True(Scene.Board.Equippable.IsRiding && Scene.Movement.enabled);
    }

    [Fact]
    public void BodyReachingThePool_GetsUpAndIsWarpedOut()
    {
        Run("walk 18 90", "wait 1.1", "key G", "wait 1");
        Assert.Contains("Ragdoll hit water", _log.ToString());
        Assert.False(PlayerRagdoll.Active);
        Near(new Vector3(4f, 0f, 3f), Scene.Player.transform.position);
    }

    [Fact]
    public void FallingFortyMetres_GetsUpWhereItStarted()
    {
        Run("walk 18 180", "wait 1.1", "key G");
        var start = Scene.Player.transform.position;
        Run("wait 4");
        Assert.Contains("fell out of the world", _log.ToString());
        Assert.False(PlayerRagdoll.Active);
        // After the 4 s fall the player is put back where it went limp, 5 cm up.
        Near(start + Vector3.up * 0.05f, Scene.Player.transform.position);
    }

    [Fact]
    public void DeathOrArrest_LetsGoAndLeavesTheAvatarRagdolled()
    {
        // Each case gets a fresh scene, because the one before leaves the avatar ragdolled.
        foreach (var end in new[] { "die", "arrest" })
        {
            NewScene();
            Run("key G", end);
            Assert.False(PlayerRagdoll.Active);
            Assert.True(Scene.Player.Avatar.Ragdolled && !Hips.isKinematic);
            Assert.True(Scene.Movement.enabled && Scene.Camera.CanLook);
        }
    }

    [Fact]
    public void RootStoppedByTheWall_IsLaunchedAgain()
    {
        Scene.Player.transform.position = new Vector3(-2.35f, 0f, 0f);   // hips 6 cm from the wall once limp
        Run("walk 18 270", "key G", "wait 0.05");
        Assert.Contains("root has 0 km/h", _log.ToString());
        // The body is launched again at the 5 m/s walking speed, along -x, which is the way it was
        // walking.
        Assert.Equal(-5f, Hips.velocity.x, 2);
        // The hips box's -x face, 0.175 m from its centre, stays right of x = -2.751, which allows
        // a millimetre of slack.
        Assert.True(Hips.position.x - 0.175f > -2.751f);   // and it did not go through
    }

    [Fact]
    public void KeyDoesNothing_AsleepInAVehicleOrDead()
    {
        foreach (var state in new[] { "sleep", "drive van 0", "die" })
        {
            NewScene();
            Run(state, "key G", "wait 0.1");
            Assert.False(PlayerRagdoll.Active);
            Assert.False(Scene.Player.Avatar.Ragdolled);
        }
    }

    [Fact]
    public void BikeCrash_ThrowsTheRiderOnTheWayTheBikeWent_TippedOverToo()
    {
        Run("drive bike 50", "wait 1", "crash");
        Assert.False(PlayerRagdoll.Active);   // the exit gets two frames first
        Run("wait 0");
        Assert.True(PlayerRagdoll.Active);
        // 50 km/h is 50 / 3.6, about 13.89 m/s, checked to two decimals; the throw adds 1.5 to 4
        // m/s upward.
        Assert.Equal(50f / 3.6f, Hips.velocity.x, 2);
        Assert.InRange(Hips.velocity.y, 1.5f, 4f);

        NewScene();
        Run("drive bike 0", "wait 0.5");
        // A stopped bike tipped 70 degrees about z, so even a plain exit from it is expected to
        // ragdoll.
        Scene.Bike.transform.rotation = Quaternion.Euler(0f, 90f, 70f);
        Run("exit", "wait 0.1");
        Assert.True(PlayerRagdoll.Active);
    }

    [Fact]
    public void NormalExits_AndAnyExitFromACar_DoNotRagdoll()
    {
        // Each ride is one string of actions joined by '|', split apart before running.
        foreach (var ride in new[] { "drive bike 0|wait 0.5|exit", "drive bike 40|wait 1|exit", "drive van 50|wait 1|crash" })
        {
            NewScene();
            Run(ride.Split('|'));
            Run("wait 0.1");
            Assert.Null(Scene.Player.CurrentVehicle);
            Assert.False(PlayerRagdoll.Active, ride);
        }
    }

    [Fact]
    public void CrashExitLeavingThePlayerSeated_LogsItAndDoesNotRagdoll()
    {
        Run("drive bike 50", "wait 1", "block", "crash", "wait 0.1");
        Assert.Contains("Still on the bike after the crash", _log.ToString());
        Assert.NotNull(Scene.Player.CurrentVehicle);
        Assert.False(PlayerRagdoll.Active);
    }

    /// <summary>The example in its own process, as the README starts it: the plug-in is found once per run.</summary>
    static string Example(string args, params string[] actions)
    {
        var start = new ProcessStartInfo("dotnet", "example.dll " + args)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var run = Process.Start(start);
        // Actions go in one per line. Closing stdin tells the example there are no more, and
        // ReadToEnd returns once the process closes its output.
        run.StandardInput.Write(string.Join("\n", actions));
        run.StandardInput.Close();
        return run.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void PluginWipeoutRagdollsAtLowSpeed_WithoutThePluginSpeedAloneStillDoes()
    {
        var pack = Example("pack", "drive bike 8", "wait 0.5", "wipeout", "wait 0.1");
        Assert.Single(Regex.Matches(pack, "Motorcycle_Pack found"));
        // The run's last output line must report limp=True.
        Assert.StartsWith("limp=True", pack.TrimEnd().Split('\n').Last());

        var bare = Example("", "drive bike 50", "wait 1", "crash", "wait 0.1");
        Assert.Single(Regex.Matches(bare, "detected from speed only"));
        Assert.StartsWith("limp=True", bare.TrimEnd().Split('\n').Last());
    }
}
