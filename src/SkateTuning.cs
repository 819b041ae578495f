using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace EvteLor;

/// <summary>What the mod reads off the skateboard the local player rides.</summary>
internal static class SkateTuning
{
    /// <summary>
    /// The ridden board's velocity, or null when not skating. The board's body carries the
    /// speed; the walking controller stands still under a rider.
    /// </summary>
    public static Vector3? BoardVelocity
    {
        get
        {
            try
            {
                var board = Player.Local != null ? Player.Local.ActiveSkateboard : null;
                return board != null && board.Rb != null ? board.Rb.velocity : null;
            }
            catch { return null; }
        }
    }
}
