// Stand-in for the game's skins (the game can't be had here): SkinDef (with its SkinDefParams) applies renderer
// materials, object activations and mesh replacements to a model, finding each part by its path of names under
// the skin's root object, so one skin fits every copy of the model; ModelSkinController applies the body's skin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SkinDefParams : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        /// <summary>
        /// Empty in this stub, while the game's struct names a projectile and its replacement
        /// ghost, so entries here carry nothing. Apply also never uses this array or the minion and
        /// light arrays.
        /// </summary>
        [Serializable]
        public struct ProjectileGhostReplacement
        {
        }

        [Serializable]
        public struct MinionSkinReplacement
        {
            public GameObject minionBodyPrefab;
            public SkinDef minionSkin;
        }

        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        public CharacterModel.LightInfo[] lightReplacements = new CharacterModel.LightInfo[0];
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public struct ProjectileGhostReplacement
        {
        }

        /// <summary>
        /// Empty in this stub, while the game's struct names a minion body prefab and the skin to
        /// give it.
        /// </summary>
        [Serializable]
        public struct MinionSkinReplacement
        {
        }

        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        private void Awake() => On.RoR2.SkinDef.Invoke_Awake(this, self => { });

        public void Apply(GameObject modelObject)
        {
            foreach (SkinDef baseSkin in baseSkins) if (baseSkin) baseSkin.Apply(modelObject);
            Transform root = modelObject.transform;
            CharacterModel.RendererInfo[] renderers = skinDefParams ? skinDefParams.rendererInfos : rendererInfos;
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (renderers.Length > 0)
            {
                List<CharacterModel.RendererInfo> applied = new List<CharacterModel.RendererInfo>();
                foreach (CharacterModel.RendererInfo info in renderers)
                {
                    CharacterModel.RendererInfo copy = info;
                    copy.renderer = Find(root, info.renderer);
                    if (!copy.renderer) continue;
                    copy.renderer.sharedMaterial = copy.defaultMaterial;
                    applied.Add(copy);
                }
                if (model) model.baseRendererInfos = applied.ToArray();
            }
            if (skinDefParams)
            {
                foreach (SkinDefParams.GameObjectActivation activation in skinDefParams.gameObjectActivations) Activate(root, activation.gameObject, activation.shouldActivate);
                foreach (SkinDefParams.MeshReplacement replacement in skinDefParams.meshReplacements) Replace(root, replacement.renderer, replacement.mesh);
            }
            else
            {
                foreach (GameObjectActivation activation in gameObjectActivations) Activate(root, activation.gameObject, activation.shouldActivate);
                foreach (MeshReplacement replacement in meshReplacements) Replace(root, replacement.renderer, replacement.mesh);
            }
        }

        private void Activate(Transform root, GameObject part, bool shouldActivate)
        {
            Transform found = part ? Find(root, part.transform) : null;
            if (found) found.gameObject.SetActive(shouldActivate);
        }

        private void Replace(Transform root, Renderer renderer, Mesh mesh)
        {
            Renderer found = Find(root, renderer);
            if (found is SkinnedMeshRenderer skinned) skinned.sharedMesh = mesh;
            else if (found && found.GetComponent<MeshFilter>()) found.GetComponent<MeshFilter>().sharedMesh = mesh;
        }

        // The part of the model at the same path of names under modelRoot as prefabPart has under rootObject.
        private T Find<T>(Transform modelRoot, T prefabPart) where T : Component
        {
            if (!prefabPart) return null;
            if (!rootObject || prefabPart.transform == modelRoot || !prefabPart.transform.IsChildOf(rootObject.transform))
                return prefabPart.transform == modelRoot || prefabPart.transform.IsChildOf(modelRoot) ? prefabPart : null;
            string path = prefabPart.name;
            for (Transform t = prefabPart.transform.parent; t != rootObject.transform; t = t.parent) path = t.name + "/" + path;
            Transform at = modelRoot.Find(path);
            return at ? at.GetComponent<T>() : null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
        public CharacterModel characterModel;

        private void Awake() => characterModel = GetComponent<CharacterModel>();

        private void Start()
        {
            CharacterBody body = characterModel ? characterModel.body : null;
            if (body) ApplySkin((int)body.skinIndex);
        }

        public void ApplySkin(int skinIndex)
        {
            if ((uint)skinIndex >= (uint)skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}

namespace On.RoR2
{
    public static class SkinDef
    {
        public delegate void orig_Awake(global::RoR2.SkinDef self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.SkinDef self);

        private static readonly System.Collections.Generic.List<hook_Awake> awake = new System.Collections.Generic.List<hook_Awake>();

        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }

        // Runs the method's own body through the hooks, the last added outermost.
        public static void Invoke_Awake(global::RoR2.SkinDef self, orig_Awake body)
        {
            orig_Awake call = body;
            foreach (hook_Awake hook in awake.ToArray())
            {
                orig_Awake inner = call;
                call = s => hook(inner, s);
            }
            call(self);
        }
    }
}
