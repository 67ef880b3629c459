/*
 * Whether the camera effects can turn the view now: not without the player's camera, and not while
 * the CameraTurn patch has never run (the game's UpdateRotation is not being called, so a turn would
 * go nowhere). That case is warned about once.
 */
using ConnectorLib.JSON;

namespace PriroTia.Harmony
{
    public static class CameraReady
    {
        private static bool s_warnedNoHits;

        public static StandardErrors? Blocker(string code)
        {
            if (Game.Camera == null)
                return StandardErrors.PlayerUnavailable;

            if (CameraTurn.Hits == 0)
            {
                if (!s_warnedNoHits)
                {
                    s_warnedNoHits = true;
                    PriroTiaMod.Instance.Logger.LogWarning(
                        $"[{code}] the camera turn patch has not run yet - camera effects wait for it.");
                }
                return StandardErrors.Unavailable;
            }

            return null;
        }
    }
}
