/*
 * Entry point loaded by BepInEx. Start applies every Harmony patch in the assembly and then waits
 * for the game manager. Once the game manager starts, GMStart registers the four items, their
 * synergies and the armor-lost effect swapper. A patching failure is logged instead of thrown, so
 * item registration still runs.
 */
using System;
using System.IO;
using BepInEx;
using Alexandria.ItemAPI;
using Alexandria.Misc;
using UnityEngine;
using Dungeonator;
using HarmonyLib;

namespace TemplarItems
{
    [BepInDependency("alexandria.etgmod.alexandria", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("etgmodding.etg.mtgapi", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "zalreria.etg.templaritems";
        public const string NAME = "Templar Items";
        public const string VERSION = "1.0.0";
        /// <summary>
        /// Default color for this plugin's own console messages.
        /// </summary>
        public const string TEXT_COLOR = "#00FFFF";

        private Harmony _harmony;

        public void Start()
        {
            try
            {
                // Patches are applied at Start, before the game manager exists, so the synergy
                // skin, icon swap, movement and footing hooks are in place before any item is
                // used. A patch failure is logged and registration still goes ahead.
                _harmony = new Harmony(GUID);
                _harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Log("Harmony patching failed: " + ex.Message, "#FF0000");
            }

            // Registration is deferred because Register methods use GameManager.Instance, e.g. for
            // the loot table.
            ETGModMainBehaviour.WaitForGameManagerStart(GMStart);
        }

        public void GMStart(GameManager g)
        {
            // Items must be registered before the synergies, because the synergy entries refer to
            // them by their "tkc:" ids.
            TemplarArmor.Register();
            TemplarHelmet.Register();
            TemplarRosary.Register();
            ReinforcedPauldrons.Register();
            TemplarArmorSynergies.RegisterAll();
            TemplarArmorLostVfxSwapper.Create();
            Log($"{NAME} v{VERSION} started successfully.", TEXT_COLOR);
        }

        public static void Log(string text, string color = "#FFFFFF")
        {
            // Wraps the text in a rich-text color tag; e.g. color "#FF0000" shows the message in
            // red.
            ETGModConsole.Log($"<color={color}>{text}</color>");
        }
    }
}
