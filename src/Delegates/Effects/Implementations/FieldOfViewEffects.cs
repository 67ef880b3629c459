/*
 * Keeps the player's current camera at a fixed field of view while the effect runs, then puts back
 * the camera's own value. Start records the chosen camera and its value before overwriting it.
 * Each Tick finds the camera again, moves the override when the camera mode switches, and
 * reapplies it if the value drifted. Stop restores the value, so m_target and m_original are
 * shared by all three calls.
 */
using System;
using BepInEx.Logging;
using ConnectorLib.JSON;
using PWS;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// Shared base for the two field-of-view effects. Applied to the camera the
    /// player is currently rendering through, kept in place on every tick, then
    /// restored on Stop.
    /// </summary>
    public abstract class FieldOfViewEffect : Effect
    {
        /// <summary>What we last applied to, so a camera-mode change swaps over cleanly.</summary>
        private Camera m_target;
        /// <summary>
        /// The camera's own field of view, read just before the override; it is meaningful only
        /// while m_target is set.
        /// </summary>
        private float m_original;

        protected abstract float TargetFov { get; }

        protected FieldOfViewEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        /// <summary>
        /// Overwrites m_original, so any previous target must be restored first or its own value
        /// would be lost.
        /// </summary>
        private void ApplyTo(Camera camera)
        {
            m_target = camera;
            m_original = camera.fieldOfView;
            camera.fieldOfView = TargetFov;
        }

        private static Camera ActiveCamera()
        {
            // A missing player, a dead camera or any exception all yield null, which Start turns
            // into a retry and Tick into a skipped tick.
            try
            {
                var player = Game.Player;
                if (player == null) return null;
                // Third-person mode uses ThirdPersonCamera; every other mode uses PlayerCamera.
                var cam = player.CameraMode == PlayerCharacter.PlayerCameraMode.ThirdPerson
                    ? player.ThirdPersonCamera : player.PlayerCamera;
                return Game.Alive(cam) ? cam : null;
            }
            catch { return null; }
        }

        public override EffectResponse Start(EffectRequest request)
        {
            var cam = ActiveCamera();
            if (cam == null) return EffectResponse.Retry(request.ID, StandardErrors.PlayerUnavailable);
            ApplyTo(cam);
            return EffectResponse.Success(request.ID);
        }

        public override EffectResponse Tick(EffectRequest request)
        {
            var cam = ActiveCamera();
            if (cam == null) return null;   // nobody playing right now; hold for a resume
            // A different camera means the mode switched, so the old camera gets its value back
            // before the new one is overridden.
            if (!Game.Same(cam, m_target))
            {
                RestoreTarget();
                ApplyTo(cam);
            }
            else if (!Mathf.Approximately(cam.fieldOfView, TargetFov))
            {
                // Rewritten only when the value differs beyond Mathf.Approximately's tolerance,
                // for example 60 while TargetFov is 22.
                cam.fieldOfView = TargetFov;
            }
            return null;
        }

        /// <summary>
        /// Writes the remembered camera's FOV back, if it is still alive, and
        /// forgets it. Exceptions are logged rather than swallowed.
        /// </summary>
        private void RestoreTarget()
        {
            try
            {
                if (Game.Alive(m_target)) m_target.fieldOfView = m_original;
            }
            catch (Exception e)
            {
                PriroTiaMod.Instance.Logger.LogError($"PriroTia Error restoring {GetType().Name}: {e}");
            }
            finally
            {
                // Cleared even when the write throws, so a later restore never touches that camera
                // again.
                m_target = null;
            }
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            RestoreTarget();
            return EffectResponse.Finished(request.ID);
        }
    }

    [EffectAttribute("tunnel_vision", 25, "tunnel_vision", "fisheye")]
    public class TunnelVision : FieldOfViewEffect
    {
        public TunnelVision(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        protected override float TargetFov => 22;                              // narrow the view
    }

    [EffectAttribute("fisheye", 25, "tunnel_vision", "fisheye")]
    public class Fisheye : FieldOfViewEffect
    {
        public Fisheye(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        protected override float TargetFov => 130;                              // widen the view
    }
}
