/*
 * Adds a HUD slot for the Ogi gauge beside the stock skill icons. Init hooks HUD.Awake so each HUD
 * gets one OgiHud. Each frame Update follows the HUD's target body and hides the slot when that
 * body has no Ogi definition. Otherwise it builds the slot once by cloning the fourth skill icon
 * and re-places it above the icon row. It then refreshes the fill, percentage, key label, tooltip,
 * icon, ready flash and glow from the gaugeBuff stack count. When the body also has a form
 * definition, the form's icon, name and enter threshold take precedence.
 */
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NarutoSixPathsMod.Ogi
{
    public class OgiHud : MonoBehaviour
    {
        RoR2.UI.HUD hud;
        Transform panel;
        bool built;
        GameObject lastTarget;

        readonly Vector3[] corners = new Vector3[4];

        public static void Init()
        {
            // Must be called once; every HUD created afterwards gets its own component.
            On.RoR2.UI.HUD.Awake += HUD_Awake;
        }

        static void HUD_Awake(On.RoR2.UI.HUD.orig_Awake orig, RoR2.UI.HUD self)
        {
            orig(self);
            self.gameObject.AddComponent<OgiHud>().hud = self;
        }

        void Update()
        {
            GameObject target = hud ? hud.targetBodyObject : null;
            // Changing the target clears primed, so switching to a body that is already usable
            // does not flash.
            if (target != lastTarget) { lastTarget = target; targetBody = target ? target.GetComponent<CharacterBody>() : null; definition = OgiController.DefinitionOf(targetBody); primed = false; }
            // root stays null until the first successful Build, so there is nothing to hide before
            // then.
            if (definition == null) { if (root) root.gameObject.SetActive(false); return; }
            // Build is retried each frame until the stock icons exist.
            if (!built && !Build()) return;
            root.gameObject.SetActive(true);
            // The slot is shown but not refreshed on frames where the icons have no measurable
            // height yet.
            if (!Place()) return;

            int gauge = targetBody.GetBuffCount(definition.gaugeBuff);
            // For example, 50 stacks with gaugeMax 100 gives 0.5.
            float ratio = Mathf.Clamp01(gauge / definition.gaugeMax);
            Forms.FormDefinition f = Forms.FormController.DefinitionOf(targetBody);
            // With a form, "transformed" means the form is shown; otherwise it means an Ogi cast
            // state is running.
            bool transformed = f != null ? Forms.FormController.Shown(targetBody) : OgiController.Busy(targetBody);
            bool usable = !transformed && gauge >= (f != null ? f.enterThreshold : definition.castThreshold);
            bool filled = gauge >= definition.gaugeMax;
            // Swings between 0 and 1 about every 0.79 s of unscaled time, so it keeps pulsing when
            // the game's time scale changes.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);

            // The first refresh after a target change only records usability.
            if (!primed) { primed = true; wasUsable = usable; }
            // The flash and sound fire only on the change from not usable to usable.
            if (usable && !wasUsable) { if (flashPanel) flashPanel.SetActive(true); Util.PlaySound("Play_UI_cooldownRefresh", RoR2Application.instance.gameObject); }
            wasUsable = usable;

            SetKey(Config.KeyLabel(definition.key != null ? definition.key.Value.ToString() : "X") + OgiMastery.HudSuffix(targetBody));
            if (tooltip)
            {
                tooltip.titleToken = f != null ? f.NameToken(targetBody) : definition.nameToken;
                tooltip.titleColor = f != null ? f.color : definition.color;
                tooltip.overrideBodyText = OgiMastery.Tooltip(targetBody, definition, f != null ? f.DescriptionToken(targetBody) : null);
            }
            picture.enabled = true;
            picture.sprite = f != null ? f.Icon(targetBody) : definition.icon;
            picture.color = transformed || usable ? Color.white : unusableColor;
            if (readyPanel) readyPanel.SetActive(usable);
            if (sweep)
            {
                // The sweep hides at a full gauge, and its alpha equals the fill ratio.
                sweep.enabled = ratio < 1f;
                sweep.color = new Color(1f, 1f, 1f, ratio);
            }
            // Blank when full and not transformed; otherwise a whole percentage, for example 0.374
            // shows "37".
            if (cooldownText) cooldownText.text = filled && !transformed ? "" : Mathf.RoundToInt(100f * ratio).ToString();

            if (glow)
            {
                Color g = definition.color;
                // A steady 0.6 while transformed, a pulse between 0.3 and 0.85 when full, and off
                // otherwise.
                g.a = transformed ? 0.6f : filled ? Mathf.Lerp(0.3f, 0.85f, pulse) : 0f;
                glow.color = g;
                glow.enabled = g.a > 0f;
            }
        }

        const float glowMargin = 0.12f;

        /// <summary>
        /// Builds an Image sharing the picture's parent, anchors, pivot and position, inserted at
        /// the picture's sibling index so it draws behind it. Each side grows by 12% of the picture
        /// height; a 64-unit picture adds about 7.7 per side. It ignores layout, takes no raycasts,
        /// and starts disabled until Update gives it alpha.
        /// </summary>
        static Image Glow(Image picture)
        {
            RectTransform frame = picture.rectTransform;
            GameObject glowObject = new GameObject("OgiGlow", typeof(RectTransform));
            RectTransform rect = glowObject.GetComponent<RectTransform>();
            rect.SetParent(frame.parent, false);
            glowObject.AddComponent<LayoutElement>().ignoreLayout = true;
            rect.SetSiblingIndex(frame.GetSiblingIndex());
            rect.anchorMin = frame.anchorMin; rect.anchorMax = frame.anchorMax; rect.pivot = frame.pivot;
            rect.anchoredPosition = frame.anchoredPosition;
            float m = frame.rect.height * glowMargin;
            rect.sizeDelta = frame.sizeDelta + new Vector2(m, m) * 2;
            rect.localRotation = frame.localRotation;
            rect.localScale = frame.localScale;
            Image glow = glowObject.AddComponent<Image>();
            glow.raycastTarget = false;
            glow.enabled = false;
            return glow;
        }

        /// <summary>
        /// Gap between the icon row's top and the slot, as a fraction of row height.
        /// </summary>
        const float slotGap = 0.75f;
        RectTransform root;
        SkillIcon source;
        Image picture;
        UnityEngine.UI.RawImage sweep;
        TextMeshProUGUI cooldownText, keyText;
        GameObject readyPanel, flashPanel;
        TooltipProvider tooltip;
        Image glow;
        CharacterBody targetBody;
        OgiDefinition definition;
        bool wasUsable, primed;
        string key;

        void SetKey(string text)
        {
            if (!keyText || text == key) return;
            key = text;
            keyText.text = text;
        }

        // Bounds of an icon's picture in the given parent's space.
        void PictureBounds(SkillIcon icon, Transform parent, out Vector3 bottomLeft, out Vector3 topRight)
        {
            // Falls back to the icon's own rect when it has no picture; corners 0 and 2 are
            // bottom-left and top-right.
            RectTransform rect = icon.iconImage ? icon.iconImage.rectTransform : (RectTransform)icon.transform;
            rect.GetWorldCorners(corners);
            bottomLeft = parent.InverseTransformPoint(corners[0]);
            topRight = parent.InverseTransformPoint(corners[2]);
        }

        static readonly Color unusableColor = new Color(0.45f, 0.45f, 0.45f);

        bool Build()
        {
            SkillIcon[] icons = hud ? hud.skillIcons : null;
            // Needs at least four icons, with the first and fourth present.
            if (icons == null || icons.Length < 4 || !icons[0] || !icons[3]) return false;
            panel = IconsPanel(icons);
            if (!panel) return false;
            source = icons[3];

            // Cloned from the stock icon: picture, frame and cooldown sweep come along.
            GameObject slot = Object.Instantiate(source.gameObject, source.transform.parent, false);
            // The clone lives under the same parent as the fourth icon.
            slot.name = "OgiSlot";
            // Kept out of the icons' layout.
            LayoutElement layout = slot.GetComponent<LayoutElement>();
            if (!layout) layout = slot.AddComponent<LayoutElement>();
            // Ignoring layout keeps a layout group from moving the clone; Place positions it
            // instead.
            layout.ignoreLayout = true;
            SkillIcon icon = slot.GetComponent<SkillIcon>();
            if (!icon) { Object.Destroy(slot); return false; }
            root = (RectTransform)slot.transform;
            picture = icon.iconImage;
            sweep = icon.cooldownRemapPanel;
            cooldownText = icon.cooldownText;
            readyPanel = icon.isReadyPanelObject;
            flashPanel = icon.flashPanelObject;
            tooltip = icon.tooltipProvider ? icon.tooltipProvider : slot.GetComponentInChildren<TooltipProvider>(true);
            if (icon.stockText) icon.stockText.gameObject.SetActive(false);
            // The parts it controls are captured above, before the SkillIcon is destroyed, so the
            // stock component no longer drives the clone.
            icon.targetSkill = null;
            Object.Destroy(icon);

            // The stock binding displays go; the first one's text shows the Ogi key.
            foreach (InputBindingDisplayController bindingDisplay in slot.GetComponentsInChildren<InputBindingDisplayController>(true))
            {
                // Every binding display is removed so none rewrites the text; the first one's text
                // becomes keyText.
                if (!keyText) keyText = bindingDisplay.GetComponent<TextMeshProUGUI>();
                Object.Destroy(bindingDisplay);
            }
            if (!picture) return false;

            if (tooltip)
            {
                // Initial tooltip only; Update overwrites these each frame.
                tooltip.titleToken = definition.nameToken;
                tooltip.bodyToken = definition.descriptionToken;
                tooltip.titleColor = definition.color;
            }
            glow = Glow(picture);
            built = true;
            return true;
        }

        // The nearest ancestor of the first icon that holds every icon.
        static Transform IconsPanel(SkillIcon[] icons)
        {
            // Walks up from the first icon's parent until every non-null icon is a descendant;
            // returns null if no ancestor qualifies.
            Transform first = icons[0].transform;
            Transform panel = first.parent;
            while (panel && System.Array.TrueForAll(icons, (SkillIcon icon) =>
                !icon || icon.transform.IsChildOf(panel)) == false) panel = panel.parent;
            return panel;
        }

        // Moves the slot so its picture sits above the highest visible icon by three quarters
        // of a row, keeping the source icon's horizontal position. Returns false until the
        // icons have a measurable height.
        bool Place()
        {
            // For example, a highest top of 100 and a row height of 64 put shelfLow at 148. The
            // offset between the source picture's bottom-left and that shelf height is taken in
            // the grid parent's space. That offset is added to the source's local position, so the
            // slot's picture sits at the shelf, in line with the source horizontally.
            float highestTop = float.MinValue, rowHeight = 0;
            foreach (SkillIcon icon in hud.skillIcons)
            {
                if (!icon || !icon.gameObject.activeInHierarchy) continue;
                PictureBounds(icon, panel, out Vector3 bottomLeft, out Vector3 topRight);
                highestTop = Mathf.Max(highestTop, topRight.y);
                rowHeight = Mathf.Max(rowHeight, topRight.y - bottomLeft.y);
            }
            if (rowHeight <= 0) return false;
            float shelfLow = highestTop + rowHeight * slotGap;

            Transform sourceTransform = source.transform, gridParent = sourceTransform.parent;
            PictureBounds(source, panel, out Vector3 iconLow, out _);
            Vector3 now = gridParent.InverseTransformPoint(panel.TransformPoint(iconLow));
            Vector3 shelf = gridParent.InverseTransformPoint(panel.TransformPoint(new Vector3(iconLow.x, shelfLow, iconLow.z)));

            // Rotation and scale are copied from the source so the clone matches it.
            root.localRotation = sourceTransform.localRotation;
            root.localScale = sourceTransform.localScale;
            root.localPosition = sourceTransform.localPosition + (shelf - now);
            return true;
        }
    }
}
