/*
 * Holds the player crouched for a timed effect. Start crouches through both controller calls, and
 * Tick repeats them only when the crouch state has drifted off Crouching. Stop sets the state back
 * to Off. Each step fetches the controller afresh from Game.Movement instead of keeping one.
 */
using System;
using ConnectorLib.JSON;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations
{
  // Pins the avatar in a full crouch.
  //
  // The crouch state is re-asserted whenever it is no longer Crouching.
  // SetCrouchingState performs the transition; ForceCrouchingState makes sure
  // the state is applied even when it is already current.
  [Effect("force_crouch", 25f, new[] { "force_crouch", "forced_sprint" })]
  public class ForceCrouch : Effect
  {
    public ForceCrouch(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    private static void Crouch(BaseCharacterController controller)
    {
      controller.SetCrouchingState(BaseInput.CharacterCrouchState.Crouching, true);
      controller.ForceCrouchingState(BaseInput.CharacterCrouchState.Crouching);
    }

    public override EffectResponse Start(EffectRequest request)
    {
      BaseCharacterController ?controller = Game.Movement;
      // A missing controller at start returns Retry as Unavailable, whereas Tick treats the same
      // case as a skipped frame.
      if (controller == null)
        return EffectResponse.Retry(request.ID, StandardErrors.Unavailable);

      Crouch(controller);
      return EffectResponse.Success(request.ID);
    }

    public override EffectResponse ?Tick(EffectRequest request)
    {
      BaseCharacterController ?controller = Game.Movement;

      // The movement controller may be missing for a moment; skip silently,
      // never erroring on the transient null.
      if (controller == null)
        return null;

      if (controller.CharacterCrouchState != BaseInput.CharacterCrouchState.Crouching)
      {
        Crouch(controller);
      }
      return null;
    }

    public override EffectResponse Stop(EffectRequest request)
    {
      // Restore upright, the neutral default.
      try
      {
        BaseCharacterController ?controller = Game.Movement;
        if (controller != null)
        {
          // Release passes false where Crouch passes true and skips ForceCrouchingState, so
          // leaving the crouch uses the ordinary state change only.
          controller.SetCrouchingState(BaseInput.CharacterCrouchState.Off, false);
        }
      }
      catch (Exception e)
      {
        PriroTiaMod.Instance.Logger.LogError($"PriroTia Error ending force_crouch: {e}");
      }
      // Finished is returned even when the controller is missing or the call throws, so the effect
      // always ends.
      return EffectResponse.Finished(request.ID);
    }
  }
}
