/*
 * Harmony patches that make any object carrying a DecoyActor behave as a passive decoy. Such an
 * object skips its own contact logic, lets its owner pass through, is launched by hits instead of
 * ragdolled, jumps silently, cannot collect ability pickups, and freezes while removed, paused or
 * time-stopped. The decoy registry is cleared before each stage reset and each level load. A
 * separate patch keeps a freshly cast invisible player's sprite fully transparent for its first
 * second. The plugin entry point binds two config values and applies every patch in this assembly
 * at startup.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace InvisibilityDecoy
{
    // Decoys never run their own contact logic, and their owner passes through them.
    [HarmonyPatch(typeof(SlimeController), "OnCollide")]
    internal static class PassiveContactPatch
    {
        private static bool Prefix(SlimeController __instance, CollisionInformation collision)
        {
            // Returning false from a Harmony prefix skips the original OnCollide, so a decoy never
            // reacts to contact itself.
            if (__instance.GetComponent<DecoyActor>() != null)
                return false;

            var target = collision.colliderPP.fixTrans;
            var decoy = target == null ? null : target.GetComponent<DecoyActor>();
            // The original runs unless the other collider is a decoy owned by this slime's player;
            // a null fixTrans counts as no decoy.
            return decoy == null || decoy.OwnerId != __instance.playerNumber;
        }
    }

    // A hit on a decoy launches its body instead of ragdolling it.
    [HarmonyPatch(typeof(SlimeController), "ApplyRagDoll")]
    internal static class PassiveImpulsePatch
    {
        private static bool Prefix(SlimeController __instance, Vec2 speed)
        {
            var decoy = __instance.GetComponent<DecoyActor>();
            if (decoy == null) return true;

            // A removed decoy takes the hit without moving, but the ragdoll is skipped either way.
            if (!decoy.Removed)
            {
                decoy.Physics.UnGround(true, false);
                // The body is ungrounded before the hit speed becomes its self-imposed velocity.
                decoy.Body.selfImposedVelocity = speed;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerPhysics), "UnGround")]
    internal static class DecoyJumpSoundPatch
    {
        private static void Prefix(PlayerPhysics __instance, ref bool playSoundEffect)
        {
            // Changing the ref argument before the original runs mutes the sound for decoys only.
            if (__instance.GetComponent<DecoyActor>() != null)
                playSoundEffect = false;
        }
    }

    [HarmonyPatch(typeof(PlayerPhysics), "UpdateSim")]
    internal static class DecoyTimeStopPatch
    {
        private static bool Prefix(PlayerPhysics __instance)
        {
            var decoy = __instance.GetComponent<DecoyActor>();
            if (decoy == null) return true;
            // Time protection is refreshed on every tick, even when the simulation step is then
            // skipped.
            decoy.RefreshTimeProtection();
            // This time-stop test is per decoy, by state id, unlike the global test in
            // FrozenDecoyBodyPatch.
            return !decoy.Removed && !GameSessionHandler.GameIsPaused &&
                !GameTime.IsTimeStoppedFor(decoy.State.Id);
        }
    }

    [HarmonyPatch(typeof(DynamicAbilityPickup), "OnCollide")]
    internal static class DecoyPickupPatch
    {
        private static bool Prefix(CollisionInformation collision)
        {
            var target = collision.colliderPP.fixTrans;
            return target == null || target.GetComponent<DecoyActor>() == null;
        }
    }

    [HarmonyPatch(typeof(PlayerHandler), "ResetForNextStage")]
    internal static class DecoyRoundCleanupPatch
    {
        private static void Prefix() { DecoyRegistry.Clear(); }
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class DecoyLevelCleanupPatch
    {
        private static void Prefix() { DecoyRegistry.Clear(); }
    }

    // Decoy bodies stay still once removed, while the game is paused, or during a time stop.
    [HarmonyPatch]
    internal static class FrozenDecoyBodyPatch
    {
        /// <summary>
        /// One prefix serves all three targets, so its instance parameter is typed as Component to
        /// fit both PlayerBody and PlayerPhysics.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerBody), "UpdateSim");
            yield return AccessTools.Method(typeof(PlayerBody), "LateUpdateSim");
            yield return AccessTools.Method(typeof(PlayerPhysics), "LateUpdateSim");
        }

        private static bool Prefix(Component __instance)
        {
            var decoy = __instance.GetComponent<DecoyActor>();
            return decoy == null || (!decoy.Removed && !GameTime.IsTimeStopped() && !GameSessionHandler.GameIsPaused);
        }
    }

    // During the first second after a registered cast, a partly faded sprite is kept fully transparent.
    [HarmonyPatch(typeof(Invisibility), "SetAlphaBasedOnPlayerInvisibiltyTime")]
    internal static class InstantInvisibilityPatch
    {
        public static void RegisterInitialCast(int playerId)
        {
            // The HashSet makes repeated registrations for the same player harmless.
            _initialCasts.Add(playerId);
        }

        /// <summary>
        /// As a postfix, this overrides the alpha the game has just computed.
        /// </summary>
        private static void Postfix(Player player, SpriteRenderer spriteRen)
        {
            if (player == null || spriteRen == null) return;
            if (!player.isInvisible)
            {
                // Leaving invisibility drops the entry, so each later cast must register again.
                _initialCasts.Remove(player.Id);
                return;
            }

            if (!_initialCasts.Contains(player.Id)) return;
            // Once timeSpentInvisible reaches one second (Fix.One), the entry is dropped and the
            // game's own fade applies from then on.
            if (player.timeSpentInvisible >= BoplFixedMath.Fix.One)
            {
                _initialCasts.Remove(player.Id);
                return;
            }

            // Only a partly faded sprite is changed: alpha goes to 0, colour channels are kept,
            // and a fully opaque sprite is left alone.
            if (spriteRen.color.a < 1f)
            {
                var c = spriteRen.color;
                c.a = 0f;
                spriteRen.color = c;
            }
        }

        private static readonly HashSet<int> _initialCasts = new HashSet<int>();
    }

    [BepInPlugin(Guid, "Invisibility Decoy", "1.1.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.modmaker.boplbattle.invisibilitydecoy";
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> DecoyFadeAfterSeconds;
        internal static ConfigEntry<int> MaxDecoysPerOwner;

        private void Awake()
        {
            Log = Logger;
            DecoyFadeAfterSeconds = Config.Bind("Decoys", "FadeOutAfterSeconds", 4.0f,
                "How many seconds a decoy remains before the game's native invisibility fade-out starts. Set to 0 to keep decoys forever. Set to 4 to sync player fade in with decoy fade out.");
            MaxDecoysPerOwner = Config.Bind("Decoys", "MaxDecoysPerOwner", 16,
                "Maximum number of active decoys each player can have. Set to 0 to disable decoys.");
            // PatchAll applies every HarmonyPatch class in this assembly under the plugin's Guid.
            new Harmony(Guid).PatchAll();
            Log.LogInfo("Invisibility Decoy: native invisibility now leaves a passive, independent slime decoy.");
        }
    }

    internal struct DecoyCooldown
    {
        internal BoplFixedMath.Fix Elapsed, Duration, Delay;
        internal bool Uncastable;
    }
}
