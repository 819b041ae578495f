using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using S1Vehicles = Il2CppScheduleOne.Vehicles;

namespace EvteLor
{
    /// <summary>
    /// Knocks the player off a motorcycle in a crash, instead of them just falling out
    /// of the seat.
    ///
    /// How it works
    ///   Several things can call <c>LandVehicle.ExitVehicle</c>, and only the crash ones
    ///   should rag-doll you. So:
    ///     - <see cref="CrashFling"/> decides on the bike while you are still riding it,
    ///       using its speed plus (when Motorcycle_Pack is installed) its crash-pending
    ///       flag, and captures the hit direction.
    ///     - <see cref="ExitVehiclePatch"/> passes that result on after the exit.
    ///     - The crash then hands that direction to
    ///       <see cref="PlayerRagdoll.StartAfterVehicle"/>.
    /// </summary>
    internal static class MotoBail
    {
        const float Window = 0.25f;          // seconds of speed history kept
        const float ImpactDropKmh = 15f;     // speed lost in that window to call it a hit

        const float TippedUpDot = 0.42f;     // the bike's up-dot at or below this counts as tipped over
        const float MinFlingUp = 1.5f;      // launch speed: even a feet-first fall clears you upward off the bike
        const float MaxFlingUp = 4f;         // upper launch speed

        struct Sample { public float Time; public Vector3 Vel; }
        static readonly Queue<Sample> s_samples = new Queue<Sample>();
        static S1Vehicles.LandVehicle s_bike;  // the bike the crash below refers to
        static bool s_forceBail;

        // Motorcycle_Pack keeps a crash state per bike. Its fields are internal to that
        // plugin, so reads go through reflection and are resolved once.
        static bool s_packResolved;
        static FieldInfo s_packStates;       // BikeRecovery.states (static dictionary)

        /// <summary>True for motorcycles (vehicle code ending in "_motorcycle")</summary>
        internal static bool IsBike(S1Vehicles.LandVehicle lv)
        {
            // A null or empty vehicle code is never a bike.
            return lv != null
                && !string.IsNullOrEmpty(lv.vehicleCode)
                && lv.vehicleCode.EndsWith("_motorcycle", StringComparison.OrdinalIgnoreCase);
        }

        static S1Vehicles.LandVehicle RiddenBike(Player player, bool driving = true)
        {
            // Treat any failure as nothing being ridden.
            try
            {
                if (player == null || !player.IsInVehicle || player.CurrentVehicle == null) return null;
                var lv = player.CurrentVehicle.GetComponent<S1Vehicles.LandVehicle>();
                // With driving false a passenger seat also counts; otherwise only the local driver
                // does.
                return IsBike(lv) && (!driving || lv.LocalPlayerIsDriver) ? lv : null;
            }
            catch { return null; }
        }

        /// <summary>True while Motorcycle_Pack has a tip-over in flight for this bike</summary>
        static bool PackCrashPending(S1Vehicles.LandVehicle bike)
        {
            try
            {
                if (!s_packResolved)
                {
                    // Set before the search, so a missing plugin or failed lookup is tried and
                    // logged only once, not on every check.
                    s_packResolved = true;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Only the first assembly with this name is searched.
                        if (asm.GetName().Name != "ScheduleIBikePack") continue;
                        var t = asm.GetType("ScheduleIBikePack.BikeRecovery", false);
                        s_packStates = t?.GetField("states", BindingFlags.NonPublic | BindingFlags.Static);
                        break;
                    }
                    RagdollMod.Log.Msg(s_packStates != null
                        ? "Motorcycle_Pack found: its wipeouts throw you into a ragdoll."
                        : "Motorcycle_Pack crash state not found; bike crashes are detected from speed only.");
                }
                if (s_packStates == null) return false;
                var states = s_packStates.GetValue(null) as System.Collections.IDictionary;
                if (states == null) return false;
                // The plugin's dictionary is keyed by the bike's Unity instance ID; a bike with no
                // entry counts as no crash pending.
                object st = states.Contains(bike.GetInstanceID()) ? states[bike.GetInstanceID()] : null;
                object policy = st?.GetType().GetField("Policy")?.GetValue(st);
                var pending = policy?.GetType().GetProperty("CrashPending")?.GetValue(policy);
                // Anything but a boxed true, including a missing field or property, is treated as
                // false.
                return pending is bool b && b;
            }
            catch (Exception e)
            {
                RagdollMod.Verbose("Reading Motorcycle_Pack crash state failed: " + e.Message);
                return false;
            }
        }

        /// <summary>Velocity sample with the highest flat speed</summary>
        static Vector3 Fastest(Vector3 current, out float kmh)
        {
            var peak = current;
            // Flat ignores vertical speed, and 3.6 turns m/s into km/h: 10 m/s is 36 km/h.
            kmh = Flat(current) * 3.6f;
            foreach (var s in s_samples)
            {
                float k = Flat(s.Vel) * 3.6f;
                // Strict greater-than, so on a tie the current velocity is kept.
                if (k > kmh) { kmh = k; peak = s.Vel; }
            }
            return peak;
        }

        static float Flat(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }

        /// <summary>
        /// Keeps the last <see cref="Window"/> seconds of the ridden bike's velocity, so the exit can
        /// tell a hit from the speed lost. A new bike starts a new history.
        /// </summary>
        public static void FixedTick()
        {
            var bike = RiddenBike(Player.Local);
            if (bike != s_bike) Reset();
            if (bike == null || bike.Rb == null) return;
            s_bike = bike;

            s_samples.Enqueue(new Sample { Time = Time.time, Vel = bike.Rb.velocity });
            while (Time.time - s_samples.Peek().Time > Window) s_samples.Dequeue();
            // Latched, because the plugin may clear its flag before the exit runs.
            if (!s_forceBail && PackCrashPending(bike)) s_forceBail = true;
        }

        /// <summary>
        /// Called as the local player leaves a vehicle, while still seated. For a crash off the bike
        /// they sit on, the velocity to throw them with: the travel before the hit, with an upward
        /// part kept between <see cref="MinFlingUp"/> and <see cref="MaxFlingUp"/>. Otherwise null.
        /// </summary>
        internal static Vector3? CrashFling(S1Vehicles.LandVehicle vehicle)
        {
            var bike = RiddenBike(Player.Local, false);
            if (bike == null || bike != vehicle) return null;

            // The history only speaks for the bike it was taken on.
            if (bike != s_bike) Reset();
            var now = bike.Rb != null ? bike.Rb.velocity : Vector3.zero;
            var peak = Fastest(now, out float peakKmh);
            float drop = peakKmh - Flat(now) * 3.6f;
            bool crash = s_forceBail
                || PackCrashPending(bike)
                || Vector3.Dot(bike.transform.up, Vector3.up) <= TippedUpDot
                || drop >= ImpactDropKmh;
            Reset();
            if (!crash) return null;

            RagdollMod.Log.Msg($"Bike crash at {peakKmh:F0} km/h (lost {drop:F0} km/h): thrown off.");
            peak.y = Mathf.Clamp(peak.y, MinFlingUp, MaxFlingUp);
            return peak;
        }

        /// <summary>
        /// Clears the speed history and crash target so samples from one ride don't carry over into
        /// the next.
        /// </summary>
        public static void Reset()
        {
            s_samples.Clear();
            s_bike = null;
            s_forceBail = false;
        }
    }

    /// <summary>A motorcycle crash rag-dolls the player out of the seat.</summary>
    [HarmonyPatch(typeof(S1Vehicles.LandVehicle), nameof(S1Vehicles.LandVehicle.ExitVehicle))]
    static class ExitVehiclePatch
    {
        /// <summary>
        /// Runs while the player is still seated, so the bike and its crash state can be read. A
        /// null __state means no crash; an exception is logged and also leaves it null, so the exit
        /// still goes ahead.
        /// </summary>
        static void Prefix(S1Vehicles.LandVehicle __instance, out Vector3? __state)
        {
            __state = null;
            try { __state = MotoBail.CrashFling(__instance); }
            catch (Exception e) { RagdollMod.Log.Error("Checking for a bike crash failed: " + e); }
        }

        /// <summary>
        /// Runs after the exit, taking the fling direction captured in Prefix.
        /// </summary>
        static void Postfix(Vector3? __state)
        {
            if (__state == null) return;      // not a crash
            try
            {
                var local = Player.Local;
                // The exit can leave the player seated, and a ragdoll started then would fight the
                // seat.
                if (local != null && !local.IsInVehicle)
                    PlayerRagdoll.StartAfterVehicle(__state.Value);
                else
                    RagdollMod.Log.Msg("Still on the bike after the crash (no room to dismount), so no ragdoll.");
            }
            catch (Exception e) { RagdollMod.Log.Error("Ragdolling off the bike failed: " + e); }
        }
    }

    /// <summary>
    /// Mounting a skateboard hauls the player back up out of the lean, but the upright
    /// is a timed interpolation, so the frames it takes render over the floating ragdoll
    /// and make it jerky. Ending the ragdoll before the original Mount() lets that
    /// interpolation start from the settled standing pose.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.Skating.Skateboard_Equippable), nameof(Il2CppScheduleOne.Skating.Skateboard_Equippable.Mount))]
    static class MountPatch
    {
        static void Prefix()
        {
            // An exception is logged and swallowed so the mount itself still runs.
            try { PlayerRagdoll.OnMounting(); }
            catch (Exception e) { RagdollMod.Log.Error("Standing up for skateboard mount failed: " + e); }
        }
    }
}
