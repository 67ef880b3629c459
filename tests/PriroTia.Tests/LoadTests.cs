/*
 * Checks through Session that loading the plug-in into a fresh scene patches the expected game
 * methods and builds its parts. It also checks that a request sent by the test's client app takes
 * effect in the game.
 */
using System.Linq;
using HarmonyLib;
using PWS;
using Xunit;

namespace PriroTia.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadAppliesThePatchesAndBuildsTheParts()
        {
            var mod = Session.Start();

            Assert.NotNull(mod);
            // Session.Start unpatches everything under the mod's id before loading, so the mod
            // must be the only owner here.
            Assert.Equal(new[] { PriroTiaMod.MOD_GUID },
                HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerCameraController), nameof(PlayerCameraController.UpdateRotation))).Owners);
            Assert.Equal(2, HarmonyLib.Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerInput), nameof(PlayerInput.UpdateInput))).Postfixes.Count);
            Assert.NotNull(mod.GameStateManager);
            Assert.NotNull(mod.Client);
            Assert.NotNull(mod.Scheduler);
            Assert.Equal(25, mod.EffectLoader.Effects.Count);
        }

        [Fact]
        public void RequestOverTheProtocolGetsItsEffectsAnswer()
        {
            using var app = Session.StartWithClientApp();

            Assert.Equal("Success", app.Request("speed_up"));
            Assert.Equal(10f, UnityEngine.Object.FindObjectOfType<PhysicalCharacterController>().m_movementSpeed);
        }
    }
}
