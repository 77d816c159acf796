/*
 * Follows a decoy over time, driven by Host.Run. It checks that the decoy holds still and then
 * fades, that a setting of zero turns fading off, and that a failing fade is handled. It also
 * covers staying grounded until the ground goes or a push knocks the decoy loose, indicator
 * charging, and freezing during time stop and pause. The last test checks clean-up between stages,
 * before a level load and when the object is destroyed.
 */
using BoplFixedMath;
using UnityEngine;
using Xunit;

namespace InvisibilityDecoy.Tests
{
    public class LifeTests
    {
        [Fact]
        public void DecoyHoldsStillThenFadesOverOneSecondAndIsGone()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            AbilityReadyIndicator icon = decoy.Controller.AbilityReadyIndicators[1];
            Vec2 start = decoy.Body.position;
            // With the default fade at 4 s, the decoy is untouched at 3.9 s, half faded at 4.5 s,
            // and gone together with its icon and player after the one-second fade, at 5.0 s.
            Host.Run(3.9);
            Assert.Equal(start, decoy.Body.position);
            Assert.Equal(1f, decoy.Controller.GetPlayerSprite().color.a);

            Host.Run(0.6);
            Assert.InRange(decoy.Controller.GetPlayerSprite().color.a, 0.1f, 0.9f);
            Assert.InRange(icon.GetSpriteRen().color.a, 0.1f, 0.9f);
            Host.Run(0.5);
            Assert.True(decoy == null && icon == null);
            Assert.Null(DecoyRegistry.Find(-10000));
            Assert.False(PlayerHandler.Get().GetPlayer(-10000).IsAlive);
        }

        [Fact]
        public void NeverFadesWithZeroAndAFailingFadeIsLoggedAndRemoves()
        {
            var host = new Host("[Decoys]\nFadeOutAfterSeconds = 0\n");
            DecoyActor decoy = Host.Cast(host.One);
            Host.Run(8);
            Assert.Equal(1f, decoy.Controller.GetPlayerSprite().color.a);

            // Setting 0.5 while the decoy is already 8 s old makes the fade start on the next
            // step; with an indicator's sprite renderer destroyed, the fade fails, and the decoy
            // must be logged and removed.
            Plugin.DecoyFadeAfterSeconds.Value = 0.5f;
            Object.Destroy(decoy.Controller.AbilityReadyIndicators[0].GetSpriteRen());
            Host.Run(0.1);
            Assert.True(decoy.Removed);
            Assert.Contains("could not run the native fade effect; removing decoy", host.Log.ToString());
        }

        [Fact]
        public void GroundedDecoyHoldsItsPlaceUntilItsGroundGoesOrAPushKnocksItLoose()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            // Ground speed, a push of (1, 1.9) and a held jump must all be cleared within one step
            // while the decoy stays grounded.
            decoy.Physics.groundedSpeed = (Fix)5L;
            decoy.Body.externalVelocity = Host.Vec(1, 1.9);
            decoy.State.GetRawInputProfile().jumpDown = true;
            Host.Run(0.02);
            Assert.Equal(Fix.Zero, decoy.Physics.groundedSpeed);
            Assert.True(decoy.Physics.IsGrounded());
            Assert.False(decoy.State.GetRawInputProfile().jumpDown);

            // A push of 2.5 upward must knock it loose where 1.9 did not, still without a jump
            // sound.
            decoy.Body.externalVelocity = Host.Vec(0, 2.5);
            Host.Run(0.02);
            Assert.False(decoy.Physics.IsGrounded());
            Assert.Equal(0, decoy.Physics.jumpSoundsPlayed);

            DecoyActor second = Host.Cast(host.One);
            // Deactivating the ground, or destroying it, must unground a decoy; the third must
            // then fall below its start height of 1.5.
            host.Ground.gameObject.SetActive(false);
            Host.Run(0.02);
            Assert.False(second.Physics.IsGrounded());
            DecoyActor third = Host.Cast(host.One);
            Object.Destroy(host.Ground.gameObject);
            Host.Run(0.1);
            Assert.False(third.Physics.IsGrounded());
            Assert.True(third.Body.position.y < (Fix)1.5);
        }

        [Fact]
        public void IndicatorsChargeWithTheDecoysTimeUpToFullAndPlayTheReadyAnimationOnce()
        {
            var host = new Host();
            Host.Run(1);
            DecoyActor decoy = Host.Cast(host.One);
            AbilityReadyIndicator icon = decoy.Controller.AbilityReadyIndicators[1];
            // As in the cast tests (0.25 after 0.5 s), the charge rises 0.5 per second: 0.5 when
            // captured after 1 s, 0.75 after another 0.5 s, and capped at 1 by 1.5 s.
            Host.Run(0.5);
            Assert.Equal(0.75f, icon.cooldownProgress, 3);
            Assert.Equal(0, icon.readyAnimationsPlayed);
            Host.Run(1);
            Assert.Equal(1f, icon.cooldownProgress);
            Assert.Equal(1, icon.readyAnimationsPlayed);
            // The first indicator was already full when captured, so it never plays the ready
            // animation.
            Assert.Equal(0, decoy.Controller.AbilityReadyIndicators[0].readyAnimationsPlayed);
        }

        [Fact]
        public void TimeStopFreezesAndGraysTheDecoyAndPauseFreezesIt()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            AbilityReadyIndicator icon = decoy.Controller.AbilityReadyIndicators[1];
            Material material = decoy.Controller.GetPlayerSprite().sharedMaterial;
            Color blue = material.GetColor("_ShadowColor");
            decoy.Physics.UnGround(false, false);
            decoy.Body.selfImposedVelocity = Host.Vec(0, 1);
            decoy.Body.externalVelocity = Host.Vec(1, 0);
            Assert.True(decoy.GetComponent<SpriteAnimator>().AlwaysStopDuringTimeStop);

            // Even with protection from time stop set, the decoy must not move, charge or fade
            // during a stop.
            GameTime.TimeStopped = true;
            decoy.State.isProtectedFromTimeStop = true;
            Vec2 frozen = decoy.Body.position;
            Host.Run(5);
            Assert.Equal(frozen, decoy.Body.position);
            Assert.Equal(0f, icon.cooldownProgress);
            Assert.False(decoy.Removed);
            // During the stop the shadow colour turns gray, with r equal to the blue colour's
            // grayscale, r equal to b and alpha kept; the owner's material stays blue.
            Color gray = material.GetColor("_ShadowColor");
            Assert.Equal(blue.grayscale, gray.r, 4);
            Assert.Equal(gray.r, gray.b);
            Assert.Equal(blue.a, gray.a);
            Assert.Equal(blue, host.One.GetPlayerSprite().sharedMaterial.GetColor("_ShadowColor"));

            GameTime.TimeStopped = false;
            Host.Run(0.02);
            Assert.Equal(blue, material.GetColor("_ShadowColor"));
            Assert.NotEqual(frozen, decoy.Body.position);

            // A pause must freeze position and charge in the same way, and must not remove the
            // decoy.
            GameSessionHandler.GameIsPaused = true;
            frozen = decoy.Body.position;
            float progress = icon.cooldownProgress;
            Host.Run(5);
            Assert.Equal(frozen, decoy.Body.position);
            Assert.Equal(progress, icon.cooldownProgress);
            Assert.False(decoy.Removed);
        }

        [Fact]
        public void EveryDecoyIsClearedBetweenStagesBeforeALevelLoadAndWhenDestroyed()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            // A stage reset must destroy the decoy and free its id, so the next cast gets -10000
            // again.
            PlayerHandler.Get().ResetForNextStage();
            Assert.True(decoy == null);
            Assert.Same(Host.Cast(host.One).State, PlayerHandler.Get().GetPlayer(-10000));

            Updater.PreLevelLoad();
            Assert.Null(DecoyRegistry.Find(-10000));
            Assert.Null(PlayerHandler.Get().GetPlayer(-10000));

            Plugin.MaxDecoysPerOwner.Value = 1;
            DecoyActor destroyed = Host.Cast(host.One);
            // Destroying the object outside the plugin must drop its registry entry at once.
            Object.Destroy(destroyed.gameObject);
            Assert.Null(DecoyRegistry.Find(destroyed.State.Id));
            Assert.NotNull(Host.Cast(host.One));
        }
    }
}
