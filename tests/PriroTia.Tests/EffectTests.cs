/*
 * Checks each effect in this process. A test starts the client app, finds the object the effect
 * changes, runs the effect by its code and asserts the changed value, then finishes it by id and
 * asserts the value is back. Some tests also request a second effect while one runs and expect
 * Retry, or ask for one with nothing left to act on and expect Failure. Checks that follow
 * Session.Frames are for effects whose change only shows once a frame has run.
 */
using System.Linq;
using PWS;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>Each effect sent over the protocol to the game stand-in: its change while it runs, and the restore after.</summary>
    public class EffectTests
    {
        private static T Find<T>() where T : UnityEngine.Object => Object.FindObjectOfType<T>();

        [Theory]
        [InlineData("speed_up", "m_movementSpeed", 10f)]
        [InlineData("slow_down", "m_movementSpeed", 1.4f)]
        [InlineData("moon_jump", "m_jumpHeight", 3.6f)]
        [InlineData("high_sensitivity", "m_lookSpeed", 7f)]
        [InlineData("low_sensitivity", "m_lookSpeed", 0.5f)]
        public void MovementStatIsScaledAndRestored(string code, string field, float scaled)
        {
            using var app = Session.StartWithClientApp();
            var controller = Find<PhysicalCharacterController>();
            // The field is looked up by name, so a renamed field gives null here and the test
            // fails at run time.
            var stat = typeof(PhysicalCharacterController).GetField(field);
            var before = (float)stat.GetValue(controller);

            var id = app.Run(code);
            // While the effect runs, the value is compared to 4 decimal places, but the restore
            // below is exact, so the effect must put back the very float it found.
            Assert.Equal(scaled, (float)stat.GetValue(controller), 4);
            app.Finish(id);
            Assert.Equal(before, (float)stat.GetValue(controller));
        }

        [Fact]
        public void BrokenNozzleZeroesCleaningAndTheRayMaskThenRestores()
        {
            using var app = Session.StartWithClientApp();
            var wash = Find<WashEquipment>();
            var settings = wash.WasherSettings;

            var id = app.Run("broken_nozzle");
            Assert.Equal(0f, settings.m_surfaceCleaningPower);
            Assert.Equal(0f, settings.m_oilyCleaningPower);
            Assert.Equal(0f, settings.m_powerModifier);
            // The ray mask drops from -1, all layers as Scene.SpawnPlayer sets it, to 0, and is
            // back at -1 after Finish.
            Assert.Equal(0, wash.m_rayMask.value);

            app.Finish(id);
            Assert.Equal(1f, settings.m_surfaceCleaningPower);
            Assert.Equal(1f, settings.m_powerModifier);
            Assert.Equal(-1, wash.m_rayMask.value);
        }

        [Theory]
        [InlineData("leaf_blower", "m_objectPushPower", 8f)]
        [InlineData("super_soaker", "m_playerPushPower", 12f)]
        public void PushPowerIsBoostedAndRestored(string code, string field, float boosted)
        {
            using var app = Session.StartWithClientApp();
            var settings = Find<WashEquipment>().WasherSettings;
            var push = typeof(WasherClassNozzleSettings).GetField(field);
            var before = (float)push.GetValue(settings);

            var id = app.Run(code);
            Assert.Equal(boosted, (float)push.GetValue(settings), 4);
            app.Finish(id);
            Assert.Equal(before, (float)push.GetValue(settings));
        }

        [Fact]
        public void WeakWasherQuartersTheRayRateBlocksBrokenNozzleThenRestores()
        {
            using var app = Session.StartWithClientApp();
            var wash = Find<WashEquipment>();

            var id = app.Run("weak_washer");
            // 30 rays a second quartered is 7.5 and 7 is expected, so the fraction is dropped.
            // Meanwhile broken_nozzle, which also changes the washer, is told to retry.
            Assert.Equal(7, wash.m_raysPerSecond);
            Assert.Equal("Retry", app.Request("broken_nozzle"));
            app.Finish(id);
            Assert.Equal(30, wash.m_raysPerSecond);
        }

        [Fact]
        public void CloggedNozzleAndStuckTriggerPinFireAndConflict()
        {
            using var app = Session.StartWithClientApp();
            var input = Find<PlayerInput>();

            var clogged = app.Run("clogged_nozzle");
            Assert.False(input.Fire);
            Assert.False(input.FireEnabled);
            Assert.Equal("Retry", app.Request("stuck_trigger"));
            app.Finish(clogged);
            Assert.True(input.FireEnabled);

            var stuck = app.Run("stuck_trigger");
            // Fire only reads true after a frame has run, unlike FireEnabled, which changed at
            // once.
            Session.Frames(1);
            Assert.True(input.Fire);
            app.Finish(stuck);
            Assert.False(input.Fire);
        }

        [Fact]
        public void ForceCrouchHoldsTheCrouchThenStandsUp()
        {
            using var app = Session.StartWithClientApp();
            var controller = Find<PhysicalCharacterController>();

            var id = app.Run("force_crouch");
            // The test stands the player up itself, and one frame later the crouch is back, so the
            // effect keeps the crouch in force rather than setting it once. Finish stands the
            // player up at once, with no frame needed.
            controller.SetCrouchingState(BaseInput.CharacterCrouchState.Off, false);
            Session.Frames(1);
            Assert.Equal(BaseInput.CharacterCrouchState.Crouching, controller.CharacterCrouchState);
            Assert.Equal("Retry", app.Request("forced_sprint"));
            app.Finish(id);
            Assert.Equal(BaseInput.CharacterCrouchState.Off, controller.CharacterCrouchState);
        }

        [Fact]
        public void ForcedSprintHoldsSprintThroughThePatch()
        {
            using var app = Session.StartWithClientApp();
            var input = Find<PlayerInput>();

            var id = app.Run("forced_sprint");
            Session.Frames(1);
            Assert.True(input.Sprint);
            app.Finish(id);
            Session.Frames(1);
            Assert.False(input.Sprint);
        }

        [Fact]
        public void InvertMovementNegatesHeldMovementThroughThePatch()
        {
            using var app = Session.StartWithClientApp();
            var input = Find<PlayerInput>();
            // Holding W makes Move.y 1 without the effect. The finally releases it because Engine
            // is static, and a held key would carry into later tests.
            Engine.Hold(KeyCode.W);
            try
            {
                var id = app.Run("invert_movement");
                Session.Frames(1);
                Assert.Equal(-1f, input.Move.y);
                app.Finish(id);
                Session.Frames(1);
                Assert.Equal(1f, input.Move.y);
            }
            finally { Engine.Release(KeyCode.W); }
        }

        [Fact]
        public void FieldOfViewEffectsHoldTheirValueConflictAndRestore()
        {
            using var app = Session.StartWithClientApp();
            var camera = Find<PlayerCharacter>().PlayerCamera;

            var tunnel = app.Run("tunnel_vision");
            Assert.Equal(22f, camera.fieldOfView);
            // Tunnel vision and fisheye both set the player camera's field of view, so one is
            // refused while the other runs. 60 is the value before either.
            Assert.Equal("Retry", app.Request("fisheye"));
            app.Finish(tunnel);
            Assert.Equal(60f, camera.fieldOfView);

            var fisheye = app.Run("fisheye");
            Assert.Equal(130f, camera.fieldOfView);
            app.Finish(fisheye);
            Assert.Equal(60f, camera.fieldOfView);
        }

        [Fact]
        public void InvertLookFlipsTheFlagsThenFlipsThemBack()
        {
            using var app = Session.StartWithClientApp();
            var input = Find<PlayerInput>();

            var y = app.Run("invert_look_y");
            var x = app.Run("invert_look_x");
            Assert.True(input.Settings.InvertMouseYAxis);
            Assert.True(input.Settings.InvertControllerLeftStickYAxis);
            Assert.True(input.Settings.InvertControllerRightStickYAxis);
            // The two invert effects run together: the Y one sets three Settings flags, and the X
            // one sets m_invertLookX.
            Assert.True(input.m_invertLookX);

            app.Finish(y);
            app.Finish(x);
            Assert.False(input.Settings.InvertMouseYAxis || input.Settings.InvertControllerLeftStickYAxis || input.Settings.InvertControllerRightStickYAxis);
            Assert.False(input.m_invertLookX);
        }

        [Fact]
        public void DrunkCameraSwaysTheLookUntilItStops()
        {
            using var app = Session.StartWithClientApp();
            var look = Find<PlayerCameraController>();

            var id = app.Run("drunk_camera");
            Session.Frames(20);
            Assert.NotEqual(0f, look.HorizontalLookRotation);
            Assert.NotEqual(0f, look.VerticalLookRotation);
            app.Finish(id);
            var settled = look.HorizontalLookRotation;
            Session.Frames(20);
            // After Finish, the view stays for 20 frames where the sway left it and is not driven
            // further.
            Assert.Equal(settled, look.HorizontalLookRotation);
        }

        [Fact]
        public void SpinAroundTurnsTheViewHalfWay()
        {
            using var app = Session.StartWithClientApp();
            var camera = Find<PlayerCharacter>().PlayerCamera;
            var look = Find<PlayerCameraController>();

            app.Run("spin_around");
            Session.Frames(20);
            // 20 frames finish the half turn: a yaw of 180 turns the forward vector from (0,0,1)
            // to (0,0,-1), checked to 3 places. The log must not say the turn gave up.
            Assert.Equal(-1f, camera.transform.forward.z, 3);
            Assert.Equal(180f, look.HorizontalLookRotation);
            Assert.DoesNotContain("gave up", Session.Log.ToString());
        }

        [Fact]
        public void LookUpMovesThePitch()
        {
            using var app = Session.StartWithClientApp();
            var look = Find<PlayerCameraController>();

            app.Run("look_up");
            Session.Frames(2);
            Assert.Equal(-180f, look.VerticalLookRotation);
        }

        [Fact]
        public void RotateNozzleAndSwitchGunStepTheLoadout()
        {
            using var app = Session.StartWithClientApp();
            var configuration = Find<ConfigurationManager>();

            app.Run("rotate_nozzle");
            // Scene.SpawnPlayer lists the Standard Washer's nozzles as 0, 15, 25 and 40 degree,
            // with Heavy Duty Washer second. One step of each effect is expected to land on the
            // second entry.
            Assert.Equal("15 degree", configuration.CurrentConfiguration.Nozzle.Name);
            app.Run("switch_gun");
            Assert.Equal("Heavy Duty Washer", configuration.CurrentConfiguration.PressureGunName);
        }

        [Fact]
        public void CleanRandomObjectCleansAndFlashesOneTargetUntilNoneIsLeft()
        {
            using var app = Session.StartWithClientApp();
            var targets = Find<WashManager>().m_washTargets;

            app.Run("clean_random_object");
            // Scene.Build gives the four targets dirtiness 0.8, 0.5, 1 and 0.3, none of them 0, so
            // Single demands exactly one cleaned target and throws on none or two.
            var cleaned = targets.Single(t => t.CurrentDirtiness == 0f);
            Assert.True(cleaned.Flashing);

            // The test cleans every target itself rather than sending more requests, then expects
            // Failure with nothing left to clean.
            foreach (var target in targets) target.CurrentDirtiness = 0f;
            Assert.Equal("Failure", app.Request("clean_random_object"));
        }

        [Fact]
        public void HighlightDirtStartsAndASecondRequestWhileItRunsRetries()
        {
            using var app = Session.StartWithClientApp();

            app.Run("highlight_dirt");
            Assert.True(Find<WashManager>().IsFlashingOrHighlighting);
            // A second highlight is refused with Retry while the first is still flashing.
            Assert.Equal("Retry", app.Request("highlight_dirt"));
        }
    }
}
