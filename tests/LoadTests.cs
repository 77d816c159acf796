/*
 * Checks plugin loading: a value in the config file is read, absent keys are written with their
 * defaults and descriptions, and the load message is logged. It also requires the set of patched
 * methods to match the listed targets exactly, with none extra and none missing.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace InvisibilityDecoy.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadReadsTheConfigFileWritesDefaultsAndPatchesEveryTarget()
        {
            // A config holding only the fade setting must be read, and the missing cap written out
            // at 16.
            new Host("[Decoys]\nFadeOutAfterSeconds = 1.5\n");
            Assert.Equal(1.5f, Plugin.DecoyFadeAfterSeconds.Value);
            Assert.Equal(16, Plugin.MaxDecoysPerOwner.Value);
            Assert.Contains("MaxDecoysPerOwner = 16", File.ReadAllText(Host.ConfigPath));

            var host = new Host();
            string written = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("FadeOutAfterSeconds = 4", written);
            Assert.Contains("MaxDecoysPerOwner = 16", written);
            Assert.Contains("## Maximum number of active decoys each player can have.", written);
            Assert.Contains("native invisibility now leaves a passive, independent slime decoy", host.Log.ToString());

            string[] targets =
            {
                "SlimeController.OnCollide", "SlimeController.ApplyRagDoll", "SlimeController.UpdateSim",
                "SlimeController.Init", "SlimeController.Spawn", "SlimeController.ReSpawn",
                "SlimeController.PrepareToRevive", "SlimeController.EnterAbility", "SlimeController.Bite",
                "SlimeController.OnNoLongerGrounded", "SlimeController.attachToGround", "PlayerPhysics.UnGround",
                "PlayerPhysics.UpdateSim", "PlayerPhysics.LateUpdateSim", "PlayerBody.UpdateSim",
                "PlayerBody.LateUpdateSim", "DynamicAbilityPickup.OnCollide", "PlayerHandler.ResetForNextStage",
                "PlayerHandler.GetPlayer", "Updater.PreLevelLoad", "Invisibility.CastInvisibility",
                "Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime", "ShootDuplicator.ApplyDuplicationEffect",
                "PlayerCollision.SpawnClone", "PlayerCollision.SpawnAbilityLessClone", "PlayerCollision.killPlayer",
                "Player.Kill",
            };
            // Each name is built from the declaring type and the method, and both lists are
            // sorted, so order does not matter; a method patched under two overloads would appear
            // twice and fail the check.
            var patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name);
            Assert.Equal(targets.OrderBy(name => name), patched.OrderBy(name => name));
        }
    }
}
