/*
 * The host's part for the tests: the game and the plug-in are started once, through the plug-in's
 * own Start, since the game's state is static; tests run one at a time.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TemplarItems.Tests
{
    internal static class Host
    {
        public const float Frame = 1f / 60f;
        private static readonly StringWriter Output = new StringWriter();

        public static GameManager Game { get; private set; }

        /// <summary>
        /// Everything the plug-in wrote to the mod console.
        /// </summary>
        public static string Log
        {
            get { return Output.ToString(); }
        }

        public static void Start()
        {
            if (Game != null) return;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "TemplarItemsTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            Console.SetOut(Output);
            Game = new GameObject("GameManager").AddComponent<GameManager>();
            new GameObject("Plugin").AddComponent<Plugin>();
            while (!Game.HasStarted) Engine.RunFrame(Frame);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(Frame);
        }

        /// <summary>
        /// A new single player in place of the last test's players.
        /// </summary>
        public static PlayerController NewPlayer(string name = "PlayerMarine(Clone)")
        {
            Start();
            foreach (PlayerController old in Game.AllPlayers) UnityEngine.Object.Destroy(old.gameObject);
            Game.CurrentGameType = GameManager.GameType.SINGLE_PLAYER;
            Game.PrimaryPlayer = new GameObject(name).AddComponent<PlayerController>();
            Game.SecondaryPlayer = null;
            Game.RefreshAllPlayers();
            return Game.PrimaryPlayer;
        }

        /// <summary>
        /// A live copy of a database entry, as the game drops one in a room.
        /// </summary>
        public static T Spawn<T>(string id) where T : Component
        {
            T copy = UnityEngine.Object.Instantiate((T)(object)Gungeon.Game.Items[id], (Transform)null);
            copy.gameObject.SetActive(true);
            return copy;
        }
    }
}
