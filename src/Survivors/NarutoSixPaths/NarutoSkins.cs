/*
 * Sets up the survivor's two skins by turning named child objects of the model on or off through
 * its ChildLocator. The default skin shows the cloak parts and hides the final-fight clothes and
 * marks, and the second skin does the reverse. Init builds both skins, stores them in skins, and
 * attaches them to the model and, if one is given, to the display. Worn reports which part names a
 * body shows based on its skin index. Dress copies the on/off state of the toggled parts from a
 * model onto a copy that has matching child names.
 */
using System;
using System.Collections.Generic;
using NarutoSixPathsMod.Modules;
using R2API;
using RoR2;
using UnityEngine;
using static NarutoSixPathsMod.Modules.Skins;
using Object = UnityEngine.Object;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoSkins
    {
        public const string CloakPart = "NarutoSixPathsChakra";

        private static readonly string[] cloak = new[]
        {
            "NarutoSixPathsBody", CloakPart, "NarutoSixPathsCoat", "NarutoSixPathsFlame",
            "NarutoSixPathsEyes", "NarutoSixPathsMark"
        };
        public static readonly string[] finalFight = new[]
        {
            "NarutoSixPathsFinalBody", "NarutoSixPathsFinalCloth", "NarutoSixPathsFinalCloth2",
            "NarutoSixPathsFinalEyes"
        };
        public static readonly string[] finalFightMarks = new[]
        {
            "NarutoSixPathsFinalMarkMud", "NarutoSixPathsFinalMarkScratch", "NarutoSixPathsFinalMarkDirt",
            "NarutoSixPathsFinalMarkBlood", "NarutoSixPathsFinalMarkBruise"
        };
        private static readonly string[] kit = new[]
        {
            "NarutoSixPathsStaff", "NarutoSixPathsArms", "GudodamaBall1", "GudodamaBall2",
            "GudodamaBall3", "GudodamaBall4", "GudodamaBall5", "GudodamaBall6", "GudodamaBall7",
            "GudodamaBall8", "GudodamaBall9"
        };
        /// <summary>
        /// Static initializers run in textual order, so all must stay below the four lists it
        /// joins. If it were moved above them, it would pass nulls to Join, and AddRange throws on
        /// a null group.
        /// </summary>
        public static readonly string[] all = Join(cloak, finalFight, finalFightMarks, kit);

        public static SkinDef[] skins;

        /// <summary>
        /// Skin index 1 is the final skin because Init stores skins as default then final. A null
        /// or destroyed body falls through to the default list, which gives 17 names instead of 20.
        /// </summary>
        public static string[] Worn(CharacterBody body)
        {
            if (body && body.skinIndex == 1u) return Join(finalFight, finalFightMarks, kit);
            return Join(cloak, kit);
        }

        private static string[] Join(params string[][] groups)
        {
            var list = new List<string>();
            foreach (var group in groups) list.AddRange(group);
            return list.ToArray();
        }

        public static void Dress(GameObject copy, Transform model)
        {
            var modelChildren = model ? model.GetComponent<ChildLocator>() : null;
            var copyChildren = copy ? copy.GetComponent<ChildLocator>() : null;
            if (!modelChildren || !copyChildren) return;
            // The kit group is left out, so its parts keep whatever state the copy already has.
            foreach (var group in new[] { cloak, finalFight, finalFightMarks })
            foreach (var part in group)
            {
                var source = modelChildren.FindChild(part);
                var target = copyChildren.FindChild(part);
                if (source && target) target.gameObject.SetActive(source.gameObject.activeSelf);
            }
        }

        public static void Init(CharacterModel model, GameObject display, Sprite defaultIcon)
        {
            // The model must carry a ChildLocator, because Objects calls FindChild on it without
            // checking. A name it cannot find is logged and left out of the array rather than
            // stopping setup.
            var children = model.GetComponent<ChildLocator>();
            GameObject[] Objects(string[][] names)
            {
                var list = new List<GameObject>();
                foreach (var group in names)
                foreach (var name in group)
                {
                    var t = children.FindChild(name);
                    if (t) list.Add(t.gameObject);
                    else Log.Error($"skins: his model has no {name}");
                }
                return list.ToArray();
            }
            var baseSkin = CreateSkinDef("DEFAULT_SKIN", defaultIcon, model.baseRendererInfos, model.gameObject,
                Objects(new[] { cloak }), Objects(new[] { finalFight, finalFightMarks }), null);
            var finalName = "QUANENIA_NARUTOSIXPATHS_SKIN_FINAL_NAME";
            var finalIcon = CreateSkinIcon(new Color(0.95f, 0.85f, 0.25f), new Color(0.42f, 0.38f, 0.36f),
                new Color(0.93f, 0.5f, 0.2f), new Color(0.95f, 0.72f, 0.6f));
            var finalSkin = CreateSkinDef(finalName, finalIcon, model.baseRendererInfos, model.gameObject,
                Objects(new[] { finalFight, finalFightMarks }), Objects(new[] { cloak }),
                NarutoMastery.Unlockable(finalName, finalIcon));
            // Order matters: index 0 is the default skin and index 1 the final skin, which is the
            // index Worn tests for. The model and the display share this same array instance.
            skins = new[] { baseSkin, finalSkin };
            var controller = model.gameObject.AddComponent<ModelSkinController>();
            controller.skins = skins;
            if (display)
            {
                var skinController = display.GetComponent<ModelSkinController>();
                if (!skinController) skinController = display.AddComponent<ModelSkinController>();
                skinController.skins = skins;
            }
        }
    }
}
