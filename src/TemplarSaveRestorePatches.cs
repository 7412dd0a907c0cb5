/*
 * Harmony patches that restore the characters TemplarSaveRegistry recorded when an interrupted run
 * is loaded. Player one's character is restored by swapping the prefab that
 * MidGameSaveData.GetPlayerOnePrefab returns. Player two's is handled around
 * Dungeon.GeneratePlayerIfNecessary. The prefix swaps a missing or Cultist co-op prefab before
 * generation, and the postfix replaces whatever player two then exists if its name does not match
 * the record. Each patch logs and swallows its exceptions, leaving the game's default on failure.
 */
using System;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace TemplarItems
{
    // Restores the characters an interrupted run was recorded with, each player separately,
    // keyed by the save GUID stamped on the run (see TemplarSaveRegistry).

    /// <summary>
    /// Player one: the prefab handed out by the save is switched to the recorded character.
    /// </summary>
    [HarmonyPatch(typeof(MidGameSaveData), "GetPlayerOnePrefab")]
    internal static class MidGameSaveData_RestoreTemplar_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(MidGameSaveData __instance, ref GameObject __result)
        {
            try
            {
                string recorded = TemplarSaveRegistry.GetRecordedName(
                    __instance.midGameSaveGuid, TemplarSaveRegistry.PlayerOne);
                // Without a record the game's own choice stands.
                if (recorded == null)
                {
                    return;
                }

                // Skips loading when the game already returns the recorded character, compared
                // without "(Clone)" and ignoring case.
                if (TemplarSaveRegistry.SameName(TemplarSaveRegistry.GetPrefabName(__result), recorded))
                {
                    return;
                }

                // A recorded name whose prefab cannot be loaded or is not a player leaves __result
                // unchanged.
                GameObject prefab = TemplarSaveRegistry.LoadCharacterPrefab(recorded);
                if (prefab != null)
                {
                    __result = prefab;
                }
                else
                {
                    Plugin.Log("Could not find the character prefab \"" + recorded
                        + "\" to restore player one (is its mod loaded?). Using the game's default.", "#FF0000");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log("Restoring player one's character failed: " + ex.Message, "#FF0000");
            }
        }
    }

    /// <summary>
    /// Player two: before the player is generated, a missing or Cultist co-op prefab is switched to
    /// the recorded character; afterwards a player two that is not the recorded character is
    /// replaced by it.
    /// </summary>
    [HarmonyPatch(typeof(Dungeon), "GeneratePlayerIfNecessary")]
    internal static class Dungeon_RestoreTemplarPlayerTwo_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(MidGameSaveData midgameSave)
        {
            try
            {
                string wanted = WantedPlayerTwo(midgameSave);
                if (wanted == null)
                {
                    return;
                }
                GameObject prefab = GameManager.CoopPlayerPrefabForNewGame;
                // Only a missing prefab or the Cultist is replaced here; any other partner is left
                // for the postfix to swap after generation.
                if (prefab != null && !TemplarSaveRegistry.IsCultist(TemplarSaveRegistry.GetPrefabName(prefab)))
                {
                    return;
                }
                GameObject recorded = TemplarSaveRegistry.LoadCharacterPrefab(wanted);
                if (recorded != null)
                {
                    GameManager.CoopPlayerPrefabForNewGame = recorded;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log("Restoring player two's character failed (prefix): " + ex.Message, "#FF0000");
            }
        }

        [HarmonyPostfix]
        private static void Postfix(MidGameSaveData midgameSave)
        {
            try
            {
                string wanted = WantedPlayerTwo(midgameSave);
                if (wanted == null)
                {
                    return;
                }

                GameManager gm = GameManager.Instance;
                // PrimaryPlayer is passed as player one so FindPlayerTwo skips it while searching.
                PlayerController existing = TemplarSaveRegistry.FindPlayerTwo(gm.PrimaryPlayer, null);
                if (existing != null
                    && TemplarSaveRegistry.SameName(TemplarSaveRegistry.GetPrefabName(existing), wanted))
                {
                    return; // the game already generated the recorded character
                }

                GameObject prefab = TemplarSaveRegistry.LoadCharacterPrefab(wanted);
                if (prefab == null)
                {
                    Plugin.Log("Could not find the character prefab \"" + wanted
                        + "\" to restore player two (is its mod loaded?). Keeping the current one.", "#FF0000");
                    return;
                }

                // The new player spawns where the replaced one stood, or at the origin when there
                // was none.
                Vector3 position = existing != null ? existing.transform.position : Vector3.zero;
                if (existing != null)
                {
                    // The old second player is cleared before the new one takes its place as
                    // SecondaryPlayer.
                    gm.ClearSecondaryPlayer();
                }
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                instance.SetActive(true);
                PlayerController playerTwo = instance.GetComponent<PlayerController>();
                playerTwo.ActorName = "Player ID 1";
                gm.SecondaryPlayer = playerTwo;
                // PlayerIDX 1 is the index FindPlayerTwo prefers, so later lookups and saves find
                // this player as player two.
                playerTwo.PlayerIDX = TemplarSaveRegistry.PlayerTwo;
                // Set to the restored prefab rather than the one the game generated.
                GameManager.LastUsedCoopPlayerPrefab = prefab;
                gm.RefreshAllPlayers();
            }
            catch (Exception ex)
            {
                Plugin.Log("Restoring player two's character failed (postfix): " + ex.Message, "#FF0000");
            }
        }

        /// <summary>
        /// The player-two character to restore, or null when there is nothing to restore: no save,
        /// not a 2P run, no record, or the record itself is the Cultist.
        /// </summary>
        private static string WantedPlayerTwo(MidGameSaveData midgameSave)
        {
            if (midgameSave == null) return null;
            if (midgameSave.savedGameType != GameManager.GameType.COOP_2_PLAYER) return null;
            string recorded = TemplarSaveRegistry.GetRecordedName(
                midgameSave.midGameSaveGuid, TemplarSaveRegistry.PlayerTwo);
            // A recorded Cultist counts as nothing to restore, so both prefix and postfix leave
            // the game's own generation alone.
            if (recorded == null || TemplarSaveRegistry.IsCultist(recorded))
            {
                return null;
            }
            return recorded;
        }
    }
}
