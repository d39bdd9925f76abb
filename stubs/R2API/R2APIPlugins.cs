// Working replacement for R2API's plug-ins (the real R2API isn't served here): one plug-in per
// module that this stand-in has, so the loader counts their GUIDs as loaded, as R2API's submodules do.
using BepInEx;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api", "R2API", "5.0.0")]
    public sealed class R2APIPlugin : BaseUnityPlugin
    {
    }

    [BepInDependency("com.bepis.r2api")]
    [BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")]
    public sealed class PrefabPlugin : BaseUnityPlugin
    {
    }

    [BepInDependency("com.bepis.r2api")]
    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")]
    public sealed class LanguagePlugin : BaseUnityPlugin
    {
    }

    [BepInDependency("com.bepis.r2api")]
    [BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.0.0")]
    public sealed class RecalculateStatsPlugin : BaseUnityPlugin
    {
    }

    [BepInDependency("com.bepis.r2api")]
    [BepInPlugin("com.bepis.r2api.damagetype", "R2API.DamageType", "1.0.0")]
    public sealed class DamageTypePlugin : BaseUnityPlugin
    {
    }
}
