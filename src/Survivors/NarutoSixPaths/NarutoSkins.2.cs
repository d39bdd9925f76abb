/*
 * Builds two skins for the character model by choosing which named child objects each one uses.
 * The default skin passes the cloak parts in one CreateSkinDef slot and the final-fight body,
 * cloth, eyes and marks in the next. The final-fight skin swaps these two groups and adds an
 * unlockable from NarutoMastery. Init stores both skins in skins and assigns them to the model and
 * to the display. Dress copies the on/off state of each named part from a model to a copy,
 * matching parts by name through each side's ChildLocator.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoSkins
    {
        /// <summary>
        /// This value is the same string as one entry of cloak below.
        /// </summary>
        public const string CloakPart = "NarutoSixPathsChakra";

        public static readonly string[] finalFight =
        {
            "NarutoSixPathsFinalBody",
            "NarutoSixPathsFinalCloth",
            "NarutoSixPathsFinalCloth2",
            "NarutoSixPathsFinalEyes"
        };

        public static readonly string[] finalFightMarks =
        {
            "NarutoSixPathsFinalMarkMud",
            "NarutoSixPathsFinalMarkScratch",
            "NarutoSixPathsFinalMarkDirt",
            "NarutoSixPathsFinalMarkBlood",
            "NarutoSixPathsFinalMarkBruise"
        };

        /// <summary>
        /// This array has no access modifier, so it is private. Only Dress, Init and Find can reach
        /// it.
        /// </summary>
        static readonly string[] cloak =
        {
            "NarutoSixPathsBody",
            "NarutoSixPathsChakra",
            "NarutoSixPathsCoat",
            "NarutoSixPathsFlame",
            "NarutoSixPathsEyes",
            "NarutoSixPathsMark"
        };

        public static SkinDef[] skins;

        /// <summary>
        /// A missing object or ChildLocator on either side makes Dress do nothing. A part that is
        /// missing on one side is skipped without a log entry, unlike in Find. activeSelf copies
        /// the part's own flag, even when one of its parents is inactive.
        /// </summary>
        public static void Dress(GameObject copy, Transform model)
        {
            ChildLocator source = model ? model.GetComponent<ChildLocator>() : null;
            ChildLocator target = copy ? copy.GetComponent<ChildLocator>() : null;
            if (!source || !target)
            {
                return;
            }
            // The three groups share no names, so each part is set once and the group order does
            // not matter.
            foreach (string[] names in new string[][] { cloak, finalFight, finalFightMarks })
            {
                foreach (string name in names)
                {
                    Transform a = source.FindChild(name);
                    Transform b = target.FindChild(name);
                    if (a && b)
                    {
                        b.gameObject.SetActive(a.gameObject.activeSelf);
                    }
                }
            }
        }

        public static void Init(CharacterModel model, GameObject display, Sprite defaultIcon)
        {
            ChildLocator children = model.GetComponent<ChildLocator>();

            SkinDef defaultSkin = Modules.Skins.CreateSkinDef("DEFAULT_SKIN",
                defaultIcon,
                model.baseRendererInfos,
                model.gameObject,
                Find(ref children, cloak),
                Find(ref children, finalFight, finalFightMarks),
                null);

            // The same token serves as the skin's name token and as the key passed to the
            // unlockable.
            string masteryToken = "QUANENIA_NARUTOSIXPATHS_SKIN_FINAL_NAME";
            Sprite finalFightIcon = Modules.Skins.CreateSkinIcon(new Color(0.95f, 0.85f, 0.25f), new Color(0.42f, 0.38f, 0.36f), new Color(0.93f, 0.50f, 0.20f), new Color(0.95f, 0.72f, 0.60f));
            // This takes the same two groups as the default skin, in swapped slots, so each skin
            // gets the parts the other one left out.
            SkinDef finalFightSkin = Modules.Skins.CreateSkinDef(masteryToken,
                finalFightIcon,
                model.baseRendererInfos,
                model.gameObject,
                Find(ref children, finalFight, finalFightMarks),
                Find(ref children, cloak),
                NarutoMastery.Unlockable(masteryToken, finalFightIcon));

            // The default skin comes first, so it is index 0 and the final-fight skin is index 1.
            skins = new SkinDef[] { defaultSkin, finalFightSkin };
            // This adds a new controller to the model on every call. The display, by contrast,
            // reuses a controller it already has.
            model.gameObject.AddComponent<ModelSkinController>().skins = skins;
            // The display is optional. When it is null or destroyed, only the model gets the
            // skins.
            if (display)
            {
                ModelSkinController displaySkin = display.GetComponent<ModelSkinController>();
                if (!displaySkin)
                {
                    displaySkin = display.AddComponent<ModelSkinController>();
                }
                displaySkin.skins = skins;
            }
        }
        /// <summary>
        /// Flattens the name groups in the order given. A missing child is logged and skipped, so
        /// the returned array can be shorter than the name list. For example, 4 finalFight names
        /// plus 5 marks with one mark missing gives 8 objects.
        /// </summary>
        static GameObject[] Find(ref ChildLocator children, params string[][] names)
        {
            List<GameObject> result = new List<GameObject>();
            foreach (string[] group in names)
            {
                foreach (string name in group)
                {
                    Transform t = children.FindChild(name);
                    if (t)
                    {
                        result.Add(t.gameObject);
                    }
                    else
                    {
                        Log.Error("skins: his model has no " + name);
                    }
                }
            }
            return result.ToArray();
        }
    }
}
