/*
 * Does the host's part for the plug-in: makes the game, loads the plug-in as BepInEx does (the
 * class marked [BepInPlugin] in the built assembly, added to a GameObject), runs frames until the
 * game manager has started, then prints the items and synergies the plug-in registered. What the
 * plug-in logs goes to standard output through the mod console.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace TemplarItems.Example
{
    public static class Program
    {
        public static void Main()
        {
            Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            GameManager gameManager = new GameObject("GameManager").AddComponent<GameManager>();

            Assembly assembly = Assembly.Load(new AssemblyName("TemplarItems"));
            Type pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin info = pluginType.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"Loading {info.Name} {info.Version} ({info.GUID})");
            new GameObject(info.GUID).AddComponent(pluginType);

            while (!gameManager.HasStarted)
            {
                Engine.RunFrame(1f / 60f);
            }

            Console.WriteLine("Items:");
            foreach (string id in Gungeon.Game.Items.IDs.Where(id => id.Contains(":")))
            {
                PickupObject item = Gungeon.Game.Items[id];
                Console.WriteLine($"  {item.name}  pickup id {item.PickupObjectId}  {id}");
            }
            Console.WriteLine("Synergies:");
            foreach (AdvancedSynergyEntry synergy in gameManager.synergies)
            {
                Console.WriteLine($"  {synergy.NameKey}");
            }
        }
    }
}
