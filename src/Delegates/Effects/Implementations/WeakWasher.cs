/*
 * Cuts the live wash equipment's ray rate for a timed effect. Start and Tick both go through
 * ApplyTo, which records the instance and its current rate before writing the reduced one, so
 * m_target and m_baseline always describe the last instance changed. Stop writes the baseline back
 * only if that instance is still alive.
 */
using System;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // One quarter of the active gun's ray rate, as a duration effect.
  //
  // Only the live WashEquipment instance is touched; its original rate is
  // captured on apply and written back on Stop.
  [Effect("weak_washer", 30f, true)]
  public class WeakWasher : Effect
  {
    private const float RATE_MULTIPLIER = 0.25f;

    private PWS.WashEquipment ?m_target;
    private int m_baseline;

    public WeakWasher(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    private void ApplyTo(PWS.WashEquipment wash)
    {
      m_target   = wash;
      m_baseline = wash.m_raysPerSecond;
      // Example: a rate of 30 times 0.25 is 7.5, which the cast truncates to 7. A rate of 3 gives
      // 0.75, truncated to 0, which Math.Max lifts to 1, so the rate never drops below 1.
      wash.m_raysPerSecond = Math.Max(1, checked((int) (m_baseline * RATE_MULTIPLIER)));
    }

    public override EffectResponse Start(EffectRequest request)
    {
      PWS.WashEquipment ?wash = Game.Wash;
      if (wash == null)
        return EffectResponse.Retry(request.ID, StandardErrors.StateError);

      ApplyTo(wash);
      return EffectResponse.Success(request.ID);
    }

    public override EffectResponse ?Tick(EffectRequest request)
    {
      PWS.WashEquipment ?wash = Game.Wash;
      if (wash == null)
        return null;

      // If the wash equipment is replaced mid-effect, the captured baseline is
      // stale; capture and apply again on the new instance.
      if (!Game.Same(wash, m_target))
      {
        ApplyTo(wash);
      }
      return null;
    }

    public override EffectResponse Stop(EffectRequest request)
    {
      try
      {
        if (Game.Alive(m_target))
        {
          m_target!.m_raysPerSecond = m_baseline;
        }
      }
      catch (Exception e)
      {
        PriroTiaMod.Instance.Logger.LogError($"PriroTia Error ending weak_washer: {e}");
      }
      finally
      {
        // The target is cleared even when the restore throws, so this effect keeps no reference to
        // the old instance after it ends.
        m_target = null;
      }
      return EffectResponse.Finished(request.ID);
    }
  }
}
