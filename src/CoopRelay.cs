using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PriroTia
{
    /// <summary>
    /// Lets a co-op guest's request for a host-only effect run on the host instead.
    ///
    /// Wire format:
    ///   request: byte protocolVersion, byte kind, uint token, string viewerName, string guestModVersion
    ///   reply:   byte protocolVersion, uint token, byte reason
    ///            (v2+: string hostModVersion; old v1 hosts never send it)
    /// </summary>
    public static class CoopRelay
    {
        public enum Outcome { Pending, Success, NoTargets, Failed }

        /// <summary>Where the host stands in the handshake, from the guest's point of view.</summary>
        public enum HostMod
        {
            /// <summary>No answer yet - the probe is still running.</summary>
            Unknown,
            /// <summary>The host's game answered - it has THIS mod loaded.</summary>
            Present,
            /// <summary>No answer after retrying - the host does not have this mod (or it is not speaking
            /// the relay).</summary>
            Missing
        }

        /// <summary>The host mod's version, learned from the first reply. Null while unknown.</summary>
        public static string HostVersion { get; private set; }

        private const byte VERSION = 2;
        private const string REQUEST_MSG = "EvveTix.PriroTia.Request";
        private const string REPLY_MSG = "EvveTix.PriroTia.Reply";
        private const string MOD_VERSION = PriroTiaMod.MOD_VERSION;

        // kind
        public const byte KIND_CLEAN_RANDOM_OBJECT = 1;

        /// <summary>Protocol v2+: "are you there?" - a host WITH this mod answers it,
        /// so the guest can tell whether the host has the mod (HostModState).</summary>
        public const byte KIND_PING = 255;

        // reason
        public const byte REASON_NONE = 0;
        public const byte REASON_NO_TARGETS = 1;
        public const byte REASON_ERROR = 2;
        public const byte REASON_BAD_REQUEST = 3;

        /// <summary>How long a request waits for an answer before it is sent again.</summary>
        private const float RESEND_INTERVAL_SECONDS = 2.5f;

        private static readonly Dictionary<uint, PendingRequest> s_pending = new();
        private static uint s_nextToken = 1;

        private static bool s_registered;

        private sealed class PendingRequest
        {
            public Outcome Outcome = Outcome.Pending;
            public float FirstSentAt;
            public float LastSentAt;
            // remembered so the request can be resent if it was lost
            public byte Kind;
            public string Viewer = string.Empty;
        }

        private static readonly Dictionary<byte, Func<string, byte>> s_hostActions = new();

        /// <summary>
        /// (sending client, token) of every request this HOST has already executed, mapped to the
        /// reason that was sent back. A request is resent when the host is slow to answer, and
        /// must not run a second time.
        /// </summary>
        private static readonly Dictionary<(ulong client, uint token), byte> s_served = new();
        private static readonly Queue<(ulong client, uint token)> s_servedOrder = new();
        private const int SERVED_MEMORY = 64;

        /// <summary>
        /// Registers the handler that performs a host-only effect kind on the host. The action
        /// receives the viewer name the guest was talking to and answers with a REASON_* value.
        /// </summary>
        public static void ProvideHostAction(byte kind, Func<string, byte> action)
        {
            s_hostActions[kind] = action;
        }

        public static void EnsureRegistered()
        {
            if (s_registered) return;

            try
            {
                s_onRequest = (Action<ulong, Il2CppSystem.IO.Stream>) OnRequest;
                s_onReply = (Action<ulong, Il2CppSystem.IO.Stream>)OnReply;
                MLAPI.Messaging.CustomMessagingManager.RegisterNamedMessageHandler(REQUEST_MSG, s_onRequest);
                MLAPI.Messaging.CustomMessagingManager.RegisterNamedMessageHandler(REPLY_MSG, s_onReply);
                s_registered = true;
                PriroTiaMod.Instance.Logger.LogInfo("Co-op relay registered.");
            }
            catch (Exception ex)
            {
                PriroTiaMod.Instance.Logger.LogError($"Co-op relay registration failed: {ex}");
            }
        }

        /// <summary>
        /// Sends a host-only effect request to the host and returns a token to poll, or null when
        /// the send could not even be attempted.
        /// </summary>
        public static uint? SendRequest(byte kind, string viewer)
        {
            try
            {
                EnsureRegistered();
                if (!s_registered) return null;

                var net = MLAPI.NetworkManager.Singleton;
                if (!Game.Alive(net) || !net.IsConnectedClient) return null;

                var now = Time.realtimeSinceStartup;
                foreach (var stale in s_pending.Where(p => now - p.Value.FirstSentAt > 60f).Select(p => p.Key).ToList())
                    s_pending.Remove(stale);

                var token = s_nextToken++;
                var pending = new PendingRequest
                {
                    FirstSentAt = now,
                    LastSentAt = now,
                    Kind = kind,
                    Viewer = viewer ?? string.Empty
                };
                if (!SendRequestMessage(net, pending, token)) return null;

                s_pending[token] = pending;
                PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: sent kind {kind} as token {token}.");
                return token;
            }
            catch (Exception ex)
            {
                PriroTiaMod.Instance.Logger.LogError($"Co-op relay send failed: {ex}");
                return null;
            }
        }

        private static bool SendRequestMessage(MLAPI.NetworkManager net, PendingRequest pending, uint token)
        {
            try
            {
                var buffer = MLAPI.Serialization.Pooled.PooledNetworkBuffer.Get();
                try
                {
                    var writer = new MLAPI.Serialization.NetworkWriter(buffer);
                    writer.WriteByte(VERSION);
                    writer.WriteByte(pending.Kind);
                    writer.WriteUInt32(token);
                    writer.WriteString(pending.Viewer, false);
                    writer.WriteString(MOD_VERSION, false);      // v2: the guest's mod version
                    MLAPI.Messaging.CustomMessagingManager.SendNamedMessage(
                        REQUEST_MSG,
                        net.ServerClientId,
                        buffer,
                        MLAPI.Transports.NetworkChannel.ReliableRpc);
                }
                finally
                {
                    try { buffer.Dispose(); } catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                PriroTiaMod.Instance.Logger.LogError($"Co-op relay send failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Sends a pending request again when the host has had a fair chance to act and still has
        /// not answered.
        /// </summary>
        public static void NudgePending(uint token)
        {
            try
            {
                if (!s_pending.TryGetValue(token, out var pending)) return;
                if (pending.Outcome != Outcome.Pending) return;

                var now = Time.realtimeSinceStartup;
                if (now - pending.LastSentAt < RESEND_INTERVAL_SECONDS) return;

                var net = MLAPI.NetworkManager.Singleton;
                if (!Game.Alive(net) || !net.IsConnectedClient) return;

                pending.LastSentAt = now;
                if (SendRequestMessage(net, pending, token))
                    PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: re-sent token {token} (no answer yet).");
            }
            catch (Exception ex)
            {
                PriroTiaMod.Instance.Logger.LogError($"Co-op relay re-send failed: {ex}");
            }
        }

        /// <summary>
        /// Reads a pending request's outcome without consuming it: the caller keeps polling the same
        /// token until it stops waiting, then Forgets it. Null when the token is unknown.
        /// </summary>
        public static (Outcome outcome, float waitedSeconds)? Peek(uint token)
        {
            if (!s_pending.TryGetValue(token, out var pending)) return null;
            return (pending.Outcome, Time.realtimeSinceStartup - pending.FirstSentAt);
        }

        /// <summary>Abandons a pending request whose effect has stopped waiting for it.</summary>
        public static void Forget(uint token) => s_pending.Remove(token);

        private static void OnRequest(ulong sender, Il2CppSystem.IO.Stream payload)
        {
            try
            {
                var net = MLAPI.NetworkManager.Singleton;
                if (!Game.Alive(net) || !net.IsServer) return;

                var reader = new MLAPI.Serialization.NetworkReader(payload);
                var version = reader.ReadByteDirect();
                var kind = reader.ReadByteDirect();
                var token = reader.ReadUInt32();
                var viewer = reader.ReadString(false).ToString();
                var guestVersion = string.Empty;
                if (version >= 2)
                {
                    try { guestVersion = reader.ReadString(false).ToString(); } catch { /* truncated: v1 */ }
                }
                NoteGuestVersion(guestVersion);

                // A host-only effect is performed on the host - whichever player triggered it - and the
                // reply goes back to the sender, who is the only one watching that effect's pending state.
                byte reason;
                if (version != VERSION)
                {
                    reason = REASON_BAD_REQUEST;
                    PriroTiaMod.Instance.Logger.LogWarning($"Co-op relay: request from client {sender} used protocol v{version}, this build speaks v{VERSION}.");
                }
                else if (kind == KIND_PING)
                {
                    // Handshake: answered at once; nothing runs and nothing is remembered.
                    reason = REASON_NONE;
                    PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: handshake ping from client {sender}.");
                }
                else if (s_served.TryGetValue((sender, token), out var previous))
                {
                    // A resent request is answered from memory instead of running it a second time.
                    reason = previous;
                    PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: duplicate request token {token} from client {sender} - replying {reason} from memory.");
                }
                else if (s_hostActions.TryGetValue(kind, out var action))
                {
                    reason = action(viewer);
                    s_served[(sender, token)] = reason;
                    s_servedOrder.Enqueue((sender, token));
                    while (s_servedOrder.Count > SERVED_MEMORY) s_served.Remove(s_servedOrder.Dequeue());
                    PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: executed kind {kind} token {token} for client {sender} ({viewer}) - reason {reason}.");
                }
                else
                {
                    reason = REASON_BAD_REQUEST;
                }

                try
                {
                    var buffer = MLAPI.Serialization.Pooled.PooledNetworkBuffer.Get();
                    try
                    {
                        var writer = new MLAPI.Serialization.NetworkWriter(buffer);
                        writer.WriteByte(VERSION);
                        writer.WriteUInt32(token);
                        writer.WriteByte(reason);
                        writer.WriteString(MOD_VERSION, false);      // v2: host mod version
                        MLAPI.Messaging.CustomMessagingManager.SendNamedMessage(
                            REPLY_MSG,
                            sender,
                            buffer,
                            MLAPI.Transports.NetworkChannel.ReliableRpc);
                    }
                    finally
                    {
                        try { buffer.Dispose(); } catch { }
                    }
                    PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: replied token {token} reason {reason} to client {sender}.");
                }
                catch (Exception inner)
                {
                    PriroTiaMod.Instance.Logger.LogError($"Co-op relay reply SEND failed for token {token}: {inner}");
                }
            }
            catch (Exception ex)
            {
                PriroTiaMod.Instance.Logger.LogError($"Co-op relay request handler error: {ex}");
            }
        }

        private static void OnReply(ulong sender, Il2CppSystem.IO.Stream payload)
        {
            try
            {
                var reader = new MLAPI.Serialization.NetworkReader(payload);
                var version = reader.ReadByteDirect();
                var token = reader.ReadUInt32();
                var reason = version >= 1 ? reader.ReadByteDirect() : REASON_BAD_REQUEST;
                var hostModVersion = string.Empty;
                if (version >= 2)
                {
                    try { hostModVersion = reader.ReadString(false).ToString(); } catch { /* truncated */ }
                }
                PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: reply from {sender} for token {token} - reason {reason}.");
                NoteHostReplied(hostModVersion);

                if (!s_pending.TryGetValue(token, out var pending)) return;
                if (pending.Outcome != Outcome.Pending) return;

                if (pending.Kind == KIND_PING)   // handshake answer, not an action
                {
                    s_pending.Remove(token);
                    return;
                }
                pending.Outcome = reason switch
                {
                    REASON_NONE => Outcome.Success,
                    REASON_NO_TARGETS => Outcome.NoTargets,
                    _ => Outcome.Failed
                };
            }
            catch (Exception ex)
            {
                PriroTiaMod.Instance.Logger.LogError($"Co-op relay reply handler error: {ex}");
            }
        }

        private static MLAPI.Messaging.CustomMessagingManager.HandleNamedMessageDelegate s_onRequest;
        private static MLAPI.Messaging.CustomMessagingManager.HandleNamedMessageDelegate s_onReply;

        // ---- the handshake: "does the host have this mod?" ----------------------
        // A guest asks a few seconds into a co-op session and can tell
        // connected (mod) | connected, no mod.

        /// <summary>The answer for the current co-op session - reset whenever the co-op state changes.</summary>
        public static HostMod HostModState { get; private set; } = HostMod.Unknown;

        private const float PROBE_DELAY_SECONDS = 3f;
        private const float PROBE_GAP_SECONDS = 5f;
        private const int PROBE_ATTEMPTS = 2;

        private static float s_nextProbeAt = float.NaN;
        private static int s_probesSent;
        private static bool s_wasCoopClient;
        private static bool s_warnedVersionMismatch;
        private static readonly HashSet<string> s_warnedGuestVersions = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Notices a change of co-op connection and sends the handshake probe a few
        /// seconds into it.</summary>
        public static void Poll()
        {
            try
            {
                var coop = Game.IsMultiplayerClient;
                if (coop != s_wasCoopClient)
                {
                    s_wasCoopClient = coop;
                    HostModState = HostMod.Unknown;
                    HostVersion = null;
                    s_nextProbeAt = float.NaN;
                    s_probesSent = 0;
                    s_warnedVersionMismatch = false;
                }

                if (!coop || HostModState != HostMod.Unknown) return;

                var now = Time.realtimeSinceStartup;
                if (float.IsNaN(s_nextProbeAt)) { s_nextProbeAt = now + PROBE_DELAY_SECONDS; return; }
                if (now < s_nextProbeAt) return;

                if (s_probesSent >= PROBE_ATTEMPTS)
                {
                    HostModState = HostMod.Missing;
                    PriroTiaMod.Instance.Logger.LogWarning("Co-op relay: the host never answered the handshake - host-only effects will refund immediately.");
                    UI.Overlay.Show("Host has no PriroTia mod", false);
                    return;
                }

                if (SendRequest(KIND_PING, string.Empty) == null) return;  // not ready; retry next frame
                s_probesSent++;
                s_nextProbeAt = now + PROBE_GAP_SECONDS;
            }
            catch { /* never break the main loop over a relay poll */ }
        }

        /// <summary>A relay reply came back: the host mod is present.</summary>
        private static void NoteHostReplied(string hostVersion)
        {
            if (HostModState != HostMod.Present)
            {
                HostModState = HostMod.Present;
                PriroTiaMod.Instance.Logger.LogInfo($"Co-op relay: host is running the mod (v{(string.IsNullOrWhiteSpace(hostVersion) ? "unknown" : hostVersion)}).");
            }

            if (string.IsNullOrWhiteSpace(hostVersion)) return;   // v1 host: nothing to compare
            HostVersion = hostVersion.Trim();
            if (!s_warnedVersionMismatch && !string.Equals(HostVersion, MOD_VERSION, StringComparison.OrdinalIgnoreCase))
            {
                s_warnedVersionMismatch = true;
                PriroTiaMod.Instance.Logger.LogWarning($"Co-op relay: host mod is v{HostVersion}, this machine has v{MOD_VERSION} - versions should match.");
                UI.Overlay.Show($"Host mod v{HostVersion} ≠ yours", true);
            }
        }

        /// <summary>A v2 request brought a version string: warn ONCE per distinct version if it
        /// differs from this HOST's.</summary>
        private static void NoteGuestVersion(string guestVersion)
        {
            try
            {
                var v = string.IsNullOrWhiteSpace(guestVersion) ? "unknown" : guestVersion.Trim();
                if (string.Equals(v, MOD_VERSION, StringComparison.OrdinalIgnoreCase)) return;
                if (!s_warnedGuestVersions.Add(v)) return;   // already warned about this one
                PriroTiaMod.Instance.Logger.LogWarning(
                    $"Co-op relay: a player has mod v{v}; this host has v{MOD_VERSION} - versions should match.");
            }
            catch { /* never break the relay over console noise */ }
        }
    }
}
