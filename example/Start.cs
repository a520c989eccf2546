// The start: in the engine's place, it builds the game's scene in code as build index 0 and plays it from typed commands.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class Start
{
    /// <summary>
    /// Registers Build as the builder for build index 0, loads it, then runs each console line as a
    /// command until input ends. Host.Load runs the builder with waking held back and wakes the
    /// active roots only afterwards, so every field set in Build is in place before any Awake or
    /// OnEnable.
    /// </summary>
    public static void Main()
    {
        // Must come before LoadScene, because Host.Load looks the index up in the dictionary,
        // which throws KeyNotFoundException for an index with no builder.
        Host.scenes[0] = Build;
        SceneManager.LoadScene(0);
        for (string line; (line = Console.ReadLine()) != null;)
            Command(line);
    }

    public static void Command(string line)
    {
        // Runs of spaces collapse, so "move  -1 0" still gives three words. An empty line gives
        // none, FirstOrDefault returns null and the default branch reports the line as unknown.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Parses with the invariant culture, so "0.5" reads the same on any machine. A bad number
        // throws FormatException and a missing argument throws IndexOutOfRangeException; the catch
        // below turns both into the unknown-command message.
        float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        // Looked up again for every command, so after a restart the new player object is the one
        // used.
        var player = UsefulRefereces.instance.player;
        try
        {
            switch (words.FirstOrDefault())
            {
                // The vector goes only to the binding of the input's current action map, so the
                // same command steers whichever movement script that map is bound to.
                case "move": player.GetComponent<PlayerInput>().Move(new Vector2(Number(1), Number(2))); break;
                case "tilt": SystemInfo.supportsAccelerometer = true; Input.acceleration = new Vector3(Number(1), Number(2), Number(3)); break;
                case "attitude": Input.gyro.attitude = Quaternion.Euler(Number(1), Number(2), Number(3)); break;
                case "calibrate": player.GetComponent<PlayerMovementTunnel>().reCalibrate(); break;
                case "restart": UsefulRefereces.instance.gamemanager.restart(); break;
                // Advances in steps of at most one second and reports after each full second but
                // not after a fractional remainder. For example, "wait 2.5" runs 1 and reports,
                // runs 1 and reports, then runs 0.5 with no report. Zero or a negative count runs
                // nothing.
                case "wait":
                    for (var seconds = Number(1); seconds > 0; seconds--)
                    {
                        Host.Run(Math.Min(seconds, 1));
                        if (seconds >= 1)
                            Report();
                    }
                    break;
                default: throw new FormatException();
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine("unknown command: " + line);
        }
    }

    /// <summary>
    /// Prints one status line: the time rounded to whole seconds, the HUD's score, speed and fps
    /// texts, and the player's position. It also prints "tunnel" when PlayerMovementTunnel is
    /// enabled and "slope" otherwise, the number of floors, and the end screen's animator state, or
    /// "-" while it has none.
    /// </summary>
    static void Report()
    {
        var (game, player) = (UsefulRefereces.instance.gamemanager, UsefulRefereces.instance.player);
        var movement = player.GetComponent<PlayerMovementTunnel>().enabled ? "tunnel" : "slope";
        Console.WriteLine($"t={Time.time:0} score={game.scoreText.text} {game.speedLabel.text} fps={game.fpsText.text} player={player.transform.position} {movement} floors={game.floors.Count} end={game.endScreen.state ?? "-"}");
    }

    // The scene, as the Unity scene holds it; prefabs sleep under an inactive holder.
    public static void Build()
    {
        // Nothing under this inactive holder is woken or started. Instantiate gives a clone no
        // parent and copies its own active flag, so clones of these children come out active even
        // though their sources never ran.
        var prefabs = Part("Prefabs", null);
        prefabs.SetActive(false);

        var tree = Part("Tree", prefabs);
        Add<Obstacle>(tree);
        Add<Tree>(tree);
        // A trigger box 2 wide, 6 tall and 2 long, centred 3 up, so it reaches from the tree's
        // base to a height of 6.
        Box(tree, 3, 0, 2, 6, 2, true);
        Add<TreeInitialise>(tree, t => (t.branch, t.leaf, t.branchShader, t.leafShader) = (new Material(), new Material(), new Shader(), new Shader()));
        Add<MeshFilter>(tree).sharedMesh = new Mesh();
        Add<TreeMaker>(tree);
        foreach (var y in new[] { 2, 5 })
            Add<MeshFilter>(Part("Part", tree, 0, y)).sharedMesh = new Mesh { vertices = new[] { Vector3.zero } };
        Add<LeafClump>(Part("LeafClump", tree, 0, 6), l => (l.leaf, l.radius, l.density) = (Part("Leaf", prefabs), 2, 4));

        var sheep = Part("Sheep", prefabs);
        Add<Obstacle>(sheep);
        Add<Sheep>(sheep);
        Add<Animator>(sheep);
        // Kinematic, so the physics step never moves the sheep. Having a Rigidbody still lets its
        // boxes be tested against a sphere that has none, because a pair is skipped only when
        // neither side has one.
        Add<Rigidbody>(sheep).isKinematic = true;
        Box(sheep, 1, 0, 2, 2, 3, false);
        // A second box, a trigger 4 wide, 10 tall and 20 long with its centre at local z -10, so
        // it covers local z from -20 to 0.
        Box(sheep, 1, -10, 4, 10, 20, true);

        var behindSheep = Part("BehindSheep", prefabs);
        // Line sits beside BehindSheep, not under it, so when BehindSheep is instantiated this
        // reference is copied unchanged and still names the prefab.
        Add<BehindSheep>(behindSheep, b => b.line = Add<WanringSign>(Part("Line", prefabs)).gameObject);
        Add<Animator>(behindSheep);
        Add<Rigidbody>(behindSheep).isKinematic = true;
        Box(behindSheep, 1, 0, 2, 2, 8, true);

        var branches = new[] { -5, 5 }.Select(z => Box(Add<Branch>(Part("Branch", prefabs)).gameObject, 0, z, 10, 2, 20, false)).ToArray();

        var floor = Part("GrassFloor", prefabs);
        var stage = Add<Stage>(floor);
        Set(Add<GrassStage>(floor), "obstacles", new[] { tree, sheep });
        Box(floor, -1, 0, 60, 2, 500, false);
        stage.nextTrigger = Box(Part("NextTrigger", floor, 0, 5, -100), 0, 0, 60, 20, 2, true);
        Add<FloorTrigger>(stage.nextTrigger);
        foreach (var x in new[] { -40, 40 })
        {
            var side = Part("GrassSide", floor, x);
            side.transform.localScale = new Vector3(2, 1, 50);
            Add<GrassSide>(side, s => (s.trees, s.treeDensity) = (new[] { tree }, 2));
        }
        foreach (var x in new[] { -20, 0, 20 })
            Add<Grass>(Add<Renderer>(Part("Grass", floor, x)).gameObject);
        Add<AdditiionalSheepSpawner>(Box(Part("SheepSpawner", floor, 0, 5.5f, 50), 0, 0, 20, 10, 2, true), a => a.sheep = behindSheep);

        var tunnel = Part("Tunnel", prefabs);
        Add<GiantTree>(tunnel, g => g.branches = branches);
        Box(Part("TunnelTrigger", tunnel, 0, -5, 0, "TunnelTrigger"), 0, 0, 30, 4, 30, true);
        Box(Part("TunnelEndTrigger", tunnel, 0, -165, 0, "TunnelEndTrigger"), 0, 0, 30, 4, 30, true);
        Add<AfterTunnelGround>(Part("AfterTunnelGround", tunnel, 0, -185), a => a.Floor = floor);

        var ground = Part("StartGround", null, 0, 75.05f, -130);
        ground.transform.rotation = Quaternion.AngleAxis(30, Vector3.right);
        Add<FirstFloor>(ground, f => f.floor = floor);
        Box(ground, -1, 0, 60, 2, 500, false);

        var canvas = Part("Canvas", null);
        TextMeshProUGUI Text(string name, string text = "") => Add<TextMeshProUGUI>(Part(name, canvas), t => t.text = text);
        var calibrateButton = Part("CalibrateButton", canvas);
        calibrateButton.SetActive(false);

        var player = Part("Player", null, 0, 1, 0, "Player");
        var body = Add<Rigidbody>(player);
        Add<SphereCollider>(player);
        var input = Add<PlayerInput>(player);
        var movement = Add<PlayerMovement>(player, m => m.speed = 100);
        // Added disabled: it still gets Awake at load, but it gets no OnEnable, Start or Update
        // until it is enabled.
        var tunnelMovement = Add<PlayerMovementTunnel>(player, m => m.enabled = false);
        var cameraHolder = Part("CameraHolder", player, 0, 4, -8);
        Add<CameraHolder>(cameraHolder, c => c.offset = new Vector3(0, 4, -8));
        var camera = Part("Camera", cameraHolder);
        Add<CamShake>(camera);
        var cameraAnim = Add<Animator>(camera);
        // Both movement scripts share one animator, one input and one body. Set finds only
        // non-public fields declared on the script's own class. A name it cannot find makes
        // GetField return null, and the call then throws NullReferenceException.
        foreach (var script in new Component[] { movement, tunnelMovement })
        {
            Set(script, "cameraAnim", cameraAnim);
            Set(script, "playerInput", input);
            Set(script, "rb", body);
        }
        Set(tunnelMovement, "calibrateButton", calibrateButton);
        // Move forwards to the binding of the current map, Main for slope movement and Tunnel for
        // tunnel movement.
        input.moveBindings["Main"] = movement.move;
        input.moveBindings["Tunnel"] = tunnelMovement.move;

        var manager = Part("GameManager", null);
        var speedIncrease = Text("SpeedIncrease");
        var gameManager = Add<GameManager>(manager, g =>
            (g.scoreText, g.fpsText, g.speedLabel, g.speedIncrease, g.textAnim, g.endScreen, g.playerMovement) =
            (Text("Score"), Text("Fps"), Text("SpeedLabel", "Speed = 100"), speedIncrease, Add<Animator>(speedIncrease.gameObject), Add<Animator>(Part("EndScreen", canvas)), movement));
        Add<UsefulRefereces>(manager, u => (u.player, u.gamemanager, u.canvas, u.stages) = (player, gameManager, canvas, new() { floor, tunnel }));
    }

    static GameObject Part(string name, GameObject parent, float x = 0, float y = 0, float z = 0, string tag = "Untagged")
    {
        // The parent is set before the local position so x, y and z are relative to the parent.
        // Reparenting keeps the world pose, so the new object's identity world rotation and unit
        // scale become local values. Those stay identity only because every parent is unrotated
        // and unscaled when Build adds children to it.
        var part = new GameObject(name) { tag = tag };
        part.transform.parent = parent?.transform;
        part.transform.localPosition = new Vector3(x, y, z);
        return part;
    }

    static T Add<T>(GameObject target, Action<T> set = null) where T : Component
    {
        // During loading AddComponent wakes nothing. Outside loading, Awake and OnEnable run
        // inside AddComponent, before set assigns any field.
        var component = target.AddComponent<T>();
        set?.Invoke(component);
        return component;
    }

    static GameObject Box(GameObject target, float centerY, float centerZ, float width, float height, float length, bool trigger) =>
        Add<BoxCollider>(target, b => (b.center, b.size, b.isTrigger) = (new Vector3(0, centerY, centerZ), new Vector3(width, height, length), trigger)).gameObject;

    // Sets a script's serialized private field, as the scene does.
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
}
