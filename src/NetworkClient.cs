/*
 * The link to the PriroTia client app: TCP on 127.0.0.1:58430, one JSON object per line. A background
 * thread connects, retries every few seconds while nothing listens, and reads requests into a queue
 * that the scheduler drains on the main thread; responses are written back from the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using ConnectorLib.JSON;

namespace PriroTia
{
    public class NetworkClient : IDisposable
    {
        private const int PORT = 58430;
        private const int RETRY_MILLISECONDS = 2000;
        private const int CONNECT_TIMEOUT_MILLISECONDS = 1000;
        private const int RECONNECT_DELAY_MILLISECONDS = 250;

        private readonly PriroTiaMod m_mod;
        private readonly object m_lock = new object();
        private readonly ConcurrentQueue<EffectRequest> m_requests = new ConcurrentQueue<EffectRequest>();
        private readonly AutoResetEvent m_wake = new AutoResetEvent(false);
        private readonly Thread m_thread;
        private volatile TcpClient m_tcp;
        private StreamWriter m_writer;
        private volatile bool m_running = true;
        private volatile bool m_reconnecting;

        public NetworkClient(PriroTiaMod mod)
        {
            m_mod = mod;
            m_thread = new Thread(Run) { IsBackground = true, Name = "PriroTia client" };
            m_thread.Start();
        }

        public bool Connected
        {
            get { return m_tcp != null; }
        }

        /// <summary>
        /// Whether the last connection attempt reached a listener.
        /// </summary>
        public bool PriroTiaClientFound { get; private set; }

        /// <summary>
        /// False when nothing listens on the port; otherwise the link is dropped and made again at once.
        /// While disconnected the attempt made here is both the probe and the new link.
        /// </summary>
        public bool RequestReconnect()
        {
            if (!Connected)
                return TryConnect();

            m_reconnecting = true;
            lock (m_lock)
                Drop();
            return true;
        }

        internal bool TryTakeRequest(out EffectRequest request)
        {
            return m_requests.TryDequeue(out request);
        }

        public void Send(EffectResponse response)
        {
            string line = JsonSerializer.Serialize(response);
            lock (m_lock)
            {
                if (m_writer == null)
                    return;
                try
                {
                    m_writer.WriteLine(line);
                }
                catch (Exception e)
                {
                    m_mod.Logger.LogWarning($"PriroTia send failed, dropping the link: {e.Message}");
                    Drop();
                }
            }
        }

        public void Stop()
        {
            m_running = false;
            lock (m_lock)
                Drop();
            m_wake.Set();
        }

        public void Dispose()
        {
            Stop();
            // A connection attempt under way ends within its timeout; none outlives the client.
            m_thread.Join(CONNECT_TIMEOUT_MILLISECONDS * 2);
            m_wake.Dispose();
        }

        private void Run()
        {
            while (m_running)
            {
                TcpClient tcp = m_tcp;
                if (tcp == null && !TryConnect())
                {
                    // Nothing listens yet: wait, or wake early for a manual reconnect or Stop.
                    try { m_wake.WaitOne(RETRY_MILLISECONDS); } catch (ObjectDisposedException) { return; }
                    continue;
                }

                tcp = m_tcp;
                if (tcp == null)
                    continue;
                Read(tcp);
                lock (m_lock)
                {
                    if (m_tcp == tcp)
                        Drop();
                }

                // A manual reconnect gives the client app a moment to listen again; a lost link waits
                // the usual time, while the overlay shows it as lost.
                if (m_reconnecting)
                {
                    m_reconnecting = false;
                    Thread.Sleep(RECONNECT_DELAY_MILLISECONDS);
                    continue;
                }
                if (!m_running)
                    return;
                m_wake.Reset();
                try { m_wake.WaitOne(RETRY_MILLISECONDS); } catch (ObjectDisposedException) { return; }
            }
        }

        // Reads requests until the link closes.
        private void Read(TcpClient tcp)
        {
            try
            {
                var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    try
                    {
                        var request = JsonSerializer.Deserialize<EffectRequest>(line);
                        if (request != null)
                            m_requests.Enqueue(request);
                    }
                    catch (JsonException e)
                    {
                        m_mod.Logger.LogWarning($"PriroTia ignored a malformed request: {e.Message}");
                    }
                }
            }
            catch (Exception)
            {
                // The link was dropped or the client app went away.
            }
        }

        // Connects outside the lock, so a slow attempt never blocks the main thread.
        private bool TryConnect()
        {
            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(IPAddress.Loopback, PORT).Wait(CONNECT_TIMEOUT_MILLISECONDS))
                    throw new TimeoutException();
            }
            catch (Exception)
            {
                tcp.Dispose();
                PriroTiaClientFound = false;
                return false;
            }

            PriroTiaClientFound = true;
            lock (m_lock)
            {
                if (!m_running || m_tcp != null)
                {
                    tcp.Dispose();
                    return m_tcp != null;
                }
                m_tcp = tcp;
                m_writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            }
            m_mod.Logger.LogInfo("Connected to the PriroTia client.");
            m_wake.Set();
            return true;
        }

        // Called under m_lock.
        private void Drop()
        {
            if (m_tcp == null)
                return;
            try { m_tcp.Close(); } catch { }
            m_tcp = null;
            m_writer = null;
            m_mod.Logger.LogInfo("Disconnected from the PriroTia client.");
        }
    }
}
