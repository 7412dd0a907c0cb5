/*
 * Tests that a mid-run save records each player's character in a text file in the config folder,
 * and that loading that save spawns the recorded characters in place of the game's choice. Lines
 * take the form index:guid=prefab. Saving rewrites the lines for that guid, leaves the file alone
 * when nothing changes, and keeps at most 100 lines. On loading, lines with no character are read
 * as Templar. Records naming a prefab that cannot be loaded, or the co-op cultist, leave the
 * game's own choice in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Dungeonator;
using UnityEngine;
using Xunit;

namespace TemplarItems.Tests
{
    public class SavedRunTests
    {
        private static string RecordFile
        {
            // Lives under Paths.ConfigPath, which the host points at a fresh temporary folder.
            get { return Path.Combine(Paths.ConfigPath, "TemplarItems_SavedRuns.txt"); }
        }

        /// <summary>
        /// Returns the Templar prefab from resources, or registers a bare inactive object with a
        /// PlayerController under that name, so that records naming it can be restored.
        /// </summary>
        private static GameObject TemplarPrefab()
        {
            GameObject prefab = BraveResources.Load("PlayerTemplar", ".prefab") as GameObject;
            if (prefab != null) return prefab;
            prefab = new GameObject("PlayerTemplar");
            prefab.SetActive(false);
            prefab.AddComponent<PlayerController>();
            BraveResources.Register("PlayerTemplar", prefab);
            return prefab;
        }

        /// <summary>
        /// Players of the given characters in the running game; two make it a co-op run.
        /// </summary>
        private static PlayerController[] Play(string one, string two = null)
        {
            PlayerController p1 = Host.NewPlayer(one + "(Clone)");
            // Player indexes 0 and 1 show up in the record as 1 and 2.
            p1.PlayerIDX = 0;
            if (two == null) return new[] { p1 };
            PlayerController p2 = new GameObject(two + "(Clone)").AddComponent<PlayerController>();
            p2.PlayerIDX = 1;
            Host.Game.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
            Host.Game.SecondaryPlayer = p2;
            Host.Game.RefreshAllPlayers();
            return new[] { p1, p2 };
        }

        /// <summary>
        /// A save as the game reads it back from disk, without building it anew.
        /// </summary>
        private static MidGameSaveData ReadSave(string guid, GameManager.GameType type)
        {
            // Skips the constructor, so no record is written; the loader then sees only the lines
            // already in the file.
            var save = (MidGameSaveData)RuntimeHelpers.GetUninitializedObject(typeof(MidGameSaveData));
            save.midGameSaveGuid = guid;
            save.savedGameType = type;
            return save;
        }

        /// <summary>
        /// Loads the save into a game with no players yet, the co-op partner chosen as given.
        /// </summary>
        private static void Load(MidGameSaveData save, string coopPrefab)
        {
            // All players are removed so GeneratePlayerIfNecessary has to create them from the
            // save.
            foreach (PlayerController old in Host.Game.AllPlayers) UnityEngine.Object.Destroy(old.gameObject);
            Host.Game.PrimaryPlayer = null;
            Host.Game.SecondaryPlayer = null;
            Host.Game.RefreshAllPlayers();
            Host.Game.CurrentGameType = save.savedGameType;
            // A null name leaves no co-op prefab chosen; any other name is loaded as the partner
            // the game would spawn.
            GameManager.CoopPlayerPrefabForNewGame = coopPrefab == null ? null : (GameObject)BraveResources.Load(coopPrefab, ".prefab");
            new GameObject("Dungeon").AddComponent<Dungeon>().GeneratePlayerIfNecessary(save);
        }

        [Fact]
        public void SavingRecordsEachPlayersCharacter()
        {
            Host.Start();
            // The stale "2:solo" line must go, since a solo run has only one player.
            File.WriteAllLines(RecordFile, new[] { "2:solo=PlayerMarine", "1:other=PlayerMarine" });
            PlayerController[] players = Play("PlayerTemplar");
            new MidGameSaveData(players[0], null, GlobalDungeonData.ValidTilesets.GUNGEON, "solo");
            // Every line for the saved guid is removed, the new line is appended, and lines for
            // other guids keep their order.
            Assert.Equal(new[] { "1:other=PlayerMarine", "1:solo=PlayerTemplar" }, File.ReadAllLines(RecordFile));

            DateTime written = new DateTime(2020, 1, 1);
            // Saving the same content again must leave the file unwritten, so its timestamp stays
            // as set.
            File.SetLastWriteTimeUtc(RecordFile, written);
            new MidGameSaveData(players[0], null, GlobalDungeonData.ValidTilesets.GUNGEON, "solo");
            Assert.Equal(written, File.GetLastWriteTimeUtc(RecordFile));

            players = Play("PlayerMarine", "PlayerTemplar");
            new MidGameSaveData(players[0], null, GlobalDungeonData.ValidTilesets.CASTLEGEON, "coop");
            Assert.Equal(new[] { "1:other=PlayerMarine", "1:solo=PlayerTemplar", "1:coop=PlayerMarine", "2:coop=PlayerTemplar" },
                File.ReadAllLines(RecordFile));
        }

        [Fact]
        public void LoadingRestoresTheRecordedCharacters()
        {
            TemplarPrefab();
            PlayerController[] players = Play("PlayerTemplar", "PlayerTemplar");
            MidGameSaveData save = new MidGameSaveData(players[0], players[1], GlobalDungeonData.ValidTilesets.GUNGEON, "restore");

            // Both slots come back as Templar, whatever co-op partner the game had chosen,
            // including none or the cultist.
            Load(save, null);
            Assert.Equal("PlayerTemplar(Clone)", Host.Game.PrimaryPlayer.name);
            Assert.Equal("PlayerTemplar(Clone)", Host.Game.SecondaryPlayer.name);

            Load(save, "PlayerCoopCultist");
            Assert.Equal("PlayerTemplar(Clone)", Host.Game.SecondaryPlayer.name);

            Load(save, "PlayerMarine");
            PlayerController second = Host.Game.SecondaryPlayer;
            Assert.Equal("PlayerTemplar(Clone)", second.name);
            // The restored partner gets index 1 and is the only second player, with no marine left
            // over.
            Assert.Equal(1, second.PlayerIDX);
            Assert.Equal(new[] { Host.Game.PrimaryPlayer, second }, Host.Game.AllPlayers);
            Assert.DoesNotContain(Host.Game.AllPlayers, p => p.name.StartsWith("PlayerMarine"));
        }

        [Fact]
        public void RecordsKeepTheNewestHundredLines()
        {
            Host.Start();
            // The file is already full at 100 lines, so one more save drops the oldest line and
            // appends the new one.
            File.WriteAllLines(RecordFile, Enumerable.Range(1, 100).Select(i => "1:run" + i + "=PlayerMarine"));
            PlayerController[] players = Play("PlayerTemplar");
            new MidGameSaveData(players[0], null, GlobalDungeonData.ValidTilesets.GUNGEON, "newest");
            string[] lines = File.ReadAllLines(RecordFile);
            Assert.Equal(100, lines.Length);
            Assert.Equal("1:run2=PlayerMarine", lines[0]);
            Assert.Equal("1:newest=PlayerTemplar", lines[99]);
        }

        [Fact]
        public void LegacyLinesAreReadAsTemplar()
        {
            TemplarPrefab();
            // A bare guid and an index with no character are both read as Templar.
            File.WriteAllLines(RecordFile, new[] { "legacy", "2:legacy" });
            Load(ReadSave("legacy", GameManager.GameType.COOP_2_PLAYER), "PlayerMarine");
            Assert.Equal("PlayerTemplar(Clone)", Host.Game.PrimaryPlayer.name);
            Assert.Equal("PlayerTemplar(Clone)", Host.Game.SecondaryPlayer.name);
        }

        [Fact]
        public void UnloadableOrCultistRecordsKeepTheGamesChoice()
        {
            Host.Start();
            File.WriteAllLines(RecordFile, new[] { "1:ghost=PlayerGhost", "2:ghost=PlayerGhost", "1:cult=PlayerMarine", "2:cult=PlayerCoopCultist" });
            // The ghost prefab cannot be loaded, so each player falls back to the game's marine
            // and the miss is logged per player.
            Load(ReadSave("ghost", GameManager.GameType.COOP_2_PLAYER), "PlayerMarine");
            Assert.Equal("PlayerMarine(Clone)", Host.Game.PrimaryPlayer.name);
            Assert.Equal("PlayerMarine(Clone)", Host.Game.SecondaryPlayer.name);
            Assert.Contains("Could not find the character prefab \"PlayerGhost\" to restore player one", Host.Log);
            Assert.Contains("Could not find the character prefab \"PlayerGhost\" to restore player two", Host.Log);

            // A recorded cultist partner is ignored, so the game's chosen marine stays.
            Load(ReadSave("cult", GameManager.GameType.COOP_2_PLAYER), "PlayerMarine");
            Assert.Equal("PlayerMarine(Clone)", Host.Game.SecondaryPlayer.name);
        }
    }
}
