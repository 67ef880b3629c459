/*
 * Cuts m_movementSpeed to 35 percent for a timed effect through MovementStatEffect, which captures
 * the original and restores it later. For example, a speed of 4 becomes 1.4.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  [Effect("slow_down", 30f, new[] { "speed_up", "slow_down" })]
  public class SlowDown : MovementStatEffect
  {
    public SlowDown(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Multiplier => 0.35f;
    protected override float Read(PWS.PhysicalCharacterController controller) => controller.m_movementSpeed;
    protected override void Write(PWS.PhysicalCharacterController controller, float value) => controller.m_movementSpeed = value;
  }
}
