/*
 * Moves the player to the next pressure washer through the shared LoadoutChangeEffect flow,
 * supplying the swap call, the gun name that identifies a configuration, and the message used when
 * nothing else is unlocked.
 */
using ConnectorLib.JSON;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations
{
  [Effect("switch_gun")]
  public class SwitchGun : LoadoutChangeEffect
  {
    public SwitchGun(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected override void Swap(EquipmentManager equipment) => equipment.SwitchGun(1);

    protected override string Identify(WasherConfiguration configuration) => configuration.PressureGunName;

    protected override string NothingToSwapTo => "The player has not unlocked another pressure washer yet.";
  }
}
