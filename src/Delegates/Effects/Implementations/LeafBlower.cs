/*
 * Multiplies the nozzle's m_objectPushPower by 10 for a timed effect through
 * NozzleSettingsEffect's Capture, Apply and Restore hooks. Apply works from the captured m_push,
 * so 0.8 becomes 8 however often it runs.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Boosts only the OBJECT pushback; the player's own pushback is untouched.
  [Effect("leaf_blower", 25f, true)]
  public class LeafBlower : NozzleSettingsEffect
  {
    private float m_push;

    public LeafBlower(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override void Capture(PWS.WasherClassNozzleSettings s) => m_push = s.m_objectPushPower;
    protected override void Apply(PWS.WasherClassNozzleSettings s) => s.m_objectPushPower = m_push * 10f;
    protected override void Restore(PWS.WasherClassNozzleSettings s) => s.m_objectPushPower = m_push;
  }
}
