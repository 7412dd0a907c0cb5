/*
 * Stand-in for the game's mod loader API: running code once the game manager has started, and
 * the console that mods log to, here standard output.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ETGModMainBehaviour : MonoBehaviour
{
    private static readonly List<Action<GameManager>> Waiting = new List<Action<GameManager>>();

    /// <summary>
    /// Runs the action now when the game manager has started, else as soon as it starts.
    /// </summary>
    public static void WaitForGameManagerStart(Action<GameManager> onStart)
    {
        GameManager gm = GameManager.Instance;
        if (gm != null && gm.HasStarted)
        {
            onStart(gm);
        }
        else
        {
            Waiting.Add(onStart);
        }
    }

    internal static void GameManagerStarted(GameManager gm)
    {
        List<Action<GameManager>> waiting = new List<Action<GameManager>>(Waiting);
        Waiting.Clear();
        foreach (Action<GameManager> onStart in waiting) onStart(gm);
    }
}

public static class ETGModConsole
{
    public static void Log(string text)
    {
        Console.WriteLine(text);
    }
}
