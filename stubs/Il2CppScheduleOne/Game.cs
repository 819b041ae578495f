// Stand-in for the game's own classes that the mod touches (Il2CppScheduleOne.*): the player, their
// movement, camera and avatar, water, skateboards and land vehicles. State the host sets, with the
// few behaviours the mod relies on.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Skating;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>One per local player; the component registers itself when it is made.</summary>
    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected PlayerSingleton() { Instance = (T)this; }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;
        public GameObject CurrentVehicle;
        public Skateboard ActiveSkateboard;
        public bool IsArrested, IsTased, IsSleeping, IsRagdolled;
        public PlayerHealth Health;
        public Avatar Avatar;
        public bool IsInVehicle => CurrentVehicle != null;
        public bool ThirdPersonMeshesVisibleToLocalPlayer { get; private set; }

        /// <summary>Shows or hides the avatar's meshes to the local player's own camera.</summary>
        public void SetThirdPersonMeshesVisibility(bool visible)
        {
            ThirdPersonMeshesVisibleToLocalPlayer = visible;
            foreach (var r in Avatar.GetComponentsInChildren<Renderer>()) r.enabled = visible;
        }

        public void DismountSkateboard() => ActiveSkateboard = null;
    }

    public class PlayerHealth : MonoBehaviour { public bool IsAlive = true; }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public CharacterController Controller;
        public Component CurrentLadder;
        public LayerMask GroundDetectionMask;
        public bool CanMove = true, CanJump = true;
        public float movementY, residualVelocityTimeRemaining;

        public void DismountLadder() => CurrentLadder = null;
        public void Teleport(Vector3 position, bool instant) => transform.position = position;
        public void SetRotation(Quaternion rotation) => transform.rotation = rotation;
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera, OverlayCamera;
        public bool CanLook { get; private set; } = true;
        (Vector3, Quaternion) _home;

        /// <summary>Takes the camera off its place on the player; StopTransformOverride puts it back.</summary>
        public void OverrideTransform(Vector3 position, Quaternion rotation, float lerpTime, bool local)
        {
            _home = (transform.localPosition, transform.localRotation);
            transform.SetPositionAndRotation(position, rotation);
        }

        public void StopTransformOverride(float lerpTime, bool reenableLook, bool returnToOriginalRotation)
        {
            (transform.localPosition, transform.localRotation) = _home;
            if (reenableLook) CanLook = true;
        }

        public void SetCanLook(bool canLook) => CanLook = canLook;
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public Ragdoll ActiveRagdoll;
        public AvatarEffects Effects;
        public bool Ragdolled { get; private set; }
        Vector3[] _pose;

        /// <summary>The bones go physical; their pose is kept for when the animator takes them back.</summary>
        public void EnableRagdoll()
        {
            Ragdolled = true;
            _pose = ActiveRagdoll.Rigidbodies.Select(rb => rb.transform.localPosition).ToArray();
            foreach (var rb in ActiveRagdoll.Rigidbodies) rb.isKinematic = false;
        }

        public void DisableRagdoll()
        {
            Ragdolled = false;
            var bones = ActiveRagdoll.Rigidbodies;
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].isKinematic = true;
                bones[i].velocity = Vector3.zero;
                bones[i].transform.localPosition = _pose[i];
            }
        }
    }

    public class AvatarEffects : MonoBehaviour { public Transform HeadBone; }

    public class Ragdoll : MonoBehaviour
    {
        public Rigidbody RootRigidbody;
        public Rigidbody[] Rigidbodies;
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>A trigger volume of water; the game warps a player who falls in back to dry land.</summary>
    public class WaterCollider : MonoBehaviour
    {
        public bool localPlayerBeingWarped;
        public Vector3 WarpPosition;   // the dry spot beside it

        public IEnumerator WarpPlayer()
        {
            localPlayerBeingWarped = true;
            yield return null;
            PlayerSingleton<PlayerMovement>.Instance.Teleport(WarpPosition, true);
            localPlayerBeingWarped = false;
        }
    }
}

namespace Il2CppScheduleOne.Skating
{
    public class Skateboard : MonoBehaviour
    {
        public Skateboard_Equippable Equippable => GetComponent<Skateboard_Equippable>();
        public Rigidbody Rb => GetComponent<Rigidbody>();
    }

    /// <summary>The board in hand. Mount is patched by mods, so it is never inlined.</summary>
    public class Skateboard_Equippable : MonoBehaviour
    {
        public bool IsRiding { get; private set; }

        /// <summary>Puts the board under the local player and rides it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Mount()
        {
            transform.position = Player.Local.transform.position;
            IsRiding = true;
            Player.Local.ActiveSkateboard = GetComponent<Skateboard>();
        }

        public void Dismount()
        {
            IsRiding = false;
            Player.Local.ActiveSkateboard = null;
        }
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public string vehicleCode;
        public bool LocalPlayerIsDriver;
        public Rigidbody Rb => GetComponent<Rigidbody>();

        /// <summary>
        /// The local player gets out and stands beside the vehicle, or stays seated when something
        /// is in the way there. Patched by mods, so it is never inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitVehicle()
        {
            var spot = transform.position + Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f) * Vector3.right * 1.5f;
            if (Physics.OverlapSphere(spot + Vector3.up, 0.4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).Length > 0) return;
            Player.Local.CurrentVehicle = null;
            LocalPlayerIsDriver = false;
            PlayerSingleton<PlayerMovement>.Instance.Teleport(spot, true);
        }
    }
}
