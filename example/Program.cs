// The start: does the host's part for the plugin. It loads the plugin as BepInEx does, sets up a
// stage through the game stand-in and plays a short round, printing what a player would see.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BoplFixedMath;
using InvisibilityDecoy;
using UnityEngine;
using Object = UnityEngine.Object;

// BepInEx adds the class marked [BepInPlugin] to a GameObject, and Awake binds the settings and patches.
Type pluginType = Assembly.Load("InvisibilityDecoy").GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
new GameObject("BepInEx_Manager").AddComponent(pluginType);

StickyRoundedRectangle ground = Stage.AddGround(Vec(0, 0), Vec(20, 1));
SlimeController one = Stage.AddPlayer(1, 1, new Color(0.2f, 0.4f, 1f, 1f), Vec(-3, 1.5), ground, "Invisibility", "Dash");
SlimeController two = Stage.AddPlayer(2, 2, new Color(1f, 0.3f, 0.2f, 1f), Vec(3, 1.5), ground, "Invisibility");
Invisibility invisibility = one.abilities[0].GetComponent<Invisibility>();
Player playerOne = PlayerHandler.Get().GetPlayer(1), playerTwo = PlayerHandler.Get().GetPlayer(2);
var seen = new Dictionary<DecoyActor, int>();
Fix step = (Fix)0.02;
int frame = 0;
double time = 0;

invisibility.CastInvisibility();
Console.WriteLine($"{time:0.00}s player 1 casts Invisibility at {one.body.position}");
Report();
while (time < 1.2 || (seen.Keys.Any(decoy => decoy != null) && time < 20))
{
    Updater.Step(step);
    time = ++frame * (double)step;
    if (frame == 25)
    {
        Console.WriteLine($"{time:0.00}s player 1 is invisible: {playerOne.isInvisible}, sprite alpha {one.GetPlayerSprite().color.a:0.00}");
        one.body.position = Vec(-1, 1.5);
        invisibility.CastInvisibility();
        Console.WriteLine($"{time:0.00}s player 1 casts Invisibility again at {one.body.position}");
    }
    if (frame == 50)
    {
        DecoyActor target = seen.Keys.FirstOrDefault(decoy => decoy != null);
        bool hit = target != null && target.GetComponent<PlayerCollision>().killPlayer(true, false);
        Console.WriteLine($"{time:0.00}s player 2 hits a decoy: {hit}; player 2 alive: {playerTwo.IsAlive}");
    }
    Report();
}
Console.WriteLine($"{time:0.00}s round over; decoys left: {Object.FindObjectsOfType<DecoyActor>().Length}");

void Report()
{
    foreach (DecoyActor decoy in Object.FindObjectsOfType<DecoyActor>().Except(seen.Keys))
    {
        // The decoy's own player, as the game finds it by id.
        Player player = PlayerHandler.Get().GetPlayer(decoy.GetComponent<SlimeController>().playerNumber);
        seen[decoy] = player.Id;
        Console.WriteLine($"{time:0.00}s decoy {player.Id} (team {player.Team}) appears at " +
            $"{decoy.GetComponent<PlayerBody>().position}, sprite alpha {Alpha(decoy):0.00}");
    }
    foreach (KeyValuePair<DecoyActor, int> decoy in seen.ToList())
        if (decoy.Key == null)
        {
            Console.WriteLine($"{time:0.00}s decoy {decoy.Value} is gone");
            seen.Remove(decoy.Key);
        }
        else if (Alpha(decoy.Key) < 1f && frame % 10 == 0)
            Console.WriteLine($"{time:0.00}s decoy {decoy.Value} fades: sprite alpha {Alpha(decoy.Key):0.00}");
}

static float Alpha(DecoyActor decoy) => decoy.GetComponent<SpriteRenderer>().color.a;

static Vec2 Vec(double x, double y) => new Vec2((Fix)x, (Fix)y);
