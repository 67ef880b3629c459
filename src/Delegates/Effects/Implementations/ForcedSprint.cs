/*
 * Makes the player sprint for a timed effect by setting the static ForceSprintPatch.Active flag on
 * at start and off at stop. Start only checks that Game.Input exists and returns Retry as
 * Unavailable otherwise.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Switches the sprint Harmony patch on for the duration of the effect.
  [Effect("forced_sprint", 30f, new[] { "forced_sprint", "force_crouch" })]
  public class ForcedSprint : Effect
  {
    public ForcedSprint(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
      if (Game.Input == null)
        return EffectResponse.Retry(request.ID, StandardErrors.Unavailable);

      PriroTia.Harmony.ForceSprintPatch.Active = true;
      return EffectResponse.Success(request.ID);
    }

    public override EffectResponse Stop(EffectRequest request)
    {
      // Stop clears the flag with no input check, so the patch is switched off even if input has
      // gone away.
      PriroTia.Harmony.ForceSprintPatch.Active = false;
      return EffectResponse.Finished(request.ID);
    }
  }
}
