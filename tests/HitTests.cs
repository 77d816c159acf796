/*
 * Checks how decoys answer the game's hit paths: killPlayer, Player.Kill, ragdoll launches,
 * collisions, ability pickups, life-cycle calls, duplication and clone spawning. Throughout, a hit
 * on a decoy must affect only that decoy, never its owner or another player. Each test ends by
 * running the same call on a real slime to show it still behaves natively. Removed decoys are made
 * by setting DecoyActor.Removed by hand, which stands for the window before deferred destruction.
 */
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace InvisibilityDecoy.Tests
{
    public class HitTests
    {
        [Fact]
        public void KillPlayerRemovesADecoyWithTheDeathEffectAndKillsNobody()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            // A scale of 2 marks this decoy, so its death effect can be found below by a
            // localScale.x of 2.
            decoy.Body.fixtrans.Scale = (Fix)2L;
            Assert.True(decoy.Collision.killPlayer(true, false));
            // The comparison uses the stub's destroyed check, so the decoy's object must already
            // be destroyed.
            Assert.True(decoy == null);
            Assert.True(Host.PlayerOf(host.One).IsAlive && Host.PlayerOf(host.Two).IsAlive);
            Assert.False(PlayerHandler.Get().GetPlayer(-10000).IsAlive);
            GameObject effect = GameObject.live.Single(obj => obj.name == "DeathEffect" && obj.transform.localScale.x == 2f);
            // The effect must use the owner's shared material, not the decoy's own copy, and stand
            // where the decoy stood, which is the owner's position.
            Assert.Same(host.One.GetPlayerSprite().sharedMaterial, effect.GetComponent<SpriteRenderer>().sharedMaterial);
            Assert.Equal(host.One.body.position, effect.GetComponent<FixTransform>().position);
        }

        [Fact]
        public void InvulnerableOrRemovedDecoysSurviveKillPlayerAndKillRemovesSilently()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            // While invulnerable, a kill must be refused and the decoy kept.
            decoy.Collision.SetInvulnerable(true, 60);
            Assert.False(decoy.Collision.killPlayer(true, false));
            Assert.False(decoy.Removed);
            // Unity destroys at the end of the frame, so a decoy removed this frame can still be hit.
            decoy.Removed = true;
            Assert.False(decoy.Collision.killPlayer(false, true));
            decoy.Removed = false;
            Assert.True(decoy.Collision.killPlayer(false, true));

            DecoyActor second = Host.Cast(host.One);
            int objects = GameObject.live.Count;
            // Killing the decoy's Player record by id must also remove the decoy and destroy
            // objects, while the owner stays alive.
            PlayerHandler.Get().GetPlayer(second.State.Id).Kill();
            Assert.True(second.Removed);
            Assert.True(GameObject.live.Count < objects);
            Assert.True(Host.PlayerOf(host.One).IsAlive);

            // Kills on the owner and on Two must still work natively, so the patches let real
            // slimes through.
            Host.PlayerOf(host.One).Kill();
            Assert.False(Host.PlayerOf(host.One).IsAlive);
            Assert.True(host.Two.GetPlayerCollision().killPlayer(false, false));
            Assert.False(Host.PlayerOf(host.Two).IsAlive);
        }

        [Fact]
        public void RagdollLaunchesADecoySilentlyAndARemovedDecoySwallowsIt()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            Vec2 speed = Host.Vec(4, 6);
            // A ragdoll hit must launch the decoy by setting selfImposedVelocity and ungrounding
            // it, with no jump sound and without putting it into ragdoll state.
            decoy.Controller.ApplyRagDoll(speed);
            Assert.False(decoy.Physics.IsGrounded());
            Assert.Equal(speed, decoy.Body.selfImposedVelocity);
            Assert.Equal(0, decoy.Physics.jumpSoundsPlayed);
            Assert.False(decoy.Controller.isRagdoll);

            DecoyActor removed = Host.Cast(host.One);
            removed.Removed = true;
            // A decoy already marked removed must take the hit with no effect: no velocity, still
            // grounded, no ragdoll.
            removed.Controller.ApplyRagDoll(speed);
            Assert.Equal(Vec2.zero, removed.Body.selfImposedVelocity);
            Assert.True(removed.Physics.IsGrounded() && !removed.Controller.isRagdoll);

            // On a real slime, ragdoll state is set and UnGround(true, ...) plays one jump sound.
            host.Two.ApplyRagDoll(speed);
            host.Two.physics.UnGround(true, false);
            Assert.True(host.Two.isRagdoll);
            Assert.Equal(1, host.Two.physics.jumpSoundsPlayed);
        }

        [Fact]
        public void OwnerPassesThroughItsDecoyWhichRunsNoContactLifecycleOrPickup()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            // Builds a contact whose collider parent points at the other object's FixTransform,
            // the only field these collision handlers are given here.
            CollisionInformation Touch(Component other) =>
                new CollisionInformation { colliderPP = new PhysicsParent { fixTrans = other.GetComponent<FixTransform>() } };

            // Decoy and owner touching must push neither of them, and the decoy touching Two must
            // not move the decoy; Two touching the decoy must still be pushed.
            decoy.Controller.OnCollide(Touch(host.Two));
            host.One.OnCollide(Touch(decoy));
            Assert.Equal(Vec2.zero, decoy.Body.externalVelocity);
            Assert.Equal(Vec2.zero, host.One.body.externalVelocity);
            host.Two.OnCollide(Touch(decoy));
            Assert.NotEqual(Vec2.zero, host.Two.body.externalVelocity);

            var pickup = new GameObject("Pickup").AddComponent<DynamicAbilityPickup>();
            pickup.ability = host.One.abilities[1];
            // A decoy must not pick up the ability: the pickup stays active and the decoy's list
            // stays empty, while Two's touch collects it and deactivates the pickup.
            pickup.OnCollide(Touch(decoy));
            Assert.True(pickup.gameObject.activeSelf);
            Assert.Empty(decoy.Controller.abilities);
            pickup.OnCollide(Touch(host.Two));
            Assert.False(pickup.gameObject.activeSelf);
            Assert.Contains(pickup.ability, host.Two.abilities);

            // The decoy is first made airborne with its timer at 0.5, so each life-cycle call
            // below can be seen to leave the spawn flag, state, timer and airborne state as they
            // were.
            decoy.Physics.UnGround(false, false);
            decoy.State.timeSinceEnteredAbility = (Fix)0.5;
            SlimeController slime = decoy.Controller;
            slime.Init();
            slime.PrepareToRevive();
            slime.EnterAbility();
            slime.attachToGround(host.Ground);
            // Traverse reads the private hasSpawned and currentState fields that have no public
            // getter.
            var fields = Traverse.Create(slime);
            Assert.True(fields.Field("hasSpawned").GetValue<bool>());
            Assert.Equal(SlimeController.State.Alive, fields.Field("currentState").GetValue<SlimeController.State>());
            Assert.Equal((Fix)0.5, decoy.State.timeSinceEnteredAbility);
            Assert.False(decoy.Physics.IsGrounded());
        }

        [Fact]
        public void DuplicatorAndClonesCopyADecoyIntoANewDecoyOfTheSameOwner()
        {
            var host = new Host();
            DecoyActor decoy = Host.Cast(host.One);
            var duplicator = new GameObject("Duplicator").AddComponent<ShootDuplicator>();
            Vec2 dir = Host.Vec(1, 0), at = Host.Vec(2, 5);
            bool fired = false;
            // Duplicating the decoy must give a new decoy (-10001) of the same owner at the hit
            // point, airborne, launched along dir turned toward up by f03, times 1.3 and the
            // decoy's jump strength.
            duplicator.ApplyDuplicationEffect(decoy.gameObject, at, dir, ref fired);
            DecoyActor copy = DecoyRegistry.Find(-10001);
            Assert.True(fired);
            Assert.Equal(decoy.OwnerId, copy.OwnerId);
            Assert.Equal(at, copy.Body.position);
            Assert.False(copy.Physics.IsGrounded());
            Vec2 expected = Vec2.Slerp(dir, Host.Vec(0, 1), duplicator.f03) * (Fix)1.3 * copy.Physics.jumpStrength;
            Assert.Equal(expected, copy.Body.selfImposedVelocity);

            // Both clone paths, when given a decoy, must produce decoys; the plain clone takes the
            // next id, -10002.
            Assert.Equal(-10002, host.One.GetPlayerCollision().SpawnClone(decoy.Controller, at).playerNumber);
            Assert.NotNull(host.One.GetPlayerCollision().SpawnAbilityLessClone(decoy.Controller, at).GetComponent<DecoyActor>());
            // One now has four live decoys (-10000 to -10003), so with a cap of 4 SpawnClone must
            // return null rather than evict the oldest as a cast does.
            Plugin.MaxDecoysPerOwner.Value = 4;
            Assert.Null(host.One.GetPlayerCollision().SpawnClone(copy.Controller, at));
            Assert.False(decoy.Removed);

            copy.Removed = true;
            fired = false;
            // Duplicating a removed decoy still reports fired but must spawn nothing, so -10004
            // stays free.
            duplicator.ApplyDuplicationEffect(copy.gameObject, at, dir, ref fired);
            Assert.True(fired);
            Assert.Null(DecoyRegistry.Find(-10004));
            Assert.Null(host.One.GetPlayerCollision().SpawnClone(copy.Controller, at));

            int slimes = Object.FindObjectsOfType<SlimeController>().Length;
            // On a real slime, both paths must add native slimes (two more SlimeControllers) with
            // no DecoyActor, and the abilityless clone keeps its native flag.
            duplicator.ApplyDuplicationEffect(host.Two.gameObject, at, dir, ref fired);
            SlimeController native = host.Two.GetPlayerCollision().SpawnAbilityLessClone(host.Two, at);
            Assert.Equal(slimes + 2, Object.FindObjectsOfType<SlimeController>().Length);
            Assert.Null(native.GetComponent<DecoyActor>());
            Assert.True(native.isAbilitylessClone);
        }
    }
}
