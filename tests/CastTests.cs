/*
 * Checks what a single Invisibility cast produces, through Host.Cast, which compares the set of
 * DecoyActor components before and after the cast. The tests cover the decoy's copied state,
 * position, facing, sprite order and indicators, and the cases where no decoy may appear. They
 * also cover the logging and rollback of a failed capture or spawn, the owner's full transparency
 * in the first second, and the per-owner cap. Each test builds a fresh Host, so the registry and
 * config file start afresh. Later steps inside a test rely on earlier ones, such as a player id
 * already taken or a cap set above.
 */
using BoplFixedMath;
using UnityEngine;
using Xunit;

namespace InvisibilityDecoy.Tests
{
    public class CastTests
    {
        [Fact]
        public void CastLeavesADecoyCopyOfTheOwnerWhereTheOwnerStood()
        {
            var host = new Host();
            // A mirrored scale, a sorting order of 3 and a non-castable second ability are set
            // before the cast, so the decoy's facing (-1), order and cooldown can be checked
            // against values no default would give.
            host.One.transform.localScale = new Vector3(-1f, 1f, 1f);
            host.One.GetPlayerSprite().sortingOrder = 3;
            host.One.abilities[1].GetComponent<Ability>().isCastable = false;
            // Half a second passes first so the non-castable ability's indicator has a partial
            // charge to copy; the decoy's copy of it must read 0.25.
            Host.Run(0.5);
            DecoyActor decoy = Host.Cast(host.One);

            Player owner = Host.PlayerOf(host.One);
            Assert.True(owner.isInvisible);
            // The first decoy on a fresh stage takes player id -10000. GetPlayer must return that
            // very Player object as the decoy's state; later decoys count down to -10001, -10002
            // and so on.
            Assert.Same(decoy.State, PlayerHandler.Get().GetPlayer(-10000));
            Assert.Equal(owner.Team, decoy.State.Team);
            Assert.Equal("InvisibilityDecoy", decoy.gameObject.name);
            Assert.Equal(host.One.body.position, decoy.Body.position);
            Assert.True(decoy.Physics.IsGrounded());
            Assert.True(decoy.Controller.suppressInput);
            Assert.Equal(-1f, decoy.transform.localScale.x);
            Assert.Equal(3, decoy.Controller.GetPlayerSprite().sortingOrder);
            Assert.Equal(1f, decoy.Controller.GetPlayerSprite().color.a);
            Assert.True(decoy.GetComponent<SpriteAnimator>().currentAnimation.Length > 0);

            Material own = decoy.Controller.GetPlayerSprite().sharedMaterial;
            Assert.NotSame(host.One.GetPlayerSprite().sharedMaterial, own);
            // Writing black into the decoy's material must leave the owner's red channel at 0.2,
            // the value Host gave player One, so the material is a copy and not shared.
            own.SetColor("_MainColor", new Color(0f, 0f, 0f, 1f));
            Assert.Equal(0.2f, host.One.GetPlayerSprite().sharedMaterial.GetColor("_MainColor").r);

            AbilityReadyIndicator[] icons = decoy.Controller.AbilityReadyIndicators;
            Assert.Equal(2, icons.Length);
            Assert.Equal(1f, icons[0].cooldownProgress);
            Assert.Equal(0.25f, icons[1].cooldownProgress, 3);
            Assert.NotSame(host.One.AbilityReadyIndicators[0].GetSpriteRen().sharedMaterial, icons[0].GetSpriteRen().sharedMaterial);
            Assert.Equal(host.One.AbilityReadyIndicators[1].transform.position.y, icons[1].transform.position.y);
            // Ungrounding the decoy and pushing it up at 5 for 0.1 s moves it; the second
            // indicator must then sit 1.5 above the decoy's new position, so the icons follow the
            // decoy's body and not the owner's.
            decoy.Physics.UnGround(false, false);
            decoy.Body.externalVelocity = Host.Vec(0, 5);
            Host.Run(0.1);
            Assert.Equal(decoy.transform.position.y + 1.5f, icons[1].transform.position.y, 3);
            Assert.Equal(0.4f, icons[1].GetSpriteRen().color.a, 3);
        }

        [Fact]
        public void NoDecoyFromADecoyADeadOrDestroyedSlimeOrACastThatFailed()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            var ability = host.One.abilities[0].GetComponent<InstantAbility>();
            // With a decoy's controller as caster, Capture must return null, so a decoy can never
            // leave a decoy of its own.
            ability.caster = decoy.Controller;
            Assert.Null(DecoyFactory.Capture(ability));
            ability.caster = host.One;

            host.Two.abilities[0].GetComponent<Ability>().isCastable = false;
            Assert.Null(Host.Cast(host.Two));
            host.Two.abilities[0].GetComponent<Ability>().isCastable = true;
            Host.PlayerOf(host.Two).Kill();
            Assert.Null(Host.Cast(host.Two));

            // In the stub the destroyed owner equals null at once, and Capture must then give null
            // too.
            Object.Destroy(host.One.gameObject);
            Assert.Null(DecoyFactory.Capture(ability));
        }

        [Fact]
        public void AFailedCaptureOrSpawnIsLoggedRolledBackAndTheOwnerStillTurnsInvisible()
        {
            var host = new Host();
            // With no indicators to copy, appearance capture fails; the cast must log this yet
            // still leave the owner invisible.
            host.One.AbilityReadyIndicators = null;
            Assert.Null(Host.Cast(host.One));
            Assert.Contains("Could not capture decoy appearance", host.Log.ToString());
            Assert.True(Host.PlayerOf(host.One).isInvisible);

            SlimeController prefab = host.Two.GetPlayerCollision().reviveEffectPrefab.emptyPlayerPrefab;
            // Without the prefab's SpriteAnimator, spawning fails after id -10000 was taken; that
            // player must be left dead and unregistered, i.e. rolled back.
            Object.Destroy(prefab.GetComponent<SpriteAnimator>());
            Assert.Null(Host.Cast(host.Two));
            Assert.Contains("spawning failed; native invisibility remains active", host.Log.ToString());
            Assert.False(PlayerHandler.Get().GetPlayer(-10000).IsAlive);
            Assert.Null(DecoyRegistry.Find(-10000));
            Assert.True(Host.PlayerOf(host.Two).isInvisible);

            // With no animations to copy, the cast must fail before any player is made, so -10001
            // never appears.
            host.Two.animData.animations.Clear();
            Assert.Null(Host.Cast(host.Two));
            Assert.Null(PlayerHandler.Get().GetPlayer(-10001));
        }

        [Fact]
        public void OwnerIsFullyClearForTheFirstSecondAfterACastThatLeftADecoy()
        {
            var host = new Host();
            SpriteRenderer sprite = host.One.GetPlayerSprite();
            Player owner = Host.PlayerOf(host.One);
            Host.Cast(host.One);
            Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(owner, sprite);
            Assert.Equal(1f, sprite.color.a);
            // Natively, 0.1 s of invisibility would still leave the sprite nearly opaque (0.98
            // after one 0.02 s step, as checked below); after a cast that left a decoy, it must be
            // fully clear.
            Host.Run(0.1);
            Assert.Equal(0f, sprite.color.a);

            // Visible again: the entry is dropped, so invisibility without a new cast fades natively.
            owner.isInvisible = false;
            Host.Run(0.02);
            owner.isInvisible = true;
            owner.timeSinceEnteredAbility = Fix.Zero;
            Host.Run(0.02);
            Assert.Equal(0.98f, sprite.color.a, 3);

            // A later cast starts over, and after one second the native fade takes over.
            Host.Cast(host.One);
            // Re-entering the ability 0.5 s after the cast is still inside the one-second window,
            // so alpha is 0; at about 1.1 s the window is over and one native step gives 0.98.
            Host.Run(0.5);
            host.One.EnterAbility();
            Host.Run(0.02);
            Assert.Equal(0f, sprite.color.a);
            Host.Run(0.6);
            host.One.EnterAbility();
            Host.Run(0.02);
            Assert.Equal(0.98f, sprite.color.a, 3);
        }

        [Fact]
        public void CapRemovesTheOwnersOldestDecoyOnlyCountingLiveOnesOfThatOwner()
        {
            var host = new Host();
            // With a cap of 2, One's third decoy must evict One's first, while Two's decoy neither
            // counts toward One's cap nor gets removed.
            Plugin.MaxDecoysPerOwner.Value = 2;
            DecoyActor first = Host.Cast(host.One), second = Host.Cast(host.One);
            DecoyActor other = Host.Cast(host.Two);
            DecoyActor third = Host.Cast(host.One);
            Assert.True(first.Removed);
            Assert.False(second.Removed || other.Removed || third.Removed);

            // Removing the second decoy by hand leaves One with only the third, so the fourth cast
            // must fit without evicting anything.
            second.Remove(false, true);
            DecoyActor fourth = Host.Cast(host.One);
            Assert.False(third.Removed || fourth.Removed);

            // A cap of 0 must stop any new decoy without removing the ones already there.
            Plugin.MaxDecoysPerOwner.Value = 0;
            Assert.Null(Host.Cast(host.Two));
            Assert.False(other.Removed);
        }
    }
}
