/*
 * Base for timed effects that multiply one float stat on the movement controller. Subclasses
 * supply the multiplier and a Read/Write pair for their field. ApplyTo records the controller and
 * the stat's current value, then writes that value times Multiplier. Start applies once, Tick
 * applies again only when Game.Movement returns a different instance, and Stop writes the baseline
 * back to the recorded instance if it is still alive.
 */
using System;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // A single scalar movement stat on the live controller, scaled over the
  // duration and restored to the captured baseline on Stop.
  //
  // Restore writes the captured baseline value, which is exact for a single
  // effect or non-overlapping effects. If two of these stat effects overlap,
  // the first to finish restores its own captured baseline, which may itself
  // be the other effect's active modified value. The same applies when the
  // controller is replaced: the baseline is captured again from the new
  // instance.
  public abstract class MovementStatEffect : Effect
  {
    private PWS.PhysicalCharacterController ?m_target;
    private float m_baseline;

    protected MovementStatEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected abstract float Multiplier { get; }

    protected abstract float Read(PWS.PhysicalCharacterController controller);

    protected abstract void Write(PWS.PhysicalCharacterController controller, float value);

    private void ApplyTo(PWS.PhysicalCharacterController controller)
    {
      m_target = controller;
      m_baseline = Read(controller);
      // Example: with Multiplier 2.5 and a read value of 4, m_baseline becomes 4 and 10 is
      // written. Because ApplyTo reads the live value, a second call on the same instance would
      // capture the scaled 10 as the baseline. Tick avoids this by applying only to a new
      // instance.
      Write(controller, m_baseline * Multiplier);
    }

    public override EffectResponse Start(EffectRequest request)
    {
      PWS.PhysicalCharacterController ?controller = Game.Movement;
      if (controller == null)
        return EffectResponse.Retry(request.ID, StandardErrors.Unavailable);

      ApplyTo(controller);
      return EffectResponse.Success(request.ID);
    }

    public override EffectResponse ?Tick(EffectRequest request)
    {
      PWS.PhysicalCharacterController ?controller = Game.Movement;

      // The movement controller may be missing or replaced; chase the
      // new instance silently, never erroring on the transient null.
      if (controller == null)
        return null;

      if (!Game.Same(controller, m_target))
      {
        ApplyTo(controller);
      }
      return null;
    }

    public override EffectResponse Stop(EffectRequest request)
    {
      try
      {
        // Restore the baseline onto the captured instance if it is still
        // alive, and quietly skip a dead one.
        if (Game.Alive(m_target))
        {
          Write(m_target!, m_baseline);
        }
      }
      catch (Exception e)
      {
        PriroTiaMod.Instance.Logger.LogError($"PriroTia Error restoring {GetType().Name}: {e}");
      }
      finally
      {
        m_target = null;
      }
      return EffectResponse.Finished(request.ID);
    }
  }
}
