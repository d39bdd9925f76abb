/*
 * Draws a per-body resource gauge on each RoR2 HUD: a row of circular pips plus a "×N" number
 * placed above the first skill icon. Register stores a Source keyed by body name and, on its first
 * call, hooks HUD.Awake so every HUD gets a PipHud component. Each frame, Update checks which body
 * the HUD is showing. When that changes, it looks up a Source by catalog name and destroys any old
 * widget. Build then creates the widget lazily, once the icon has a height. After that, Update
 * polls the Source's delegates and rewrites pip colors or text only when the values differ from
 * the cached ones.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Small reusable HUD widget: a row of filled / empty pips above the shown body's skill icons,
    /// plus an optional numeric readout, for body-specific resources that don't fit an existing skill icon.
    /// </summary>
    public class PipHud : MonoBehaviour
    {
        /// <summary>
        /// Describes one body's gauge. filled and points are called every frame without null
        /// checks, so both must be set; pips fixes how many images Build creates.
        /// </summary>
        public class Source
        {
            public string bodyName;                          // body name as registered in BodyCatalog
            public int pips;
            public Func<CharacterBody, int> filled;          // how many pips are lit
            public Func<CharacterBody, int> points;          // shown as a number next to them
            public Color color = Color.white;                // lit pips + number
        }

        private static readonly Dictionary<string, Source> sources = new Dictionary<string, Source>();
        private static Sprite circle;
        private static readonly Color emptyColor = new Color(0.12f, 0.12f, 0.14f, 0.75f);

        public static void Register(Source source)
        {
            // Registering the same bodyName again replaces the earlier Source, while the HUD hook
            // is installed only once however many sources are registered.
            sources[source.bodyName] = source;
            if (hooked) return;
            hooked = true;
            // One widget per HUD instance, driven off whichever body it's currently showing.
            On.RoR2.UI.HUD.Awake += (orig, self) =>
            {
                orig(self);
                // orig runs first so the HUD's own Awake setup is finished before the widget is
                // attached.
                self.gameObject.AddComponent<PipHud>().hud = self;
            };
        }

        private static bool hooked;
        private const float pipSize = 0.17f;
        private const float pipGap = 0.05f;
        private const float rowHeight = 0.72f;       // * icon height, above the icon strip

        private HUD hud;
        private GameObject lastTarget;
        private CharacterBody targetBody;
        private Source source;
        private RectTransform root;
        private Image[] pips;
        private TextMeshProUGUI label;
        /// <summary>
        /// The -1 sentinels make the first Update after Build write colors and text for any
        /// non-negative value.
        /// </summary>
        private int shownFilled = -1, shownPoints = -1;

        private void Update()
        {
            var target = hud ? hud.targetBodyObject : null;
            // Comparing GameObjects catches any switch to a different body object, including
            // losing the target (null).
            if (target != lastTarget)
            {
                lastTarget = target;
                targetBody = target ? target.GetComponent<CharacterBody>() : null;
                source = null;
                // A body with BodyIndex.None gets no lookup, so source stays null; the ?? "" keeps
                // a null name from reaching TryGetValue, which throws on a null key.
                if (targetBody && targetBody.bodyIndex != BodyIndex.None)
                    sources.TryGetValue(BodyCatalog.GetBodyName(targetBody.bodyIndex) ?? "", out source);
                if (root)
                {
                    // The old widget was sized for the previous source's pip count, so it is
                    // destroyed and Build makes a new one.
                    UnityEngine.Object.Destroy(root.gameObject);
                    root = null;
                }
            }

            if (source == null || !targetBody) return;              // no widget for this body — nothing to do
            if (!root && !Build()) return;                     // icons aren't laid out yet — try next frame

            // Clamped to the pip count, so with 5 pips a result of 7 lights 5 and a result of -2
            // lights none.
            var filled = Mathf.Clamp(source.filled(targetBody), 0, pips.Length);
            if (filled != shownFilled)
            {
                shownFilled = filled;
                for (var i = 0; i < pips.Length; i++)
                    pips[i].color = i < filled ? source.color : emptyColor;
            }

            var points = source.points(targetBody);
            if (points != shownPoints)
            {
                shownPoints = points;
                // Zero or negative values hide the number entirely.
                label.text = points > 0 ? "×" + points : "";
            }
        }

        private bool Build()
        {
            var skillIcons = hud ? hud.skillIcons : null;
            // Returns false until the HUD's first skill icon and its image exist, and Update
            // retries next frame.
            if (skillIcons == null || skillIcons.Length < 1 || !skillIcons[0] || !skillIcons[0].iconImage)
                return false;
            var icon = skillIcons[0].iconImage.rectTransform;
            var iconH = icon.rect.height;
            if (iconH <= 0) return false;

            var go = new GameObject("PipHud", typeof(RectTransform));
            root = go.GetComponent<RectTransform>();
            root.SetParent(icon, false);
            go.AddComponent<LayoutElement>().ignoreLayout = true;   // the widget sits above the icons, out of the row's layout
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            // Offsets scale with icon height, so with a 100 px icon the row sits 72 px above the
            // icon's center.
            root.anchoredPosition = new Vector2(0, iconH * rowHeight);
            root.sizeDelta = Vector2.zero;

            var pipPx = iconH * pipSize;
            var stepPx = pipPx + iconH * pipGap;
            // Worked example with iconH 100 and 5 pips: pipPx 17, stepPx 22, rowWidth 105. Pip
            // centers run from -44 to 44, centered on the root.
            var rowWidth = stepPx * source.pips - iconH * pipGap;
            pips = new Image[source.pips];
            for (var i = 0; i < pips.Length; i++)
            {
                var pip = new GameObject("Pip" + i, typeof(RectTransform));
                var rect = pip.GetComponent<RectTransform>();
                rect.SetParent(root, false);
                rect.sizeDelta = new Vector2(pipPx, pipPx);
                rect.anchoredPosition = new Vector2(-rowWidth / 2 + pipPx / 2 + stepPx * i, 0);
                var img = pip.AddComponent<Image>();
                img.sprite = Circle();
                img.raycastTarget = false;
                img.color = emptyColor;
                pips[i] = img;
            }

            var pointsGo = new GameObject("Points", typeof(RectTransform));
            var pointsRect = pointsGo.GetComponent<RectTransform>();
            pointsRect.SetParent(root, false);
            pointsRect.sizeDelta = new Vector2(iconH * 2f, iconH * 0.5f);
            // The number sits 0.3 icon heights above the pip row's center.
            pointsRect.anchoredPosition = new Vector2(0, iconH * 0.3f);
            label = pointsGo.AddComponent<TextMeshProUGUI>();
            // The label borrows the font of the icon's stock or cooldown text so it matches the
            // HUD.
            var hudText = skillIcons[0].stockText ? skillIcons[0].stockText : skillIcons[0].cooldownText;
            if (hudText) label.font = hudText.font;
            label.fontSize = iconH * 0.34f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = source.color;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            label.text = "";

            // Fresh images start at emptyColor, so the caches are reset to force the next Update
            // to paint them.
            shownFilled = shownPoints = -1;
            return true;
        }

        private static Sprite Circle()
        {
            // The sprite is built once and shared by every widget through the static field.
            if (circle) return circle;
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };  // Resources.load-free — built in code
            var px = new Color32[s * s];
            for (var y = 0; y < s; y++)
                for (var x = 0; x < s; x++)
                {
                    // d is the pixel center's distance from the texture center divided by the
                    // radius: 0 at the center, 1 at the edge midpoints.
                    var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(s / 2f, s / 2f)) / (s / 2f);
                    // Alpha is fully opaque up to d = 5/6 and fades to 0 at d = 1; for example, d
                    // = 0.9 gives 0.6, and the corners, beyond 1, clamp to 0.
                    px[y * s + x] = new Color(1, 1, 1, Mathf.Clamp01((1f - d) * 6f));   // soft edge
                }
            tex.SetPixels32(px);
            tex.Apply();
            circle = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
            return circle;
        }
    }
}
