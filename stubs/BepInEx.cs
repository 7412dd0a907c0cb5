/*
 * Stand-in for BepInEx, the plug-in loader the game runs the plug-in under: the plug-in base
 * class, the attributes that name a plug-in and its dependencies, and the config folder.
 */
using System;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder plug-ins keep their settings and records in; the loader sets it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}
