/*
 * Base of every effect. The scheduler calls Start with the client app's request; a timed effect then
 * gets Tick every frame while it runs and Stop at its end. A null from Start means "still working":
 * Start is called again next frame with the same request.
 */
using System.Reflection;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects
{
    public abstract class Effect
    {
        protected readonly PriroTiaMod m_mod;
        protected readonly NetworkClient m_client;

        protected Effect(PriroTiaMod mod, NetworkClient client)
        {
            m_mod = mod;
            m_client = client;
            Info = GetType().GetCustomAttribute<EffectAttribute>();
        }

        public EffectAttribute Info { get; }

        public abstract EffectResponse Start(EffectRequest request);

        public virtual EffectResponse Tick(EffectRequest request)
        {
            return null;
        }

        public virtual EffectResponse Stop(EffectRequest request)
        {
            return EffectResponse.Finished(request.ID);
        }
    }
}
