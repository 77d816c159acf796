/*
 * Builds the stage every test uses and offers helpers for casting and stepping time. The
 * constructor resets the stage, the decoy registry and the Harmony patches, and replaces the
 * config file. It then sends console output to Log and only after that adds Plugin, so the
 * plugin's Awake reads the fresh config and patches again. The two players come last. Tests run
 * one at a time because all of this state is static.
 */
using System;
using System.IO;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using InvisibilityDecoy;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InvisibilityDecoy.Tests
{
    // Loads the plugin as BepInEx does, on a fresh stage with two players standing on one ground.
    internal sealed class Host
    {
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        internal static readonly Fix Step = (Fix)0.02;
        internal readonly StringWriter Log = new StringWriter();
        internal readonly StickyRoundedRectangle Ground;
        internal readonly SlimeController One, Two;

        internal Host(string config = null)
        {
            Stage.Clear();
            DecoyRegistry.Clear();
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.Delete(ConfigPath);
            if (config != null)
                File.WriteAllText(ConfigPath, config);
            // Output is captured before the plugin loads so its load message lands in Log.
            Console.SetOut(Log);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Ground = Stage.AddGround(Vec(0, 0), Vec(20, 1));
            One = Stage.AddPlayer(1, 1, new Color(0.2f, 0.4f, 1f, 1f), Vec(-3, 1.5), Ground, "Invisibility", "Dash");
            Two = Stage.AddPlayer(2, 2, new Color(1f, 0.3f, 0.2f, 1f), Vec(3, 1.5), Ground, "Invisibility");
        }

        internal static Vec2 Vec(double x, double y) => new Vec2((Fix)x, (Fix)y);

        internal static Player PlayerOf(SlimeController slime) => PlayerHandler.Get().GetPlayer(slime.playerNumber);

        // Casts the slime's Invisibility and answers the decoy that this cast left, if any.
        internal static DecoyActor Cast(SlimeController slime)
        {
            var before = Object.FindObjectsOfType<DecoyActor>();
            slime.abilities[0].GetComponent<Invisibility>().CastInvisibility();
            // Comparing against the set taken before the cast leaves only the new decoys;
            // SingleOrDefault gives null when none appeared and throws if one cast made two.
            return Object.FindObjectsOfType<DecoyActor>().Except(before).SingleOrDefault();
        }

        internal static void Run(double seconds)
        {
            // The 1e-9 margin keeps a sum that lands a hair below the target from taking an extra
            // step, so Run(0.1) takes five 0.02 steps.
            for (double time = 0; time < seconds - 1e-9; time += (double)Step)
                Updater.Step(Step);
        }
    }
}
