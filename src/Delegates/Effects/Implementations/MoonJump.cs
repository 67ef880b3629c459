/*
 * Triples m_jumpHeight for a timed effect through MovementStatEffect's capture, scale and restore
 * cycle. For example, a jump height of 1.2 becomes 3.6.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Scales the controller's jump height.
  [Effect("moon_jump", 30f, true)]
  public class MoonJump : MovementStatEffect
  {
    public MoonJump(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override float Multiplier => 3f;
    protected override float Read(PWS.PhysicalCharacterController controller) => controller.m_jumpHeight;
    protected override void Write(PWS.PhysicalCharacterController controller, float value) => controller.m_jumpHeight = value;
  }
}
