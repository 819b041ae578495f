// Stand-in for the Motorcycle_Pack plug-in (assembly ScheduleIBikePack): its crash state per bike,
// which the mod reads through reflection, and the wipeout that sets it, for the host to call.
using System.Collections.Generic;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace ScheduleIBikePack
{
    public static class BikeRecovery
    {
        public class CrashPolicy { public bool CrashPending { get; set; } }
        public class BikeState { public CrashPolicy Policy = new(); }

        // Keyed by the bike's instance id.
        static readonly Dictionary<int, BikeState> states = new();

        /// <summary>Tips the bike onto its side, marks its crash pending and throws the rider out.</summary>
        public static void Wipeout(LandVehicle bike)
        {
            bike.transform.rotation = Quaternion.Euler(0f, bike.transform.rotation.eulerAngles.y, 90f);
            if (!states.TryGetValue(bike.GetInstanceID(), out var state)) states[bike.GetInstanceID()] = state = new BikeState();
            state.Policy.CrashPending = true;
            bike.ExitVehicle();
        }
    }
}
