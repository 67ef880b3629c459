/*
 * The mod's settings, bound once from BepInEx's config file (BepInEx/config/EvveTix.PriroTia.cfg).
 * The file is written with the defaults on first run and read back on every later one.
 */
using BepInEx.Configuration;

namespace PriroTia.UI
{
    public class ModConfig
    {
        private readonly ConfigEntry<bool> m_showMessages;
        private readonly ConfigEntry<bool> m_showConnectionStatus;
        private readonly ConfigEntry<float> m_messageSeconds;
        private readonly ConfigEntry<float> m_panelRightMargin;
        private readonly ConfigEntry<float> m_panelTopPercent;

        /// <summary>
        /// Each Bind registers its entry with the default given here; a value for that key already
        /// in the file replaces the default when it can be read.
        /// </summary>
        public ModConfig(ConfigFile config)
        {
            // All five settings share the Overlay section, so in the file they sit under one
            // [Overlay] header with the keys spelled as written here.
            m_showMessages = config.Bind("Overlay", "ShowMessages", true,
                "Show the overlay's short messages (forced notices such as connection changes always show).");
            m_showConnectionStatus = config.Bind("Overlay", "ShowConnectionStatus", true,
                "Show the connection status row.");
            m_messageSeconds = config.Bind("Overlay", "MessageSeconds", 4f,
                "How long a message stays, in seconds.");
            // No acceptable range is bound for the panel values, so a negative margin or a percent
            // above 100 is passed on unchanged.
            m_panelRightMargin = config.Bind("Overlay", "PanelRightMargin", 16f,
                "Distance of the card from the right edge, in pixels.");
            m_panelTopPercent = config.Bind("Overlay", "PanelTopPercent", 20f,
                "Distance of the card from the top, in percent of the screen height.");
        }

        /// <summary>
        /// These getters read Value on every call instead of caching it, so a change made to an
        /// entry while the game runs shows on the next read.
        /// </summary>
        public bool ShowMessages => m_showMessages.Value;
        public bool ShowConnectionStatus => m_showConnectionStatus.Value;
        public float MessageSeconds => m_messageSeconds.Value;
        public float PanelRightMargin => m_panelRightMargin.Value;
        public float PanelTopPercent => m_panelTopPercent.Value;
    }
}
