// Plain stand-in for the game's own assembly, which is a host and is not rebuilt: the types and
// members the plugin calls. Each game method does one plain thing the game does there, so a run
// can tell whether it ran. No physics engine, no renderer, no input.
using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using UnityEngine;

public enum ReviveStatus
{
    NotRevivable,
    Revivable,
}

public sealed class InputProfile
{
    public bool jumpDown;

    public void Reset() { jumpDown = false; }
}

public sealed class Player
{
    private readonly InputProfile input = new InputProfile();

    public Player(int id, int team)
    {
        Id = id;
        Team = team;
    }

    public int Id { get; }
    public int Team { get; }
    public Fix Scale = Fix.One;
    public Material Color;
    public Vec2 Position, SpawnPosition;
    public bool IsLocalPlayer = true, CanUseAbilities = true, ignoreAllInputs;
    public bool isInvisible, isProtectedFromTimeStop;
    public Fix timeSpentInvisible, timeSinceEnteredAbility;
    public ReviveStatus ExtraLife = ReviveStatus.Revivable;
    public int playersAndClonesStillAlive = 1;

    public bool IsAlive => playersAndClonesStillAlive > 0;

    public InputProfile GetRawInputProfile() => input;

    public void Kill() { playersAndClonesStillAlive = 0; }
}

public sealed class PlayerHandler
{
    private static readonly PlayerHandler instance = new PlayerHandler();
    public readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance;

    public Player GetPlayer(int playerId) => players.FirstOrDefault(player => player.Id == playerId);

    // Every player starts the next stage alive.
    public void ResetForNextStage()
    {
        foreach (Player player in players)
            player.playersAndClonesStillAlive = 1;
    }
}

public static class GameSessionHandler
{
    public static bool GameIsPaused;
}

public static class GameTime
{
    // Set while a time stop runs: it stops every player not protected from it.
    public static bool TimeStopped;

    public static bool IsTimeStopped() => TimeStopped;

    public static bool IsTimeStoppedFor(int playerId)
    {
        Player player = PlayerHandler.Get().GetPlayer(playerId);
        return TimeStopped && (player == null || !player.isProtectedFromTimeStop);
    }

    public static Fix FixedDeltaTime(int playerId, Fix deltaTime) => IsTimeStoppedFor(playerId) ? Fix.Zero : deltaTime;
}

public static class Updater
{
    // The level a load brings in starts with time running.
    public static void PreLevelLoad() { GameTime.TimeStopped = false; }

    public static void DestroyFix(GameObject obj) { UnityEngine.Object.Destroy(obj); }

    // One simulation step: the sim updates, then their late updates, then Unity's LateUpdate.
    public static void Step(Fix simDeltaTime)
    {
        foreach (SlimeController slime in Live<SlimeController>())
            slime.UpdateSim(simDeltaTime);
        foreach (PlayerPhysics physics in Live<PlayerPhysics>())
            physics.UpdateSim(simDeltaTime);
        foreach (PlayerBody body in Live<PlayerBody>())
            body.UpdateSim(simDeltaTime);
        foreach (PlayerPhysics physics in Live<PlayerPhysics>())
            physics.LateUpdateSim();
        foreach (PlayerBody body in Live<PlayerBody>())
            body.LateUpdateSim();
        foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
            if (behaviour && behaviour.enabled)
                UnityEngine.Object.Message(behaviour, "LateUpdate");
    }

    private static T[] Live<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>();
}

public struct PhysicsParent
{
    public FixTransform fixTrans;
}

public struct CollisionInformation
{
    public PhysicsParent colliderPP;
}

public interface IPhysicsCollider
{
    Fix Scale { get; set; }
    bool enabled { get; set; }
}

public sealed class PhysicsCircle : MonoBehaviour, IPhysicsCollider
{
    public Fix Scale { get; set; } = Fix.One;
}

public sealed class FixTransform : MonoBehaviour
{
    public Vec2 position;
    public Fix rotation;
    public Fix Scale = Fix.One;

    public static GameObject InstantiateFixed(GameObject prefab, Vec2 position) =>
        InstantiateFixed(prefab, position, Fix.Zero);

    public static GameObject InstantiateFixed(GameObject prefab, Vec2 position, Fix rotation)
    {
        GameObject copy = UnityEngine.Object.Instantiate(prefab);
        FixTransform fixTrans = copy.GetComponent<FixTransform>();
        fixTrans.position = position;
        fixTrans.rotation = rotation;
        copy.transform.position = new Vector3((float)position.x, (float)position.y, 0f);
        return copy;
    }
}

public sealed class StickyRoundedRectangle : MonoBehaviour
{
    public Vec2 halfSize;

    public bool IsDestroyed => this == null;

    // The outward normal at the rectangle's point nearest to the body.
    public Vec2 currentNormal(PlayerBody body)
    {
        Vec2 offset = body.position - GetComponent<FixTransform>().position;
        Vec2 outside = new Vec2(Outside(offset.x, halfSize.x), Outside(offset.y, halfSize.y));
        return outside * (Fix.One / outside.Magnitude);
    }

    private static Fix Outside(Fix value, Fix half) => value > half ? value - half : value < -half ? value + half : Fix.Zero;
}

public sealed class RopeBody
{
}

public struct PlayerInfo
{
    public int playerId;
    public SlimeController slimeController;
    public Vec2 position, externalVelocity, selfImposedVelocity;
    public Fix rotation, groundedSpeed;
    public bool isGrounded, isFacingRight;
    public StickyRoundedRectangle currentlyAttachedGround;
    public RopeBody ropeBody;
}

public sealed class PlayerBody : MonoBehaviour
{
    public FixTransform fixtrans;
    public Vec2 selfImposedVelocity, externalVelocity, topAttachment;
    public RopeBody ropeBody;
    public bool simulated = true;

    public Vec2 position
    {
        get => fixtrans.position;
        set => fixtrans.position = value;
    }

    public Fix rotation
    {
        get => fixtrans.rotation;
        set => fixtrans.rotation = value;
    }

    public void AttachRope(RopeBody rope, Vec2 attachment) { ropeBody = rope; }

    // Pushes from outside move the body.
    public void UpdateSim(Fix simDeltaTime)
    {
        if (simulated)
            position += externalVelocity * simDeltaTime;
    }

    // The engine's transform follows the fixed-point position.
    public void LateUpdateSim() { transform.position = new Vector3((float)position.x, (float)position.y, 0f); }
}

public sealed class PlayerPhysics : MonoBehaviour
{
    private static readonly Fix gravity = (Fix)30L;
    public PlayerBody body;
    public Fix jumpStrength = (Fix)20L;
    public Fix groundedSpeed;
    public int jumpSoundsPlayed;
    internal bool ApplyGravity = true;
    internal bool isGrounded;
    internal StickyRoundedRectangle attachedGround;

    public bool IsGrounded() => isGrounded;

    public StickyRoundedRectangle getAttachedGround() => attachedGround;

    public void UnGround(bool playSoundEffect, bool forceUnground)
    {
        isGrounded = false;
        attachedGround = null;
        if (playSoundEffect)
            jumpSoundsPlayed++;
    }

    // A grounded slime slides along its ground at its grounded speed.
    public void Move(Vec2 inputVector, Fix simDeltaTime, bool grounded)
    {
        Vec2 normal = attachedGround.currentNormal(body);
        body.position += new Vec2(normal.y, -normal.x) * (groundedSpeed * simDeltaTime);
    }

    public void SyncPhysicsTo(PlayerInfo info)
    {
        body.position = info.position;
        body.rotation = info.rotation;
        body.externalVelocity = info.externalVelocity;
        body.selfImposedVelocity = info.selfImposedVelocity;
        body.ropeBody = info.ropeBody;
        groundedSpeed = info.groundedSpeed;
        isGrounded = info.isGrounded;
        attachedGround = info.currentlyAttachedGround;
    }

    // Gravity and the slime's own velocity move it through the air.
    public void UpdateSim(Fix simDeltaTime)
    {
        // A slime whose ground is gone falls.
        if (isGrounded && attachedGround == null)
            UnGround(false, false);
        if (isGrounded)
        {
            Move(Vec2.zero, simDeltaTime, true);
            return;
        }
        if (ApplyGravity)
            body.selfImposedVelocity.y -= gravity * simDeltaTime;
        body.position += body.selfImposedVelocity * simDeltaTime;
    }

    // Pushes from outside die down.
    public void LateUpdateSim() { body.externalVelocity = body.externalVelocity * (Fix)0.5; }
}

public sealed class ReviveEffect : MonoBehaviour
{
    public SlimeController emptyPlayerPrefab;
}

public sealed class PlayerCollision : MonoBehaviour
{
    public ReviveEffect reviveEffectPrefab;
    public GameObject deathEffect;

    public bool IsInvulnerable { get; private set; }

    public void SetInvulnerable(bool invulnerable, uint frames) { IsInvulnerable = invulnerable; }

    // The player dies, leaving the death effect where the slime was.
    public bool killPlayer(bool spawnEffect, bool ignoreInvulnerability)
    {
        if (IsInvulnerable && !ignoreInvulnerability)
            return false;
        SlimeController slime = GetComponent<SlimeController>();
        PlayerHandler.Get().GetPlayer(slime.playerNumber).Kill();
        if (spawnEffect)
            FixTransform.InstantiateFixed(deathEffect, slime.body.position);
        Updater.DestroyFix(gameObject);
        return true;
    }

    public SlimeController SpawnClone(SlimeController slimeContToRevive, Vec2 targetPosition) =>
        FixTransform.InstantiateFixed(slimeContToRevive.gameObject, targetPosition).GetComponent<SlimeController>();

    public SlimeController SpawnAbilityLessClone(SlimeController slimeContToRevive, Vec2 targetPosition)
    {
        SlimeController clone = FixTransform.InstantiateFixed(slimeContToRevive.gameObject, targetPosition)
            .GetComponent<SlimeController>();
        clone.abilities = new List<AbilityMonoBehaviour>();
        clone.isAbilitylessClone = true;
        return clone;
    }
}

public sealed class SlimeController : MonoBehaviour
{
    public enum State
    {
        Spawning,
        Alive,
    }

    public int playerNumber;
    public bool suppressInput, isAbilitylessClone, isRagdoll;
    public PlayerBody body;
    public PlayerPhysics physics;
    public AnimationData animData;
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[0];
    internal Fix[] abilityCooldownTimers = new Fix[0];
    private State currentState;
    private bool hasSpawned;

    public bool IsDestroyed => this == null;

    public SpriteRenderer GetPlayerSprite() => GetComponent<SpriteRenderer>();

    public PlayerCollision GetPlayerCollision() => GetComponent<PlayerCollision>();

    public Vec2 CurrentNormal() =>
        physics.isGrounded ? physics.attachedGround.currentNormal(body) : new Vec2(Fix.Zero, Fix.One);

    // Cooldowns charge, and an invisible player's time runs along the native fade.
    public void UpdateSim(Fix simDeltaTime)
    {
        Player player = PlayerHandler.Get().GetPlayer(playerNumber);
        Fix step = GameTime.FixedDeltaTime(playerNumber, simDeltaTime);
        for (int i = 0; i < abilityCooldownTimers.Length; i++)
            abilityCooldownTimers[i] += step;
        if (player.isInvisible)
        {
            player.timeSpentInvisible += step;
            player.timeSinceEnteredAbility += step;
        }
        Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime(player, GetPlayerSprite());
    }

    // Touching something bounces the slime away from it.
    public void OnCollide(CollisionInformation collision)
    {
        body.externalVelocity = body.position - collision.colliderPP.fixTrans.position;
    }

    public void ApplyRagDoll(Vec2 speed) { isRagdoll = true; }

    public void Init() { hasSpawned = false; }

    public void Spawn() { hasSpawned = true; }

    public void ReSpawn() { PlayerHandler.Get().GetPlayer(playerNumber).playersAndClonesStillAlive = 1; }

    public void PrepareToRevive() { currentState = State.Spawning; }

    public void EnterAbility() { PlayerHandler.Get().GetPlayer(playerNumber).timeSinceEnteredAbility = Fix.Zero; }

    public void Bite() { body.selfImposedVelocity = Vec2.zero; }

    public void OnNoLongerGrounded() { physics.UnGround(false, false); }

    public void attachToGround(StickyRoundedRectangle ground)
    {
        physics.isGrounded = true;
        physics.attachedGround = ground;
    }
}

public sealed class DynamicAbilityPickup : MonoBehaviour
{
    public AbilityMonoBehaviour ability;

    // The slime that touches the pickup takes its ability, and the pickup is used up.
    public void OnCollide(CollisionInformation collision)
    {
        collision.colliderPP.fixTrans.GetComponent<SlimeController>().abilities.Add(ability);
        gameObject.SetActive(false);
    }
}

public sealed class ShootDuplicator : MonoBehaviour
{
    public Fix f03 = (Fix)0.5;

    // A hit copies the object where it was hit, once a shot.
    public void ApplyDuplicationEffect(GameObject obj, Vec2 objPos, Vec2 dir, ref bool hasFired)
    {
        FixTransform.InstantiateFixed(obj, objPos);
        hasFired = true;
    }
}

public sealed class Ability : MonoBehaviour
{
    public bool isCastable = true;
}

public class AbilityMonoBehaviour : MonoBehaviour
{
    public Fix cooldown;

    public Fix GetCooldown() => cooldown;
}

public sealed class InstantAbility : AbilityMonoBehaviour
{
    public SlimeController caster;

    // The caster's state as it is handed to the ability.
    public PlayerInfo playerInfo => caster == null ? default(PlayerInfo) : new PlayerInfo {
        playerId = caster.playerNumber,
        slimeController = caster,
        position = caster.body.position,
        rotation = caster.body.rotation,
        externalVelocity = caster.body.externalVelocity,
        selfImposedVelocity = caster.body.selfImposedVelocity,
        groundedSpeed = caster.physics.groundedSpeed,
        isGrounded = caster.physics.isGrounded,
        currentlyAttachedGround = caster.physics.attachedGround,
        ropeBody = caster.body.ropeBody,
        isFacingRight = caster.transform.localScale.x > 0f,
    };
}

public sealed class Invisibility : MonoBehaviour
{
    internal InstantAbility ia;

    // A castable ability turns its caster invisible from now on.
    public void CastInvisibility()
    {
        if (!GetComponent<Ability>().isCastable)
            return;
        Player player = PlayerHandler.Get().GetPlayer(ia.playerInfo.playerId);
        player.isInvisible = true;
        player.timeSpentInvisible = Fix.Zero;
        player.timeSinceEnteredAbility = Fix.Zero;
    }

    // An invisible player's sprite fades out over the first second of the ability.
    public static void SetAlphaBasedOnPlayerInvisibiltyTime(Player player, SpriteRenderer spriteRen)
    {
        Color color = spriteRen.color;
        color.a = player.isInvisible ? Math.Max(0f, 1f - (float)player.timeSinceEnteredAbility) : 1f;
        spriteRen.color = color;
    }
}

public sealed class AbilityReadyIndicator : MonoBehaviour
{
    public float cooldownProgress;
    public int readyAnimationsPlayed;
    private Sprite primarySprite;

    public SpriteRenderer GetSpriteRen() => GetComponent<SpriteRenderer>();

    public void SetCooldownProgress(float progress) { cooldownProgress = progress; }

    public void ResetAnimation() { readyAnimationsPlayed++; }

    public void Init() { readyAnimationsPlayed = 0; }

    public Sprite GetPrimarySprite() => primarySprite;

    public void SetSprite(Sprite sprite, bool isPrimary)
    {
        GetSpriteRen().sprite = sprite;
        if (isPrimary)
            primarySprite = sprite;
    }

    public void InstantlySyncTransform() { GetComponent<FollowTransform>().LateUpdate(); }
}

public sealed class FollowTransform : MonoBehaviour
{
    private Transform leader;
    private Vector3 offset;

    // A new leader is followed at the current position, taken as the offset from it.
    public Transform Leader
    {
        get => leader;
        set
        {
            leader = value;
            offset = transform.position;
        }
    }

    internal void LateUpdate()
    {
        if (leader != null)
            transform.position = leader.position + offset;
    }
}

public sealed class SpriteFrame
{
}

public sealed class AnimationData
{
    public Dictionary<string, SpriteFrame[]> animations = new Dictionary<string, SpriteFrame[]>();

    public SpriteFrame[] GetAnimation(string name) => animations.TryGetValue(name, out SpriteFrame[] frames) ? frames : null;
}

public sealed class SpriteAnimator : MonoBehaviour
{
    public bool AlwaysStopDuringTimeStop;
    public SpriteFrame[] currentAnimation;

    public void beginAnimation(SpriteFrame[] frames) { currentAnimation = frames; }
}

public sealed class FlippingTransform : MonoBehaviour
{
    public void alignTransform(bool isFacingRight) { transform.localScale = new Vector3(isFacingRight ? 1f : -1f, 1f, 1f); }
}
