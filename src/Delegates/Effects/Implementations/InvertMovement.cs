/*
 * Reverses movement for a timed effect by setting the static InvertMovementPatch.Active flag on at
 * start and off at stop. Start requires Game.Input and returns Retry as Unavailable without it.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Switches the movement-inverting Harmony patch on for the duration of the effect.
  [Effect("invert_movement", 25f, true)]
  public class InvertMovement : Effect
  {
    public InvertMovement(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
      if (Game.Input == null)
        return EffectResponse.Retry(request.ID, StandardErrors.Unavailable);

      PriroTia.Harmony.InvertMovementPatch.Active = true;
      return EffectResponse.Success(request.ID);
    }

    public override EffectResponse Stop(EffectRequest request)
    {
      // The flag is static, so clearing it here switches the patch off no matter which instance
      // set it.
      PriroTia.Harmony.InvertMovementPatch.Active = false;
      return EffectResponse.Finished(request.ID);
    }
  }
}
