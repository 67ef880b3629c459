/*
 * Runs co-op cases with this process as the guest and a second game process, started with --host,
 * as the host. StartCoop brings the guest's client and mod up before launching the host, then
 * waits for the join. HostGame drives the host only by text: commands go to its stdin, its stdout
 * gathers in a locked buffer, and each check reads the slice printed between a dump request and
 * the next "-- end".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using StandInGame;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>
    /// Co-op: this process is the guest (its mod, scene and client app); the host is a second game
    /// stand-in process, started with --host, that the test drives through its stdin.
    /// </summary>
    public class CoopTests
    {
        private sealed class HostGame : IDisposable
        {
            private readonly Process m_process;
            private readonly StringBuilder m_output = new StringBuilder();

            public HostGame(params string[] args)
            {
                // The working directory is created just below, before the start, since a process
                // can't start in a folder that doesn't exist.
                var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Session.ConfigDir };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
                info.ArgumentList.Add("--host");
                foreach (var arg in args) info.ArgumentList.Add(arg);
                Directory.CreateDirectory(Session.ConfigDir);
                m_process = Process.Start(info);
                // Lines arrive on another thread while the test reads Output, so both sides lock
                // the same builder.
                m_process.OutputDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
                m_process.BeginOutputReadLine();
            }

            public string Output { get { lock (m_output) return m_output.ToString(); } }

            /// <summary>Asks for dumps until one shows what the test waits for; returns the last.</summary>
            public string DumpUntil(Func<string, bool> shows)
            {
                string dump;
                // At most 25 tries, 100 ms apart. If none shows what is asked, the last dump is
                // still returned, so the caller's own assert fails on it.
                int tries = 0;
                do
                {
                    // Searching from the length before the request skips the "-- end" of earlier
                    // dumps. A host that stays silent for 5 s fails the test here.
                    var from = Output.Length;
                    m_process.StandardInput.WriteLine("dump");
                    Assert.True(SpinWait.SpinUntil(() => Output.IndexOf("-- end", from, StringComparison.Ordinal) >= 0, 5000));
                    var output = Output;
                    dump = output.Substring(from, output.IndexOf("-- end", from, StringComparison.Ordinal) - from);
                    if (!shows(dump)) Thread.Sleep(100);
                }
                while (!shows(dump) && ++tries < 25);
                return dump;
            }

            /// <summary>
            /// Split gives one more piece than there are matches: two targets whose lines end with
            /// CurrentDirtiness=0 give three pieces, so the count is 2, and a value such as 0.5 is
            /// not counted. Lines must end in \n, as AppendLine gives on Unix.
            /// </summary>
            public int CleanTargets(string dump) => dump.Split("CurrentDirtiness=0\n").Length - 1;

            /// <summary>
            /// Sends the signal through the kill program and waits for kill to exit. STOP freezes
            /// the host with its connection still open, and CONT lets it run again.
            /// </summary>
            public void Signal(string signal) => Process.Start("kill", $"-{signal} {m_process.Id}").WaitForExit();

            public void Dispose()
            {
                try { m_process.Kill(); m_process.WaitForExit(); } catch (Exception) { }
            }
        }

        // The guest joins first, so its mod takes the client app; the host then comes up.
        private static (ClientApp app, HostGame host) StartCoop(params string[] hostArgs)
        {
            var app = Session.StartWithClientApp(() => Scene.StartNetwork(host: false));
            Assert.True(Session.Until(() => PriroTiaMod.Instance.ClientConnected));
            var host = new HostGame(hostArgs);
            Assert.True(Session.Until(() => Game.IsMultiplayerClient, 20f), "the guest never joined");
            return (app, host);
        }

        [Fact]
        public void GuestLearnsThatTheHostHasTheMod()
        {
            var (app, host) = StartCoop();
            using (app)
            using (host)
            {
                Assert.True(Session.Until(() => CoopRelay.HostModState == CoopRelay.HostMod.Present, 10f));
                Assert.Contains("host is running the mod", Session.Log.ToString());
            }
        }

        [Fact]
        public void CleanRandomObjectFromTheGuestIsDoneOnTheHostUntilNoneIsLeft()
        {
            var (app, host) = StartCoop();
            using (app)
            using (host)
            {
                Assert.Equal("Success", app.Request("clean_random_object", "al"));
                var dump = host.DumpUntil(d => d.Contains("al used Clean Random Object ("));
                Assert.Contains("al used Clean Random Object (", dump);
                Assert.Contains("Flashing=True", dump);
                Assert.Equal(1, host.CleanTargets(dump));

                // Scene.Build makes four targets. The first request and these three clean all 4,
                // so the fifth request fails.
                for (int i = 0; i < 3; i++) Assert.Equal("Success", app.Request("clean_random_object"));
                Assert.Equal("Failure", app.Request("clean_random_object"));
            }
        }

        [Fact]
        public void ResentRequestIsAnsweredFromMemoryAndRunsOnce()
        {
            var (app, host) = StartCoop();
            using (app)
            using (host)
            {
                Assert.True(Session.Until(() => CoopRelay.HostModState == CoopRelay.HostMod.Present, 10f));
                host.Signal("STOP");
                var id = app.Send("clean_random_object");
                Assert.True(Session.Until(() => Session.Log.ToString().Contains("sent kind 1")));
                // 200 guest frames while the host is stopped leave time for the request to be sent
                // again.
                Session.Frames(200);
                host.Signal("CONT");

                Assert.Equal("Success", app.Next(id));
                // The predicate watches the whole host output rather than the dump, so the dump
                // waits for the reply from memory. One clean target shows that the two copies ran
                // once.
                Assert.Equal(1, host.CleanTargets(host.DumpUntil(d => host.Output.Contains("from memory"))));
                Assert.Contains("replying 0 from memory", host.Output);
            }
        }

        [Fact]
        public void HostWithoutTheModIsNoticedAndCleanRandomObjectFailsAtOnce()
        {
            var (app, host) = StartCoop("--no-mods");
            using (app)
            using (host)
            {
                Assert.True(Session.Until(() =>
                {
                    Session.Frames(10);
                    return CoopRelay.HostModState == CoopRelay.HostMod.Missing;
                }, 10f));
                Assert.Contains("Host has no PriroTia mod", Session.Shown());
                var id = app.Send("clean_random_object");
                Session.Frames(1);
                Assert.Equal("Failure", app.Next(id));
            }
        }
    }
}
