/*
 * Routes log lines to the BepInEx source that Init receives.
 */
using BepInEx.Logging;

namespace NarutoSixPathsMod
{
    /// <summary>
    /// The plug-in's log, through the BepInEx source Awake hands over.
    /// </summary>
    public static class Log
    {
        private static ManualLogSource logSource;

        public static void Init(ManualLogSource source)
        {
            logSource = source;
        }

        /// <summary>
        /// The null-conditional drops every message logged before Init instead of throwing.
        /// </summary>
        public static void Info(object data) => logSource?.LogInfo(data);
        public static void Warning(object data) => logSource?.LogWarning(data);
        public static void Error(object data) => logSource?.LogError(data);

        public static void ErrorAssetBundle(string assetName, string bundleName)
        {
            // Names both the asset and the bundle; LoadEffect and LoadMaterial report misses
            // through this.
            Error($"failed to load asset {assetName}: it is not in the asset bundle {bundleName}");
        }
    }
}
