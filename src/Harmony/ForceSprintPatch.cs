using HarmonyLib;
using PWS;

namespace PriroTia.Harmony
{
    /// <summary>
    /// Holds sprint down after the game reads its input, while forced_sprint runs.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInput), nameof(PlayerInput.UpdateInput))]
    public static class ForceSprintPatch
    {
        public static bool Active;

        [HarmonyPostfix]
        public static void Postfix(PlayerInput __instance)
        {
            if (Active)
                __instance.Sprint = true;
        }
    }
}
