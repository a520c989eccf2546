/*
 * Drives the game end to end through the scene Start.Build makes and the commands Start.Command
 * reads, with one xUnit fact per behaviour. Each fact gets a new instance, whose constructor seeds
 * Random with 3, resets the static device and frame-rate settings, reloads scene 0 and waits one
 * second, so every fact starts from the same fresh run. The engine's state is static, so the
 * assembly attribute turns off parallel tests. Helpers reach the game through
 * UsefulRefereces.instance, and Enter places the player on a collider so the next physics steps
 * report the contact.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A test for each job of the game, from the scene that the start builds, driven by its commands.
public class JobTests
{
    /// <summary>
    /// Properties, not fields, so they read the current instance; after a restart they give the new
    /// objects.
    /// </summary>
    static GameManager game => UsefulRefereces.instance.gamemanager;
    static GameObject player => UsefulRefereces.instance.player;
    static Rigidbody body => player.GetComponent<Rigidbody>();

    public JobTests()
    {
        UnityEngine.Random.InitState(3);
        (SystemInfo.supportsAccelerometer, Input.gyro.attitude, Application.targetFrameRate) = (false, Quaternion.identity, 30);
        Host.scenes[0] = Start.Build;
        SceneManager.LoadScene(0);
        Do("wait 1");
    }

    static void Do(params string[] commands) => Array.ForEach(commands, Start.Command);
    static T[] All<T>() => UnityEngine.Object.FindObjectsOfType<T>();
    static BoxCollider NextTrigger(int floor) => game.floors[floor].GetComponent<Stage>().nextTrigger.GetComponent<BoxCollider>();
    static BoxCollider Tagged(string tag) => All<BoxCollider>().Single(b => b.CompareTag(tag));
    /// <summary>
    /// GetComponentsInChildren skips inactive objects, so the name is found only while the button
    /// is shown.
    /// </summary>
    static bool CalibrateButtonShown => UsefulRefereces.instance.canvas.transform.GetComponentsInChildren<Transform>().Any(t => t.gameObject.name == "CalibrateButton");

    // Places the player at a collider, as if it had slid there.
    static void Enter(BoxCollider target)
    {
        // The collider's world centre is its position plus its rotated center; scale is left out
        // here, as the physics step also leaves it out. At the centre the sphere is at distance 0,
        // which counts as contact, and a contact at distance 0 is never pushed out.
        player.transform.position = target.transform.position + target.transform.rotation * target.center;
        Host.Run(0.1f);
    }

    /// <summary>
    /// Crossing the first two floors' next triggers brings up the third floor, which the tunnel
    /// facts expect to hold the tunnel.
    /// </summary>
    static void ReachTunnel()
    {
        Enter(NextTrigger(0));
        Enter(NextTrigger(1));
    }

    [Fact]
    public void StartsTheRunWithTheFirstFloorAndTheHud()
    {
        Do("wait 1");
        var floor = game.floors.Single().transform;
        // Assert.Equal on Vector3 goes through its Equals, which accepts a distance under 1e-5.
        // The first floor lies one floor step, 250 down and 433 ahead, from StartGround at (0,
        // 75.05, -130), which gives (0, -174.95, 303).
        Assert.Equal((new Vector3(0, -174.95f, 303), new Vector3(30, 0, 0)), (floor.position, floor.rotation.eulerAngles));
        Assert.Equal((60, "20", "60"), (Application.targetFrameRate, game.scoreText.text, game.fpsText.text));
    }

    [Fact]
    public void SteersDownTheSlopeWithTheCameraFollowing()
    {
        Do("move -1 0", "wait 1");
        Assert.Equal(("Main", true, 10f), (player.GetComponent<PlayerInput>().currentActionMap, body.useGravity, body.velocity.z));
        Assert.True(player.transform.position.x < -5 && player.transform.position.y < -10);
        Assert.Equal(player.transform.position + new Vector3(0, 4, -8), All<CameraHolder>().Single().transform.position);
    }

    [Fact]
    public void NextFloorAndSpeedUp()
    {
        Enter(NextTrigger(0));
        // Each new floor lies the same step, 250 down and 433 ahead, from the one before.
        Assert.Equal(game.floors[0].transform.position + new Vector3(0, -250, 433), game.floors[1].transform.position);
        Assert.Equal(new Vector3(30, 0, 0), game.floors[1].transform.rotation.eulerAngles);
        Assert.Equal((3, " + 25", "SpeedIncrease"), (game.floorNum, game.speedIncrease.text, game.textAnim.state));
        // The speed rise is delayed: still 100 after two seconds, 125 by four.
        Do("wait 2");
        Assert.Equal(100, game.playerMovement.speed);
        Do("wait 2");
        Assert.Equal((125f, "Speed = 125"), (game.playerMovement.speed, game.speedLabel.text));
    }

    [Fact]
    public void TunnelOnTheThirdFloorWithoutSpeedUp()
    {
        ReachTunnel();
        var tunnel = All<GiantTree>().Single().transform;
        Assert.Equal(game.floors[1].transform.position + new Vector3(0, -125, 230), tunnel.position);
        Assert.Equal(new Vector3(0, 90, 0), tunnel.rotation.eulerAngles);
        // Branches are ordered from top to bottom; there must be five, 25 apart in height, and
        // each must have a different collider centre from the next.
        var branches = All<Branch>().Select(b => b.transform).OrderByDescending(b => b.position.y).ToArray();
        Assert.Equal(5, branches.Length);
        for (int i = 1; i < 5; i++)
        {
            // The third argument is the decimal precision, so the gap is compared with 25 after
            // both are rounded to three places.
            Assert.Equal(25, branches[i - 1].position.y - branches[i].position.y, 3);
            Assert.NotEqual(branches[i - 1].GetComponent<BoxCollider>().center, branches[i].GetComponent<BoxCollider>().center);
        }
        Assert.Equal(new Vector3(0, 6.3f, 0), game.floors[2].GetComponent<Stage>().nextTrigger.transform.localPosition);
        Do("wait 4");
        Assert.Equal(125, game.playerMovement.speed);
    }

    [Fact]
    public void TunnelDescentByStickOnTheTunnelMapOnly()
    {
        ReachTunnel();
        Enter(Tagged("TunnelTrigger"));
        var input = player.GetComponent<PlayerInput>();
        var cameraAnim = player.transform.GetComponentsInChildren<Animator>().Single();
        Assert.Equal(("Tunnel", false, "CameraShiftUp"), (input.currentActionMap, body.useGravity, cameraAnim.state));
        Do("move 1 -1", "wait 1");
        Assert.Equal(-10, body.velocity.y, 3);
        Assert.True(body.velocity.x > 5 && body.velocity.z < -5);
        Enter(Tagged("TunnelEndTrigger"));
        Assert.Equal(("Main", true, "CameraShiftDown"), (input.currentActionMap, body.useGravity, cameraAnim.state));
        Do("wait 2");
        Assert.True(body.velocity.x < 1);
    }

    [Fact]
    public void TunnelDescentByTiltCalibratedAgainstTheGyro()
    {
        // With the gyro turned 90 degrees about y, this tilt should barely move the body along z.
        // After the gyro is levelled and calibrate runs, a new tilt drives the body forward and
        // sideways.
        Do("tilt 0 0.5 0", "attitude 0 90 0");
        ReachTunnel();
        Enter(Tagged("TunnelTrigger"));
        Assert.True(Input.gyro.enabled && CalibrateButtonShown);
        Do("wait 1");
        Assert.True(Math.Abs(body.velocity.z) < 1);
        Do("attitude 0 0 0", "calibrate", "tilt 0.5 0.5 0", "wait 1");
        Assert.True(body.velocity.z > 5 && body.velocity.x > 5);
        Enter(Tagged("TunnelEndTrigger"));
        Assert.False(CalibrateButtonShown);
    }

    [Fact]
    public void ObstaclesInLanesTiltedWithTheFloor()
    {
        var floor = game.floors[0].transform;
        var obstacles = game.floors[0].GetComponent<Stage>().activeObstacles.Select(o => o.GetComponent<Obstacle>()).ToList();
        Assert.Equal(6, obstacles.Count);
        for (int i = 0; i < 6; i++)
        {
            var (low, high, placed) = (obstacles[i].lowerBound, obstacles[i].upperBound, obstacles[i].transform);
            // Lanes span -6.5 to 6.5, and obstacles start every 85 units from 250 behind the
            // floor's origin, so the obstacle with i = 2 starts at floor z - 80. None is parented
            // to the floor.
            Assert.Equal((-6.5f, 6.5f, floor.position.z - 250 + 85 * i, null), (low.x, high.x, low.z, placed.parent));
            // Precision 0 compares whole degrees.
            Assert.Equal(30, placed.rotation.eulerAngles.x, 0);
            if (placed.GetComponent<Tree>() != null)
                Assert.InRange(placed.position.x, -6.5f, 6.5f);
            else // a sheep in the left lane turns one way, in the right lane the other
                Assert.Equal(Math.Sign(placed.position.x), Math.Sign(Math.Round(placed.forward.x, 3)));
        }
        var sheep = obstacles.First(o => o.GetComponent<Sheep>() != null).transform;
        var start = sheep.position;
        // The sheep carries one trigger, the 20-long box. Entering it must start the sheep
        // running, and half a second later the sheep should be 18 units away, compared as a whole
        // number.
        Enter(sheep.GetComponentsInChildren<BoxCollider>().Single(b => b.isTrigger));
        Host.Run(0.5f);
        Assert.Equal("SheepRunning", sheep.GetComponent<Animator>().state);
        Assert.Equal(18, (sheep.position - start).magnitude, 0);
    }

    [Fact]
    public void SheepFromBehindWarnsThenRunsShakingTheCamera()
    {
        Enter(All<AdditiionalSheepSpawner>().Single().GetComponent<BoxCollider>());
        var sheep = All<BehindSheep>().Single().transform;
        Assert.Contains(sheep.position.x, new[] { -6.5f, 0, 6.5f });
        Assert.True(sheep.position.z < player.transform.position.z - 15);
        Assert.Single(All<WanringSign>());
        player.transform.position = new Vector3(sheep.position.x, player.transform.position.y, player.transform.position.z);
        Do("wait 3");
        Assert.Empty(All<WanringSign>());
        Assert.NotEqual(Vector3.zero, All<CamShake>().Single().transform.localPosition);
        Assert.Equal(("End", false), (game.endScreen.state, sheep.GetComponent<Rigidbody>().isKinematic));
    }

    [Fact]
    public void TouchingATreeSheepOrBranchEndsTheRun()
    {
        // Each case is a lambda, so ReachTunnel runs only for the branch, after the tree and sheep
        // cases. Clearing the end screen state first means every crash must set End again.
        foreach (var crash in new Func<Component>[] { () => All<Tree>()[0], () => All<Sheep>()[0], () => { ReachTunnel(); return All<Branch>()[0]; } })
        {
            game.endScreen.state = null;
            Enter(crash().GetComponent<BoxCollider>());
            Assert.Equal("End", game.endScreen.state);
        }
    }

    [Fact]
    public void RestartStartsAFreshRun()
    {
        Enter(NextTrigger(0));
        var old = player;
        Do("wait 2", "restart", "wait 1");
        Assert.NotSame(old, player);
        Assert.Equal(("10", 1), (game.scoreText.text, game.floors.Count));
    }

    [Fact]
    public void SceneryIsScattered()
    {
        foreach (var side in All<GrassSide>().Select(s => (s, trees: s.transform.GetComponentsInChildren<Tree>())))
        {
            Assert.Equal((2, 0), (side.trees.Length, side.s.grassDensity));
            // Trees with zero bounds stay where the side put them.
            Assert.All(side.trees, t => Assert.InRange(t.transform.position.x - side.s.transform.position.x, -10, 8));
        }
        var blades = All<Grass>().Select(g => g.GetComponent<Renderer>().material).ToList();
        // Every seed must be in range and every scroll seed must differ, which needs each renderer
        // to own its material copy.
        Assert.All(blades, m => Assert.True(m.GetFloat("_ColourSeed") is >= 0 and <= 1 && m.GetFloat("_ScrollSeed") is >= -150 and <= 150));
        Assert.Equal(blades.Count, blades.Select(m => m.GetFloat("_ScrollSeed")).Distinct().Count());
        var tree = All<TreeInitialise>()[0];
        Assert.Equal((tree.branchShader, tree.leafShader, true), (tree.branch.shader, tree.leaf.shader, tree.leaf.GetFloat("Seed") is >= 0 and <= 1));
        // Two vertices, one from each part, and the tree's own MeshFilter is the only one left
        // active under it.
        Assert.Equal(2, tree.GetComponent<MeshFilter>().mesh.vertices.Length);
        Assert.Single(tree.transform.GetComponentsInChildren<MeshFilter>());
        var leaves = tree.transform.GetComponentsInChildren<Transform>().Where(t => t.gameObject.name == "Leaf(Clone)");
        Assert.Equal(tree.transform.GetComponentsInChildren<LeafClump>().Single().density, leaves.Count());
    }

    [Fact]
    public void OnlyTheThreeNewestFloorsStayAndTheOldestGoesWithItsObstacles()
    {
        // Output is captured so the text the game prints can be searched for Dead, and it is
        // restored before the asserts.
        var (console, log) = (Console.Out, new System.IO.StringWriter());
        Console.SetOut(log);
        var oldest = game.floors[0].GetComponent<Stage>();
        var obstacles = oldest.activeObstacles.Select(o => o.transform).ToList();
        ReachTunnel();
        // This fourth floor takes the count past three, so the oldest floor and its obstacles must
        // be gone.
        Enter(NextTrigger(2));
        Console.SetOut(console);
        Assert.Equal(3, game.floors.Count);
        Assert.DoesNotContain(oldest, All<Stage>());
        // FindObjectsOfType lists only live objects, so an empty intersection means no old
        // obstacle remains.
        Assert.Empty(All<Transform>().Intersect(obstacles));
        Assert.Contains("Dead", log.ToString());
    }
}
