/*
 * Cleans one random dirty wash target, or flashes all remaining dirt, on a viewer's request. In
 * co-op the host does the cleaning through a relay keyed by a byte, which RelayKind and
 * RegisterHostAction must share. The host reports back with a byte status: 0 done, 1 nothing
 * dirty, 2 no game or failure.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using ConnectorLib.JSON;
using PriroTia;
using PriroTia.UI;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// Cleans a random dirty wash target. The host cleans its own target; in
    /// co-op the host carries out the same action on request.
    /// </summary>
    [EffectAttribute("clean_random_object")]
    public class CleanRandomObject : RandomWashTargetEffect
    {
        public CleanRandomObject(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }
        /// <summary>
        /// Must equal the key passed to CoopRelay.ProvideHostAction below.
        /// </summary>
        protected override byte RelayKind => CoopRelay.KIND_CLEAN_RANDOM_OBJECT;

        /// <summary>
        /// Makes the same two calls as the host path, so local and relayed cleaning have the same
        /// effect.
        /// </summary>
        protected override bool Act(WashManager manager, TexturePainter.WashTarget target)
        {
            manager.SetWashTargetAsClean(target, true);
            manager.FlashWashTarget(target);
            return true;
        }

        /// <summary>
        /// The host's own Random instance for picking a target.
        /// </summary>
        private static readonly Random s_hostRandom = new Random(Environment.TickCount);

        /// <summary>
        /// Must run on the host, so that incoming kind-1 requests reach HostCleanRandomObject.
        /// </summary>
        public static void RegisterHostAction()
        {
            CoopRelay.ProvideHostAction(CoopRelay.KIND_CLEAN_RANDOM_OBJECT, HostCleanRandomObject);
        }

        private static byte HostCleanRandomObject(string viewer)
        {
            try
            {
                var manager = Game.WashManager;
                if (manager == null) return CoopRelay.REASON_ERROR;   // no host game

                var dirty = Game.DirtyWashTargets();
                if (dirty.Count == 0) return CoopRelay.REASON_NO_TARGETS;

                // Next(Count) returns 0 to Count-1, so with 3 dirty targets index 0, 1 or 2 is
                // picked.
                var target = dirty[s_hostRandom.Next(dirty.Count)];
                manager.SetWashTargetAsClean(target, true);
                manager.FlashWashTarget(target);
                Overlay.Show($"{viewer} used {EffectNames.Pretty("clean_random_object")} (co-op)", false);
                return CoopRelay.REASON_NONE;
            }
            catch (Exception e)
            {
                PriroTiaMod.Instance.Logger.LogError($"Co-op clean_random_object failed on the host: {e}");
                // Any exception during the host action reports the same status as having no game.
                return CoopRelay.REASON_ERROR;   // no host game
            }
        }
    }

    /// <summary>
    /// Flashes every dirty washable target.
    /// </summary>
    [EffectAttribute("highlight_dirt")]
    public class HighlightDirt : Effect
    {
        public HighlightDirt(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                var manager = Game.WashManager;
                // Having no wash manager counts as temporary, so the request is retried rather
                // than failed.
                if (manager == null) return EffectResponse.Retry(request.ID, StandardErrors.RetryTemp);
                // A flash or highlight already under way makes the request retry as busy instead
                // of starting another.
                if (manager.IsFlashingOrHighlighting) return EffectResponse.Retry(request.ID, StandardErrors.RetryBusy);

                manager.TriggerDirtHighlight();
                return EffectResponse.Success(request.ID);
            }
            catch (Exception e)
            {
                PriroTiaMod.Instance.Logger.LogError($"PriroTia Error: {e}");
                // Any other exception is logged and also becomes a retry.
                return EffectResponse.Retry(request.ID);
            }
        }
    }
}
