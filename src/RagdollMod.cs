/*
 * Connects the ragdoll and bike logic to MelonLoader's callbacks. Initialization creates the
 * settings and keeps the logger in static fields that the later callbacks use. Each frame, two
 * configured keys are checked and forwarded to PlayerRagdoll; each fixed step runs MotoBail before
 * PlayerRagdoll. Each callback catches and logs its own exceptions, so a failure is reported and
 * the next call still runs.
 */
using System;
using MelonLoader;
using UnityEngine.InputSystem;

[assembly: MelonInfo(typeof(EvteLor.RagdollMod), "RagdollMod", "1.0.0", "EvteLor")]

namespace EvteLor;

/// <summary>
/// The mod MelonLoader creates: reads the settings, binds the keys and drives the ragdoll and
/// the bike crash check from the game's frames. MountPatch and ExitVehiclePatch are applied by
/// MelonLoader from this assembly, so nothing is patched here.
/// </summary>
public class RagdollMod : MelonMod
{
    internal static MelonLogger.Instance Log;
    internal static Settings Cfg;

    /// <summary>The entries of the RagdollMod section in UserData/MelonPreferences.cfg.</summary>
    internal sealed class Settings
    {
        public MelonPreferences_Entry<float> LaunchMultiplier, TumbleStrength, CameraDistance, CameraSensitivity;
        public MelonPreferences_Entry<bool> Verbose;
        public MelonPreferences_Entry<Key> RagdollKey, ViewKey;
    }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        var cat = MelonPreferences.CreateCategory("RagdollMod");
        // Each entry takes the value saved in the preferences file when one is there; otherwise
        // the default shown here is written to the file and used.
        Cfg = new Settings
        {
            LaunchMultiplier = cat.CreateEntry("LaunchMultiplier", 1f, "Launch multiplier", "Times the speed you were going when you go limp"),
            TumbleStrength = cat.CreateEntry("TumbleStrength", 1f, "Tumble strength", "How hard the body pitches over in the direction of travel"),
            CameraDistance = cat.CreateEntry("CameraDistance", 4f, "Camera distance", "Metres from the body in third person (at least 1.5)"),
            CameraSensitivity = cat.CreateEntry("CameraSensitivity", 0.15f, "Camera sensitivity", "Degrees per pixel of mouse while limp"),
            Verbose = cat.CreateEntry("Verbose", false, "Verbose", "Log the failures that are otherwise skipped quietly"),
            RagdollKey = cat.CreateEntry("RagdollKey", Key.G, "Ragdoll key", "Go limp, or get up again"),
            ViewKey = cat.CreateEntry("ViewKey", Key.V, "View key", "First or third person while limp"),
        };
    }

    /// <summary>Logs only with the Verbose setting on.</summary>
    internal static void Verbose(string message)
    {
        // Before initialization Cfg is null, so messages are dropped rather than throwing.
        if (Cfg != null && Cfg.Verbose.Value) Log.Msg(message);
    }

    public override void OnUpdate()
    {
        try
        {
            var keys = Keyboard.current;
            // The keyboard can be absent, in which case no key is read but Tick still runs.
            if (keys != null && keys[Cfg.RagdollKey.Value].wasPressedThisFrame) PlayerRagdoll.Toggle();
            if (keys != null && keys[Cfg.ViewKey.Value].wasPressedThisFrame) PlayerRagdoll.ToggleView();
            PlayerRagdoll.Tick();
        }
        catch (Exception e) { Log.Error("Ragdoll update failed: " + e); }
    }

    public override void OnFixedUpdate()
    {
        try
        {
            // MotoBail runs before PlayerRagdoll on every fixed step.
            MotoBail.FixedTick();
            PlayerRagdoll.FixedTick();
        }
        catch (Exception e) { Log.Error("Ragdoll physics update failed: " + e); }
    }

    public override void OnLateUpdate()
    {
        try { PlayerRagdoll.LateTick(); }
        catch (Exception e) { Log.Error("Ragdoll camera update failed: " + e); }
    }
}
