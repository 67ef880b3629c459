/*
 * Whether the game can take effects right now: the local player and its movement controller are
 * alive. The answer is read once per frame, after PriroTiaMod.Update invalidates it, and reused by
 * the scheduler and the overlay for the rest of that frame.
 */
namespace PriroTia
{
    public class GameStateManager
    {
        private readonly PriroTiaMod m_mod;
        private bool? m_ready;

        public GameStateManager(PriroTiaMod mod)
        {
            m_mod = mod;
        }

        public void InvalidateStateCache()
        {
            m_ready = null;
        }

        public void UpdateGameState()
        {
            if (m_ready == null)
                m_ready = Game.PlayerReady;
        }

        public bool IsReady()
        {
            UpdateGameState();
            return m_ready == true;
        }
    }
}
