/*
 * Base for effects that act on one random dirty wash target. A co-op guest cannot touch the host's
 * targets, so it asks the host through CoopRelay and polls the answer every frame (Start returns null
 * while it waits). Anyone else picks a dirty target locally and hands it to Act.
 */
using System;
using System.Collections.Generic;
using ConnectorLib.JSON;
using PWS;

namespace PriroTia.Delegates.Effects.Implementations
{
    public abstract class RandomWashTargetEffect : Effect
    {
        // How long a guest waits for the host before the request fails.
        private const float RELAY_TIMEOUT_SECONDS = 10f;

        private static readonly Random s_random = new Random();

        // Relay token of each request still waiting for the host, by request ID.
        private readonly Dictionary<uint, uint> m_tokens = new Dictionary<uint, uint>();

        protected RandomWashTargetEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        protected abstract byte RelayKind { get; }

        protected abstract bool Act(WashManager manager, TexturePainter.WashTarget target);

        public override EffectResponse Start(EffectRequest request)
        {
            if (Game.IsMultiplayerClient)
                return Relay(request);

            var manager = Game.WashManager;
            if (manager == null)
                return EffectResponse.Retry(request.ID, StandardErrors.RetryTemp);

            var dirty = Game.DirtyWashTargets();
            if (dirty.Count == 0)
                return EffectResponse.Failure(request.ID, StandardErrors.UNAVAILABLE_EFFECT_STATUS, "Nothing is left to clean.");

            return Act(manager, dirty[s_random.Next(dirty.Count)])
                ? EffectResponse.Success(request.ID)
                : EffectResponse.Failure(request.ID, StandardErrors.StateError);
        }

        private EffectResponse Relay(EffectRequest request)
        {
            if (!m_tokens.TryGetValue(request.ID, out var token))
            {
                // A host without the mod would never answer.
                if (CoopRelay.HostModState == CoopRelay.HostMod.Missing)
                    return EffectResponse.Failure(request.ID, StandardErrors.UNAVAILABLE_EFFECT_STATUS, "The host has no PriroTia mod.");

                var sent = CoopRelay.SendRequest(RelayKind, request.viewer);
                if (sent == null)
                    return EffectResponse.Failure(request.ID, StandardErrors.StateError, "The host could not be asked.");
                m_tokens[request.ID] = sent.Value;
                return null;
            }

            var answer = CoopRelay.Peek(token);
            if (answer?.outcome == CoopRelay.Outcome.Pending && answer.Value.waitedSeconds < RELAY_TIMEOUT_SECONDS)
            {
                CoopRelay.NudgePending(token);
                return null;
            }

            m_tokens.Remove(request.ID);
            CoopRelay.Forget(token);
            switch (answer?.outcome)
            {
                case CoopRelay.Outcome.Success:
                    return EffectResponse.Success(request.ID);
                case CoopRelay.Outcome.NoTargets:
                    return EffectResponse.Failure(request.ID, StandardErrors.UNAVAILABLE_EFFECT_STATUS, "Nothing is left to clean on the host.");
                default:
                    return EffectResponse.Failure(request.ID, StandardErrors.StateError, "The host did not carry it out.");
            }
        }
    }
}
