/*
 * Drives timed effects through ClientApp and reads the overlay's Name, Time and BarFill elements
 * to check the countdown, refusals and pausing.
 */
using PWS;
using StandInGame;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>The Scheduler's rules for timed effects, as the client app and the overlay see them.</summary>
    public class SchedulerTests
    {
        [Fact]
        public void TimedEffectShowsACountdownRowUntilItFinishes()
        {
            using var app = Session.StartWithClientApp();

            var id = app.Run("moon_jump");
            Session.Frames(1);
            Assert.Equal("Moon Jump", Session.Text("Name").text);
            Assert.Equal("30s", Session.Text("Time").text);

            // Twenty half-second frames are ten seconds of game time, so the 30s countdown should
            // read 20s. The fill should be about 20/30 ≈ 0.67 of the Time text's width.
            Session.Frames(20, 0.5f);
            Assert.Equal("20s", Session.Text("Time").text);
            var fill = System.Array.Find(Object.FindObjectsOfType<Image>(), i => i.name == "BarFill");
            Assert.InRange(fill.rectTransform.sizeDelta.x / Session.Text("Time").rectTransform.sizeDelta.x, 0.6f, 0.7f);

            app.Finish(id);
            Session.Frames(1);
            Assert.Null(Session.Text("Name"));
        }

        [Fact]
        public void ConflictingOrRepeatedTimedEffectRetries()
        {
            using var app = Session.StartWithClientApp();

            app.Run("speed_up");
            // A conflicting effect and the same effect a second time are both answered Retry,
            // while moon_jump next to speed_up is accepted.
            Assert.Equal("Retry", app.Request("slow_down"));
            Assert.Equal("Retry", app.Request("speed_up"));
            app.Run("moon_jump");
            Assert.Equal("Retry", app.Request("moon_jump"));
        }

        [Fact]
        public void PlayerGonePausesTheCountdownAndRetriesRequestsUntilSpawn()
        {
            using var app = Session.StartWithClientApp();
            var id = app.Run("speed_up");

            Scene.DespawnPlayer();
            Assert.Equal((id, "Paused"), app.Next());
            // While no player exists, these ten seconds must not count down.
            Session.Frames(20, 0.5f);
            Assert.Equal("paused", Session.Text("Time").text);
            Assert.Equal("Retry", app.Request("rotate_nozzle"));

            Scene.SpawnPlayer();
            Assert.Equal((id, "Resumed"), app.Next());
            Session.Frames(1);
            // After respawn the row reads 30s again and the speed is back to 10, so the effect is
            // applied to the new player.
            Assert.Equal("30s", Session.Text("Time").text);
            Assert.Equal(10f, Object.FindObjectOfType<PhysicalCharacterController>().m_movementSpeed);
        }
    }
}
