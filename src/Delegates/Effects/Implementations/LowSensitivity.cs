/*
 * Drops m_lookSpeed to a quarter for a timed effect through MovementStatEffect, which restores the
 * captured value at stop. For example, a look speed of 2 becomes 0.5.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  [Effect("low_sensitivity", 30f, new[] { "high_sensitivity", "low_sensitivity" })]
  public class LowSensitivity : MovementStatEffect
  {
    public LowSensitivity(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Multiplier => 0.25f;
    protected override float Read(PWS.PhysicalCharacterController controller) => controller.m_lookSpeed;
    protected override void Write(PWS.PhysicalCharacterController controller, float value) => controller.m_lookSpeed = value;
  }
}
