/*
 * Entry point of a BepInEx plugin for the game, declaring hard dependencies on four R2API modules
 * and the KizunaMod plugin, and requiring every player to run the same mod version. Awake stores
 * the instance, asks TesterGate whether to continue, then starts logging and language setup,
 * initializes the survivor, and initializes the content packs, in that order.
 */
using BepInEx;
using RoR2;
using R2API.Utils;
using BepInEx.Configuration;
using NarutoSixPathsMod.Modules;

#pragma warning disable
[assembly: HG.Reflection.SearchableAttribute.OptIn]
namespace NarutoSixPathsMod
{
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.Quanenia.KizunaMod", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class NarutoSixPathsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The plugin GUID; BepInDependency attributes elsewhere would name this exact string.
        /// </summary>
        public const string MODUID = "com.Quanenia.NarutoSixPathsMod";
        public const string MODNAME = "NarutoSixPathsMod";
        public const string MODVERSION = "0.24.2";

        public const string DEVELOPER_PREFIX = "QUANENIA";

        /// <summary>
        /// Assigned first in Awake, before the gate check, so it is set whatever the gate answers.
        /// </summary>
        public static NarutoSixPathsPlugin instance;

        private void Awake()
        {
            instance = this;
            // Allowed returns true for any logger as written, so everything below always runs.
            if (!TesterGate.Allowed(Logger)) return;
            Log.Init(Logger);
            Modules.Language.Init();

            // The survivor is initialized before ContentPacks within this method.
            new Survivors.NarutoSixPaths.NarutoSixPathsSurvivor().Initialize();

            new ContentPacks().Initialize();
        }
    }

    internal static class TesterGate
    {
        private const string Id = "";
        private const long ExpiryUtcTicks = 0;
        private static readonly byte[] Tag = new byte[0];

        internal static bool Allowed(BepInEx.Logging.ManualLogSource log) => true;
    }
}
