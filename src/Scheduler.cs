/*
 * The one place that turns the client app's requests into effect calls, on the main thread in Tick.
 * An unknown code fails; a request while the player is gone, or one that conflicts with a running
 * timed effect, is retried. A null from Start keeps the request waiting, and Start runs again next
 * frame. A timed effect that started counts down its attribute's seconds, ticking every frame, and is
 * stopped at the end; while the game is not ready the countdown holds and the client app is told.
 */
using System.Collections.Generic;
using System.Linq;
using ConnectorLib.JSON;
using PriroTia.Delegates.Effects;

namespace PriroTia
{
    public class Scheduler
    {
        private sealed class TimedEffect
        {
            public Effect Effect;
            public EffectRequest Request;
            public float Remaining;
            public bool Paused;
        }

        private readonly PriroTiaMod m_mod;
        private readonly NetworkClient m_client;
        private readonly List<TimedEffect> m_running = new List<TimedEffect>();
        private readonly List<(Effect effect, EffectRequest request)> m_waiting = new List<(Effect, EffectRequest)>();

        public Scheduler(PriroTiaMod mod, NetworkClient client)
        {
            m_mod = mod;
            m_client = client;
        }

        /// <summary>
        /// The running timed effects, for the overlay.
        /// </summary>
        public static UI.Overlay.ActiveEffect[] ActiveTimedEffects()
        {
            var scheduler = PriroTiaMod.Instance?.Scheduler;
            if (scheduler == null)
                return new UI.Overlay.ActiveEffect[0];

            return scheduler.m_running
                .Select(t => new UI.Overlay.ActiveEffect(UI.EffectNames.Pretty(t.Request.code), t.Remaining,
                    t.Effect.Info.Duration, t.Paused))
                .ToArray();
        }

        public void Tick()
        {
            bool ready = m_mod.GameStateManager.IsReady();
            TickRunning(ready);

            // Requests still working from last frame go first, then the new ones.
            var waiting = m_waiting.ToArray();
            m_waiting.Clear();
            foreach (var (effect, request) in waiting)
                Run(effect, request);

            while (m_client.TryTakeRequest(out var request))
                Begin(request, ready);
        }

        private void TickRunning(bool ready)
        {
            foreach (var timed in m_running.ToArray())
            {
                if (timed.Paused != !ready)
                {
                    timed.Paused = !ready;
                    m_client.Send(ready ? EffectResponse.Resumed(timed.Request.ID) : EffectResponse.Paused(timed.Request.ID));
                }
                if (timed.Paused)
                    continue;

                timed.Effect.Tick(timed.Request);
                timed.Remaining -= PriroTiaMod.DeltaTime;
                if (timed.Remaining > 0f)
                    continue;

                m_running.Remove(timed);
                m_client.Send(timed.Effect.Stop(timed.Request));
            }
        }

        private void Begin(EffectRequest request, bool ready)
        {
            if (!m_mod.EffectLoader.TryGet(request.code, out var effect))
            {
                m_client.Send(EffectResponse.Failure(request.ID, StandardErrors.UnknownEffect, $"Unknown effect {request.code}."));
                return;
            }
            if (!ready)
            {
                m_client.Send(EffectResponse.Retry(request.ID, StandardErrors.PlayerUnavailable));
                return;
            }
            if (m_running.Any(t => effect.Info.Conflicts.Contains(t.Effect.Info.Code)))
            {
                m_client.Send(EffectResponse.Retry(request.ID, StandardErrors.TooBusy));
                return;
            }
            Run(effect, request);
        }

        private void Run(Effect effect, EffectRequest request)
        {
            EffectResponse response;
            try
            {
                response = effect.Start(request);
            }
            catch (System.Exception e)
            {
                m_mod.Logger.LogError($"PriroTia Error starting {request.code}: {e}");
                response = EffectResponse.Retry(request.ID);
            }

            if (response == null)
            {
                m_waiting.Add((effect, request));
                return;
            }

            if (response.status == EffectStatus.Success)
            {
                if (effect.Info.IsTimed)
                    m_running.Add(new TimedEffect { Effect = effect, Request = request, Remaining = effect.Info.Duration });
                else
                    m_mod.AnnounceInstantEffect(request.code, request.viewer);
            }
            m_client.Send(response);
        }
    }
}
