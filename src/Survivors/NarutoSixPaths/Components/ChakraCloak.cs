/*
 * Animates the chakra cloak on a character model: each frame it pulses the emission of four named
 * part renderers and scrolls the flame part's texture upward, writing through a
 * MaterialPropertyBlock so the shared materials stay unchanged. Start finds the parts through the
 * model's ChildLocator and spawns an aura under the Chest. LateUpdate toggles the aura, then
 * caches each renderer's base emission and flame tiling whenever its material changes and applies
 * the pulse to that cached base.
 */
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    public class ChakraCloak : MonoBehaviour
    {
        private const string flameName = "NarutoSixPathsFlame";
        private static readonly int mainTex = Shader.PropertyToID("_MainTex");
        private static readonly int mainTexST = Shader.PropertyToID("_MainTex_ST");
        private static readonly int emColor = Shader.PropertyToID("_EmColor");
        /// <summary>
        /// Index order ties renderers, known and baseGlow together: renderers[i] is the part named
        /// parts[i].
        /// </summary>
        private static readonly string[] parts = { "NarutoSixPathsChakra", "NarutoSixPathsCoat", "NarutoSixPathsArms", "NarutoSixPathsFlame" };
        private const float pulseRate = 3.1f;
        private const float pulseDepth = 0.22f;
        private const float flameFlow = 0.55f;

        private Renderer[] renderers;
        private Material[] known;
        private Color[] baseGlow;
        private Vector4 flameST;
        private MaterialPropertyBlock block;
        private CharacterModel characterModel;
        private GameObject aura;
        private GameObject cloakPart;

        private void Start()
        {
            ChildLocator locator = GetComponent<ChildLocator>();
            characterModel = GetComponent<CharacterModel>();
            renderers = new Renderer[parts.Length];
            known = new Material[parts.Length];
            baseGlow = new Color[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                Transform child = locator ? locator.FindChild(parts[i]) : null;
                renderers[i] = child ? child.GetComponent<Renderer>() : null;
            }
            block = new MaterialPropertyBlock();
            Transform own = locator ? locator.FindChild("NarutoSixPathsChakra") : null;
            cloakPart = own ? own.gameObject : null;
            Transform chest = locator ? locator.FindChild("Chest") : null;
            if (chest && NarutoAssets.auraPrefab)
            {
                // The aura follows the Chest as its child, but its world rotation is set to
                // identity, so it starts unrotated whatever the Chest's pose.
                aura = Instantiate(NarutoAssets.auraPrefab, chest);
                aura.transform.localPosition = Vector3.zero;
                aura.transform.rotation = Quaternion.identity;
            }
        }

        // The aura shows only while the model is visible and the cloak part is active; it is destroyed with the model.
        private void LateUpdate()
        {
            bool wanted = (!characterModel || characterModel.invisibilityCount <= 0) && (!cloakPart || cloakPart.activeSelf);
            if (aura && aura.activeSelf != wanted) aura.SetActive(wanted);
            if (renderers == null) return;
            float time = Time.time;
            // The chakra pulses, and its flame flows upward, forever.
            float beat = 1f + pulseDepth * (0.6f * Mathf.Sin(time * pulseRate) + 0.4f * Mathf.Sin(time * pulseRate * 2.7f + 1.3f));
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Material material = r.sharedMaterial;
                if (!material) continue;
                // Base values are read again only when the renderer's material differs from the
                // cached one; materials lacking _EmColor or _MainTex are skipped and checked again
                // next frame.
                if (material != known[i])
                {
                    if (!material.HasProperty(emColor) || !material.HasProperty(mainTex)) continue;
                    known[i] = material;
                    baseGlow[i] = material.GetColor(emColor);
                    if (parts[i] == flameName)
                    {
                        Vector2 scale = material.GetTextureScale(mainTex);
                        Vector2 offset = material.GetTextureOffset(mainTex);
                        flameST = new Vector4(scale.x, scale.y, offset.x, offset.y);
                    }
                }
                // Reading the current block first keeps other properties already set on this
                // renderer.
                r.GetPropertyBlock(block);
                Color g = baseGlow[i];
                // Only RGB is scaled; alpha keeps its base value.
                block.SetColor(emColor, new Color(g.r * beat, g.g * beat, g.b * beat, g.a));
                if (parts[i] == flameName)
                {
                    Vector4 st = flameST;
                    // Only the vertical offset scrolls, 0.55 texture lengths per second, wrapped
                    // into [0, 1).
                    st.w = Mathf.Repeat(flameST.w + flameFlow * time, 1f);
                    block.SetVector(mainTexST, st);
                }
                r.SetPropertyBlock(block);
            }
        }

        private void OnDestroy()
        {
            if (aura) Destroy(aura);
        }
    }
}
