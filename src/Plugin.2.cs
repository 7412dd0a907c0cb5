using System;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Random = UnityEngine.Random;

namespace TemplarItems
{
    [BepInDependency("alexandria.etgmod.alexandria", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("etgmodding.etg.mtgapi", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]

    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "zalreria.etg.templaritems";
        public const string NAME = "Templar Items";
        public const string VERSION = "1.0.0";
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
            Log($"{NAME} v{VERSION} started successfully.", TEXT_COLOR);
        }

        public static void Log(string text, string color = "#FFFFFF")
        {
            ETGModConsole.Log($"<color={color}>{text}</color>");
        }
    }
}
