/*
 * Finds the local player and the game's managers in the Unity scene, caches them in static fields
 * and checks each cached object with Alive before reuse, so a destroyed object leads to a fresh
 * lookup. The Player getter is the anchor: Movement and Camera call it first, and when it finds a
 * different player it clears their caches. The getters for equipment, input, settings and loadout
 * are not cached and read through Player on every call. A second cache holds the game's
 * item-cleaned UI slots, which are rescanned at most once per second and then polled to see
 * whether a notice is on screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriroTia
{
    public static class Game
    {
        /// <summary>
        /// Casting to object skips Unity's overloaded equality, so this is a plain null check
        /// followed by the native-pointer test, and a zero pointer means the native object is gone.
        /// Any exception while reading the wrapper counts as dead.
        /// </summary>
        public static bool Alive(UnityEngine.Object obj)
        {
            try { return (object)obj != null && obj.m_CachedPtr != IntPtr.Zero; } catch { return false; }
        }

        // Whether two live objects wrap the same native object.
        public static bool Same(UnityEngine.Object a, UnityEngine.Object b)
        {
            // Both objects must be alive, so two nulls compare false; the Player getter relies on
            // this and clears the player caches even when both the old and new lookups found
            // nothing.
            try { return Alive(a) && Alive(b) && a.m_CachedPtr == b.m_CachedPtr; }
            catch { return false; }
        }

        // Native address of an Il2Cpp object that is not a Unity object.
        public static IntPtr PointerOf(UnhollowerBaseLib.Il2CppObjectBase obj)
        {
            // Returns IntPtr.Zero both for null and for a wrapper whose pointer cannot be read.
            try { return obj != null ? obj.Pointer : IntPtr.Zero; } catch { return IntPtr.Zero; }
        }

        // A failed lookup is logged once per type.
        private static readonly HashSet<string> s_loggedFindFailures = new HashSet<string>();

        // MLAPI is PWS's transport; outside a networked session its singleton is null or not listening.
        public static bool IsMultiplayerClient
        {
            get
            {
                try
                {
                    var net = MLAPI.NetworkManager.Singleton;
                    // A host is also a server, so this is true only for a connected client that is
                    // not hosting.
                    return Alive(net) && net.IsListening && !net.IsServer && net.IsConnectedClient;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Each cache may hold a destroyed object; every getter checks it with Alive before
        /// returning it.
        /// </summary>
        private static PWS.PlayerCharacter s_player;
        private static PWS.PhysicalCharacterController s_movement;
        private static PWS.PlayerCameraController s_camera;
        private static PWS.PwsCheatManager s_cheats;
        private static PWS.GameStateManager s_gameState;
        private static PWS.WashManager s_washManager;

        // Discards all cached objects so the next access re-resolves
        public static void ClearCache()
        {
            // The cleaned-slot array, its scan timer and the once-only log flags are left
            // untouched.
            s_player = null;
            s_movement = null;
            s_camera = null;
            s_cheats = null;
            s_gameState = null;
            s_washManager = null;
        }

        /// <summary>
        /// Returns the first scene object of type T, or null if there is none or it is dead;
        /// HashSet.Add returns true only on the first failure for a type name, so later failures
        /// for that type are silent.
        /// </summary>
        private static T Find<T>() where T : UnityEngine.Object
        {
            try
            {
                var found = UnityEngine.Object.FindObjectOfType<T>();
                return Alive(found) ? found : null;
            }
            catch (Exception e)
            {
                if (s_loggedFindFailures.Add(typeof(T).Name))
                    PriroTiaMod.Instance.Logger.LogWarning($"Lookup for {typeof(T).Name} failed: {e.Message}");
                return null;
            }
        }

        public static PWS.PlayerCharacter Player
        {
            get
            {
                // An instance that stopped being the client's (a single-player save loaded over an
                // attached session) would leave its camera and controller driving a stale rig.
                if (Alive(s_player) && StillOurs(s_player)) return s_player;

                // The old instance is kept so that, after the new lookup, the code can tell
                // whether the player changed.
                var stale = s_player;
                s_player = null;
                try
                {
                    // Priority is local, then rendering, then the first valid candidate: for A (no
                    // camera drawn), B (camera drawn), C (owned), the result is C; without C it is
                    // B; without B and C it is A.
                    PWS.PlayerCharacter local = null, rendering = null, first = null;
                    foreach (var candidate in UnityEngine.Object.FindObjectsOfType<PWS.PlayerCharacter>())
                    {
                        // Candidates without a live camera controller are skipped entirely and can
                        // never become the fallback.
                        if (!Alive(candidate) || !Alive(candidate.CameraController)) continue;
                        if (first == null) first = candidate;
                        try
                        {
                            // If reading the ownership flags throws, the candidate is not treated
                            // as local but can still count as rendering.
                            if (candidate.IsLocalPlayer || candidate.IsOwner) { local = candidate; break; }
                        }
                        catch { }

                        // FindObjectsOfType order is unspecified, so a rendering camera outranks whoever comes first.
                        if (rendering == null && Rendering(candidate)) rendering = candidate;
                    }
                    s_player = local ?? rendering ?? first;
                }
                catch (Exception e)
                {
                    PriroTiaMod.Instance.Logger.LogDebug($"Player lookup failed: {e.Message}");
                    s_player = null;
                }

                // A changed player makes the cached movement and camera belong to the wrong rig,
                // so both are dropped.
                if (!Same(stale, s_player)) ClearPlayerCaches();
                return s_player;
            }
        }

        private static bool StillOurs(PWS.PlayerCharacter candidate)
        {
            // An unreadable flag keeps the cached player instead of forcing a scene scan on every
            // access.
            try { return candidate.IsLocalPlayer || candidate.IsOwner; } catch { return true; }
        }

        // A camera's activeInHierarchy recurses to the root, so one query covers the whole parent chain.
        private static bool Rendering(PWS.PlayerCharacter candidate)
        {
            // Either camera being drawn is enough.
            try { return Drawn(candidate.PlayerCamera) || Drawn(candidate.ThirdPersonCamera); }
            catch { return false; }
        }

        private static bool Drawn(UnityEngine.Camera camera)
        {
            try { return Alive(camera) && camera.enabled && camera.gameObject.activeInHierarchy; }
            catch { return false; }
        }

        // Movement and camera belong to the player, so they are dropped whenever the player is replaced.
        private static void ClearPlayerCaches()
        {
            s_movement = null;
            s_camera = null;
        }

        public static PWS.PhysicalCharacterController Movement
        {
            get
            {
                // Player is read before the cache check because a changed player clears
                // s_movement, so the check below then fails and the controller is looked up again
                // from the new player.
                var player = Player;
                if (Alive(s_movement)) return s_movement;
                s_movement = null;
                try
                {
                    var controller = player?.CharacterController;
                    // TryCast gives null when the controller is another subclass, which leaves
                    // Movement null.
                    if (Alive(controller))
                        s_movement = controller.TryCast<PWS.PhysicalCharacterController>();
                }
                catch (Exception e)
                {
                    PriroTiaMod.Instance.Logger.LogDebug($"Movement lookup failed: {e.Message}");
                    s_movement = null;
                }
                return Alive(s_movement) ? s_movement : null;
            }
        }

        public static PWS.PlayerCameraController Camera
        {
            get
            {
                // Same ordering as Movement: resolving Player first clears s_camera when the
                // player changed.
                var player = Player;
                if (Alive(s_camera)) return s_camera;
                try { s_camera = player?.CameraController; }
                catch (Exception e)
                {
                    PriroTiaMod.Instance.Logger.LogDebug($"Camera lookup failed: {e.Message}");
                    s_camera = null;
                }
                return Alive(s_camera) ? s_camera : null;
            }
        }

        public static PWS.WashEquipment Wash
        {
            get
            {
                try
                {
                    // Not cached, so a replaced player's equipment is never returned.
                    var equipment = Player?.WashEquipment;
                    return Alive(equipment) ? equipment : null;
                }
                catch { return null; }
            }
        }

        public static PWS.PwsCheatManager Cheats
        {
            get
            {
                // The manager caches do not depend on the player and are cleared only by
                // ClearCache or by the object dying.
                if (Alive(s_cheats)) return s_cheats;
                s_cheats = Find<PWS.PwsCheatManager>();
                return s_cheats;
            }
        }

        public static PWS.GameStateManager PwsState
        {
            get
            {
                if (Alive(s_gameState)) return s_gameState;
                s_gameState = Find<PWS.GameStateManager>();
                return s_gameState;
            }
        }

        public static PWS.WashManager WashManager
        {
            get
            {
                if (Alive(s_washManager)) return s_washManager;
                s_washManager = Find<PWS.WashManager>();
                return s_washManager;
            }
        }

        // The game's cleaned-message UI slots, rescanned when one of them is destroyed.
        private static PWS.UI.ItemCleanedMessage[] s_cleanedSlots = Array.Empty<PWS.UI.ItemCleanedMessage>();
        private static float s_nextCleanedScan;
        private static bool s_loggedCleanedFailure;

        private static PWS.UI.ItemCleanedMessage[] CleanedSlots()
        {
            // A rebuilt canvas destroys the slots; stale pointers keep reading as non-null, so they
            // have to be dropped before the array is checked against them.
            var rescan = s_cleanedSlots.Length == 0;
            // A single dead slot triggers a full rescan rather than a partial repair.
            if (!rescan)
                foreach (var slot in s_cleanedSlots)
                    if (!Alive(slot)) { rescan = true; break; }
            if (!rescan) return s_cleanedSlots;

            // Retry on a timer instead of scanning the scene for the same absent objects every frame.
            var now = Time.unscaledTime;
            // Unscaled time keeps the one-second retry running while the game is paused: a scan at
            // 10.0 s that finds nothing means the next try comes at 11.0 s at the earliest.
            if (now < s_nextCleanedScan) return s_cleanedSlots;
            s_nextCleanedScan = now + 1f;

            try
            {
                var found = UnityEngine.Object.FindObjectsOfType<PWS.UI.ItemCleanedMessage>();
                // Copies into a managed array so the cache keeps no reference to the collection
                // the lookup returned.
                var list = new PWS.UI.ItemCleanedMessage[found.Length];
                for (var i = 0; i < found.Length; i++) list[i] = found[i];
                s_cleanedSlots = list;
            }
            catch (Exception e)
            {
                // The empty array makes the next call want a rescan, which the timer limits to
                // once per second.
                s_cleanedSlots = Array.Empty<PWS.UI.ItemCleanedMessage>();
                // This flag is shared with the poll below, so only the first scan or poll failure
                // is logged.
                if (!s_loggedCleanedFailure)
                {
                    s_loggedCleanedFailure = true;
                    PriroTiaMod.Instance.Logger.LogWarning(
                        $"Cleaned-message slot scan failed, the overlay will not defer to the game's notifications: {e.Message}");
                }
            }
            return s_cleanedSlots;
        }

        // Runs one check, treating any failure as false.
        private static bool Probe(Func<bool> candidate)
        {
            // Lets each slot field be read on its own, so an exception from one read cannot stop
            // the others.
            try { return candidate.Invoke(); } catch { return false; }
        }

        public static bool ItemCleanedMessageShowing
        {
            get
            {
                try
                {
                    var slots = CleanedSlots();
                    // No slots, including after a failed scan, means nothing is showing.
                    if (slots.Length == 0) return false;
                    foreach (var slot in slots)
                    {
                        if (!Alive(slot)) continue;
                        // A slot counts as showing if it is marked unavailable or if its animator
                        // is enabled; the second test runs even when the first one throws.
                        if (Probe(() => !slot.IsAvailable)) return true;
                        if (Probe(() => slot.m_futurAnimator.Enabled)) return true;
                    }
                }
                catch (Exception e)
                {
                    if (!s_loggedCleanedFailure)
                    {
                        s_loggedCleanedFailure = true;
                        PriroTiaMod.Instance.Logger.LogWarning($"Cleaned-message slot poll failed: {e.Message}");
                    }
                }
                return false;
            }
        }

        public static PWS.ConfigurationManager Configuration
        {
            // Not cached; null when there is no player or the read throws.
            get { try { return Player?.ConfigurationManager; } catch { return null; } }
        }

        public static PWS.WasherConfiguration Loadout
        {
            // Null follows from a missing configuration as well as from a failed read.
            get { try { return Configuration?.CurrentConfiguration; } catch { return null; } }
        }

        public static PWS.GameSettings Settings
        {
            get
            {
                try
                {
                    var input = Player?.Input;
                    // Settings are read through the player's input object, so they are null
                    // whenever Input is.
                    return Alive(input) ? input.Settings : null;
                }
                catch { return null; }
            }
        }

        public static PWS.BaseInput Input
        {
            get { try { var i = Player?.Input; return Alive(i) ? i : null; } catch { return null; } }
        }

        public static PWS.PlayerInput PlayerInput
        {
            get
            {
                try
                {
                    var input = Player?.Input;
                    // TryCast gives null when the input is another BaseInput subtype.
                    return Alive(input) ? input.TryCast<PWS.PlayerInput>() : null;
                }
                catch { return null; }
            }
        }

        // Wash targets that still have dirt on them.
        public static List<PWS.TexturePainter.WashTarget> DirtyWashTargets()
        {
            // The list is never null; if enumeration throws partway, the targets already added are
            // still returned.
            var result = new List<PWS.TexturePainter.WashTarget>();
            try
            {
                var wm = WashManager;
                if (wm == null) return result;
                var targets = wm.m_washTargets;
                if (targets == null) return result;
                for (var i = 0; i < targets.Length; i++)
                {
                    var t = targets[i];
                    // Only a dirtiness strictly above zero counts; dead targets and zero values
                    // are skipped.
                    if (Alive(t) && t.CurrentDirtiness > 0) result.Add(t);
                }
            }
            catch (Exception e) { PriroTiaMod.Instance.Logger.LogDebug($"Wash target enumeration failed: {e.Message}"); }
            return result;
        }

        // Scene objects are destroyed when a level loads, so every accessor checks the cached instance
        // and redoes the lookup instead of trusting a reference held across a transition.
        public static bool PlayerReady => Alive(Player) && Alive(Movement);
    }
}
