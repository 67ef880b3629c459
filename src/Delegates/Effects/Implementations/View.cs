/*
 * Two one-shot camera effects. Each asks CameraReady.Blocker whether the camera can move, answers
 * Retry with that error while it can't, and then passes a fixed angle to CameraTurn. Any exception
 * is logged and also answered with Retry rather than failure.
 */
using System;
using PriroTia.Harmony;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations;

[Effect("spin_around")]
public class SpinAround : Effect
{
    private const float SPIN_DEGREES = 180f;

    public SpinAround(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        try
        {
            // The pattern matches only a non-null result, so a null from Blocker lets the turn go
            // ahead.
            if (CameraReady.Blocker("spin_around") is StandardErrors blocked)
                return EffectResponse.Retry(request.ID, blocked);

            CameraTurn.BeginTurn("spin_around", SPIN_DEGREES);
            return EffectResponse.Success(request.ID);
        }
        catch (Exception e)
        {
            PriroTiaMod.Instance.Logger.LogError($"PriroTia Error: {e}");
            return EffectResponse.Retry(request.ID);
        }
    }
}

[Effect("look_up")]
public class LookUp : Effect
{
    /// <summary>
    /// Passed as pitch with zero yaw, so only the vertical view moves.
    /// </summary>
    private const float PITCH_DEGREES = -180f;

    public LookUp(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
        try
        {
            if (CameraReady.Blocker("look_up") is StandardErrors blocked)
                return EffectResponse.Retry(request.ID, blocked);

            CameraTurn.Nudge(0f, PITCH_DEGREES);
            return EffectResponse.Success(request.ID);
        }
        catch (Exception e)
        {
            PriroTiaMod.Instance.Logger.LogError($"PriroTia Error: {e}");
            return EffectResponse.Retry(request.ID);
        }
    }
}
