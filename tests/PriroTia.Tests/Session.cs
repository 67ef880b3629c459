using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using PriroTia;
using StandInGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTia.Tests
{
    /// <summary>One game run: the previous one quits, a new scene is built and the plug-in is loaded into it.</summary>
    public static class Session
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "priro-tests-" + Environment.ProcessId);

        public static readonly string ConfigFile = Path.Combine(ConfigDir, PriroTiaMod.MOD_GUID + ".cfg");

        /// <summary>What the game printed since the run started.</summary>
        public static readonly StringWriter Log = new StringWriter();

        /// <summary>Starts the client app first, once the previous game is gone, then the game.</summary>
        public static ClientApp StartWithClientApp(Action beforeLoad = null)
        {
            Engine.Quit();
            var app = new ClientApp();
            Start(beforeLoad);
            return app;
        }

        public static PriroTiaMod Start(Action beforeLoad = null)
        {
            Engine.Quit();
            // Each run loads the plug-in again, as a restarted game would, so its patches and its
            // overlay's queued messages start fresh.
            ((ConcurrentQueue<string>)typeof(UI.Overlay).GetField("m_pending", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            new HarmonyLib.Harmony("tests").UnpatchAll(PriroTiaMod.MOD_GUID);
            BepInEx.Paths.ConfigPath = ConfigDir;
            if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
            Log.GetStringBuilder().Clear();
            Console.SetOut(Log);
            Scene.Build();
            beforeLoad?.Invoke();
            Scene.LoadMod();
            Frames(1);
            return PriroTiaMod.Instance;
        }

        public static void Frames(int count, float seconds = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Engine.Step(seconds);
        }

        /// <summary>Steps frames in real time until the condition holds (at most a few seconds).</summary>
        public static bool Until(Func<bool> condition, float seconds = 5f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(10);
                Frames(1);
            }
            return true;
        }

        /// <summary>The overlay's text on screen, joined.</summary>
        public static string Shown() =>
            string.Join("|", Array.ConvertAll(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>(), t => t.enabled ? t.text : ""));

        public static UnityEngine.UI.Text Text(string name) =>
            Array.Find(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>(), t => t.name == name);
    }

    /// <summary>The test playing the client app: listens on the mod's port, sends requests, reads responses.</summary>
    public sealed class ClientApp : IDisposable
    {
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 58430);
        private readonly BlockingCollection<JsonNode> m_responses = new BlockingCollection<JsonNode>();
        private TcpClient m_game;
        private StreamWriter m_writer;
        private readonly System.Collections.Generic.HashSet<uint> m_finished = new System.Collections.Generic.HashSet<uint>();
        private uint m_nextId = 1;

        public ClientApp()
        {
            m_listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        m_game = m_listener.AcceptTcpClient();
                        m_writer = new StreamWriter(m_game.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                        Connections++;
                        var reader = new StreamReader(m_game.GetStream());
                        string line;
                        while ((line = reader.ReadLine()) != null) m_responses.Add(JsonNode.Parse(line));
                        m_writer = null;
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public bool GameConnected => m_writer != null;
        public int Connections { get; private set; }

        public uint Send(string code, string viewer = "alice")
        {
            Assert.True(Session.Until(() => GameConnected), "the mod never connected");
            var id = m_nextId++;
            m_writer.WriteLine(new JsonObject { ["id"] = id, ["code"] = code, ["viewer"] = viewer }.ToJsonString());
            return id;
        }

        /// <summary>Steps frames until the next response comes back.</summary>
        public (uint id, string status) Next()
        {
            JsonNode response = null;
            Assert.True(Session.Until(() => m_responses.TryTake(out response)), "no response came back");
            return (response["id"].GetValue<uint>(), response["status"].GetValue<string>());
        }

        public string Next(uint id)
        {
            var (answered, status) = Next();
            Assert.Equal(id, answered);
            return status;
        }

        /// <summary>Steps game time (half-second frames) until the timed effect answers Finished.</summary>
        public void Finish(uint id)
        {
            Assert.True(Session.Until(() =>
            {
                Session.Frames(1, 0.5f);
                while (m_responses.TryTake(out var response))
                    if (response["status"].GetValue<string>() == "Finished") m_finished.Add(response["id"].GetValue<uint>());
                return m_finished.Contains(id);
            }, 10f), $"request {id} never finished");
        }

        /// <summary>Sends a request that must succeed; returns its id.</summary>
        public uint Run(string code)
        {
            var id = Send(code);
            Assert.Equal("Success", Next(id));
            return id;
        }

        public string Request(string code, string viewer = "alice") => Next(Send(code, viewer));

        public void Dispose()
        {
            m_listener.Stop();
            m_game?.Close();
        }
    }
}
