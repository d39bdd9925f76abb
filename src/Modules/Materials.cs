using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Bundle materials moved onto the game's Hopoo shader, and its emission and cull settings.
    /// </summary>
    public static class Materials
    {
        private static Shader hopooShader;

        public static Material LoadMaterial(AssetBundle bundle, string materialName)
        {
            Material material = bundle.LoadAsset<Material>(materialName);
            if (!material)
            {
                Log.ErrorAssetBundle(materialName, bundle.name);
                return null;
            }
            return ConvertToHopoo(material);
        }

        /// <summary>
        /// A material authored on Unity's Standard shader takes the Hopoo shader, its normal map
        /// and emission carried over to the Hopoo names. Others are left as they are.
        /// </summary>
        public static Material ConvertToHopoo(Material material)
        {
            if (!material.shader || material.shader.name != "Standard") return material;
            if (!hopooShader) hopooShader = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            Texture normal = material.GetTexture("_BumpMap");
            Texture emission = material.GetTexture("_EmissionMap");
            Color emissionColor = material.GetColor("_EmissionColor");
            material.shader = hopooShader;
            material.SetTexture("_NormalTex", normal);
            material.SetTexture("_EmTex", emission);
            material.SetColor("_EmColor", emissionColor);
            return material;
        }

        public static Material SetEmission(Material material, float power, Color color)
        {
            if (!material) return material;
            material.SetFloat("_EmPower", power);
            material.SetColor("_EmColor", color);
            return material;
        }

        // _Cull takes Unity's CullMode: 2 culls back faces, 0 draws both sides.
        public static Material SetCull(Material material, bool cull)
        {
            if (material) material.SetFloat("_Cull", cull ? 2f : 0f);
            return material;
        }
    }
}
