using HarmonyLib;
using PWS;

namespace PriroTia.Harmony
{
    /// <summary>
    /// Negates the movement the game read from its input, while invert_movement runs.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.UpdateInput))]
    public static class InvertMovementPatch
    {
        public static bool Active;

        [HarmonyPostfix]
        public static void Postfix(PlayerInput __instance)
        {
            if (Active)
                __instance.Move = -__instance.Move;
        }
    }
}
