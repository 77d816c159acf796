/*
 * Keeps a spawned slime copy standing in place while its copied ability icons recharge, then fades
 * it out and removes it. Setup runs in a fixed order from DecoyFactory.Spawn: Configure gathers
 * the sibling components, then SetAppearanceMaterial and CopyIndicators fill in the look and the
 * icons. After that, Simulate runs once per simulation step in place of SlimeController.UpdateSim,
 * and LateUpdate runs each frame. The indicators and cooldowns lists are appended together, so
 * entry i of one belongs to entry i of the other. Remove is the teardown path: it sets Removed,
 * which later steps check, destroys the copied icons, unregisters from DecoyRegistry and destroys
 * the object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InvisibilityDecoy
{
    public sealed class DecoyActor : MonoBehaviour
    {
        /// <summary>
        /// The decoy's own Player record, allocated by DecoyRegistry under a negative id and handed
        /// in through Configure.
        /// </summary>
        internal Player State;
        /// <summary>
        /// Id of the real player whose cast produced this decoy; copies keep it, so
        /// DecoyRegistry.MakeRoom counts every copy against the same owner.
        /// </summary>
        internal int OwnerId;
        internal SlimeController Controller;
        internal PlayerBody Body;
        internal PlayerPhysics Physics;
        internal PlayerCollision Collision;
        /// <summary>
        /// Disabled by Remove so a removed decoy can no longer be hit; Simulate copies State.Scale
        /// into it every step.
        /// </summary>
        internal IPhysicsCollider Hurtbox;
        /// <summary>
        /// Set by Remove or OnDestroy and never cleared; Simulate, the appearance update and the
        /// copy patches all stop once it is true.
        /// </summary>
        internal bool Removed;

        /// <summary>
        /// Material color properties that turn grayscale during time stop; only those the copied
        /// material actually has are recorded.
        /// </summary>
        private static readonly string[] palette =
        {
            "_MainColor", "_ShadowColor", "_ReflectionColour",
        };

        /// <summary>
        /// Charge state of each copied icon, at the same index as indicators; entries are copied
        /// out, changed and stored back in ChargeIndicators.
        /// </summary>
        private readonly List<DecoyCooldown> cooldowns = new List<DecoyCooldown>();
        /// <summary>
        /// Original palette colors by property name, kept so they can be written back when time
        /// resumes.
        /// </summary>
        private readonly Dictionary<string, Color> normalColors = new Dictionary<string, Color>();
        private readonly List<AbilityReadyIndicator> indicators = new List<AbilityReadyIndicator>();
        /// <summary>
        /// Icon material copies made in CopyIndicators; this actor owns them and destroys them in
        /// DestroyIndicators.
        /// </summary>
        private readonly List<Material> iconMaterials = new List<Material>();
        private DecoySnapshot appearance;
        private Material bodyMaterial;
        /// <summary>
        /// True while bodyMaterial holds the grayscale palette; it is compared with the time-stop
        /// state so colors are rewritten only when that state changes.
        /// </summary>
        private bool frozenPalette;
        /// <summary>
        /// Local time summed since spawn, compared with the configured fade delay.
        /// </summary>
        private BoplFixedMath.Fix lifetime;
        /// <summary>
        /// Time since fading began; the decoy is removed once this reaches one.
        /// </summary>
        private BoplFixedMath.Fix fadeLifetime;
        private bool fading;

        /// <summary>
        /// Gives the decoy its own copy of the material so palette changes leave the owner's shared
        /// material untouched, and sets that copy on both the sprite and the Player record. Because
        /// frozenPalette starts false, the final call grayscales the new material at once if time
        /// is already stopped.
        /// </summary>
        internal void SetAppearanceMaterial(Material source)
        {
            bodyMaterial = new Material(source);
            Controller.GetPlayerSprite().sharedMaterial = bodyMaterial;
            State.Color = bodyMaterial;
            foreach (string name in palette)
                if (bodyMaterial.HasProperty(name))
                    normalColors[name] = source.GetColor(name);
            UpdateTimeStopAppearance();
        }

        /// <summary>
        /// Running this after the frame's Update calls lets the dimming be reapplied after other
        /// code has set indicator colors.
        /// </summary>
        private void LateUpdate()
        {
            UpdateTimeStopAppearance();
            ApplyUncastableAbilityAlpha();
        }

        /// <summary>
        /// Caps alpha at 0.4 for icons whose cooldown is Uncastable. It only lowers alpha: an alpha
        /// of 1 becomes 0.4, while 0.25 from an ongoing fade is left as is.
        /// </summary>
        private void ApplyUncastableAbilityAlpha()
        {
            // A locked cooldown remains inert, but its indicator uses the same
            // dimming as an unavailable native ability.
            for (int i = 0; i < indicators.Count && i < cooldowns.Count; i++)
            {
                if (!cooldowns[i].Uncastable)
                    continue;

                AbilityReadyIndicator indicator = indicators[i];
                SpriteRenderer renderer = indicator == null ? null : indicator.GetSpriteRen();
                if (renderer == null || renderer.color.a <= 0.4f)
                    continue;

                Color color = renderer.color;
                color.a = 0.4f;
                renderer.color = color;
            }
        }

        /// <summary>
        /// Writes colors only when the time-stop state differs from frozenPalette. On entering time
        /// stop, each stored color becomes a gray of its own luminance with its alpha kept; on
        /// leaving, the stored originals are restored.
        /// </summary>
        private void UpdateTimeStopAppearance()
        {
            if (Removed || bodyMaterial == null)
                return;

            // Grayscale the palette colors exactly while the timeline is frozen.
            bool timeStopped = GameTime.IsTimeStopped();
            if (timeStopped == frozenPalette)
                return;

            foreach (KeyValuePair<string, Color> source in normalColors)
            {
                Color value = source.Value;
                if (timeStopped)
                {
                    float gray = value.grayscale;
                    value = new Color(gray, gray, gray, value.a);
                }
                bodyMaterial.SetColor(source.Key, value);
            }
            frozenPalette = timeStopped;
        }

        // Advance the copied cooldown indicators with the decoy's local time step.
        private void ChargeIndicators(BoplFixedMath.Fix deltaTime)
        {
            // Nothing charges while the game is paused. CopyIndicators also calls this with a zero
            // step just to set the starting progress of each icon.
            if (GameSessionHandler.GameIsPaused)
                return;

            // Turns the shared step into this decoy's own step, so charging follows the decoy's
            // local time.
            BoplFixedMath.Fix localStep = GameTime.FixedDeltaTime(State.Id, deltaTime);
            for (int i = 0; i < cooldowns.Count; i++)
            {
                DecoyCooldown cooldown = cooldowns[i];
                // An icon counts as ready once no delay is left and the elapsed time has reached
                // the duration. The state is taken before stepping so the change to ready can be
                // detected.
                bool wasReady = cooldown.Delay <= BoplFixedMath.Fix.Zero && cooldown.Elapsed >= cooldown.Duration;
                BoplFixedMath.Fix step = localStep;
                // The delay uses up the step first, and only the remainder charges Elapsed. For
                // example, a delay of 0.3 and a step of 0.5 leave a delay of 0 and add 0.2 to
                // Elapsed.
                if (cooldown.Delay > BoplFixedMath.Fix.Zero)
                {
                    BoplFixedMath.Fix used = BoplFixedMath.Fix.Min(cooldown.Delay, step);
                    cooldown.Delay -= used;
                    step -= used;
                }
                // Elapsed never goes past Duration, so the progress below stays within 0 to 1.
                cooldown.Elapsed = BoplFixedMath.Fix.Min(cooldown.Duration, cooldown.Elapsed + step);
                cooldowns[i] = cooldown;

                AbilityReadyIndicator indicator = indicators[i];
                if (indicator == null)
                    continue;
                bool isReady = cooldown.Delay <= BoplFixedMath.Fix.Zero && cooldown.Elapsed >= cooldown.Duration;
                // Progress is 0 while a delay remains, 1 when Duration is zero or less (avoiding a
                // division by zero), and otherwise Elapsed/Duration; 1.5 of 3 gives 0.5.
                indicator.SetCooldownProgress(
                    cooldown.Delay > BoplFixedMath.Fix.Zero ? 0f :
                        (cooldown.Duration <= BoplFixedMath.Fix.Zero ? 1f : (float)(cooldown.Elapsed / cooldown.Duration)));
                // The ready animation restarts only on the step where the icon becomes ready, so
                // it plays once per recharge.
                if (!wasReady && isReady)
                    indicator.ResetAnimation();
            }
        }

        /// <summary>
        /// Must run before any other member uses Body, Physics, Collision or Hurtbox. If a
        /// component is missing it throws, and the catch in DecoyFactory.Spawn cleans up the partly
        /// built decoy.
        /// </summary>
        internal void Configure(Player state, DecoySnapshot snapshot, SlimeController controller)
        {
            State = state;
            OwnerId = snapshot.OwnerId;
            appearance = snapshot;
            Controller = controller;
            Body = GetComponent<PlayerBody>();
            Physics = GetComponent<PlayerPhysics>();
            Collision = GetComponent<PlayerCollision>();
            Hurtbox = GetComponent<IPhysicsCollider>();
            if (controller == null || Body == null || Physics == null || Collision == null || Hurtbox == null)
                throw new InvalidOperationException("The native empty-player prefab is missing a required component.");
            RefreshTimeProtection();
        }

        /// <summary>
        /// Builds a snapshot for duplicating this decoy: the pose takes the current body position
        /// and rotation and drops its ground attachment, so the copy starts airborne. The cooldown
        /// array is copied, so the copy starts at the current charge, and Indicators points at this
        /// decoy's icons, which CopyIndicators clones again.
        /// </summary>
        internal DecoySnapshot SnapshotForCopy()
        {
            PlayerInfo pose = appearance.Pose;
            pose.position = Body.position;
            pose.rotation = Body.rotation;
            pose.isGrounded = false;
            pose.currentlyAttachedGround = null;
            return new DecoySnapshot {
                OwnerId = this.OwnerId,
                Team = State.Team,
                Scale = Hurtbox.Scale,
                Pose = pose,
                Prefab = appearance.Prefab,
                Animation = appearance.Animation,
                Material = appearance.Material,
                Tint = Controller.GetPlayerSprite().color,
                SortingLayer = Controller.GetPlayerSprite().sortingLayerID,
                SortingOrder = Controller.GetPlayerSprite().sortingOrder,
                Indicators = indicators.ToArray(),
                Cooldowns = cooldowns.ToArray(),
            };
        }

        /// <summary>
        /// Keeps the decoy exposed to time stop; Simulate calls this every step so the flag is
        /// reset each time.
        /// </summary>
        internal void RefreshTimeProtection()
        {
            State.isProtectedFromTimeStop = false;
        }

        /// <summary>
        /// Replaces the slime's per-step update. It clears input, syncs position and hurtbox scale,
        /// and charges icons before the time-stop check. Lifetime, fading and ground handling
        /// advance only while this decoy's time runs and the game is not paused.
        /// </summary>
        internal void Simulate(BoplFixedMath.Fix deltaTime)
        {
            if (Removed)
                return;

            RefreshTimeProtection();
            State.GetRawInputProfile().Reset();
            // Reset every step; UpdateFade sets it again once fading starts, so it is true only
            // during the fade.
            State.isInvisible = false;
            State.Position = Body.position;
            Hurtbox.Scale = State.Scale;
            ChargeIndicators(deltaTime);

            if (GameTime.IsTimeStoppedFor(State.Id) || GameSessionHandler.GameIsPaused)
                return;

            BoplFixedMath.Fix localStep = GameTime.FixedDeltaTime(State.Id, deltaTime);
            lifetime += localStep;
            UpdateFade(localStep);
            // UpdateFade may have removed the decoy, so physics is not touched afterwards.
            if (Removed)
                return;
            if (Physics.IsGrounded())
            {
                StickyRoundedRectangle ground = Physics.getAttachedGround();
                // A destroyed or inactive surface can no longer hold the decoy, so it is detached
                // and falls.
                if (ground == null || ground.IsDestroyed || !ground.gameObject.activeInHierarchy)
                {
                    Physics.UnGround(true, false);
                    return;
                }
                Vec2 normal = ground.currentNormal(Body);
                // A push away from the surface faster than 2 along its normal knocks the decoy
                // loose; anything weaker leaves it stuck.
                if (Vec2.Dot(Body.externalVelocity, normal) > (BoplFixedMath.Fix)2L)
                {
                    Physics.UnGround(true, false);
                    return;
                }
                // While grounded, the decoy gets zero ground speed and an empty move, so it stays
                // where it landed.
                Physics.groundedSpeed = BoplFixedMath.Fix.Zero;
                Physics.Move(Vec2.zero, deltaTime, true);
            }
        }

        private void UpdateFade(BoplFixedMath.Fix step)
        {
            // A missing setting counts as 0, and a delay of 0 or less means the decoy never starts
            // fading. A fade that has already started keeps going whatever the setting says.
            float delay = Plugin.DecoyFadeAfterSeconds == null ? 0f : Plugin.DecoyFadeAfterSeconds.Value;
            if (delay <= 0f && !fading)
                return;
            // With a delay of 5, fading starts on the first step where lifetime reaches 5, and the
            // decoy is removed about one time unit later.
            if (!fading && lifetime >= (BoplFixedMath.Fix)delay)
            {
                fading = true;
                fadeLifetime = BoplFixedMath.Fix.Zero;
            }
            if (!fading)
                return;

            State.isInvisible = true;
            State.timeSpentInvisible = BoplFixedMath.Fix.Zero;
            // Feeding fadeLifetime into the invisibility timer lets the game's own routine fade
            // the decoy's sprite and icons the way it fades an invisibility cast.
            State.timeSinceEnteredAbility = fadeLifetime;
            SpriteRenderer sprite = Controller.GetPlayerSprite();
            try
            {
                Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(State, sprite);
                for (int i = 0; i < indicators.Count; i++)
                {
                    AbilityReadyIndicator indicator = indicators[i];
                    if (indicator != null)
                        Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(State, indicator.GetSpriteRen());
                }
                // The invisibility routine has just rewritten icon alpha, so the 0.4 cap for
                // locked icons is applied again.
                ApplyUncastableAbilityAlpha();
            }
            catch (Exception error)
            {
                // If the game's fade routine throws, the decoy is removed rather than left partly
                // faded.
                Plugin.Log.LogError("Invisibility Decoy: could not run the native fade effect; removing decoy. " + error);
                Remove(false, true);
                return;
            }
            fadeLifetime += step;
            if (fadeLifetime >= BoplFixedMath.Fix.One)
                Remove(false, true);
        }

        internal bool Remove(bool effect, bool ignoreInvulnerability)
        {
            // Returns false when the decoy is already removed, or when it is invulnerable and the
            // caller does not ignore that; DecoyHitPatch reports this result as the kill result.
            if (Removed || (Collision != null && Collision.IsInvulnerable && !ignoreInvulnerability))
                return false;

            Removed = true;
            // Zeroes the survival count on the decoy's own Player only, never on the owner's.
            State.playersAndClonesStillAlive = 0;
            if (Body != null && Body.ropeBody != null)
                Body.AttachRope(null, Body.topAttachment);
            if (Hurtbox != null)
                Hurtbox.enabled = false;
            if (effect && Collision != null && Collision.deathEffect != null)
            {
                GameObject deathEffect = FixTransform.InstantiateFixed(Collision.deathEffect, Body.position);
                // The death effect is scaled to the decoy's size and drawn with the decoy's
                // captured material.
                deathEffect.transform.localScale *= (float)Body.fixtrans.Scale;
                var renderer = deathEffect.GetComponent<SpriteRenderer>();
                if (renderer != null)
                    renderer.sharedMaterial = appearance.Material;
            }
            DestroyIndicators();
            // Unregisters before the object is destroyed; OnDestroy's later cleanup then finds
            // nothing left to do.
            DecoyRegistry.Forget(this);
            Updater.DestroyFix(gameObject);
            return true;
        }

        /// <summary>
        /// Clones each non-null source icon. The cooldown is looked up by the source index i while
        /// both lists are appended together, so a skipped null doesn't shift which cooldown pairs
        /// with which icon. A missing cooldown entry falls back to a default one.
        /// </summary>
        internal void CopyIndicators(AbilityReadyIndicator[] source)
        {
            if (source == null)
                return;

            for (int i = 0; i < source.Length; i++)
            {
                AbilityReadyIndicator original = source[i];
                if (original == null)
                    continue;

                var clone = UnityEngine.Object.Instantiate(original);
                indicators.Add(clone);
                cooldowns.Add(appearance.Cooldowns != null && i < appearance.Cooldowns.Length
                    ? appearance.Cooldowns[i]
                    : new DecoyCooldown());
                var cloneRenderer = clone.GetComponent<SpriteRenderer>();

                // Each copy owns its icon material.
                Material clonedIconMaterial = new Material(original.GetSpriteRen().material);
                iconMaterials.Add(clonedIconMaterial);
                cloneRenderer.material = clonedIconMaterial;
                var tint = cloneRenderer.color;
                // The clone starts fully opaque whatever the source alpha was, since the source
                // may have been dimmed or fading.
                tint.a = 1f;
                cloneRenderer.color = tint;

                FollowTransform cloneFollow = clone.GetComponent<FollowTransform>();
                if (cloneFollow != null)
                {
                    FollowTransform originalFollow = original.GetComponent<FollowTransform>();
                    Transform sourceLeader = originalFollow != null ? originalFollow.Leader : null;
                    // Without a source leader, keep the offset from the source
                    // slime; otherwise keep the offset from that leader.
                    clone.transform.position = sourceLeader == null
                        ? original.transform.position - appearance.Pose.slimeController.transform.position
                        : original.transform.position - sourceLeader.position;
                    // From now on the icon follows the decoy's own transform instead of the source
                    // slime or its leader.
                    cloneFollow.Leader = transform;
                }

                clone.Init();
                Sprite primarySprite = original.GetPrimarySprite();
                if (primarySprite != null)
                    clone.SetSprite(primarySprite, true);
                // The clone is active only if the source icon was, so hidden icons stay hidden.
                clone.gameObject.SetActive(original.gameObject.activeSelf);
                clone.InstantlySyncTransform();
            }
            // Gives the decoy controller its own icon clones, replacing the empty array set in
            // Spawn.
            Controller.AbilityReadyIndicators = indicators.ToArray();
            ChargeIndicators(BoplFixedMath.Fix.Zero);
        }

        private void DestroyIndicators()
        {
            for (int i = 0; i < indicators.Count; i++)
                if (indicators[i] != null)
                    UnityEngine.Object.Destroy(indicators[i].gameObject);
            // Both lists are cleared after the objects are destroyed, so a second call from
            // OnDestroy has nothing left to destroy.
            indicators.Clear();
            cooldowns.Clear();
            for (int i = 0; i < iconMaterials.Count; i++)
                if (iconMaterials[i] != null)
                    UnityEngine.Object.Destroy(iconMaterials[i]);
            iconMaterials.Clear();
        }

        private void OnDestroy()
        {
            // Runs whenever Unity destroys the object, including after Remove. Setting Removed
            // stops any later step, and the body material is destroyed only here.
            Removed = true;
            DestroyIndicators();
            if (bodyMaterial != null)
                UnityEngine.Object.Destroy(bodyMaterial);
            // A null State means Configure never ran, so there is nothing registered to forget.
            if (State != null)
                DecoyRegistry.Forget(this);
        }
    }
}
