/*
 * Harmony patches that route game calls to decoys. Each prefix lets the original run for non-decoy
 * objects and takes over when the target is a decoy or a decoy id. A cast of CastInvisibility
 * captures a snapshot in the prefix and, in the postfix, spawns a decoy if the caster is alive and
 * invisible. Player lookup resolves decoy ids, duplication and cloning produce decoy copies,
 * killPlayer and Player.Kill remove the decoy, UpdateSim becomes DecoyActor.Simulate, and spawn
 * and ability lifecycle methods are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace InvisibilityDecoy
{
    [HarmonyPatch(typeof(ShootDuplicator), "ApplyDuplicationEffect")]
    internal static class DuplicateDecoyPatch
    {
        /// <summary>
        /// hasFired is set before the Removed check, so hitting a removed decoy still uses up the
        /// duplication.
        /// </summary>
        private static bool Prefix(ShootDuplicator __instance, GameObject obj, Vec2 objPos, Vec2 dir, ref bool hasFired)
        {
            DecoyActor source = obj == null ? null : obj.GetComponent<DecoyActor>();
            if (source == null)
                return true;

            // Empty players are never revivable, so bypass the native
            // CheckAndReviveClone path. A duplication event is one-shot.
            hasFired = true;
            if (source.Removed)
                return false;

            // Copies never evict older decoys, so a copy is refused when the owner is at the
            // limit.
            DecoyActor copy = DecoyFactory.Spawn(source.SnapshotForCopy(), objPos, false);
            if (copy != null)
            {
                Vec2 sourceNormal = source.Controller.CurrentNormal();
                // The launch direction is dir when it equals the source's surface normal;
                // otherwise it is slerped from dir toward that normal by the duplicator's f03.
                Vec2 copyDirection = dir == sourceNormal ? dir :
                    Vec2.Slerp(dir, sourceNormal, __instance.f03);
                // Launch speed is 1.3 times the copy's jump strength.
                copy.Body.selfImposedVelocity = copyDirection * (BoplFixedMath.Fix)1.3 * copy.Physics.jumpStrength;
            }
            return false;
        }
    }

    [HarmonyPatch]
    internal static class CloneDecoyPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerCollision), "SpawnClone");
            yield return AccessTools.Method(typeof(PlayerCollision), "SpawnAbilityLessClone");
        }

        /// <summary>
        /// Both clone methods return null when the source decoy is removed or the copy could not be
        /// spawned.
        /// </summary>
        private static bool Prefix(SlimeController slimeContToRevive, Vec2 targetPosition, ref SlimeController __result)
        {
            DecoyActor source = slimeContToRevive == null ? null : slimeContToRevive.GetComponent<DecoyActor>();
            if (source == null)
                return true;

            DecoyActor copy = source.Removed ? null : DecoyFactory.Spawn(source.SnapshotForCopy(), targetPosition, false);
            __result = copy == null ? null : copy.Controller;
            return false;
        }
    }

    [HarmonyPatch(typeof(Invisibility), "CastInvisibility")]
    internal static class CastInvisibilityPatch
    {
        /// <summary>
        /// Captures the caster's state before the cast runs; a failure is logged and the native
        /// cast continues without a decoy.
        /// </summary>
        private static void Prefix(InstantAbility ___ia, out DecoySnapshot __state)
        {
            __state = null;
            try { __state = DecoyFactory.Capture(___ia); }
            catch (Exception error) { Plugin.Log.LogError("Could not capture decoy appearance: " + error); }
        }

        private static void Postfix(DecoySnapshot __state)
        {
            if (__state == null)
                return;

            Player owner = PlayerHandler.Get().GetPlayer(__state.OwnerId);
            // The decoy is spawned only if the cast left its owner alive and invisible.
            if (owner != null && owner.IsAlive && owner.isInvisible)
            {
                DecoyFactory.Spawn(__state, __state.Pose.position, true);
                InstantInvisibilityPatch.RegisterInitialCast(owner.Id);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHandler), nameof(PlayerHandler.GetPlayer))]
    internal static class ResolveDecoyPatch
    {
        /// <summary>
        /// Decoy ids are checked before the native lookup.
        /// </summary>
        private static bool Prefix(int playerId, ref Player __result)
        {
            Player decoy;
            if (!DecoyRegistry.TryGetPlayer(playerId, out decoy))
                return true;

            __result = decoy;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class DecoyHitPatch
    {
        /// <summary>
        /// Runs before other prefixes, so a decoy hit never reaches the native kill logic.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(PlayerCollision __instance, bool spawnEffect, bool ignoreInvulnerability, ref bool __result)
        {
            DecoyActor decoy = __instance.GetComponent<DecoyActor>();
            if (decoy == null)
                return true;

            __result = decoy.Remove(spawnEffect, ignoreInvulnerability);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Kill))]
    internal static class DecoyPlayerDeathPatch
    {
        /// <summary>
        /// The native Kill is skipped for a registered decoy Player, so the owner's data is left
        /// alone.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            // Remove a decoy silently without clearing the real owner's
            // clone-survival count.
            Player registered;
            // The reference check leaves any other Player object that happens to share the id to
            // the native Kill.
            if (!DecoyRegistry.TryGetPlayer(__instance.Id, out registered) || !object.ReferenceEquals(registered, __instance))
                return true;

            DecoyActor decoy = DecoyRegistry.Find(__instance.Id);
            if (decoy != null)
                decoy.Remove(false, true);

            return false;
        }
    }

    [HarmonyPatch(typeof(SlimeController), "UpdateSim")]
    internal static class PassiveSlimePatch
    {
        /// <summary>
        /// __0 is the step handed to UpdateSim; Simulate uses it in place of the slime's own
        /// update.
        /// </summary>
        private static bool Prefix(SlimeController __instance, BoplFixedMath.Fix __0)
        {
            DecoyActor decoy = __instance.GetComponent<DecoyActor>();
            if (decoy == null)
                return true;

            decoy.Simulate(__0);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class PassiveLifecyclePatch
    {
        /// <summary>
        /// Matches by name, so every overload with one of these names is patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names =
            {
                "Init", "Spawn", "ReSpawn", "PrepareToRevive", "EnterAbility",
                "Bite", "OnNoLongerGrounded", "attachToGround",
            };
            return typeof(SlimeController)
                .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(method => names.Contains(method.Name));
        }

        private static bool Prefix(SlimeController __instance)
        {
            // False skips the original method for a decoy, while a normal slime runs it unchanged.
            return __instance.GetComponent<DecoyActor>() == null;
        }
    }
}
