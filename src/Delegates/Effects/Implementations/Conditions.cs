/*
 * Three timed effects. DrunkCamera feeds CameraTurn a small sway on every tick and clears it on
 * Stop. The two invert effects change look-axis flags in Start and put them back in Stop. Start
 * answers Retry while the camera, settings or PlayerInput is missing, and the fields it sets are
 * what Tick and Stop rely on.
 */
using System;
using PriroTia.Harmony;
using ConnectorLib.JSON;
using UnityEngine;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations;

[Effect("drunk_camera", 30f, true)]
public class DrunkCamera : Effect
{
    private const float SWAY_DEGREES_PER_SECOND = 40f;
    private const float SWAY_PERIOD_SECONDS = 1.4f;

    private float m_elapsed;

    public DrunkCamera(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        if (CameraReady.Blocker("drunk_camera") is StandardErrors blocked)
            return EffectResponse.Retry(request.ID, blocked);

        // Each run starts at phase zero, where both sines are 0, instead of continuing from a
        // previous run.
        m_elapsed = 0f;
        return EffectResponse.Success(request.ID);
    }

    public override EffectResponse Tick(EffectRequest request)
    {
        // A frame without a camera is skipped whole and m_elapsed doesn't advance, so the sway
        // resumes where it paused.
        if (Game.Camera == null) return null;

        float delta = PriroTiaMod.DeltaTime;
        m_elapsed += delta;

        // The sine of elapsed time, times a rate, times delta, gives a per-frame step that follows
        // frame time. At 0.35 s the sine is 1, so a 0.02 s frame turns 40 × 0.02 = 0.8 degrees.
        // The first 0.7 s drift about 40 × 1.4 / π ≈ 17.8 degrees one way, and the next 0.7 s
        // bring the view back.
        float yaw = Mathf.Sin(m_elapsed * Mathf.PI * 2f / SWAY_PERIOD_SECONDS)
            * SWAY_DEGREES_PER_SECOND * delta;
        // Pitch runs on a 0.84 s period at 16 degrees per second, so the combined sway repeats
        // only every 4.2 s, which is three yaw periods and five pitch periods.
        const float PITCH_PERIOD_SECONDS = SWAY_PERIOD_SECONDS * 0.6f;
        float pitch = Mathf.Sin(m_elapsed * Mathf.PI * 2f / PITCH_PERIOD_SECONDS)
            * 16f * delta;
        CameraTurn.Nudge(yaw, pitch);
        return null;
    }

    public override EffectResponse Stop(EffectRequest request)
    {
        CameraTurn.Clear();
        return EffectResponse.Finished(request.ID);
    }
}

[Effect("invert_look_y", 30f, true)]
public class InvertLookY : Effect
{
    private bool m_applied;

    public InvertLookY(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    /// <summary>
    /// Toggles rather than sets, so a second call undoes the first as long as nothing else changed
    /// these three flags in between.
    /// </summary>
    private static void Flip(GameSettings settings)
    {
        settings.InvertMouseYAxis = !settings.InvertMouseYAxis;
        settings.InvertControllerLeftStickYAxis = !settings.InvertControllerLeftStickYAxis;
        settings.InvertControllerRightStickYAxis = !settings.InvertControllerRightStickYAxis;
    }

    public override EffectResponse Start(EffectRequest request)
    {
        GameSettings settings = Game.Settings;
        if (settings == null)
            return EffectResponse.Retry(request.ID, StandardErrors.MESSAGE_NOT_READY);

        Flip(settings);
        // Stop flips back only when this is set, so a Start that never got here leaves the
        // settings alone.
        m_applied = true;
        return EffectResponse.Success(request.ID);
    }

    public override EffectResponse Stop(EffectRequest request)
    {
        // Best-effort restore; the timed entry ends either way.
        try
        {
            GameSettings settings = Game.Settings;
            if (m_applied && settings != null)
                Flip(settings);
        }
        catch (Exception e)
        {
            PriroTiaMod.Instance.Logger.LogError($"PriroTia Error ending invert_look_y: {e}");
        }
        finally
        {
            // Cleared in every case, so a repeated Stop never flips a second time.
            m_applied = false;
        }

        return EffectResponse.Finished(request.ID);
    }
}

[Effect("invert_look_x", 30f, true)]
public class InvertLookX : Effect
{
    // The PlayerInput instance that was written, so Stop restores only that one.
    private PlayerInput m_target;
    /// <summary>
    /// The flag's value on m_target before inversion; ApplyTo overwrites it whenever Tick moves to
    /// a new instance.
    /// </summary>
    private bool m_original;

    public InvertLookX(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    private void ApplyTo(PlayerInput input)
    {
        m_target = input;
        m_original = input.m_invertLookX;
        input.m_invertLookX = !m_original;
    }

    public override EffectResponse Start(EffectRequest request)
    {
        PlayerInput playerInput = Game.PlayerInput;
        if (playerInput == null)
            return EffectResponse.Retry(request.ID, StandardErrors.MESSAGE_NOT_READY);

        ApplyTo(playerInput);
        return EffectResponse.Success(request.ID);
    }

    public override EffectResponse Tick(EffectRequest request)
    {
        PlayerInput playerInput = Game.PlayerInput;
        if (playerInput == null)
            return null;

        // A new PlayerInput instance gets the inversion applied again.
        if (!Game.Same(playerInput, m_target))
            ApplyTo(playerInput);

        return null;
    }

    public override EffectResponse Stop(EffectRequest request)
    {
        // Best-effort restore of the written instance; the timed entry ends either way.
        try
        {
            // When Game.Alive rejects m_target, nothing is written back.
            if (Game.Alive(m_target))
                m_target.m_invertLookX = m_original;
        }
        catch (Exception e)
        {
            PriroTiaMod.Instance.Logger.LogError($"PriroTia Error ending invert_look_x: {e}");
        }
        finally
        {
            m_target = null;
        }

        return EffectResponse.Finished(request.ID);
    }
}
