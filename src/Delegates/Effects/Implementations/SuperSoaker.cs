/*
 * Multiplies the nozzle's m_playerPushPower by 8 for a timed effect through NozzleSettingsEffect's
 * Capture, Apply and Restore hooks. Apply scales the captured m_push, not the current value, so a
 * push of 1.5 becomes 12 however often Apply runs.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Boosts only the PLAYER pushback (m_playerPushPower); the object pushback is
  // untouched. The value is captured and restored on the nozzle's settings.
  [Effect("super_soaker", 25f, true)]
  public class SuperSoaker : NozzleSettingsEffect
  {
    private float m_push;

    public SuperSoaker(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override void Capture(PWS.WasherClassNozzleSettings s) => m_push = s.m_playerPushPower;
    protected override void Apply(PWS.WasherClassNozzleSettings s) => s.m_playerPushPower = m_push * 8f;
    protected override void Restore(PWS.WasherClassNozzleSettings s) => s.m_playerPushPower = m_push;
  }
}
