/*
 * Shows an Ogi body's blast on the player HUD as one extra skill slot. A hook on HUD.Awake
 * attaches one instance to every HUD. Each frame Update follows the HUD's target body, builds the
 * slot once from a cloned icon, places it above the skill row again, and paints it from the gauge
 * buff that OgiController mirrors on the server, so it reads only buff counts and never the
 * master's gauge. A target without an Ogi definition hides the slot.
 */
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NarutoSixPathsMod.Ogi
{
    // The cast button and its charge display, built as a clone of the player's fourth skill icon and placed above the
    // skill row. A glow around the picture shows while the blast runs and pulses at a full gauge. Mastery adds a level
    // next to the key.
    public class OgiHud : MonoBehaviour
    {
        /// <summary>
        /// Needs to run before a HUD wakes for that HUD to get the slot.
        /// </summary>
        public static void Init()
        {
            On.RoR2.UI.HUD.Awake += HUD_Awake;
        }

        /// <summary>
        /// Runs the original Awake first, so the HUD's own setup is done before the component is
        /// attached and given its HUD.
        /// </summary>
        static void HUD_Awake(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
        {
            orig.Invoke(self);
            self.gameObject.AddComponent<OgiHud>().hud = self;
        }

        // Gap above the row, as a share of the icons' height.
        const float slotGap = 0.75f;

        // Glow padding, as a share of the picture's height.
        const float glowMargin = 0.12f;

        /// <summary>
        /// Tint for the picture while the blast can neither be cast nor is running.
        /// </summary>
        static readonly Color unusableColor = new Color(0.45f, 0.45f, 0.45f);

        HUD hud;
        Transform panel;
        bool built;
        /// <summary>
        /// The body object seen last frame; a change re-reads the body and its definition.
        /// </summary>
        GameObject lastTarget;
        CharacterBody targetBody;
        OgiDefinition definition;
        RectTransform root;
        SkillIcon source;
        Image picture;
        RawImage sweep;
        TextMeshProUGUI cooldownText;
        TextMeshProUGUI keyText;
        GameObject readyPanel;
        GameObject flashPanel;
        TooltipProvider tooltip;
        Image glow;
        /// <summary>
        /// Together with primed, detects the frame the blast turns castable; on the first frame
        /// after a target change primed is false, so that frame only records the state.
        /// </summary>
        bool wasUsable;
        bool primed;
        /// <summary>
        /// Last label written, so the text is only reassigned when it changes.
        /// </summary>
        string key;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so measuring allocates nothing.
        /// </summary>
        readonly Vector3[] corners = new Vector3[4];

        void Update()
        {
            GameObject target = hud ? hud.targetBodyObject : null;
            if (target != lastTarget)
            {
                lastTarget = target;
                targetBody = target ? target.GetComponent<CharacterBody>() : null;
                definition = OgiController.DefinitionOf(targetBody);
                // Re-arms the flash check, so a new target that is already charged does not flash
                // on its first frame.
                primed = false;
            }

            if (definition == null)
            {
                // root is null until the first successful Build, hence the check.
                if (root) root.gameObject.SetActive(false);
                return;
            }
            // Build is attempted at most once per frame until it returns true; built then keeps it
            // from running again.
            if (!built && !Build()) return;
            root.gameObject.SetActive(true);
            if (!Place()) return; // layout not measured yet

            int gauge = targetBody.GetBuffCount(definition.gaugeBuff);
            // Example: gauge 60 with gaugeMax 100 gives charge 0.6, a sweep at alpha 0.6 and the
            // text "60".
            float charge = Mathf.Clamp01(gauge / definition.gaugeMax);
            bool busy = OgiController.Busy(targetBody);
            // The same threshold test as OgiController.CanCast, without its health check.
            bool usable = !busy && gauge >= definition.castThreshold;
            bool full = gauge >= definition.gaugeMax;
            // Runs from 0 to 1 and back about every 0.79 s (period 2π/8); unscaled time keeps it
            // moving while the game is paused or slowed.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);

            if (!primed)
            {
                primed = true;
                wasUsable = usable;
            }
            else if (usable && !wasUsable)
            {
                // Becoming castable: flash once, with the cooldown refresh sound.
                if (flashPanel) flashPanel.SetActive(true);
                Util.PlaySound("Play_UI_cooldownRefresh", RoR2Application.instance.gameObject);
            }
            wasUsable = usable;

            // The configured key, or "X" with no key, passed through Config.KeyLabel and followed
            // by the mastery level, such as "  Lv3".
            SetKey(Config.KeyLabel(definition.key != null ? definition.key.Value.ToString() : "X", true) + OgiMastery.HudSuffix(targetBody));
            // Rebuilt each frame, so the mastery line follows level changes.
            if (tooltip) tooltip.overrideBodyText = OgiMastery.Tooltip(targetBody, definition);

            picture.enabled = true;
            picture.sprite = definition.icon;
            // A running blast keeps the full-colour picture even though it is not usable.
            picture.color = busy || usable ? Color.white : unusableColor;
            if (readyPanel) readyPanel.SetActive(usable);

            if (sweep)
            {
                // Hidden at a full gauge; below that, its opacity equals the charge.
                sweep.enabled = charge < 1f;
                sweep.color = new Color(1f, 1f, 1f, charge);
            }
            // Blank only at a full, idle gauge; a charge of 0.456 shows "46", and a running blast
            // keeps its number.
            if (cooldownText) cooldownText.text = full && !busy ? "" : Mathf.RoundToInt(100f * charge).ToString();
            if (glow)
            {
                Color color = definition.color;
                // A steady 0.6 while the blast runs, a pulse between 0.3 and 0.85 at a full idle
                // gauge, and 0, which disables the glow, otherwise.
                color.a = busy ? 0.6f : full ? Mathf.Lerp(0.3f, 0.85f, pulse) : 0f;
                glow.color = color;
                glow.enabled = color.a > 0f;
            }
        }

        void SetKey(string text)
        {
            if (keyText && text != key)
            {
                key = text;
                keyText.text = text;
            }
        }

        // Clones the fourth skill icon, outside the row's layout. The clone keeps the icon's own image, sweep and fonts.
        bool Build()
        {
            SkillIcon[] icons = hud ? hud.skillIcons : null;
            // Needs at least four icons with the first and fourth present; otherwise Build fails
            // and Update tries again next frame.
            if (icons == null || icons.Length < 4 || !icons[0] || !icons[3]) return false;
            // The ancestor of every icon, which Place measures in; null fails the build.
            panel = IconsPanel(icons);
            if (!panel) return false;

            source = icons[3];
            // The clone sits under the fourth icon's parent, which lets Place reuse that icon's
            // local pose.
            GameObject slot = Instantiate(source.gameObject, source.transform.parent, false);
            slot.name = "OgiSlot";

            LayoutElement layout = slot.GetComponent<LayoutElement>();
            if (!layout) layout = slot.AddComponent<LayoutElement>();
            // Keeps the row's layout group from moving the clone or making room for it, so Place
            // alone positions it.
            layout.ignoreLayout = true;

            SkillIcon clone = slot.GetComponent<SkillIcon>();
            if (!clone)
            {
                Destroy(slot);
                return false;
            }
            // These references point at the clone's children, which stay after its SkillIcon is
            // destroyed.
            root = (RectTransform)slot.transform;
            picture = clone.iconImage;
            sweep = clone.cooldownRemapPanel;
            cooldownText = clone.cooldownText;
            readyPanel = clone.isReadyPanelObject;
            flashPanel = clone.flashPanelObject;
            tooltip = clone.tooltipProvider ? clone.tooltipProvider : slot.GetComponentInChildren<TooltipProvider>(true);

            if (clone.stockText) clone.stockText.gameObject.SetActive(false);
            // The SkillIcon is cleared and removed so no real skill drives the slot; only Update
            // does.
            clone.targetSkill = null;
            Destroy(clone);

            // Binding displays are removed so they stop rewriting the key text; the first one's
            // text is kept for SetKey.
            foreach (InputBindingDisplayController binding in slot.GetComponentsInChildren<InputBindingDisplayController>(true))
            {
                if (!keyText) keyText = binding.GetComponent<TextMeshProUGUI>();
                Destroy(binding);
            }
            if (!picture) return false;

            // Tokens come from the definition of the body targeted at build time; Update later
            // overrides the body text.
            if (tooltip)
            {
                tooltip.titleToken = definition.nameToken;
                tooltip.bodyToken = definition.descriptionToken;
                tooltip.titleColor = definition.color;
            }
            glow = Glow(picture);
            built = true;
            return true;
        }

        /// <summary>
        /// A sibling image shaped like the picture but larger, left disabled until Update gives it
        /// a visible alpha.
        /// </summary>
        static Image Glow(Image picture)
        {
            RectTransform source = picture.rectTransform;
            GameObject glowObject = new GameObject("OgiGlow", typeof(RectTransform));
            RectTransform rect = glowObject.GetComponent<RectTransform>();
            rect.SetParent(source.parent, false);
            glowObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // Taking the picture's index moves the picture one place later, so the glow draws
            // behind it.
            rect.SetSiblingIndex(source.GetSiblingIndex());
            rect.anchorMin = source.anchorMin;
            rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot;
            rect.anchoredPosition = source.anchoredPosition;
            // Padding scaled by the picture's height keeps the glow visible at every HUD scale.
            float margin = source.rect.height * glowMargin;
            // Example: a picture 64 high gives a margin of 7.68, so each axis grows by 15.36, 7.68
            // per side.
            rect.sizeDelta = source.sizeDelta + new Vector2(margin, margin) * 2f;
            rect.localRotation = source.localRotation;
            rect.localScale = source.localScale;

            Image glow = glowObject.AddComponent<Image>();
            // Takes no pointer hits.
            glow.raycastTarget = false;
            glow.enabled = false;
            return glow;
        }

        // Walk up from the first icon's parent until every skill icon is under what we landed on.
        static Transform IconsPanel(SkillIcon[] icons)
        {
            Transform found = icons[0].transform.parent;
            // Null icons pass the test; climbing past the root without a match returns null.
            while (found && System.Array.TrueForAll(icons, icon => !icon || icon.transform.IsChildOf(found)) == false)
                found = found.parent;
            return found;
        }

        // One gap above the tallest measured icon. Returns false until that is measured.
        bool Place()
        {
            float top = float.MinValue;
            float height = 0f;
            foreach (SkillIcon icon in hud.skillIcons)
            {
                // Only active icons count, so hidden slots do not raise the top or the height.
                if (!icon || !icon.gameObject.activeInHierarchy) continue;
                PictureBounds(icon, panel, out Vector3 bottomLeftOfIcon, out Vector3 topRight);
                top = Mathf.Max(top, topRight.y);
                height = Mathf.Max(height, topRight.y - bottomLeftOfIcon.y);
            }
            if (height <= 0f) return false;

            // Example: top 200 and height 80 put targetY at 260, the clone picture's bottom 60
            // units above the row.
            float targetY = top + height * slotGap;

            Transform icon3 = source.transform; // copy its layout transform exactly, then move up by the measured gap
            Transform parent = icon3.parent;
            PictureBounds(source, panel, out Vector3 bottomLeft, out _);
            // Both points go from panel space through world space into the parent's space, so the
            // offset is in localPosition's units.
            Vector3 origin = parent.InverseTransformPoint(panel.TransformPoint(bottomLeft));
            Vector3 target = parent.InverseTransformPoint(panel.TransformPoint(new Vector3(bottomLeft.x, targetY, bottomLeft.z)));
            root.localRotation = icon3.localRotation;
            root.localScale = icon3.localScale;
            // Adding the offset to the fourth icon's pose moves the clone's picture bottom to
            // targetY; done every frame, so it follows HUD rescaling.
            root.localPosition = icon3.localPosition + (target - origin);
            return true;
        }

        // Picture corners in the icons' panel space.
        void PictureBounds(SkillIcon icon, Transform parent, out Vector3 bottomLeft, out Vector3 topRight)
        {
            // Falls back to the icon's own rect when it has no image.
            RectTransform rect = icon.iconImage ? icon.iconImage.rectTransform : (RectTransform)icon.transform;
            rect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so 0 and 2 are
            // opposite corners.
            bottomLeft = parent.InverseTransformPoint(corners[0]);
            topRight = parent.InverseTransformPoint(corners[2]);
        }
    }
}
