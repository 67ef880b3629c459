/*
 * Covers what a user meets when the game starts with the mod: the settings file, the connection
 * banners and status row, the F8 and F9 keys, viewer notices, and the overlay fading behind the
 * item-cleaned notice. Most tests start through StartWithClientApp so the mod has a listener on
 * its port. The F9 not-found test uses Start alone, so nothing is listening.
 */
using System.IO;
using System.Linq;
using PriroTia.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>The jobs a user sees when the game starts with the mod: settings, status row, hotkeys, answers, the overlay.</summary>
    public class StartTests
    {
        /// <summary>
        /// Returns null when the overlay root has not been built yet, which is why callers use ?.
        /// before reading activeSelf.
        /// </summary>
        private static GameObject OverlayRoot() => Engine.GameObjects.FirstOrDefault(g => g.name == "PriroTiaUI");

        [Fact]
        public void LoadLogsAndWritesTheSettingsWithDefaults()
        {
            // Start deletes any earlier settings file first, so what is read here is what the mod
            // wrote from its defaults.
            Session.Start();

            Assert.Contains("PriroTia Initialized", Session.Log.ToString());
            var written = File.ReadAllText(Session.ConfigFile);
            Assert.Contains("ShowMessages = true", written);
            Assert.Contains("MessageSeconds = 4", written);
        }

        [Fact]
        public void SettingsAreReadBackAndShowMessagesFalseStopsUnforcedNotices()
        {
            // beforeLoad runs after the scene is built and before the mod loads, so the mod reads
            // this file instead of writing defaults.
            using var app = Session.StartWithClientApp(() =>
            {
                Directory.CreateDirectory(Session.ConfigDir);
                File.WriteAllText(Session.ConfigFile, "[Overlay]\nShowMessages = false\n");
            });

            Assert.Equal("Success", app.Request("rotate_nozzle", "bob"));
            Session.Frames(2);
            // The connection banner still shows with ShowMessages false, while bob's notice does
            // not, and the saved file keeps false.
            Assert.Contains("PriroTia connected", Session.Shown());
            Assert.DoesNotContain("bob used", Session.Shown());
            Assert.Contains("ShowMessages = false", File.ReadAllText(Session.ConfigFile));
        }

        [Fact]
        public void ConnectAndDisconnectShowBannersAndTheStatusRow()
        {
            // This is not a using declaration, because the Dispose call below stops the listener
            // and closes the socket, which is what causes the disconnect.
            var app = Session.StartWithClientApp();
            Assert.True(Session.Until(() => Session.Shown().Contains("PriroTia connected")));
            var dot = Object.FindObjectsOfType<Image>().First(i => i.name == "Dot");
            Assert.Equal(CcTheme.Teal200, dot.color);
            Assert.False(Session.Text("Hint").enabled);

            app.Dispose();
            Assert.True(Session.Until(() => Session.Shown().Contains("PriroTia disconnected")));
            Assert.Equal(CcTheme.Red200, dot.color);
            Assert.Equal(CcTheme.Red200, Session.Text("Status").color);
            Assert.True(Session.Text("Hint").enabled);
            Assert.Equal("F9", Session.Text("Hint").text);
        }

        [Fact]
        public void F9WithoutTheClientAppSaysNotFoundAndASecondPressWaits()
        {
            Session.Start();

            // Two presses must leave exactly one not-found text on screen, as the second press
            // waits instead of adding another.
            Engine.Press(KeyCode.F9);
            Session.Frames(2);
            Engine.Press(KeyCode.F9);
            Session.Frames(2);

            Assert.Equal(1, Session.Shown().Split('|').Count(t => t == "PriroTia client not found."));
        }

        [Fact]
        public void F9WithTheClientAppReconnects()
        {
            using var app = Session.StartWithClientApp();
            var mod = PriroTiaMod.Instance;
            Assert.True(Session.Until(() => mod.ClientConnected));

            Engine.Press(KeyCode.F9);
            Session.Frames(2);
            Assert.Contains("Reconnecting to PriroTia...", Session.Shown());
            // Connections counts accepted sockets, so 2 means the mod connected again after the
            // reconnect.
            Assert.True(Session.Until(() => app.Connections == 2 && mod.ClientConnected));
            Assert.Equal("Success", app.Request("rotate_nozzle"));
        }

        [Fact]
        public void F8HidesTheOverlayUntilF8ShowsIt()
        {
            using var app = Session.StartWithClientApp();
            var mod = PriroTiaMod.Instance;
            Assert.True(Session.Until(() => OverlayRoot()?.activeSelf == true));

            Engine.Press(KeyCode.F8);
            Session.Frames(1);
            Assert.False(OverlayRoot().activeSelf);
            // A notice arriving while the overlay is hidden must not bring it back on its own.
            app.Request("rotate_nozzle");
            Session.Frames(30);
            Assert.False(OverlayRoot().activeSelf);

            Engine.Press(KeyCode.F8);
            Session.Frames(1);
            Assert.True(OverlayRoot().activeSelf);
            Assert.Contains("PriroTia overlay shown", Session.Shown());
        }

        [Fact]
        public void InstantEffectIsAnnouncedAndAnUnknownCodeFails()
        {
            using var app = Session.StartWithClientApp();

            Assert.Equal("Success", app.Request("switch_gun", "carol"));
            Assert.True(Session.Until(() => Session.Shown().Contains("carol used Switch Gun")));
            // An unknown code is answered Failure rather than Retry.
            Assert.Equal("Failure", app.Request("no_such_effect"));
        }

        [Fact]
        public void OverlayFadesBehindTheItemCleanedNoticeAndComesBack()
        {
            using var app = Session.StartWithClientApp();
            Assert.True(Session.Until(() => Object.FindObjectOfType<CanvasGroup>() != null));
            var group = Object.FindObjectOfType<CanvasGroup>();
            var canvas = Object.FindObjectOfType<Canvas>();

            Assert.Equal("Success", app.Request("clean_random_object"));
            // The game's notice slots are found again at most once a second after a new scene.
            Session.Frames(90);
            // At 60 frames a second, 90 frames are 1.5 seconds, after which the overlay sits
            // dimmed at 0.35 with sort order -100.
            Assert.Equal(0.35f, group.alpha, 3);
            Assert.Equal(-100, canvas.sortingOrder);

            // Another 200 frames, about 3.3 seconds, bring back full opacity and sort order 30000.
            Session.Frames(200);
            Assert.Equal(1f, group.alpha);
            Assert.Equal(30000, canvas.sortingOrder);
        }
    }
}
