/*
 * Builds skin definitions in code, adds minion skin replacements to them, and draws simple icons.
 * CreateSkinDef puts the renderer infos and object activations into a SkinDefParams asset and
 * leaves the SkinDef's own arrays empty. While the SkinDef is created, a temporary hook replaces
 * its Awake with DoNothing. AddMinionSkin later appends entries to the params of a skin already
 * built. CreateSkinIcon paints a square split diagonally into four colored triangles with dark
 * borders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    internal static class Skins
    {
        internal static SkinDef CreateSkinDef(string nameToken, Sprite icon, CharacterModel.RendererInfo[] rendererInfos, GameObject root,
            IEnumerable<GameObject> shown = null, IEnumerable<GameObject> hidden = null, UnlockableDef unlockableDef = null)
        {
            // Shown objects come first, then hidden ones, and a null list counts as empty; an
            // object in both lists gets one entry of each.
            List<SkinDefParams.GameObjectActivation> activations = new List<SkinDefParams.GameObjectActivation>();
            foreach (GameObject gameObject in shown ?? Enumerable.Empty<GameObject>())
                activations.Add(new SkinDefParams.GameObjectActivation { gameObject = gameObject, shouldActivate = true });

            foreach (GameObject gameObject in hidden ?? Enumerable.Empty<GameObject>())
                activations.Add(new SkinDefParams.GameObjectActivation { gameObject = gameObject, shouldActivate = false });

            SkinDefParams skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinDefParams.name = nameToken + "_PARAMS";
            // Clone gives the params their own array, so replacing entries in the caller's array
            // afterwards does not change the skin.
            skinDefParams.rendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
            skinDefParams.gameObjectActivations = activations.ToArray();
            skinDefParams.meshReplacements = new SkinDefParams.MeshReplacement[0];
            skinDefParams.projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[0];
            skinDefParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[0];
            skinDefParams.lightReplacements = new CharacterModel.LightInfo[0];

            // CreateInstance runs Awake immediately, so the no-op hook is attached just for this
            // creation and removed right after, letting other SkinDefs run Awake normally.
            On.RoR2.SkinDef.Awake += DoNothing;

            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.baseSkins = Array.Empty<SkinDef>();
            skinDef.icon = icon;
            skinDef.unlockableDef = unlockableDef;
            skinDef.rootObject = root;
            skinDef.skinDefParams = skinDefParams;
            // The SkinDef's own arrays are left empty because all content lives in skinDefParams.
            skinDef.rendererInfos = new CharacterModel.RendererInfo[0];
            skinDef.gameObjectActivations = new SkinDef.GameObjectActivation[0];
            skinDef.meshReplacements = new SkinDef.MeshReplacement[0];
            skinDef.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
            skinDef.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
            skinDef.nameToken = nameToken;
            skinDef.name = nameToken;

            On.RoR2.SkinDef.Awake -= DoNothing;

            return skinDef;
        }

        /// <summary>
        /// Does nothing if the skin, its params, the minion prefab or the minion skin is missing.
        /// Otherwise it copies the existing replacements, treating null as empty, and appends one,
        /// so repeated calls accumulate entries.
        /// </summary>
        internal static void AddMinionSkin(SkinDef skinDef, GameObject minionBodyPrefab, SkinDef minionSkin)
        {
            SkinDefParams skinDefParams = skinDef ? skinDef.skinDefParams : null;
            if (!skinDefParams || !minionBodyPrefab || !minionSkin) return;

            List<SkinDefParams.MinionSkinReplacement> replacements = new List<SkinDefParams.MinionSkinReplacement>(
                skinDefParams.minionSkinReplacements ?? new SkinDefParams.MinionSkinReplacement[0]);
            replacements.Add(new SkinDefParams.MinionSkinReplacement { minionBodyPrefab = minionBodyPrefab, minionSkin = minionSkin });
            skinDefParams.minionSkinReplacements = replacements.ToArray();
        }

        internal static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            Color border = new Color(0.12f, 0.12f, 0.14f);
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;

            Color[] pixels = new Color[128 * 128];
            for (int row = 0; row < 128; row++)
            {
                for (int column = 0; column < 128; column++)
                {
                    // Coordinates are measured from the image center at pixel centers. Pixel (row
                    // 64, column 100) gives x 36.5 and y 0.5, which lands in the right triangle.
                    // With SetPixels filling from the bottom row up, positive y is the top of the
                    // icon.
                    float x = column + 0.5f - 64f;
                    float y = row + 0.5f - 64f;
                    Color color = y >= Mathf.Abs(x) ? top :
                        -y >= Mathf.Abs(x) ? bottom :
                        x > 0f ? right : left;

                    // Pixels within 2.5 of either diagonal become the border, which also covers
                    // the ties between neighbouring triangles.
                    if (Mathf.Abs(Mathf.Abs(x) - Mathf.Abs(y)) < 2.5f) color = border;
                    pixels[row * 128 + column] = color;
                }
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Never calls orig, so the original Awake body is skipped while the hook is attached.
        /// </summary>
        static void DoNothing(On.RoR2.SkinDef.orig_Awake orig, SkinDef self)
        {
        }
    }
}
