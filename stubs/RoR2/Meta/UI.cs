// Stand-in for RoR2.UI (the game can't be had here): placeholders that hold their values. A HUD that wakes
// without skill icons builds the game's layout of four blank ones (picture, texts, panels, tooltip), so what
// mods add beside them has something to measure; its Awake runs through On.RoR2.UI.HUD.Awake.
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPEventSystem : MonoBehaviour
    {
        public GameObject currentSelectedGameObject;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken = "";
        public string bodyToken = "";
        public Color titleColor = Color.clear;
        public string overrideTitleText = "";
        public string overrideBodyText = "";

        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;
        public string bodyText => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;
    }

    public class InputBindingDisplayController : MonoBehaviour
    {
    }

    /// <summary>
    /// No Update here, so the cooldown text, stock text and ready and flash panels keep whatever
    /// they were last set to; the game's icon refreshes them each frame from targetSkill.
    /// </summary>
    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public GenericSkill targetSkill;
        public Image iconImage;
        public RawImage cooldownRemapPanel;
        public TextMeshProUGUI cooldownText;
        public TextMeshProUGUI stockText;
        public GameObject isReadyPanelObject;
        public GameObject flashPanelObject;
        public TooltipProvider tooltipProvider;
    }

    public class HUD : MonoBehaviour
    {
        public GameObject mainContainer;
        public GameObject mainUIPanel;
        public SkillIcon[] skillIcons;
        public LocalUser localUserViewer;
        public CharacterMaster targetMaster;

        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : null;

        private void Awake() => On.RoR2.UI.HUD.Invoke_Awake(this, self => self.AwakeOwn());

        private void AwakeOwn()
        {
            if (skillIcons != null && skillIcons.Length > 0) return;
            mainContainer = Rect("MainContainer", transform, 1920f, 1080f);
            mainUIPanel = Rect("MainUIArea", mainContainer.transform, 1920f, 1080f);
            GameObject row = Rect("SkillIconContainer", mainUIPanel.transform, 4 * 80f, 80f);
            row.GetComponent<RectTransform>().anchoredPosition = new Vector2(700f, -460f);
            skillIcons = new SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                GameObject slot = Rect("Skill" + (i + 1) + "Root", row.transform, 64f, 64f);
                slot.GetComponent<RectTransform>().anchoredPosition = new Vector2(-120f + 80f * i, 0f);
                SkillIcon icon = skillIcons[i] = slot.AddComponent<SkillIcon>();
                icon.targetSkillSlot = (SkillSlot)i;
                icon.iconImage = Rect("IconImage", slot.transform, 64f, 64f).AddComponent<Image>();
                icon.cooldownRemapPanel = Rect("CooldownPanel", slot.transform, 64f, 64f).AddComponent<RawImage>();
                icon.cooldownText = Rect("CooldownText", slot.transform, 64f, 64f).AddComponent<TextMeshProUGUI>();
                icon.stockText = Rect("StockText", slot.transform, 24f, 24f).AddComponent<TextMeshProUGUI>();
                icon.isReadyPanelObject = Rect("IsReadyPanel", slot.transform, 64f, 64f);
                icon.flashPanelObject = Rect("FlashPanel", slot.transform, 64f, 64f);
                icon.flashPanelObject.SetActive(false);
                icon.tooltipProvider = slot.AddComponent<TooltipProvider>();
                GameObject key = Rect("SkillKeyText", slot.transform, 24f, 24f);
                key.AddComponent<TextMeshProUGUI>();
                key.AddComponent<InputBindingDisplayController>();
            }
        }

        private static GameObject Rect(string name, Transform parent, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        private void Update()
        {
            GameObject body = targetBodyObject;
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            foreach (SkillIcon icon in skillIcons)
                if (icon) icon.targetSkill = locator ? locator.GetSkill(icon.targetSkillSlot) : null;
        }
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);

        private static readonly System.Collections.Generic.List<hook_Awake> awake = new System.Collections.Generic.List<hook_Awake>();

        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }

        // Runs the method's own body through the hooks, the last added outermost.
        public static void Invoke_Awake(global::RoR2.UI.HUD self, orig_Awake body)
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
