/*
 * Holds the trigger down for a timed effect: Force sets both fire flags true at start and on every
 * tick through InputFlagEffect.
 */
using System;
using ConnectorLib.JSON;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Fire input is pinned on and the fire-enabled flag forced true while the
  // effect runs. Stop releases fire so normal input handling resumes.
  [Effect("stuck_trigger", 20f, new[] { "clogged_nozzle", "stuck_trigger" })]
  public class StuckTrigger : InputFlagEffect
  {
    public StuckTrigger(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override void Force(BaseInput input)
    {
      input.FireEnabled = true;
      input.Fire = true;
    }

    public override EffectResponse Stop(EffectRequest request)
    {
      try
      {
        BaseInput ?input = Game.Input;
        if (input != null)
        {
          // FireEnabled stays true as Force left it. Fire is cleared, not restored to a captured
          // value, so the trigger reads as released even if it was held when the effect began.
          input.Fire = false;
        }
      }
      catch (Exception e)
      {
        PriroTiaMod.Instance.Logger.LogError($"PriroTia Error ending stuck_trigger: {e}");
      }
      return EffectResponse.Finished(request.ID);
    }
  }
}
