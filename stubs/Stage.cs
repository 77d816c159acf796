// Part of the game stand-in: builds a stage as the game does, a ground and players whose slimes are
// made the way the game's prefab makes them. The example and the tests both use it.
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using UnityEngine;

public static class Stage
{
    private static readonly string[] palette = { "_MainColor", "_ShadowColor", "_ReflectionColour" };

    public static StickyRoundedRectangle AddGround(Vec2 center, Vec2 halfSize)
    {
        var obj = new GameObject("Ground");
        obj.AddComponent<FixTransform>().position = center;
        var ground = obj.AddComponent<StickyRoundedRectangle>();
        ground.halfSize = halfSize;
        return ground;
    }

    // A live player standing on the ground, with one ready indicator for each named ability.
    public static SlimeController AddPlayer(int id, int team, Color color, Vec2 position,
        StickyRoundedRectangle ground, params string[] abilityNames)
    {
        var material = new Material(palette.ToDictionary(name => name, name => color));
        PlayerHandler.Get().players.Add(new Player(id, team) { Color = material, Position = position });
        SlimeController slime = Slime("Player" + id, material);
        slime.playerNumber = id;
        slime.body.position = position;
        slime.transform.position = new Vector3((float)position.x, (float)position.y, 0f);
        slime.abilityCooldownTimers = new Fix[abilityNames.Length];
        slime.AbilityReadyIndicators = abilityNames.Select((name, i) => Indicator(slime, i)).ToArray();
        foreach (string name in abilityNames)
            slime.abilities.Add(Ability(name, slime));

        var revive = new GameObject("ReviveEffect");
        revive.SetActive(false);
        slime.GetPlayerCollision().reviveEffectPrefab = revive.AddComponent<ReviveEffect>();
        revive.GetComponent<ReviveEffect>().emptyPlayerPrefab = Slime("EmptyPlayer", material);
        slime.gameObject.SetActive(true);
        slime.attachToGround(ground);
        return slime;
    }

    // Removes everything from the stage: objects, players, time stop and pause.
    public static void Clear()
    {
        foreach (GameObject obj in GameObject.live.ToArray())
            Object.Destroy(obj);
        PlayerHandler.Get().players.Clear();
        GameTime.TimeStopped = false;
        GameSessionHandler.GameIsPaused = false;
    }

    // The prefab's slime: body, physics, collision with its death effect, collider, sprite and
    // animator, kept inactive.
    private static SlimeController Slime(string name, Material material)
    {
        var obj = new GameObject(name);
        obj.SetActive(false);
        var body = obj.AddComponent<PlayerBody>();
        body.fixtrans = obj.AddComponent<FixTransform>();
        var physics = obj.AddComponent<PlayerPhysics>();
        physics.body = body;
        var death = new GameObject("DeathEffect");
        death.SetActive(false);
        death.AddComponent<FixTransform>();
        death.AddComponent<SpriteRenderer>();
        obj.AddComponent<PlayerCollision>().deathEffect = death;
        obj.AddComponent<PhysicsCircle>();
        obj.AddComponent<SpriteRenderer>().sharedMaterial = material;
        obj.AddComponent<SpriteAnimator>();
        obj.AddComponent<FlippingTransform>();
        var slime = obj.AddComponent<SlimeController>();
        slime.body = body;
        slime.physics = physics;
        slime.animData = new AnimationData();
        slime.animData.animations["idle"] = new[] { new SpriteFrame() };
        return slime;
    }

    private static AbilityReadyIndicator Indicator(SlimeController slime, int index)
    {
        var obj = new GameObject("AbilityReadyIndicator");
        obj.transform.position = new Vector3(index - 0.5f, 1.5f, 0f);
        obj.AddComponent<SpriteRenderer>().sharedMaterial = new Material(new Dictionary<string, Color>());
        obj.AddComponent<FollowTransform>().Leader = slime.transform;
        var indicator = obj.AddComponent<AbilityReadyIndicator>();
        indicator.SetSprite(new Sprite(), true);
        indicator.InstantlySyncTransform();
        return indicator;
    }

    private static AbilityMonoBehaviour Ability(string name, SlimeController slime)
    {
        var obj = new GameObject(name);
        obj.AddComponent<Ability>();
        var ability = obj.AddComponent<InstantAbility>();
        ability.caster = slime;
        ability.cooldown = (Fix)2L;
        if (name == nameof(Invisibility))
            obj.AddComponent<Invisibility>().ia = ability;
        return ability;
    }
}
