/*
 * Base for timed effects that hold input flags in a fixed state. Start and Tick both fetch
 * Game.Input and hand it to the subclass's Force. Start returns Retry when input is missing, while
 * Tick just skips that frame. Any flag that changed between ticks is therefore set again on the
 * next one. Each subclass writes its own Stop.
 */
using ConnectorLib.JSON;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Forces input flags on the live input object at start and on every tick.
  public abstract class InputFlagEffect : Effect
  {
    protected abstract void Force(BaseInput input);

    protected InputFlagEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
      BaseInput ?input = Game.Input;
      if (input == null)
        return EffectResponse.Retry(request.ID, StandardErrors.Unavailable);

      Force(input);
      return EffectResponse.Success(request.ID);
    }

    public override EffectResponse ?Tick(EffectRequest request)
    {
      BaseInput ?input = Game.Input;
      if (input == null)
        return null;

      Force(input);
      return null;
    }
  }
}
