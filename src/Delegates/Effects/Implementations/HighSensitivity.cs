/*
 * Raises m_lookSpeed by 3.5 times for a timed effect through MovementStatEffect, which restores
 * the captured value at stop. For example, a look speed of 2 becomes 7.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Scales the controller's look speed.
  [Effect("high_sensitivity", 30f, new[] { "high_sensitivity", "low_sensitivity" })]
  public class HighSensitivity : MovementStatEffect
  {
    public HighSensitivity(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Multiplier => 3.5f;
    protected override float Read(PWS.PhysicalCharacterController controller) => controller.m_lookSpeed;
    protected override void Write(PWS.PhysicalCharacterController controller, float value) => controller.m_lookSpeed = value;
  }
}
