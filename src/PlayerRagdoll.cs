using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace EvteLor;

/// <summary>
/// Drives the local player's avatar with its own ragdoll and puts them back on their feet
/// afterwards.
///
/// A skateboard is dismounted BEFORE the avatar is ragdolled, while regular movement is still
/// enabled, and only then is the ragdoll handed over.
///
/// Getting up is two steps: the body's resting spot is found under the hips, then the player
/// is released, moved there and turned the way the camera was facing.
/// </summary>
internal static class PlayerRagdoll
{
    public static bool Active { get; private set; }

    private const float DismountWait = 0.5f;
    private const int RelaunchSteps = 3;

    private static float s_startTime;
    private static bool s_meshesWereVisible;
    private static bool s_overlayWasEnabled;
    private static float s_yaw, s_pitch;
    private static Vector3 s_camPos;
    private static float s_camDist;
    private static Vector3 s_launchVel;
    private static int s_fixedSteps;
    private static bool s_diagLogged;
    private static Quaternion s_headToView = Quaternion.identity;
    /// <summary>
    /// -1 means no near clip is saved.
    /// </summary>
    private static float s_savedNearClip = -1f;
    private const float FirstPersonRange = 0.6f; // camera within this of the head = first person
    private const float FirstPersonNearClip = 0.05f; // keeps the head mesh from filling the lens

    /// <summary>
    /// First person keeps the body - the only change is the camera looking out of the head
    /// instead of from behind - and it can be switched mid-ragdoll.
    /// </summary>
    private static bool s_firstPerson;

    // The view you had when you hit the ground, so ragdolling starts in the same one.
    private static bool? s_startFirstPerson;
    private static float s_fpYaw, s_fpPitch;

    // Anything that carries the whole root below where it started this far has fallen out of
    // the world. Getting up puts them back where they started.
    private const float LostFallDepth = 40f;

    // Last fixed update's centre, for finding the water volume the ragdolled body just dropped
    // into between two fixed updates.
    private static Vector3 s_lastHips;

    // Where the ragdolled body started, for pulling it back out of the map when it falls.
    private static Vector3 s_startFeet;

    // The board is dismounted first and the ragdoll taken over once it is off, within a capped
    // wait.
    private static bool s_pending;
    private static float s_pendingUntil;
    private static int s_pendingFrame;
    private static Vector3 s_pendingVel;

    // A board to mount again once getting up has finished.
    private static Skateboard_Equippable s_mountAfterStand;
    private static readonly List<(Collider a, Collider b)> s_ignored = new();
    private static readonly List<(Collider col, int layer, bool enabled, bool trigger)> s_colliderStates = new();

    // Whatever physics mode each body had when the ragdoll took over, put back on release.
    private static readonly List<(Rigidbody rb, CollisionDetectionMode mode, RigidbodyInterpolation interp)> s_bodyModes = new();

    /// <summary>
    /// The head and everything mounted on it is hidden while first person, so the lens is not
    /// full of the back of your own skull. Limbs stay - they are what you look at.
    /// </summary>
    private static readonly List<(Renderer r, ShadowCastingMode mode)> s_hiddenHead = new();

    private static PlayerMovement Movement => PlayerSingleton<PlayerMovement>.InstanceExists ? PlayerSingleton<PlayerMovement>.Instance : null;
    private static PlayerCamera Cam => PlayerSingleton<PlayerCamera>.InstanceExists ? PlayerSingleton<PlayerCamera>.Instance : null;

    /// <summary>Goes limp, or gets up again when already limp.</summary>
    public static void Toggle()
    {
        if (Active)
        {
            // Only once it has been up briefly, or the press that triggered it ends it.
            if (Time.time - s_startTime > 0.25f) StandUp();
            return;
        }
        // A dismount already waiting to go limp is not started twice.
        if (s_pending) return;

        var pm = Movement;
        if (pm == null || pm.Controller == null) return;
        // The board's estimate while skating; the walking controller (often zero while carried)
        // is not what you were going.
        Start(SkateTuning.BoardVelocity ?? pm.Controller.velocity);
    }

    public static void Start(Vector3 velocity)
    {
        if (Active || s_pending) return;

        var player = Player.Local;
        if (!CanRagdoll(player)) return;

        var pm = Movement;
        // Get off a ladder first.
        try { if (pm != null && pm.CurrentLadder != null) pm.DismountLadder(); }
        catch { }

        // Before anything changes the camera, so the state that is read back is still the
        // state the player was looking through.
        CaptureView();

        var skateboard = player.ActiveSkateboard;
        if (skateboard != null)
        {
            try
            {
                if (skateboard.Equippable != null) skateboard.Equippable.Dismount();
                else player.DismountSkateboard();
            }
            catch (Exception e) { RagdollMod.Log.Warning("Skateboard dismount failed: " + e.Message); }

            // Going limp waits for Tick to see the board gone, or up to DismountWait.
            s_pending = true;
            s_pendingUntil = Time.time + DismountWait;
            // Zero means no frame wait, since frameCount is always at least zero. Only the board
            // and the time limit matter here.
            s_pendingFrame = 0;
            s_pendingVel = velocity;
            return;
        }

        GoLimp(player, velocity);
    }

    /// <summary>
    /// Continue ragdolling after the player has left a vehicle. Waits at least two frames,
    /// and no longer than the dismount window.
    /// </summary>
    public static void StartAfterVehicle(Vector3 velocity)
    {
        if (Active || s_pending) return;
        s_pending = true;
        s_pendingUntil = Time.time + DismountWait;
        // The frame wait lets the vehicle exit finish before the body is taken over.
        s_pendingFrame = Time.frameCount + 2;
        s_pendingVel = velocity;
    }

    /// <summary>
    /// Saves how you were seen from just before ragdolling - first person or third.
    /// </summary>
    public static void CaptureView()
    {
        s_startFirstPerson = IsFirstPersonNow(Player.Local);
    }

    /// <summary>
    /// Whether the camera is within FirstPersonRange of the player's head.
    /// </summary>
    private static bool IsFirstPersonNow(Player player)
    {
        var cam = Cam;
        var head = Head(player);
        if (cam == null || head == null) return true; // no way to know - do not force a change
        var lens = cam.Camera != null ? cam.Camera.transform : cam.transform;
        // Distance is measured from the lens when there is one, since it can sit away from the
        // anchor.
        return Vector3.Distance(lens.position, head.position) < FirstPersonRange;
    }

    /// <summary>
    /// The head bone, as the avatar's effects know it.
    /// </summary>
    private static Transform Head(Player player)
    {
        try
        {
            var fx = player != null && player.Avatar != null ? player.Avatar.Effects : null;
            return fx != null ? fx.HeadBone : null;
        }
        catch { return null; }
    }

    /// <summary>Whether the player is in a state that can be ragdolled.</summary>
    private static bool CanRagdoll(Player player)
    {
        if (player == null || Movement == null || Movement.Controller == null || Cam == null
            || player.Avatar == null) return false;
        if (player.IsInVehicle || player.IsArrested || player.IsTased || player.IsSleeping) return false;
        if (player.IsRagdolled) return false;
        // A missing Health counts as alive.
        return player.Health == null || player.Health.IsAlive;
    }

    private static void GoLimp(Player player, Vector3 velocity)
    {
        var pm = Movement;
        var cam = Cam;
        var avatar = player.Avatar;
        var controller = pm.Controller;

        // The view captured before anything was released, or the current one.
        var wasFirstPerson = s_startFirstPerson ?? IsFirstPersonNow(player);
        // The captured view is used once, so a later ragdoll measures afresh.
        s_startFirstPerson = null;

        var head = Head(player);
        // Only the yaw is kept, so the first person view starts level even if the head is tilted.
        var skeletonUp = Quaternion.Euler(0f, avatar.transform.rotation.eulerAngles.y, 0f);
        // for turning a limp body's look into the lens's rotation, whatever the two units'
        // local conventions are
        s_headToView = head != null ? Quaternion.Inverse(head.rotation) * skeletonUp : Quaternion.identity;

        if (!avatar.Ragdolled) avatar.EnableRagdoll();

        var rd = avatar.ActiveRagdoll;
        if (rd == null || rd.RootRigidbody == null)
        {
            RagdollMod.Log.Warning("The avatar has no ragdoll; can't go limp.");
            return;
        }

        Active = true;
        s_startTime = Time.time;
        s_fixedSteps = 0;
        s_diagLogged = false;

        // A negative multiplier is clamped to zero rather than launching backwards.
        s_launchVel = velocity * Math.Max(0f, RagdollMod.Cfg.LaunchMultiplier.Value);

        pm.CanMove = false;
        pm.CanJump = false;
        pm.movementY = 0f;
        pm.residualVelocityTimeRemaining = 0f;
        // Both movement and its controller are switched off so neither moves the player while the
        // body falls. Release turns them back on.
        pm.enabled = false;
        controller.enabled = false;

        // The ragdoll's colliders are made solid and cleared from the player's own colliders
        // before any velocity is given.
        MakeSolid(rd, pm);
        IgnorePlayerColliders(player, rd);
        Launch(rd, true);

        // This is the bottom of the controller's capsule in world space, its centre minus half the
        // height.
        s_startFeet = controller.transform.TransformPoint(controller.center) - Vector3.up * controller.height * 0.5f;
        // Seeds the water sweep, so the first fixed update tests from the body's own spot.
        s_lastHips = rd.RootRigidbody.position;

        // Third-person meshes stay up - the whole point is to watch yourself tumble.
        s_meshesWereVisible = player.ThirdPersonMeshesVisibleToLocalPlayer;
        try { player.SetThirdPersonMeshesVisibility(true); }
        catch { }

        BeginCamera(cam);

        s_firstPerson = false; // SetFirstPerson returns early on a no-op change
        if (wasFirstPerson) SetFirstPerson(true);
    }

    /// <summary>
    /// Makes every ragdoll collider solid against the ground: each one is enabled, made a
    /// non-trigger, and moved to a layer that collides with all of the ground layers if its
    /// own does not. The surface under the feet joins the ground mask.
    /// </summary>
    private static void MakeSolid(Ragdoll rd, PlayerMovement pm)
    {
        int ground = pm.GroundDetectionMask.value;
        // The layer of whatever lies within 4 m below half a metre above the controller is added,
        // since the ground mask may not include it.
        if (Physics.Raycast(pm.Controller.transform.position + Vector3.up * 0.5f, Vector3.down,
            out var hit, 4f, ground, QueryTriggerInteraction.Ignore))
            ground |= 1 << hit.collider.gameObject.layer;

        int clean = -1;
        var layers = new HashSet<string>();
        int moved = 0, untriggered = 0, enabled = 0, counted = 0;
        foreach (var rb in rd.Rigidbodies)
        {
            if (rb == null) continue;
            foreach (var col in rb.GetComponents<Collider>())
            {
                if (col == null) continue;
                counted++;

                var go = col.gameObject;
                // The original layer, enabled and trigger state is recorded before anything is
                // changed. RestoreSolid puts each back.
                s_colliderStates.Add((col, go.layer, col.enabled, col.isTrigger));
                layers.Add(LayerMask.LayerToName(go.layer) + "(" + go.layer + ")");

                // A disabled collider does not take part in physics at all.
                if (!col.enabled) { col.enabled = true; enabled++; }

                if (col.isTrigger) { col.isTrigger = false; untriggered++; }

                if (!HitsAll(go.layer, ground))
                {
                    // The layer is picked lazily, at most once per ragdoll. A result of -1 means
                    // no layer hits all the ground, and the collider keeps its own layer.
                    if (clean < 0) clean = PickSolidLayer(ground);
                    if (clean >= 0) { go.layer = clean; moved++; }
                }
            }
        }
        RagdollMod.Log.Msg($"Ragdoll colliders: {counted} on layers [{string.Join(", ", layers)}]; "
            + $"moved {moved} to {(clean >= 0 ? LayerMask.LayerToName(clean) + "(" + clean + ")" : "-")}, "
            + $"un-triggered {untriggered}, enabled {enabled}.");
    }

    private static bool HitsAll(int layer, int mask)
    {
        // True when no layer in the mask is set to ignore this one. An empty mask gives true.
        for (int other = 0; other < 32; other++)
            if ((mask & 1 << other) != 0 && Physics.GetIgnoreLayerCollision(layer, other))
                return false;
        return true;
    }

    /// <summary>
    /// Built-in 0, then any higher named layer that already collides with all of the ground.
    /// </summary>
    private static int PickSolidLayer(int mask)
    {
        if (HitsAll(0, mask)) return 0;
        for (int layer = 1; layer < 32; layer++)
        {
            // Unnamed layers are skipped.
            if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) continue;
            if (HitsAll(layer, mask)) return layer;
        }
        return -1;
    }

    private static void RestoreSolid()
    {
        foreach (var (col, layer, enabled, trigger) in s_colliderStates)
        {
            try
            {
                if (col == null) continue;
                col.gameObject.layer = layer;
                col.isTrigger = trigger;
                col.enabled = enabled;
            }
            catch { }
        }
        s_colliderStates.Clear();
    }

    /// <summary>
    /// Without a non-collision the player's own colliders are a second body for the
    /// ragdoll to fall onto. Applied before the launch.
    /// </summary>
    private static void IgnorePlayerColliders(Player player, Ragdoll rd)
    {
        var ownColliders = new List<Collider>();
        foreach (var rb in rd.Rigidbodies)
        {
            if (rb == null) continue;
            foreach (var col in rb.GetComponents<Collider>()) if (col != null) ownColliders.Add(col);
        }

        // Everything under the player, worn clothing and carried props included.
        foreach (var col in player.GetComponentsInChildren<Collider>(true))
        {
            // Triggers and the ragdoll's own colliders are skipped. Colliders are compared by
            // native pointer because two managed wrappers can stand for the same object.
            if (col == null || col.isTrigger || ownColliders.Exists(c => c.Pointer == col.Pointer)) continue;
            foreach (var own in ownColliders)
            {
                Physics.IgnoreCollision(col, own, true);
                // Every pair is recorded so RestorePlayerColliders can undo it. The count is
                // player colliders times ragdoll colliders.
                s_ignored.Add((col, own));
            }
        }
    }

    private static void RestorePlayerColliders()
    {
        foreach (var (a, b) in s_ignored)
        {
            try { if (a != null && b != null) Physics.IgnoreCollision(a, b, false); }
            catch { }
        }
        s_ignored.Clear();
    }

    /// <summary>
    /// tumble = also push the torso over so it reads as a fall rather than someone in a
    /// headstand at ground level.
    /// </summary>
    private static void Launch(Ragdoll rd, bool tumble)
    {
        foreach (var rb in rd.Rigidbodies)
        {
            if (rb == null) continue;
            // Only the first-seen modes are recorded, so a relaunch does not overwrite the
            // originals with the ragdoll's own settings.
            if (!s_bodyModes.Exists(m => m.rb.Pointer == rb.Pointer)) s_bodyModes.Add((rb, rb.collisionDetectionMode, rb.interpolation));

            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection stops a fast limb striking straight through whatever the
            // body lands on; kinematic bodies only accept ContinuousSpeculative.
            rb.collisionDetectionMode = rb.isKinematic
                ? CollisionDetectionMode.ContinuousSpeculative
                : CollisionDetectionMode.ContinuousDynamic;
            // Every body gets the same velocity, so the body moves off as one piece.
            rb.velocity = s_launchVel;
        }

        if (!tumble) return;

        var v = s_launchVel;
        // At 8 m/s this is 2 times TumbleStrength. It reaches the cap of 10 at 40 m/s.
        float strength = Mathf.Min(v.magnitude * 0.25f, 10f) * Math.Max(0f, RagdollMod.Cfg.TumbleStrength.Value);
        if (strength <= 0.01f) return;

        var flat = new Vector3(v.x, 0f, v.z);
        // A horizontal axis across the direction of travel pitches the body over along it. When
        // nearly still, any axis is used.
        var axis = flat.sqrMagnitude > 0.01f
            ? Vector3.Cross(Vector3.up, flat.normalized)
            : UnityEngine.Random.onUnitSphere;
        rd.RootRigidbody.angularVelocity = (axis + UnityEngine.Random.insideUnitSphere * 0.35f) * strength;
    }

    public static void Tick()
    {
        if (s_mountAfterStand != null)
        {
            var board = s_mountAfterStand;
            // The slot is cleared before mounting, so a throwing Mount is not retried every frame.
            s_mountAfterStand = null;
            // Next frame, once standing has finished releasing everything mounting needs.
            try { if (!board.IsRiding && Player.Local != null && Player.Local.ActiveSkateboard == null) board.Mount(); }
            catch (Exception e) { RagdollMod.Verbose("Mount after standing failed: " + e.Message); }
        }

        if (s_pending)
        {
            var player = Player.Local;
            if (player == null)
            {
                s_pending = false;
                return;
            }

            // Off the board, out of any vehicle and past the frame wait - or out of time.
            if ((player.ActiveSkateboard == null && !player.IsInVehicle && Time.frameCount >= s_pendingFrame)
                || Time.time >= s_pendingUntil)
            {
                s_pending = false;
                if (CanRagdoll(player)) GoLimp(player, s_pendingVel);
                else RagdollMod.Log.Warning($"Couldn't go limp after dismounting (in vehicle {player.IsInVehicle}, ragdolled {player.IsRagdolled}).");
            }
            return;
        }

        if (!Active) return;

        var p = Player.Local;
        var pm = Movement;
        if (p == null || pm == null || pm.Controller == null)
        {
            Reset();
            return;
        }

        // Dead or arrested: let go.
        if ((p.Health != null && !p.Health.IsAlive) || p.IsArrested)
        {
            // The avatar is left ragdolled. Only the add-on's own changes are undone.
            Release(p, pm, false);
            return;
        }

        // A click gets up and mounts the board again. Gated on the same window Toggle uses.
        var mouse = Mouse.current;
        // The same 0.25 s window keeps the click that may have started the ragdoll from ending it.
        if (mouse != null && mouse.leftButton.wasPressedThisFrame && Time.time - s_startTime > 0.25f)
        {
            // Any board in the scene is picked up. It is mounted at the top of a later Tick, after
            // standing has finished.
            var board = UnityEngine.Object.FindObjectOfType<Skateboard_Equippable>();
            if (board != null)
            {
                StandUp();
                s_mountAfterStand = board;
            }
        }
    }

    public static void FixedTick()
    {
        if (!Active) return;

        var p = Player.Local;
        var rd = p != null && p.Avatar != null ? p.Avatar.ActiveRagdoll : null;
        if (rd == null || rd.RootRigidbody == null) return;

        var rb = rd.RootRigidbody;

        // Water or a fall out of the world hands the player back to the game.
        if (CheckWaterAndFall(rb.position)) return;

        // For the first few fixed updates, launch again if the root has not picked up the
        // speed it was given.
        if (s_fixedSteps >= RelaunchSteps) return;
        // Relaunching stops after RelaunchSteps fixed updates, whatever the root's speed.
        s_fixedSteps++;

        var want = new Vector3(s_launchVel.x, 0f, s_launchVel.z);
        var have = new Vector3(rb.velocity.x, 0f, rb.velocity.z);
        if (!s_diagLogged)
        {
            s_diagLogged = true;
            // 3.6 turns m/s into km/h. This is logged once per ragdoll.
            RagdollMod.Log.Msg($"Launch: want {want.magnitude * 3.6f:F0} km/h, root has {have.magnitude * 3.6f:F0} km/h, "
                + $"kinematic {rb.isKinematic}, parented to player {rb.transform.IsChildOf(p.transform)}.");
        }

        // This only applies when launched above 1 m/s and the root has under half that. For
        // example, 10 m/s wanted and 4 m/s held relaunches without tumble.
        if (want.sqrMagnitude > 1f && have.magnitude < want.magnitude * 0.5f) Launch(rd, false);
    }

    /// <summary>
    /// Returns true once the player has been handed back to the game and the rest of the
    /// fixed update should be skipped.
    /// </summary>
    private static bool CheckWaterAndFall(Vector3 hips)
    {
        var water = FindWater(s_lastHips, hips);
        // Updated before any early return, so the next sweep starts from this step.
        s_lastHips = hips;

        if (water != null)
        {
            RagdollMod.Log.Msg("Ragdoll hit water: standing up so the game can warp you out.");
            // The player is stood up before the water's own warp is started. The warp is skipped
            // if one is already running.
            StandUp();
            try { if (!water.localPlayerBeingWarped) water.StartCoroutine(water.WarpPlayer()); }
            catch (Exception e) { RagdollMod.Log.Warning("Water warp failed: " + e.Message); }
            return true;
        }

        // For example, a body that started with its feet at y = 5 counts as lost below y = -35.
        if (hips.y < s_startFeet.y - LostFallDepth)
        {
            RagdollMod.Log.Msg("Ragdoll fell out of the world: standing up where it started.");
            StandUp(s_startFeet);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The WaterCollider trigger the body is in, or crossed since the last fixed update.
    /// </summary>
    private static WaterCollider FindWater(Vector3 from, Vector3 to)
    {
        // Where the body already is.
        foreach (var col in Physics.OverlapSphere(to, 0.4f, -1, QueryTriggerInteraction.Collide))
        {
            // All layers are searched, but only trigger colliders count as water.
            var water = col != null && col.isTrigger ? col.GetComponent<WaterCollider>() : null;
            if (water != null) return water;
        }

        var move = to - from;
        // Below 1 cm of movement there is nothing to sweep.
        if (move.sqrMagnitude < 0.0001f) return null;

        // The sphere test covers the spot the body ends on, and this ray covers the path crossed
        // on the way there. Any water hit returns, whatever its order.
        foreach (var hit in Physics.RaycastAll(from, move.normalized, move.magnitude, -1, QueryTriggerInteraction.Collide))
        {
            var water = hit.collider != null && hit.collider.isTrigger
                ? hit.collider.GetComponent<WaterCollider>()
                : null;
            if (water != null) return water;
        }

        return null;
    }

    /// <summary>
    /// Moves the camera after the body has moved: out of the head in first person, orbiting
    /// the hips otherwise.
    /// </summary>
    public static void LateTick()
    {
        if (!Active) return;
        var p = Player.Local;
        var cam = Cam;
        if (p == null || cam == null || p.Avatar == null) return;

        var r = p.Avatar.ActiveRagdoll;
        if (r == null || r.RootRigidbody == null) return;

        // Effects only exist on a live avatar - the captured head bone can outlive it.
        var head = s_firstPerson ? Head(p) : null;
        if (head != null) UpdateFirstPerson(cam, head);
        else UpdateCamera(cam, r.RootRigidbody.transform.position);
    }

    /// <summary>
    /// Switches between first and third person while ragdolled.
    /// </summary>
    public static void ToggleView()
    {
        if (Active) SetFirstPerson(!s_firstPerson);
    }

    private static void SetFirstPerson(bool on)
    {
        if (on == s_firstPerson) return;

        var cam = Cam;
        var player = Player.Local;
        // Without a head bone the view stays in third person.
        if (on && Head(player) == null) return;

        s_firstPerson = on;
        var lens = cam != null ? cam.Camera : null;

        if (on)
        {
            // Whatever look the body has is the zero.
            s_fpYaw = 0f;
            s_fpPitch = 0f;

            // A near clip plane close to the lens, so nearby parts of the body are not cut.
            if (lens != null)
            {
                s_savedNearClip = lens.nearClipPlane;
                // Min keeps a near clip that is already smaller.
                lens.nearClipPlane = Mathf.Min(lens.nearClipPlane, FirstPersonNearClip);
            }
            HideHead(player);
        }
        else
        {
            // -1 marks that nothing was saved.
            if (lens != null && s_savedNearClip > 0f) lens.nearClipPlane = s_savedNearClip;
            s_savedNearClip = -1f;
            ShowHead();

            // Back to the third person orbit from wherever the camera is looking now.
            if (cam != null) s_yaw = cam.transform.rotation.eulerAngles.y;
            s_pitch = 20f;
            s_camDist = Math.Max(1.5f, RagdollMod.Cfg.CameraDistance.Value);
        }
    }

    /// <summary>
    /// The forward reads straight off the head bone, with the mouse look added on top, and
    /// the position is just in front of the head.
    /// </summary>
    private static void UpdateFirstPerson(PlayerCamera cam, Transform head)
    {
        var mouse = Mouse.current;
        if (mouse != null)
        {
            var look = mouse.delta.ReadValue() * RagdollMod.Cfg.CameraSensitivity.Value;
            // Mouse look is limited to 110° either side and 80° up or down from where the head
            // points.
            s_fpYaw = Mathf.Clamp(s_fpYaw + look.x, -110f, 110f);
            s_fpPitch = Mathf.Clamp(s_fpPitch - look.y, -80f, 80f);
        }

        // At the moment of going limp this equals the body's upright yaw. After that it turns with
        // the head bone.
        var skeleton = head.rotation * s_headToView;
        var rotation = skeleton * Quaternion.Euler(s_fpPitch, s_fpYaw, 0f);
        var pos = head.position + skeleton * new Vector3(0f, 0.08f, 0.12f); // eyes: in front of the skull, up a little

        var t = cam.transform;
        t.SetPositionAndRotation(pos, rotation);

        // The lens may sit at an offset from the anchor; move the anchor so the lens itself
        // ends up at the eyes.
        var lens = cam.Camera != null ? cam.Camera.transform : t;
        if (lens != t)
        {
            // The anchor is rotated so that the lens, not the anchor, ends at the wanted rotation.
            // The position is corrected only afterwards, because the lens position depends on the
            // anchor's rotation.
            t.rotation = rotation * Quaternion.Inverse(lens.rotation) * t.rotation;
            t.position += pos - lens.position;
        }
    }

    /// <summary>
    /// Small renderers centred near the head - the head and what is worn on it - are switched
    /// to shadows only, so the lens sits inside nothing. Larger ones (limbs, torso, outfits)
    /// stay visible, and disabled renderers are skipped.
    /// </summary>
    private static void HideHead(Player player)
    {
        var head = Head(player);
        if (head == null || player.Avatar == null) return;

        var headPos = head.position;
        foreach (var r in player.Avatar.GetComponentsInChildren<Renderer>())
        {
            // Renderers already shadows-only are skipped, so each is recorded once and restored to
            // its own mode.
            if (r == null || !r.enabled || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
            var b = r.bounds;
            // Within 30 cm of the head and under 0.4 m of extent counts as the head or something
            // worn on it.
            if (Vector3.Distance(b.center, headPos) > 0.3f) continue;
            if (b.extents.magnitude > 0.4f) continue; // limb, torso or an outfit - not the head
            s_hiddenHead.Add((r, r.shadowCastingMode));
            r.shadowCastingMode = ShadowCastingMode.ShadowsOnly; // keeps its shadow
        }
    }

    private static void ShowHead()
    {
        foreach (var (r, mode) in s_hiddenHead)
        {
            try { if (r != null) r.shadowCastingMode = mode; }
            catch { }
        }
        s_hiddenHead.Clear();
    }

    private static void BeginCamera(PlayerCamera cam)
    {
        var t = cam.transform;
        s_yaw = t.rotation.eulerAngles.y;
        s_pitch = 20f;
        s_camDist = Math.Max(1.5f, RagdollMod.Cfg.CameraDistance.Value);
        s_camPos = t.position;

        // Override first, then the look lock.
        try { cam.OverrideTransform(t.position, t.rotation, 0f, false); }
        catch (Exception e) { RagdollMod.Verbose("OverrideTransform failed: " + e.Message); }
        try { cam.SetCanLook(false); }
        catch { }

        // This is read before the overlay is disabled, so Release can restore it.
        s_overlayWasEnabled = cam.OverlayCamera != null && cam.OverlayCamera.enabled;
        if (cam.OverlayCamera != null) cam.OverlayCamera.enabled = false;
    }

    /// <summary>
    /// Orbits the body with the mouse, pulling in where something is in the way.
    /// </summary>
    private static void UpdateCamera(PlayerCamera cam, Vector3 hips)
    {
        var mouse = Mouse.current;
        if (mouse != null)
        {
            var look = mouse.delta.ReadValue() * RagdollMod.Cfg.CameraSensitivity.Value;
            // Yaw is unbounded. Pitch stays between 30° below and 80° above.
            s_yaw += look.x;
            s_pitch = Mathf.Clamp(s_pitch - look.y, -30f, 80f);
        }

        var rot = Quaternion.Euler(s_pitch, s_yaw, 0f);

        var target = hips + Vector3.up * 0.3f;
        var dir = rot * Vector3.back;
        float want = Math.Max(1.5f, RagdollMod.Cfg.CameraDistance.Value);
        var pm = Movement;
        int mask = pm != null ? pm.GroundDetectionMask.value : Physics.DefaultRaycastLayers;
        // A 0.25 m sphere is swept from the aim point. The camera stops 0.1 m short of a hit,
        // never closer than 0.4 m.
        if (Physics.SphereCast(target, 0.25f, dir, out var hit, want, mask, QueryTriggerInteraction.Ignore))
            want = Mathf.Max(0.4f, hit.distance - 0.1f);

        // Closes on walls at once, opens back up gently.
        s_camDist = want < s_camDist ? want : Mathf.MoveTowards(s_camDist, want, 6f * Time.unscaledDeltaTime);

        s_camPos = target + dir * s_camDist;
        cam.transform.SetPositionAndRotation(s_camPos, rot);
    }

    /// <summary>
    /// Lets go and gets up. The ground under the body is found first, then everything is
    /// released and the player is moved there, facing the way the camera was.
    /// </summary>
    /// <param name="at">Where to get up (feet position) instead of the ground under the body.</param>
    public static void StandUp(Vector3? at = null)
    {
        if (!Active) return;
        var p = Player.Local;
        var pm = Movement;
        if (p == null || pm == null || pm.Controller == null)
        {
            Reset();
            return;
        }

        var controller = pm.Controller;
        // The resting spot is read before Release, because once the ragdoll is disabled the root
        // rigidbody no longer marks where the body lies.
        var feetAt = controller.transform.position;
        if (p.Avatar != null && p.Avatar.ActiveRagdoll != null && p.Avatar.ActiveRagdoll.RootRigidbody != null)
        {
            var hips = p.Avatar.ActiveRagdoll.RootRigidbody.position;
            feetAt = Physics.Raycast(hips + Vector3.up * 0.5f, Vector3.down, out var hit,
                5f, pm.GroundDetectionMask.value, QueryTriggerInteraction.Ignore)
                ? hit.point
                // No ground under the body: a little below the hips.
                : hips - Vector3.up * 0.9f;
        }
        // An explicit spot wins over the ground under the body, as when the body has fallen out of
        // the world.
        if (at.HasValue) feetAt = at.Value;

        Release(p, pm, true);
        var center = controller.center;
        // The controller's transform is placed so the capsule bottom sits 5 cm above feetAt. With
        // center (0,1,0) and height 2 that is feetAt.y - 1 + 1 + 0.05, so the transform ends at
        // feetAt.y + 0.05.
        var feet = new Vector3(feetAt.x - center.x, feetAt.y - center.y + controller.height * 0.5f + 0.05f, feetAt.z - center.z);
        // A CharacterController overrides a transform position set while it is enabled, so it is
        // switched off for the move and then put back to whatever state Release left it in.
        bool wasEnabled = controller.enabled;
        controller.enabled = false;
        controller.transform.position = feet;
        controller.enabled = wasEnabled;
        try { pm.Teleport(feetAt + Vector3.up * 0.05f, true); }
        catch (Exception e) { RagdollMod.Log.Warning("Teleport to body failed: " + e.Message); }
        // Release has already left first person, which reloads s_yaw from the camera, so the
        // player faces the last view in either mode.
        try { pm.SetRotation(Quaternion.Euler(0f, s_yaw, 0f)); }
        catch { }
    }

    private static void Release(Player player, PlayerMovement pm, bool unragdoll)
    {
        // The first person view is undone before anything else is given back.
        SetFirstPerson(false);
        // Active is cleared before restoring, so the ticks stop driving the body and camera.
        Active = false;

        RestorePlayerColliders();
        RestoreSolid();
        foreach (var (rb, mode, interp) in s_bodyModes)
        {
            try
            {
                if (rb == null) continue;
                rb.collisionDetectionMode = mode;
                rb.interpolation = interp;
            }
            catch { }
        }
        s_bodyModes.Clear();

        if (unragdoll)
        {
            try { if (player.Avatar != null && player.Avatar.Ragdolled) player.Avatar.DisableRagdoll(); }
            catch (Exception e) { RagdollMod.Log.Warning("DisableRagdoll failed: " + e.Message); }
        }
        try { player.SetThirdPersonMeshesVisibility(s_meshesWereVisible); }
        catch { }

        // The controller is enabled before movement that uses it.
        pm.Controller.enabled = true;
        pm.enabled = true;
        pm.movementY = 0f;
        pm.CanMove = true;
        pm.CanJump = true;

        var cam = Cam;
        if (cam != null)
        {
            if (cam.OverlayCamera != null) cam.OverlayCamera.enabled = s_overlayWasEnabled;
            try { cam.StopTransformOverride(0.2f, true, false); }
            catch (Exception e) { RagdollMod.Verbose("StopTransformOverride failed: " + e.Message); }
        }
    }

    /// <summary>Called when the player mounts something: cancels a pending ragdoll and gets up.</summary>
    public static void OnMounting()
    {
        // A pending ragdoll is cancelled even when not yet limp.
        s_pending = false;
        if (Active) StandUp();
    }

    /// <summary>
    /// Forgets all recorded state without touching any object. It is used when the player or
    /// movement is gone.
    /// </summary>
    public static void Reset()
    {
        Active = false;
        s_pending = false;
        s_mountAfterStand = null;
        s_ignored.Clear();
        s_bodyModes.Clear();
        s_colliderStates.Clear();
        s_firstPerson = false;
        s_startFirstPerson = null;
        s_savedNearClip = -1f;
        s_hiddenHead.Clear();
    }
}
