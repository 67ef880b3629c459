/*
 * Multiplies m_movementSpeed by 2.5 for a timed effect, using MovementStatEffect to capture, scale
 * and restore it. For example, a base speed of 4 becomes 10.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Scales the controller's movement speed.
  [Effect("speed_up", 30f, new[] { "speed_up", "slow_down" })]
  public class SpeedUp : MovementStatEffect
  {
    public SpeedUp(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Multiplier => 2.5f;
    protected override float Read(PWS.PhysicalCharacterController controller) => controller.m_movementSpeed;
    protected override void Write(PWS.PhysicalCharacterController controller, float value) => controller.m_movementSpeed = value;
  }
}
