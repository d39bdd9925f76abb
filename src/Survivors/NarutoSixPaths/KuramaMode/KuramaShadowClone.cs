using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    /// <summary>
    /// A shadow clone: a static copy of the body's visible Kurama meshes, offset sideways, that
    /// fades in, thins out near the camera, and vanishes with a puff after its lifetime. Local
    /// visuals only.
    /// </summary>
    public class KuramaShadowClone : MonoBehaviour
    {
        private static readonly int fadeId = Shader.PropertyToID("_Fade");
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private MaterialPropertyBlock block;
        private Vector3 offset, middle;
        private float lifetime, age;
        private bool gone;

        /// <summary>Snapshots every visible Kurama mesh of the body, offset by `offset`, with a
        /// puff at its middle; it vanishes after `lifetime` seconds.</summary>
        public static KuramaShadowClone Spawn(GameObject bodyObject, Vector3 offset, float lifetime)
        {
            var locator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
            var modelTransform = locator ? locator.modelTransform : null;
            // Without a model nothing is spawned and null is returned.
            if (!modelTransform) return null;
            var clone = new GameObject("NarutoSixPathsKuramaClone").AddComponent<KuramaShadowClone>();
            clone.offset = offset;
            clone.lifetime = lifetime;
            clone.block = new MaterialPropertyBlock();
            var propertyBlock = new MaterialPropertyBlock();
            var sum = Vector3.zero;
            int count = 0;
            // Inactive renderers are left out here; disabled ones are skipped below.
            foreach (var skinned in modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!skinned.enabled || !skinned.gameObject.activeInHierarchy) continue;
                if (!skinned.name.StartsWith("NarutoSixPathsKurama")) continue;
                var mesh = new Mesh { name = "NarutoSixPathsKuramaClone" };
                skinned.BakeMesh(mesh); // the current pose, leaving the shared mesh untouched
                var part = new GameObject(skinned.name);
                part.transform.SetParent(clone.transform, false);
                part.transform.SetPositionAndRotation(skinned.transform.position + offset, skinned.transform.rotation);
                // The clone root sits at the origin with unit scale, so a world scale works as
                // local scale.
                part.transform.localScale = skinned.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var meshRenderer = part.AddComponent<MeshRenderer>();
                // The materials are shared, so fading goes through property blocks rather than the
                // materials.
                meshRenderer.sharedMaterials = skinned.sharedMaterials;
                skinned.GetPropertyBlock(propertyBlock);
                meshRenderer.SetPropertyBlock(propertyBlock); // carries over the source renderer's properties
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                clone.renderers.Add(meshRenderer);
                clone.meshes.Add(mesh);
                // The puff goes at the average of the copied meshes' bounds centres.
                sum += skinned.bounds.center + offset;
                count++;
            }
            clone.middle = count > 0 ? sum / count : modelTransform.position + offset;
            clone.Puff();
            // Starts fully transparent; Update then fades it in.
            clone.Apply(0f);
            return clone;
        }

        public Vector3 Offset(Vector3 point) => point + offset;

        public void Vanish()
        {
            // Destroy takes effect at the end of the frame, so the flag keeps a second call from
            // puffing twice.
            if (gone) return;
            gone = true;
            Puff();
            Destroy(gameObject);
        }

        private void Puff()
        {
            if (NarutoAssets.cloneFlashEffect)
                EffectManager.SpawnEffect(NarutoAssets.cloneFlashEffect, new EffectData { origin = middle, scale = 5f }, false);
        }

        // Sets each renderer's fade, thinned further the closer it is to the camera.
        private void Apply(float fade)
        {
            var cam = Camera.main;
            // Without a camera no distance thinning applies.
            var from = cam ? cam.transform.position : Vector3.zero;
            foreach (var renderer in renderers)
            {
                if (!renderer) continue;
                float mine = fade;
                if (cam)
                {
                    // Distance to the bounds, which is 0 from inside them.
                    float dist = Mathf.Sqrt(renderer.bounds.SqrDistance(from));
                    // the tails start thinning from farther away than the body
                    float near = renderer.name.Contains("Tails") ? 10f : 6f;
                    // Example: a body mesh 4.25 units away is at the midpoint between 2.5 and 6,
                    // so it is multiplied by 0.575.
                    mine *= Mathf.Lerp(0.15f, 1f, Mathf.InverseLerp(2.5f, near, dist));
                }
                renderer.GetPropertyBlock(block);
                block.SetFloat(fadeId, mine);
                renderer.SetPropertyBlock(block);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Fades in over 0.15 s.
            Apply(Mathf.Clamp01(age / 0.15f));
            if (age >= lifetime) Vanish();
        }

        private void OnDestroy()
        {
            // Baked meshes are not freed with the GameObject, so the clone releases the ones it
            // made.
            foreach (var mesh in meshes)
                if (mesh) Destroy(mesh);
        }
    }
}
