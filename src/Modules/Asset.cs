using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// The plug-in's asset bundle (shipped inside the dll) and the assets made from it.
    /// </summary>
    public static class Asset
    {
        /// <summary>
        /// The bundle is an embedded resource named like the bundle. Unity reads a stream bundle
        /// as it goes, so the stream stays open.
        /// </summary>
        public static AssetBundle LoadAssetBundle(string bundleName)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(bundleName);
            AssetBundle bundle = stream != null ? AssetBundle.LoadFromStream(stream) : null;
            if (!bundle) Log.Error("no asset bundle " + bundleName + " in the dll");
            return bundle;
        }

        public static GameObject LoadCrosshair(string crosshairName)
        {
            return LegacyResourcesAPI.Load<GameObject>("Prefabs/Crosshair/" + crosshairName + "Crosshair");
        }

        /// <summary>
        /// A bundle prefab made into an effect: EffectComponent, VFXAttributes and a 12 s
        /// DestroyOnTimer, registered as an effect.
        /// </summary>
        public static GameObject LoadEffect(AssetBundle bundle, string resourceName, string soundName, bool parentToTransform)
        {
            GameObject effect = bundle.LoadAsset<GameObject>(resourceName);
            if (!effect)
            {
                Log.ErrorAssetBundle(resourceName, bundle.name);
                return null;
            }
            Prefabs.Ensure<DestroyOnTimer>(effect).duration = 12f;
            Prefabs.Ensure<VFXAttributes>(effect).vfxPriority = VFXAttributes.VFXPriority.Always;
            EffectComponent component = Prefabs.Ensure<EffectComponent>(effect);
            component.applyScale = false;
            component.effectIndex = EffectIndex.Invalid;
            component.parentToReferencedTransform = parentToTransform;
            component.positionAtReferencedTransform = true;
            component.soundName = soundName;
            Content.CreateAndAddEffectDef(effect);
            return effect;
        }

        public static void ConvertAllRenderersToHopooShader(GameObject objectToConvert)
        {
            if (!objectToConvert) return;
            foreach (Renderer renderer in objectToConvert.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.sharedMaterial) Materials.ConvertToHopoo(renderer.sharedMaterial);
            }
        }
    }
}
