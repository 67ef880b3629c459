/*
 * Base for effects that change the washer's loadout. Start checks the player, equipment, spawned
 * selection and loadout in that order, answering each missing piece with Retry and its own error.
 * It then compares Identify before and after the subclass's Swap. Exceptions are logged and
 * retried.
 */
using System;
using PriroTia.Harmony;
using ConnectorLib.JSON;
using UnityEngine;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations;

public abstract class LoadoutChangeEffect : Effect
{
    protected LoadoutChangeEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected abstract void Swap(EquipmentManager equipment);

    // What is held right now. A swap that ends where it started is no swap at all.
    protected abstract string Identify(WasherConfiguration configuration);

    protected abstract string NothingToSwapTo { get; }

    public override EffectResponse Start(EffectRequest request)
    {
        try
        {
            PlayerCharacter player = Game.Player;
            if (player == null)
                return EffectResponse.Retry(request.ID, StandardErrors.MESSAGE_NOT_READY);

            EquipmentManager equipment = player.EquipmentManager;
            if (!Game.Alive(equipment))
                return EffectResponse.Retry(request.ID, StandardErrors.MESSAGE_INVALID_STATE);

            if (!equipment.IsSelectedEquipmentSpawned)
                return EffectResponse.Retry(request.ID, StandardErrors.MESSAGE_NOT_AVAILABLE);

            WasherConfiguration loadout = Game.Loadout;
            if (loadout == null)
                return EffectResponse.Retry(request.ID, StandardErrors.MESSAGE_INVALID_STATE);

            string before = Identify(loadout);

            Swap(equipment);

            // Game.Loadout is read again because Swap may replace it; if it is now null, the
            // earlier object is identified instead.
            string after = Identify(Game.Loadout ?? loadout);
            // Equal strings mean the swap changed nothing, for example when there is only one
            // option to move to. That case gets Failure carrying NothingToSwapTo rather than
            // Retry.
            if (string.Equals(before, after, StringComparison.Ordinal))
                return EffectResponse.Failure(request.ID, StandardErrors.UNAVAILABLE_EFFECT_STATUS, NothingToSwapTo);

            return EffectResponse.Success(request.ID);
        }
        catch (Exception e)
        {
            PriroTiaMod.Instance.Logger.LogError($"PriroTia Error: {e}");
            return EffectResponse.Retry(request.ID);
        }
    }
}
