/*
 * Advances the player's equipment to its next nozzle as a one-shot effect. Start runs a chain of
 * checks: the player exists, the equipment manager is alive, the selected equipment is spawned and
 * a loadout exists. Each missing piece returns Retry with its own error. It then compares the
 * current nozzle with the one a step ahead and rotates only when they differ. Any exception is
 * logged and also reported as Retry.
 */
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects.Implementations
{
  [Effect("rotate_nozzle")]
  public class RotateNozzle : Effect
  {
    public RotateNozzle(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    public override EffectResponse Start(EffectRequest request)
    {
      try
      {
        PWS.PlayerCharacter ?player = Game.Player;
        if (player == null)
        {
          return EffectResponse.Retry(request.ID, StandardErrors.Unavailable);
        }

        PWS.EquipmentManager ?equipment = player.EquipmentManager;
        if (!Game.Alive(equipment))
        {
          return EffectResponse.Retry(request.ID, StandardErrors.StateError);
        }

        if (!equipment.IsSelectedEquipmentSpawned)
        {
          return EffectResponse.Retry(request.ID, StandardErrors.TooBusy);
        }

        PWS.WasherConfiguration ?configuration = Game.Loadout;
        if (configuration == null)
        {
          return EffectResponse.Retry(request.ID, StandardErrors.StateError);
        }

        PWS.NozzleData ?current    = configuration.Nozzle;
        PWS.NozzleData ?candidate  = configuration.NextNozzle(1);

        // Identity is compared through Game.PointerOf. A null candidate, or one matching the
        // current nozzle, means rotating would change nothing, so the request ends as a Failure
        // instead of a Retry.
        if ((candidate == null) || Game.PointerOf(candidate) == Game.PointerOf(current))
        {
          return EffectResponse.Failure(request.ID, StandardErrors.Invalid, "The player only has one nozzle for this washer.");
        }

        equipment.RotateNozzle();

        return EffectResponse.Success(request.ID);
      }
      catch (System.Exception e)
      {
        PriroTiaMod.Instance.Logger.LogError($"PriroTia Error: {e}");
        return EffectResponse.Retry(request.ID);
      }
    }
  }
}
