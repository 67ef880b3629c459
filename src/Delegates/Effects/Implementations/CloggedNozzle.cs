/*
 * Blocks firing for a timed effect by having InputFlagEffect force both fire flags off at start
 * and on every tick.
 */
using System;
using ConnectorLib.JSON;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Fire input is zeroed and the fire-enabled flag pinned off, so holding the
  // trigger produces nothing.
  [Effect("clogged_nozzle", 15f, new[] { "clogged_nozzle", "stuck_trigger" })]
  public class CloggedNozzle : InputFlagEffect
  {
    public CloggedNozzle(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override void Force(BaseInput input)
    {
      input.FireEnabled = false;
      input.Fire = false;
    }

    public override EffectResponse Stop(EffectRequest request)
    {
      try
      {
        BaseInput ?input = Game.Input;
        if (input != null)
        {
          // Only FireEnabled is restored here. Fire stays false until something else sets it.
          input.FireEnabled = true;
        }
      }
      catch (Exception e)
      {
        PriroTiaMod.Instance.Logger.LogError($"PriroTia Error ending clogged_nozzle: {e}");
      }
      // Errors during release are logged, and Finished is still returned, so the effect always
      // ends.
      return EffectResponse.Finished(request.ID);
    }
  }
}
