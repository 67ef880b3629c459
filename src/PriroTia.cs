/*
 * Bootstraps the mod inside an IL2CPP Unity game: the plugin's Load registers the MonoBehaviour
 * type with IL2CPP and attaches it to a hidden GameObject that persists across scene loads. Awake
 * then applies every Harmony patch class in the assembly and builds the game-state manager,
 * network client, effect loader and scheduler, all sharing this instance. Each frame, Update
 * handles the F8 and F9 hotkeys, announces connection changes, polls the co-op relay, refreshes
 * game state, ticks the scheduler and finally ticks the overlay. Other code reaches the mod
 * through the static Instance and the static Logger and Settings.
 */
using System.Reflection.Emit;
using System.IO;
using System;
using BepInEx;
using BepInEx.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using UnhollowerBaseLib.Attributes;
using UnityEngine;
using System.Reflection;
using System.Linq;
using BepInEx.Configuration;

namespace PriroTia
{
    [BepInPlugin(PriroTiaMod.MOD_GUID, PriroTiaMod.MOD_NAME, PriroTiaMod.MOD_VERSION)]
    public class PriroTiaPlugin : BasePlugin
    {
        internal new static ManualLogSource Logger { get; private set; }

        internal static UI.ModConfig Settings { get; private set; }

        public override void Load()
        {
            // Logger and Settings are set before any component exists, because PriroTiaMod
            // reads both through these static properties from Awake onward.
            Logger = Log;
            Settings = new UI.ModConfig(Config);

            try
            {
                // The type must be registered with IL2CPP before AddComponent can attach it; if
                // registration throws, the catch below logs the error and no component is ever
                // created.
                UnhollowerRuntimeLib.ClassInjector.RegisterTypeInIl2Cpp<PriroTiaMod>();
                GameObject modObject = new GameObject("PriroTia");
                // HideAndDontSave together with DontDestroyOnLoad keeps the object out of the
                // hierarchy and alive across scene changes, so Update keeps running for the whole
                // session.
                modObject.hideFlags = HideFlags.HideAndDontSave;
                GameObject.DontDestroyOnLoad(modObject);
                modObject.AddComponent<PriroTiaMod>();

                Log.LogInfo($"{PriroTiaMod.MOD_NAME} loaded.");
            }
            catch(Exception e)
            {
                Log.LogError($"PriroTia failed to load: {e}");
            }
        }
    }
    public class PriroTiaMod : MonoBehaviour
    {
        /// <summary>
        /// Unhollower needs this pointer constructor to wrap a component that the native side has
        /// created.
        /// </summary>
        public PriroTiaMod(System.IntPtr pointer) : base(pointer) 
        {

        }

        public const string MOD_GUID = "EvveTix.PriroTia";
        public const string MOD_NAME = "PriroTia for PowerWash Simulator";
        public const string MOD_VERSION = "1.0.0.0";

        /// <summary>
        /// Unscaled time keeps advancing while the game's timeScale is zero, for example when it is
        /// paused.
        /// </summary>
        public static float DeltaTime { get { return Time.unscaledDeltaTime; } }
        /// <summary>
        /// HideFromIl2Cpp keeps members whose types IL2CPP cannot represent out of the injected
        /// class.
        /// </summary>
        [HideFromIl2Cpp]
        public BepInEx.Logging.ManualLogSource Logger { get { return PriroTiaPlugin.Logger; } }
        /// <summary>
        /// Starts false, so a client that is disconnected at startup raises no banner, while the
        /// first successful connection does.
        /// </summary>
        private bool m_wasConnected;
        private string _modVersion;

        private const double MANUAL_RECONNECT_COOLDOWN_SECONDS = 5.0;

        private readonly HarmonyLib.Harmony harmony = new HarmonyLib.Harmony(MOD_GUID);
        /// <summary>
        /// MinValue lets the first F9 press through at once.
        /// </summary>
        private DateTime m_nextManualReconnectAllowedUtc = DateTime.MinValue;

        [HideFromIl2Cpp]
        internal static PriroTiaMod Instance { get; private set; }

        [HideFromIl2Cpp]
        public GameStateManager GameStateManager { get; private set; }
        [HideFromIl2Cpp]
        public Delegates.Effects.EffectLoader EffectLoader { get; private set; }
        [HideFromIl2Cpp]
        public bool ClientConnected { get { return Client?.Connected == true; } }
        [HideFromIl2Cpp]
        public NetworkClient Client { get; private set; }
        [HideFromIl2Cpp]
        public Scheduler Scheduler { get; private set; }

        private void Awake()
        {
            Instance = this;
            Logger.LogInfo($"Loaded {MOD_GUID}. Patching.");

            // Patch classes are sorted by full name so they are applied in the same order on every
            // run.
            Type[] patchTypes = typeof(PriroTiaMod).Assembly
                .GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                .OrderBy(t => t.FullName)
                .ToArray();

            foreach (Type patchType in patchTypes)
            {
                // Each class is patched on its own, so one failing patch is logged without
                // stopping the rest.
                try
                {
                    Logger.LogInfo($"Patching {patchType.Name}");
                    this.harmony.CreateClassProcessor(patchType).Patch();
                }
                catch (Exception e)
                {
                    Logger.LogError($"Harmony patching failed for {patchType.Name}: {e}");
                }
            }

            Logger.LogInfo("Patching complete.");

            Logger.LogInfo("Initializing PriroTia");
            // If a constructor here throws, every later property stays null. Update checks only
            // GameStateManager and uses null-conditional calls for the scheduler and client.
            try
            {
                GameStateManager = new GameStateManager(this);
                Client = new NetworkClient(this);
                EffectLoader = new Delegates.Effects.EffectLoader(this, Client);
                Scheduler = new Scheduler(this, Client);
				Delegates.Effects.Implementations.CleanRandomObject.RegisterHostAction();
				CoopRelay.EnsureRegistered();
			}
            catch (Exception e)
            {
                Logger.LogError($"PriroTia Init Error: {e}");
            }
            Logger.LogInfo("PriroTia Initialized");
        }

        private void OnApplicationQuit()
        {
            // Stop runs before Dispose, and errors are swallowed so shutdown cannot throw out of
            // Unity's callback.
            try { Client?.Stop(); Client?.Dispose(); } catch { }
        }

        private void OnDestroy()
        {
            try { UI.Overlay.Destroy(); } catch { }
            try { Client?.Stop(); Client?.Dispose(); } catch { }
        }

        [HideFromIl2Cpp]
        public UI.ModConfig Settings { get { return PriroTiaPlugin.Settings; } }

        private void Update()
        {
            HandleManualReconnectHotkey();
            HandleOverlayToggleHotkey();
            TrackConnectionForOverlay();

            CoopRelay.Poll();

            if (GameStateManager != null)
            {
                // The cache is cleared first, so UpdateGameState reads fresh values each frame and
                // the scheduler then ticks against them.
                GameStateManager.InvalidateStateCache();
                GameStateManager.UpdateGameState();
                Scheduler?.Tick();
            }
            UI.Overlay.Tick(ClientConnected, Client?.PriroTiaClientFound == true);
        }

        private void TrackConnectionForOverlay()
        {
            // A banner appears only when the state changes, never on every frame.
            bool connected = ClientConnected;
            if (connected == m_wasConnected)
                return;
            m_wasConnected = connected;

            UI.Overlay.Show(connected ? "PriroTia connected" : "PriroTia disconnected", bannerOnly: true);
        }

        private void HandleOverlayToggleHotkey()
        {
            if (!Input.GetKeyDown(KeyCode.F8))
                return;

            bool shownNow = UI.Overlay.Toggle();
            UI.Overlay.Show(shownNow ? "PriroTia overlay shown" : "PriroTia overlay hidden", bannerOnly: true);
        }

        private void HandleManualReconnectHotkey()
        {
            if (!Input.GetKeyDown(KeyCode.F9))
                return;

            DateTime now = DateTime.UtcNow;
            // A press during the cooldown returns without moving the deadline. Pressing at 0 s
            // allows the next press at 5 s; a press at 3 s is ignored, and one at 6 s goes through
            // and sets the next limit to 11 s.
            if (now < m_nextManualReconnectAllowedUtc)
                return;

            m_nextManualReconnectAllowedUtc = now.AddSeconds(MANUAL_RECONNECT_COOLDOWN_SECONDS);
            Logger.LogInfo("F9 pressed - manual PriroTia reconnect requested.");

            // A false result or a null client both take the "not found" branch.
            if (Client?.RequestReconnect() == true)
            {
                ShowGameUiMessage("Reconnecting to PriroTia...");
                Logger.LogInfo("Manual PriroTia reconnect queued.");
            }
            else
            {
                ShowGameUiMessage("PriroTia client not found.");
                Logger.LogInfo("Manual PriroTia reconnect skipped because the PriroTia client was not found.");
            }
        }

        [HideFromIl2Cpp]
        public void ShowGameUiMessage(string message)
        {
            Logger.LogInfo(message);
            UI.Overlay.Show(message, bannerOnly: false);
        }

        [HideFromIl2Cpp]
        public void AnnounceInstantEffect(string code, string viewer)
        {
            // A null viewer is shown as "the crowd".
            UI.Overlay.Show((viewer ?? "the crowd") + " used " + UI.EffectNames.Pretty(code), bannerOnly: false);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Refreshes state as soon as focus changes instead of waiting for the next Update.
            try { GameStateManager?.InvalidateStateCache(); GameStateManager?.UpdateGameState(); } catch { }
        }

        private void OnApplicationPause(bool isPaused)
        {
            try { GameStateManager?.InvalidateStateCache(); GameStateManager?.UpdateGameState(); } catch { }
        }

        [HideFromIl2Cpp]
        public string Version
        {
            get
            {
                try
                {
                    // The value is cached only after a successful read. After an exception the
                    // property returns "0" and tries the file again on the next call.
                    if (!string.IsNullOrEmpty(_modVersion))
                        return _modVersion;

                    string modVersionFilePath = Path.Combine(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "ccver");

                    string modVersion = File.ReadAllText(modVersionFilePath);
                    // An empty file falls back to the built-in MOD_VERSION constant.
                    if (string.IsNullOrEmpty(modVersion))
                        _modVersion = MOD_VERSION;
                    else
                        _modVersion = modVersion;

                    return _modVersion;
                }
                catch (Exception e)
                {
                    Logger.LogInfo($"Error retrieving mod version: {e}");
                    return "0";
                }
            }
        }
    }
}
