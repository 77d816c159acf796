/*
 * Turns an Invisibility cast into a standalone decoy slime. DecoyFactory.Capture records the
 * caster's look, pose and cooldown state in a DecoySnapshot, and Spawn builds a decoy from a
 * snapshot out of the game's empty-player prefab. DecoyRegistry gives every decoy its own Player
 * under a negative id so the game's player lookups can find it, keeps the list of live actors, and
 * enforces the per-owner decoy limit before each spawn. Spawn goes MakeRoom, Allocate,
 * instantiate, Configure, Attach, then sets up controller, physics, sprite and icons, and any
 * exception tears down the partial decoy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InvisibilityDecoy
{
    /// <summary>
    /// Everything needed to build a decoy, filled by Capture for a cast and by
    /// DecoyActor.SnapshotForCopy for a duplicate. Indicators refers to existing icon objects,
    /// which CopyIndicators clones.
    /// </summary>
    internal sealed class DecoySnapshot
    {
        internal int OwnerId;
        internal int Team;
        internal BoplFixedMath.Fix Scale;
        internal PlayerInfo Pose;
        internal SlimeController Prefab;
        internal AnimationData Animation;
        internal Material Material;
        internal Color Tint;
        internal int SortingLayer;
        internal int SortingOrder;
        internal AbilityReadyIndicator[] Indicators;
        internal DecoyCooldown[] Cooldowns;
    }

    internal static class DecoyFactory
    {
        /// <summary>
        /// Returns null whenever a needed piece is missing, including when the caster is itself a
        /// decoy, when the player is dead, or when the revive prefab has no empty-player prefab.
        /// </summary>
        internal static DecoySnapshot Capture(InstantAbility ability)
        {
            if (ability == null)
                return null;

            PlayerInfo pose = ability.playerInfo;
            SlimeController source = pose.slimeController;
            if (source == null || source.IsDestroyed || source.GetComponent<DecoyActor>() != null)
                return null;

            Player player = PlayerHandler.Get().GetPlayer(pose.playerId);
            PlayerCollision collision = source.GetPlayerCollision();
            SpriteRenderer sprite = source.GetPlayerSprite();
            if (player == null || !player.IsAlive || collision == null || sprite == null ||
                collision.reviveEffectPrefab == null || collision.reviveEffectPrefab.emptyPlayerPrefab == null)
                return null;

            // Reads the controller's private cooldown timers by reflection; if they are missing,
            // Elapsed starts at zero.
            BoplFixedMath.Fix[] cooldownTimers = HarmonyLib.Traverse.Create(source)
                .Field("abilityCooldownTimers").GetValue<BoplFixedMath.Fix[]>();
            // One entry per source icon; an entry with no matching ability keeps its default
            // values.
            DecoyCooldown[] cooldowns = new DecoyCooldown[source.AbilityReadyIndicators.Length];
            for (int i = 0; i < cooldowns.Length; i++)
            {
                if (i >= source.abilities.Count || source.abilities[i] == null)
                    continue;
                AbilityMonoBehaviour sourceAbility = source.abilities[i];
                cooldowns[i].Duration = sourceAbility.GetCooldown();
                cooldowns[i].Elapsed = cooldownTimers != null && i < cooldownTimers.Length ?
                    cooldownTimers[i] : BoplFixedMath.Fix.Zero;
                Ability nativeAbility = sourceAbility.GetComponent<Ability>();
                // Marks abilities the game reports as not castable, so ApplyUncastableAbilityAlpha
                // dims their icons.
                cooldowns[i].Uncastable = nativeAbility != null && !nativeAbility.isCastable;
                if (sourceAbility.GetComponent<Invisibility>() != null)
                {
                    // A decoy is one already-cast Invisibility. Keep its
                    // static ready icon from looping the unavailable cast.
                    cooldowns[i].Duration = BoplFixedMath.Fix.One;
                    cooldowns[i].Elapsed = BoplFixedMath.Fix.One;
                    cooldowns[i].Delay = BoplFixedMath.Fix.Zero;
                }
            }

            return new DecoySnapshot {
                OwnerId = player.Id,
                Team = player.Team,
                Scale = source.body.fixtrans.Scale,
                Pose = pose,
                Prefab = collision.reviveEffectPrefab.emptyPlayerPrefab,
                Animation = source.animData,
                Material = sprite.sharedMaterial,
                Tint = sprite.color,
                SortingLayer = sprite.sortingLayerID,
                SortingOrder = sprite.sortingOrder,
                Indicators = source.AbilityReadyIndicators,
                Cooldowns = cooldowns,
            };
        }

        /// <summary>
        /// activation is true for the original cast and false for copies; only an activation may
        /// evict the owner's oldest decoy to stay within the limit.
        /// </summary>
        internal static DecoyActor Spawn(DecoySnapshot snapshot, Vec2 position, bool activation)
        {
            if (snapshot == null || !DecoyRegistry.MakeRoom(snapshot.OwnerId, activation))
                return null;

            Player player = null;
            GameObject instance = null;
            try
            {
                // The idle animation is checked before anything is allocated or instantiated.
                SpriteFrame[] idle = snapshot.Animation.GetAnimation("idle");
                if (idle == null || idle.Length == 0)
                    throw new InvalidOperationException("The source slime has no idle animation.");

                // Registers the decoy's Player before the actor exists; GetPlayer can resolve its
                // id from here on.
                player = DecoyRegistry.Allocate(snapshot.Team, snapshot.Scale, snapshot.Material, position);
                instance = FixTransform.InstantiateFixed(snapshot.Prefab.gameObject, position, snapshot.Pose.rotation);
                var actor = instance.AddComponent<DecoyActor>();
                SlimeController controller = instance.GetComponent<SlimeController>();
                actor.Configure(player, snapshot, controller);
                // Attach needs actor.State, so it must follow Configure.
                DecoyRegistry.Attach(actor);

                instance.name = "InvisibilityDecoy";
                // The controller gets the decoy's id, ignores input, has no abilities or icons,
                // and keeps the source's animations.
                controller.playerNumber = player.Id;
                controller.suppressInput = true;
                controller.isAbilitylessClone = true;
                controller.abilities = new List<AbilityMonoBehaviour>();
                controller.AbilityReadyIndicators = Array.Empty<AbilityReadyIndicator>();
                controller.animData = snapshot.Animation;
                // Sets private fields by reflection so the controller counts as alive and spawned
                // without running its spawn methods, which PassiveLifecyclePatch skips for decoys.
                HarmonyLib.Traverse.Create(controller).Field("currentState")
                    .SetValue(SlimeController.State.Alive);
                HarmonyLib.Traverse.Create(controller).Field("hasSpawned").SetValue(true);
                actor.Collision.SetInvulnerable(false, uint.MaxValue);
                actor.Hurtbox.Scale = player.Scale;
                actor.Hurtbox.enabled = true;
                actor.Physics.enabled = true;
                // Gravity is switched on by reflection so an airborne decoy falls.
                HarmonyLib.Traverse.Create(actor.Physics).Field("ApplyGravity").SetValue(true);

                // The pose is rewritten to the new id, controller and position, with all
                // velocities and the rope link cleared before it is synced into physics.
                PlayerInfo pose = snapshot.Pose;
                pose.playerId = player.Id;
                pose.slimeController = controller;
                pose.position = position;
                pose.externalVelocity = Vec2.zero;
                pose.selfImposedVelocity = Vec2.zero;
                pose.groundedSpeed = BoplFixedMath.Fix.Zero;
                pose.ropeBody = null;
                // Only an activation cast keeps a valid grounded state; a copied
                // decoy always starts airborne.
                if (!activation || pose.currentlyAttachedGround == null || pose.currentlyAttachedGround.IsDestroyed)
                {
                    pose.isGrounded = false;
                    pose.currentlyAttachedGround = null;
                }
                actor.Physics.SyncPhysicsTo(pose);
                actor.Body.simulated = true;
                actor.Body.selfImposedVelocity = Vec2.zero;
                actor.Body.externalVelocity = Vec2.zero;

                SpriteRenderer sprite = controller.GetPlayerSprite();
                // Needs the Controller and State set by Configure.
                actor.SetAppearanceMaterial(snapshot.Material);
                Color tint = snapshot.Tint;
                // Alpha is forced to 1 so the decoy starts fully visible even if the caster was
                // already fading.
                tint.a = 1f;
                sprite.color = tint;
                sprite.enabled = true;
                sprite.sortingLayerID = snapshot.SortingLayer;
                sprite.sortingOrder = snapshot.SortingOrder;
                var flipper = controller.GetComponentInChildren<FlippingTransform>(true);
                if (flipper != null)
                    flipper.alignTransform(snapshot.Pose.isFacingRight);

                var animator = sprite.GetComponent<SpriteAnimator>();
                if (animator == null)
                    throw new InvalidOperationException("The native slime sprite has no SpriteAnimator.");
                // The idle animation freezes during time stop, in step with the grayscale palette.
                animator.AlwaysStopDuringTimeStop = true;
                animator.beginAnimation(idle);
                instance.SetActive(true);
                actor.CopyIndicators(snapshot.Indicators);
                return actor;
            }
            catch (Exception error)
            {
                // Zeroes the survival count of the decoy's Player if it was allocated before the
                // failure.
                if (player != null)
                    player.playersAndClonesStillAlive = 0;
                if (instance != null)
                {
                    // An actor that has a State goes through Remove so it is also unregistered;
                    // otherwise the object is just destroyed.
                    var failed = instance.GetComponent<DecoyActor>();
                    if (failed != null && failed.State != null)
                        failed.Remove(false, true);
                    else
                        Updater.DestroyFix(instance);
                }
                Plugin.Log.LogError("Invisibility Decoy: spawning failed; native invisibility remains active. " + error);
                return null;
            }
        }
    }

    internal static class DecoyRegistry
    {
        /// <summary>
        /// Pairs a decoy Player with its actor. Actor stays null until Attach and again after Forget.
        /// </summary>
        private sealed class Entry
        {
            internal Player State;
            internal DecoyActor Actor;
        }

        /// <summary>
        /// Decoy Players by id. An entry stays after Forget with a null Actor, so GetPlayer still
        /// resolves the id until Clear.
        /// </summary>
        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        /// <summary>
        /// Live actors in the order they were attached; MakeRoom treats the first match for an
        /// owner as the oldest.
        /// </summary>
        private static readonly List<DecoyActor> active = new List<DecoyActor>();
        /// <summary>
        /// Counts down so decoy ids stay negative; Allocate skips any id a native player already
        /// has.
        /// </summary>
        private static int nextId = -10000;

        /// <summary>
        /// Reports found for a registered id even when its actor has already been forgotten.
        /// </summary>
        internal static bool TryGetPlayer(int id, out Player player)
        {
            Entry entry;
            bool found = entries.TryGetValue(id, out entry);
            player = found ? entry.State : null;
            return found;
        }

        internal static DecoyActor Find(int id)
        {
            Entry entry;
            return entries.TryGetValue(id, out entry) ? entry.Actor : null;
        }

        /// <summary>
        /// If -10000 is free, the first decoy gets -10000 and nextId becomes -10001. Entries.Add
        /// throws on a duplicate id.
        /// </summary>
        internal static Player Allocate(int team, BoplFixedMath.Fix scale, Material material, Vec2 position)
        {
            // Skip any id already used by a native player.
            while (PlayerHandler.Get().GetPlayer(nextId) != null)
                nextId--;
            var player = new Player(nextId--, team) {
                Scale = scale,
                Color = material,
                Position = position,
                SpawnPosition = position,
                IsLocalPlayer = false,
                CanUseAbilities = false,
                ignoreAllInputs = true,
                isInvisible = false,
                ExtraLife = ReviveStatus.NotRevivable,
                playersAndClonesStillAlive = 1,
            };
            entries.Add(player.Id, new Entry { State = player });
            return player;
        }

        /// <summary>
        /// Expects the entry made by Allocate; the indexer throws if the id is not registered.
        /// </summary>
        internal static void Attach(DecoyActor actor)
        {
            entries[actor.State.Id].Actor = actor;
            active.Add(actor);
        }

        /// <summary>
        /// The entry is cleared only if it still holds this actor's Player object, so an actor left
        /// over from before Clear cannot clear a newer decoy that reuses its id.
        /// </summary>
        internal static void Forget(DecoyActor actor)
        {
            active.Remove(actor);
            Entry entry;
            if (actor.State != null && entries.TryGetValue(actor.State.Id, out entry) && entry.State == actor.State)
            {
                actor.State.playersAndClonesStillAlive = 0;
                entry.Actor = null;
            }
        }

        /// <summary>
        /// Prunes dead actors and counts the owner's live decoys. A limit of 0 or less disables
        /// decoys. Below the limit any spawn is allowed; at the limit a copy is refused, while a
        /// new cast removes the oldest decoy and proceeds. With a limit of 2 and two live decoys, a
        /// duplication fails but a cast replaces the first one.
        /// </summary>
        internal static bool MakeRoom(int ownerId, bool activation)
        {
            active.RemoveAll(actor => actor == null || actor.Removed);
            int count = 0;
            DecoyActor oldestWithinOwner = null;
            foreach (DecoyActor decoy in active)
            {
                if (decoy.OwnerId != ownerId)
                    continue;
                count++;
                if (oldestWithinOwner == null)
                    oldestWithinOwner = decoy;
            }
            if (Plugin.MaxDecoysPerOwner.Value <= 0)
                return false;
            if (count < Plugin.MaxDecoysPerOwner.Value)
                return true;
            if (!activation)
                return false;
            if (oldestWithinOwner != null)
                oldestWithinOwner.Remove(false, true);
            return true;
        }

        internal static void Clear()
        {
            // Iterates over a snapshot of the list because Remove calls Forget, which removes from
            // active.
            foreach (DecoyActor decoy in active.ToArray())
                if (decoy != null)
                    decoy.Remove(false, true);
            active.Clear();
            entries.Clear();
            // The id counter restarts, which is why Forget checks the Player object and not just
            // the id.
            nextId = -10000;
        }
    }
}
