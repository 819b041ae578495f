// The host's part, in place of the game around the mod: loads the mod as MelonLoader does, builds
// a small scene and runs one action a line from standard input, printing the mod's log and one
// line of state after each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using EvteLor;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Holds the one scene the commands act on, as static fields that Build fills and Do, Run and State
/// read, so Build must run before any of them. Do turns one text command into a change of input or
/// game state and then runs a frame, so the mod sees that change in its next callbacks.
/// </summary>
public static class Scene
{
    public const int PlayerLayer = 8, RagdollLayer = 9, TerrainLayer = 10, WaterLayer = 4;
    public const float Frame = 1f / 60f;
    public static Player Player;
    public static PlayerMovement Movement;
    public static PlayerCamera Camera;
    /// <summary>
    /// Bones keeps the tuple order in Build, so index 0 is the hips (the ragdoll root), 1 the chest
    /// and 2 the head; Build and State rely on these indices.
    /// </summary>
    public static Rigidbody[] Bones;   // hips first
    public static Transform Head;
    public static Renderer HeadMesh;
    public static Skateboard Board;
    public static LandVehicle Bike, Van, Vehicle;

    /// <summary>Loads the installed plug-ins (the Motorcycle_Pack stand-in with pack) and the mod.</summary>
    public static void Load(bool pack)
        => Loader.Load(typeof(RagdollMod).Assembly, pack ? new[] { Path.Combine(AppContext.BaseDirectory, "ScheduleIBikePack.dll") } : Array.Empty<string>());

    static GameObject Box(string name, int layer, Vector3 at, Vector3 size, Transform parent = null)
    {
        // The object is parented at construction, so a bone's position, given in world space,
        // places it relative to the avatar.
        var go = new GameObject(name, parent) { layer = layer };
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>
    /// Ground from x -10 to 50 and z -6 to 6 (top at 0), a wall at x -3, a pool at x 6 to 10, and
    /// the player at the origin facing +x, looking out of the avatar's head; a skateboard beside,
    /// a motorcycle and a van further on.
    /// </summary>
    public static void Build()
    {
        GameObject.All.Clear();
        Physics.IgnoreLayerCollision(RagdollLayer, TerrainLayer);
        Box("Ground", TerrainLayer, new(20f, -0.5f, 0f), new(60f, 1f, 12f));
        Box("Wall", TerrainLayer, new(-3f, 2f, 0f), new(0.5f, 4f, 12f));
        var pool = Box("Pool", WaterLayer, new(8f, 0.5f, 0f), new(4f, 1f, 4f));
        pool.GetComponent<BoxCollider>().isTrigger = true;
        pool.AddComponent<WaterCollider>().WarpPosition = new(4f, 0f, 3f);

        var p = new GameObject("Player") { layer = PlayerLayer };
        // A yaw of 90 degrees turns forward (0,0,1) into +x, so Ahead in Do moves the player along
        // +x.
        p.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Player = Player.Local = p.AddComponent<Player>();
        Player.Health = p.AddComponent<PlayerHealth>();
        Movement = p.AddComponent<PlayerMovement>();
        Movement.Controller = p.AddComponent<CharacterController>();
        Movement.Controller.center = new(0f, 1f, 0f);
        // Only layer 10 counts as ground here: 1 << 10 is 1024.
        Movement.GroundDetectionMask = new LayerMask { value = 1 << TerrainLayer };

        var avatar = new GameObject("Avatar", p.transform);
        Player.Avatar = avatar.AddComponent<Avatar>();
        // As a game's ragdoll may start: the hips and a leg on a layer that ignores the ground,
        // the chest a trigger, the head's collider off.
        (string, Vector3, Vector3, int)[] bones =
        {
            ("Hips", new(0f, 1f, 0f), new(0.35f, 0.25f, 0.25f), RagdollLayer),
            ("Chest", new(0f, 1.3f, 0f), new(0.4f, 0.35f, 0.25f), 0),
            ("Head", new(0f, 1.6f, 0f), new(0.22f, 0.25f, 0.22f), 0),
            ("LegL", new(-0.12f, 0.5f, 0f), new(0.15f, 0.7f, 0.15f), 0),
            ("LegR", new(0.12f, 0.5f, 0f), new(0.15f, 0.7f, 0.15f), RagdollLayer),
        };
        Bones = bones.Select(b =>
        {
            // The avatar sits under the rotated player, so local offsets go through
            // TransformPoint; the two legs end up apart on z, not x.
            var go = Box(b.Item1, b.Item4, avatar.transform.TransformPoint(b.Item2), b.Item3, avatar.transform);
            var rb = go.AddComponent<Rigidbody>();
            // Kinematic until Avatar.EnableRagdoll clears it, which is when the bones start to
            // fall.
            rb.isKinematic = true;
            return rb;
        }).ToArray();
        Bones[1].GetComponent<Collider>().isTrigger = true;
        Bones[2].GetComponent<Collider>().enabled = false;
        Head = Bones[2].transform;
        HeadMesh = Head.gameObject.AddComponent<Renderer>();
        HeadMesh.size = new(0.25f, 0.3f, 0.25f);
        Bones[1].gameObject.AddComponent<Renderer>().size = new(0.5f, 0.8f, 0.3f);
        Player.Avatar.ActiveRagdoll = avatar.AddComponent<Ragdoll>();
        Player.Avatar.ActiveRagdoll.RootRigidbody = Bones[0];
        Player.Avatar.ActiveRagdoll.Rigidbodies = Bones;
        Player.Avatar.Effects = avatar.AddComponent<AvatarEffects>();
        Player.Avatar.Effects.HeadBone = Head;
        // This must come after the renderers are added, since it disables every Renderer under the
        // avatar; the body starts hidden from the player's own view.
        Player.SetThirdPersonMeshesVisibility(false);

        var cam = new GameObject("Camera", p.transform);
        // The camera starts at the head, so FirstPerson is true until something moves the camera
        // 0.6 m or more away.
        cam.transform.position = Head.position;
        Camera = cam.AddComponent<PlayerCamera>();
        Camera.Camera = cam.AddComponent<UnityEngine.Camera>();
        Camera.OverlayCamera = new GameObject("Overlay", cam.transform).AddComponent<UnityEngine.Camera>();

        var board = new GameObject("Skateboard");
        board.transform.position = new(0f, 0f, -2f);
        board.AddComponent<Skateboard_Equippable>();
        board.AddComponent<Rigidbody>().isKinematic = true;
        // Skateboard reads its Rigidbody and Skateboard_Equippable with GetComponent, so both must
        // be on this object.
        Board = board.AddComponent<Skateboard>();

        // Vehicle starts as the bike, so crash, exit and block work before any drive command.
        Bike = Vehicle = MakeVehicle("Bike", "dirtbike_motorcycle", new(12f, 0f, 3f));
        Van = MakeVehicle("Van", "van", new(12f, 0f, -3f));
    }

    static LandVehicle MakeVehicle(string name, string code, Vector3 at)
    {
        var go = new GameObject(name);
        // With yaw 90, the right-hand exit spot in ExitVehicle lies 1.5 m toward -z; for the bike
        // at (12,0,3) that is (12,0,1.5).
        go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 90f, 0f));
        go.AddComponent<Rigidbody>().isKinematic = true;
        var v = go.AddComponent<LandVehicle>();
        v.vehicleCode = code;
        return v;
    }

    /// <summary>
    /// Runs frames for that long (one at least). The game moves the vehicle or board the player
    /// rides, or the player at the controller's velocity while movement is on.
    /// </summary>
    public static void Run(float seconds)
    {
        // The duration rounds to whole frames: "wait 0.5" gives 30 frames, and anything under half
        // a frame still runs one.
        for (int i = Math.Max(1, (int)MathF.Round(seconds / Frame)); i > 0; i--)
        {
            // A vehicle wins over a board; the player is carried by whichever body is ridden.
            var ridden = Player.CurrentVehicle != null ? Player.CurrentVehicle.GetComponent<Rigidbody>()
                : Player.ActiveSkateboard != null ? Player.ActiveSkateboard.Rb : null;
            if (ridden != null)
            {
                // The body moves by its velocity here, since it is kinematic, and the player is
                // snapped onto it.
                ridden.position += ridden.velocity * Frame;
                Player.transform.position = ridden.position;
            }
            else if (Movement.enabled && Movement.Controller.enabled) Player.transform.position += Movement.Controller.velocity * Frame;
            else Movement.Controller.velocity = Vector3.zero;
            // Positions move first, then the loader runs the fixed steps and the mod's callbacks,
            // so the mod sees this frame's movement.
            Loader.Frame(Frame);
        }
    }

    /// <summary>Does one action, then runs a frame; "wait" runs its seconds instead.</summary>
    public static void Do(string line)
    {
        // Extra spaces between words are ignored; a[0] is the action name.
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The invariant culture keeps "0.5" parsing the same on every system locale.
        float Arg(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        // Speeds are given in km/h and turned into m/s along the transform's forward: 36 becomes
        // 10 m/s.
        Vector3 Ahead(Transform t, float kmh) => t.rotation * Vector3.forward * (kmh / 3.6f);
        switch (a[0])
        {
            // Key names ignore case, so "key g" presses Key.G for the frame Do runs next.
            case "key": Keyboard.current[Enum.Parse<Key>(a[1], true)].wasPressedThisFrame = true; break;
            case "mouse": Mouse.current.delta.value = new Vector2(Arg(1), Arg(2)); break;
            case "click": Mouse.current.leftButton.wasPressedThisFrame = true; break;
            // Wait returns, so it adds no extra frame after its own.
            case "wait": Run(Arg(1)); return;
            case "walk":
                Movement.SetRotation(Quaternion.Euler(0f, Arg(2), 0f));
                Movement.Controller.velocity = Ahead(Player.transform, Arg(1));
                break;
            case "skate":
                // Mount moves the board to the player and sets ActiveSkateboard, so Run then
                // carries the player on the board's velocity.
                Board.Equippable.Mount();
                Board.Rb.velocity = Ahead(Player.transform, Arg(1));
                break;
            case "die": Player.Health.IsAlive = false; break;
            case "arrest": Player.IsArrested = true; break;
            case "sleep": Player.IsSleeping = true; break;
            case "drive":
                // Any word other than "van" selects the bike.
                Vehicle = a[1] == "van" ? Van : Bike;
                Player.CurrentVehicle = Vehicle.gameObject;
                Vehicle.LocalPlayerIsDriver = true;
                Vehicle.Rb.velocity = Ahead(Vehicle.transform, Arg(2));
                break;
            case "crash":
                // Stopping first means the player exits a vehicle that is standing still.
                Vehicle.Rb.velocity = Vector3.zero;
                Vehicle.ExitVehicle();
                break;
            case "exit": Vehicle.ExitVehicle(); break;
            case "wipeout":
                // The plug-in assembly is only loaded when the program starts with "pack", so its
                // presence is checked by name among the loaded assemblies.
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(x => x.GetName().Name == "ScheduleIBikePack"))
                {
                    Console.WriteLine("Motorcycle_Pack is not installed (start with: pack).");
                    return;
                }
                Wipeout(Vehicle);
                break;
            // The block lands at (12,1,1.5) beside the bike, the very point ExitVehicle tests with
            // its 0.4 m sphere, so the next exit keeps the rider seated.
            case "block": Box("Block", 0, Vehicle.transform.TransformPoint(new(1.5f, 1f, 0f)), new(1f, 2f, 1f)); break;
            // Unknown actions return without running a frame.
            default: Console.WriteLine("Unknown action: " + line); return;
        }
        Run(Frame);
    }

    // Its own method, so the plug-in's assembly is only touched when it is installed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Wipeout(LandVehicle bike) => ScheduleIBikePack.BikeRecovery.Wipeout(bike);

    /// <summary>
    /// The camera counts as first person while it is within 0.6 m of the head.
    /// </summary>
    public static bool FirstPerson => Vector3.Distance(Camera.transform.position, Head.position) < 0.6f;

    public static string State()
        => $"limp={PlayerRagdoll.Active} view={(FirstPerson ? "first" : "third")} board={Board.Equippable.IsRiding} "
            + $"vehicle={(Player.CurrentVehicle != null ? Player.CurrentVehicle.name : "-")} "
            + $"player={Player.transform.position} body={Bones[0].position} camera={Camera.transform.position}";
}

public static class Program
{
    public static void Main(string[] args)
    {
        Scene.Load(args.Contains("pack"));
        Scene.Build();
        Console.WriteLine(Scene.State());
        // Commands are read until end of input, and each is echoed before the state it leads to.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // Blank lines and lines starting with # are skipped, so a command script can carry
            // notes.
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            Scene.Do(line);
            Console.WriteLine(Scene.State());
        }
    }
}
