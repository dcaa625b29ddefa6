// The host's part for the SpecialAttack plug-in: what the BepInEx loader and the game would do.
// It loads the plug-in (Awake binds the config, writes the .cfg file and applies the patches),
// builds a small world on the stand-ins, holds a job's input, steps frames and prints the result.
// One argument names the job: dotnet run --project example -- Start
using System;
using System.IO;
using System.Linq;
using BepInEx;
using SpecialAttackPlugin;
using UnityEngine;

namespace SpecialAttackExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string job = args.Length > 0 ? args[0] : "Start";
            var world = World.Load();
            switch (job)
            {
                case "Start":
                    Console.WriteLine("config: " + world.ConfigFile + " (" + (File.Exists(world.ConfigFile) ? "written" : "missing") + ")");
                    Console.WriteLine("[QuadSlash] Cooldown read: " + Plugin.QsCooldown.Value);
                    return 0;
                default:
                    Console.WriteLine("unknown job: " + job);
                    return 1;
            }
        }
    }

    /// <summary>The loader and the game: the plug-in's GameObject, the scene singletons, a player and creatures.</summary>
    public sealed class World
    {
        public Plugin Plugin;
        public string ConfigFile;

        public static World Load(string configDir = null)
        {
            Host.Reset();
            Paths.ConfigPath = configDir ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            string cfg = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
            var world = new World { ConfigFile = cfg };
            var manager = new GameObject("BepInEx_Manager");
            world.Plugin = manager.AddComponent<Plugin>();
            return world;
        }
    }
}
