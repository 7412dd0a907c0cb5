/*
 * Keeps a text file in the BepInEx config folder that maps each mid-run save GUID and player slot
 * to the character prefab used, one line per pair in the form "1:guid=Name" or "2:guid=Name". A
 * postfix on the MidGameSaveData constructor writes both players through Record each time a save
 * object is built. The restore patches read them back with GetRecordedName. Every read and write
 * loads the whole file again, and Record rewrites it in full when anything changes. At most 100
 * lines are kept, with the oldest appended ones dropped first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace TemplarItems
{
    internal static class TemplarSaveRegistry
    {
        /// <summary>
        /// PlayerTwo also doubles as the PlayerIDX value FindPlayerTwo looks for.
        /// </summary>
        internal const int PlayerOne = 0;
        internal const int PlayerTwo = 1;

        private const string CultistPrefabName = "PlayerCoopCultist";
        private const string CloneSuffix = "(Clone)";
        private const string FileName = "TemplarItems_SavedRuns.txt";
        private const int MaxEntries = 100;

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, FileName); }
        }

        /// <summary>
        /// The character prefab name: the object's name with "(Clone)" stripped.
        /// </summary>
        internal static string GetPrefabName(UnityEngine.Object spawnedOrPrefab)
        {
            if (spawnedOrPrefab == null) return null;
            string name = spawnedOrPrefab.name;
            // Repeated suffixes are stripped too: "PlayerTemplar(Clone)(Clone)" becomes
            // "PlayerTemplar"; an empty result after trimming gives null.
            while (name.EndsWith(CloneSuffix))
            {
                name = name.Substring(0, name.Length - CloneSuffix.Length);
            }
            name = name.Trim();
            return name.Length > 0 ? name : null;
        }

        internal static bool SameName(string a, string b)
        {
            // Ordinal comparison ignoring case, so "playertemplar" equals "PlayerTemplar".
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsCultist(string prefabName)
        {
            return SameName(prefabName, CultistPrefabName);
        }

        /// <summary>
        /// Loads a character prefab; null when the prefab does not exist or is not a player.
        /// </summary>
        internal static GameObject LoadCharacterPrefab(string prefabName)
        {
            GameObject prefab = BraveResources.Load(prefabName, ".prefab") as GameObject;
            // An object without PlayerController is rejected, so callers never install a
            // non-player as a character.
            if (prefab == null || prefab.GetComponent<PlayerController>() == null)
            {
                return null;
            }
            return prefab;
        }

        internal static string GetRecordedName(string saveGuid, int playerIndex)
        {
            if (string.IsNullOrEmpty(saveGuid)) return null;
            string prefix = MakePrefix(saveGuid, playerIndex);
            List<string> entries = Load();
            if (entries == null) return null;
            // The first line with the matching prefix wins; e.g. prefix "2:abc=" and line
            // "2:abc=PlayerTemplar" give "PlayerTemplar".
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].StartsWith(prefix))
                {
                    return entries[i].Substring(prefix.Length);
                }
            }
            return null;
        }

        internal static void Record(string saveGuid, int playerIndex, string prefabName)
        {
            if (string.IsNullOrEmpty(saveGuid)) return;

            string prefix = MakePrefix(saveGuid, playerIndex);
            List<string> entries = Load();
            // An unreadable file is left as it is rather than rewritten without its other lines.
            if (entries == null) return;

            int existing = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].StartsWith(prefix))
                {
                    existing = i;
                    break;
                }
            }

            // A null name removes the slot's line; with no line there is nothing to write.
            if (prefabName == null)
            {
                if (existing < 0) return;
                entries.RemoveAt(existing);
            }
            else
            {
                string entry = prefix + prefabName;
                if (existing >= 0)
                {
                    // An unchanged entry returns without touching the file.
                    if (entries[existing] == entry) return;
                    entries[existing] = entry;
                }
                else
                {
                    // New lines go at the end; once there are more than 100, lines are removed
                    // from the front, so adding a 101st drops the first line.
                    entries.Add(entry);
                    while (entries.Count > MaxEntries) entries.RemoveAt(0);
                }
            }
            Save(entries);
        }

        private static string MakePrefix(string saveGuid, int playerIndex)
        {
            // Any index other than 1 gets "1:", so the prefix is always "1:guid=" or "2:guid=".
            return (playerIndex == PlayerTwo ? "2:" : "1:") + saveGuid + "=";
        }

        private static List<string> Load()
        {
            List<string> entries = new List<string>();
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i].Trim();
                        if (line.Length == 0) continue;

                        // Records without a character name are read as player one's Templar.
                        if (line.IndexOf('=') < 0)
                        {
                            // Example: "abc" becomes "1:abc=PlayerTemplar" and "2:abc" becomes
                            // "2:abc=PlayerTemplar"; Save later writes back this normalized form.
                            if (!line.StartsWith("1:") && !line.StartsWith("2:"))
                            {
                                line = "1:" + line;
                            }
                            line = line + "=PlayerTemplar";
                        }
                        entries.Add(line);
                    }
                }
            }
            catch (Exception ex)
            {
                // On a read error null comes back, so lookups find nothing and nothing is written.
                Plugin.Log("Character save record could not be read: " + ex.Message, "#FF0000");
                return null;
            }
            return entries;
        }

        private static void Save(List<string> entries)
        {
            try
            {
                File.WriteAllLines(FilePath, entries.ToArray());
            }
            catch (Exception ex)
            {
                Plugin.Log("Character save record could not be written: " + ex.Message, "#FF0000");
            }
        }

        internal static PlayerController FindPlayerTwo(PlayerController p1, PlayerController p2)
        {
            // A passed-in player two wins; otherwise one is searched for only in two-player co-op
            // games.
            if (p2 != null) return p2;
            GameManager gm = GameManager.Instance;
            if (gm == null
                || gm.CurrentGameType != GameManager.GameType.COOP_2_PLAYER
                || gm.AllPlayers == null)
            {
                return null;
            }
            PlayerController fallback = null;
            foreach (PlayerController player in gm.AllPlayers)
            {
                if (player == null || player == p1) continue;
                // Prefers the player with PlayerIDX 1; failing that, returns the first other
                // non-null player.
                if (player.PlayerIDX == TemplarSaveRegistry.PlayerTwo)
                {
                    return player;
                }
                if (fallback == null) fallback = player;
            }
            return fallback;
        }
    }

    [HarmonyPatch]
    internal static class MidGameSaveData_RecordTemplar_Patch
    {
        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Targets the four-argument constructor, so the postfix runs each time a mid-run save
            // object is built this way.
            return AccessTools.Constructor(typeof(MidGameSaveData), new[]
            {
                typeof(PlayerController),
                typeof(PlayerController),
                typeof(GlobalDungeonData.ValidTilesets),
                typeof(string)
            });
        }

        [HarmonyPostfix]
        private static void Postfix(MidGameSaveData __instance, PlayerController p1, PlayerController p2)
        {
            try
            {
                string guid = __instance.midGameSaveGuid;
                // p2 may be null, so player two is also searched for among all players in co-op.
                PlayerController playerTwo = TemplarSaveRegistry.FindPlayerTwo(p1, p2);
                string p1Name = TemplarSaveRegistry.GetPrefabName(p1);
                string p2Name = TemplarSaveRegistry.GetPrefabName(playerTwo);

                // Each player is recorded on their own.
                TemplarSaveRegistry.Record(guid, TemplarSaveRegistry.PlayerOne, p1Name);
                // With no second player the name is null, which clears slot two's line for this
                // GUID.
                TemplarSaveRegistry.Record(guid, TemplarSaveRegistry.PlayerTwo, p2Name);
            }
            catch (Exception ex)
            {
                Plugin.Log("Character save record failed: " + ex.Message, "#FF0000");
            }
        }
    }
}
