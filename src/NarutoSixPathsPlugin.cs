using System.Security;
using System.Security.Permissions;
using BepInEx;
using R2API;
using R2API.Utils;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod
{
    // This attribute is required, and lists metadata for your plugin.
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.Quanenia.KizunaMod", BepInDependency.DependencyFlags.HardDependency)]

    // Don't bother with this one if you don't know how it works.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    // This is the main declaration of our plugin class. BepInEx watches this class and runs all hooks and whatnot that we tell it to.
    // BaseUnityPlugin itself inherits from MonoBehaviour, so you can use this as a reference for what you can declare and use in your plugin class: https://docs.unity3d.com/ScriptReference/MonoBehaviour.html
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class NarutoSixPathsPlugin : BaseUnityPlugin
    {

        // The Plugin GUID should be a unique ID for this plugin, which is human readable (as it is used in places like the config).
        public const string MODUID = "com.Quanenia.NarutoSixPathsMod";
        /// <summary>
        /// MODVERSION must match across all players: the network compatibility attribute above
        /// demands the same mod version from everyone.
        /// </summary>
        public const string MODNAME = "NarutoSixPathsMod";
        public const string MODVERSION = "0.16.1";

        // The prefix for all your config items.
        public const string DEVELOPER_PREFIX = "QUANENIA";

        /// <summary>
        /// Set in Awake; static access point to the loaded plugin.
        /// </summary>
        public static NarutoSixPathsPlugin instance;

        //This method is where you should load your assets! 
        //LogInfo and LogError are static methods in the Log.cs file
        private void Awake()
        {
            instance = this;

            // Logging is set up first so every step after it can report.
            Log.Init(Logger);

            Modules.Language.Init();

            // The survivor is built before the content packs are initialized, so whatever it
            // registers already exists when they run. Keep this order.
            new NarutoSixPathsSurvivor().Initialize();
            new ContentPacks().Initialize();
        }
    }
}
