using System;
using HarmonyLib;
using PWS;
using UnityEngine;

namespace PriroTia.Harmony
{

    /// <summary>
    /// Runs the camera turn after the game's UpdateRotation.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCameraController), nameof(PlayerCameraController.UpdateRotation))]
    public static class CameraTurnPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                CameraTurn.AfterUpdateRotation();
            }
            catch (Exception e)
            {
                PriroTiaMod.Instance.Logger.LogError(
                    $"Camera turn patch error: {e}");
            }
        }
    }

    /// <summary>
    /// Turns the look through a postfix on
    /// PlayerCameraController.UpdateRotation. That method may run more than
    /// once a frame, so everything gathered is applied once, on the frame's
    /// first run:
    ///
    ///  - nudges add to HorizontalLookRotation / VerticalLookRotation and
    ///    rotate the matching look pivot by the same delta
    ///  - a turn by a fixed angle is worked off frame by frame against the
    ///    measured camera yaw; after its first LOOK_FRAMES frames it turns
    ///    the player's transform instead of the look.
    /// </summary>
    public static class CameraTurn
    {
        // A turn within this many degrees of its target counts as done.
        private const float DONE_DEGREES = 2f;
        private const int LOOK_FRAMES = 3;

        private static int s_hits;

        /// <summary>
        /// How many times the patched UpdateRotation has run - a steady
        /// count means the patch is not being called.
        /// </summary>
        public static int Hits => System.Threading.Volatile.Read(ref s_hits);
        private static float s_pendingYaw;
        private static float s_pendingPitch;

        // A turn in progress, worked off one frame at a time.
        private static bool s_turning;
        private static string s_turnName = string.Empty;
        private static float s_remaining;
        private static float s_lastYaw;
        private static float s_requested;
        private static int s_frames;
        private static int s_lastFrame = -1;

        /// <summary>
        /// Accumulates a look nudge for the next frame's first run of
        /// UpdateRotation. Sign: yaw changes
        /// HorizontalLookRotation/m_horizontalLook, pitch changes
        /// VerticalLookRotation/m_verticalLook.
        /// </summary>
        public static void Nudge(float yaw, float pitch)
        {
            s_pendingYaw += yaw;
            s_pendingPitch += pitch;
        }

        public static void Clear()
        {
            s_pendingYaw = 0f;
            s_pendingPitch = 0f;
        }


        /// <summary>
        /// Turns the look by a fixed angle and settles on it, measured
        /// against the camera's actual yaw rather than a speed.
        /// </summary>
        public static void BeginTurn(string name, float degrees)
        {
            s_turning = true;
            s_turnName = name;
            s_remaining = degrees;
            s_requested = 0f;
            s_frames = 0;

            var camera = Game.Camera;
            s_lastYaw = Game.Alive(camera) ? MeasureYaw(camera) : 0f;
        }

        public static void CancelTurn()
        {
            s_turning = false;
        }

        // Frames a turn may take before it gives up.
        private const int MAX_FRAMES = 12;

        /// <summary>
        /// Called as a postfix on PlayerCameraController.UpdateRotation.
        /// </summary>
        internal static void AfterUpdateRotation()
        {
            System.Threading.Interlocked.Increment(ref s_hits);

            // Only the first run each frame does any work.
            if (Time.frameCount == s_lastFrame)
                return;
            s_lastFrame = Time.frameCount;

            var camera = Game.Camera;
            if (!Game.Alive(camera))
                return;

            float yaw = MeasureYaw(camera);
            float nudgeYaw = s_pendingYaw;
            float nudgePitch = s_pendingPitch;

            s_pendingYaw = 0f;
            s_pendingPitch = 0f;

            float turnYaw = AdvanceTurn(yaw);

            if (nudgeYaw + turnYaw == 0f && nudgePitch == 0f)
                return;

            Apply(camera, nudgeYaw + turnYaw, nudgePitch);
        }

        private static float AdvanceTurn(float yaw)
        {
            if (!s_turning)
                return 0f;

            // Once a request is out, the remaining angle is paid from the
            // measured motion.
            if (s_requested != 0f)
            {
                float moved = Mathf.DeltaAngle(s_lastYaw, yaw);

                // A half turn measures as -180 or +180 alike; it counts in
                // the direction that was requested.
                if (Mathf.Abs(moved) >= 180f - DONE_DEGREES && moved * s_requested < 0f)
                    moved = -moved;

                s_remaining -= moved;
            }

            s_lastYaw = yaw;

            if (Mathf.Abs(s_remaining) <= DONE_DEGREES)
            {
                s_turning = false;
                return 0f;
            }

            if (s_frames >= MAX_FRAMES)
            {
                s_turning = false;
                PriroTiaMod.Instance.Logger.LogWarning(
                    $"[{s_turnName}] gave up with {s_remaining:F0} degrees "
                    + "unturned - neither the look rotation, the look "
                    + "pivot nor the player transform moved the camera.");
                return 0f;
            }

            float yawRequest = s_remaining;
            s_frames++;
            s_requested = yawRequest;

            // The first LOOK_FRAMES frames turn the look; after that the
            // player's transform is turned instead.
            if (s_frames > LOOK_FRAMES)
            {
                RotatePlayer(yawRequest);
                return 0f;
            }

            return yawRequest;
        }

        /// <summary>
        /// Adds yaw and pitch to the look fields and rotates the matching
        /// look pivots by the same delta.
        /// </summary>
        private static void Apply(PlayerCameraController camera, float yaw, float pitch)
        {
            if (yaw != 0f)
            {
                camera.HorizontalLookRotation += yaw;
                var horizontal = camera.m_horizontalLook;
                if (Game.Alive(horizontal))
                    horizontal.localRotation *= Quaternion.Euler(0f, yaw, 0f);
            }

            if (pitch != 0f)
            {
                camera.VerticalLookRotation += pitch;
                var vertical = camera.m_verticalLook;
                if (Game.Alive(vertical))
                    vertical.localRotation *= Quaternion.Euler(pitch, 0f, 0f);
            }
        }

        /// <summary>
        /// Turns the player's transform about world up. Pitch is
        /// deliberately absent.
        /// </summary>
        private static void RotatePlayer(float yaw)
        {
            var player = Game.Player;
            if (!Game.Alive(player))
                return;

            player.transform.Rotate(0f, yaw, 0f, Space.World);
        }

        /// <summary>
        /// World yaw the camera points along, in degrees - from the camera's
        /// forward vector, or from TargetDirection when there is no camera.
        /// </summary>
        private static float MeasureYaw(PlayerCameraController camera)
        {
            Vector3 direction;
            var unityCamera = camera.m_camera;
            if (Game.Alive(unityCamera))
                direction = unityCamera.transform.forward;
            else
                direction = camera.TargetDirection;

            if (direction.x == 0f && direction.z == 0f)
                return 0f;

            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }
    }
}
