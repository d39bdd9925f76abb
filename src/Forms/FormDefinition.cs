using System;
using BepInEx.Configuration;
using EntityStates;
using KizunaMod;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NarutoSixPathsMod.Forms
{
    // what turns one character into a form. The controller works off this, not the character, so
    // the next one that goes into one only fills this in
    public class FormDefinition
    {
        /// <summary>
        /// Must match the catalog's body name, which is the key for lookup and the lobby panel.
        /// </summary>
        public string bodyName;
        /// <summary>
        /// Ties this form to its variant in FormChoice. Left null, the form is never picked.
        /// </summary>
        public SkillDef choice;
        public BuffDef formBuff;
        public BuffDef gaugeBuff;

        /// <summary>
        /// The drain and a bot's entry work on gauge value, while enterThreshold is compared with
        /// gaugeBuff stacks.
        /// </summary>
        public float gaugeMax = 100f;
        public float enterThreshold = 25f;
        public float drainPerSecond = 5f;

        /// <summary>
        /// Null means no key starts the form, and the panel shows X.
        /// </summary>
        public ConfigEntry<KeyboardShortcut> key;

        /// <summary>
        /// The base set, read in slot order primary, secondary, utility, special.
        /// </summary>
        public SkillDef primary;
        public SkillDef secondary;
        public SkillDef utility;
        public SkillDef special;

        // the parts shown with the form on and with it off, and the skin's own picks among them
        public string[] formRenderers = new string[0];
        /// <summary>
        /// Empty by default, so the show loops need no null check.
        /// </summary>
        public string[] normalRenderers = new string[0];
        /// <summary>
        /// Null shows every listed part. Otherwise only the named parts show.
        /// </summary>
        public Func<CharacterBody, string[]> skinRenderers;
        public Func<CharacterBody, string[]> formSkinRenderers;

        /// <summary>
        /// Multiplies the model's scale as it stood at Start.
        /// </summary>
        public float modelScale = 1f;
        public string animatorParameter;
        public float cameraPivotOffset = 1.37f;
        public Vector3 cameraPosition;

        // a variant's form can frame the model its own way. The position and the height over the
        // pivot come back together
        public Func<CharacterBody, (Vector3 position, float pivot)> cameraOf;

        public GameObject auraPrefab;
        public string auraChild = "Chest";
        public Color color = Color.red;

        public string nameToken;
        public string descriptionToken;
        public Sprite icon;

        // the states the form is entered and left through
        public Func<EntityState> enterState;
        /// <summary>
        /// Left null, a request to enter or leave is ignored.
        /// </summary>
        public Func<EntityState> exitState;

        // what runs on the server as the form is entered and left
        public Action<CharacterBody> onServerEnter;
        public Action<CharacterBody> onServerExit;

        // the gauge that was left over when the form ended, as a fraction of a full one, and what
        // runs when it ran dry while the body was still standing
        public Action<CharacterBody, float> onServerLeftover;
        public Action<CharacterBody> onServerRanDry;

        // anything visual that is not the pose
        public Action<CharacterBody, Transform, bool> onVisuals;

        // what the body is showing of its damage, say, the fraction of its own life missing.
        // None leaves the form on one pose all the way
        public Func<CharacterBody, int> phaseOf;

        // the form's skills at each phase, the base set where a phase has none
        public SkillDef[][] phaseSkills;

        // the icons the character screen shows for the form, one per phase
        public Sprite[] phaseIcons;

        // the name and description the character screen shows for the form, one per phase, null for
        // one the phase does not change
        public string[] phaseNameTokens;
        public string[] phaseDescriptionTokens;

        // what the model's animator is driven by while the form is on
        public Func<CharacterBody, float> animatorValueOf;

        // what changes on the model when the phase does
        public Action<CharacterBody, Transform, int> onPhaseChanged;

        // the form's skills at a phase, the phase's own where there is one, the base set otherwise
        public SkillDef[] Skills(int phase)
        {
            // A phase's set is read at indices 0 to 3 in the same slot order as the base set.
            return phaseSkills != null && phase >= 0 && phase < phaseSkills.Length && phaseSkills[phase] != null
                ? phaseSkills[phase]
                : new[] { primary, secondary, utility, special };
        }

        public int Phase(CharacterBody body)
        {
            // Without phaseOf or a body, the phase is 0.
            return phaseOf != null && body ? phaseOf(body) : 0;
        }

        // what the character screen shows for the body now, its phase's own or the form's
        public Sprite Icon(CharacterBody body)
        {
            // A phase outside the icon list falls back to the form's icon.
            int phase = Phase(body);
            return phaseIcons != null && phase >= 0 && phase < phaseIcons.Length && phaseIcons[phase]
                ? phaseIcons[phase]
                : icon;
        }

        public string NameToken(CharacterBody body)
        {
            int phase = Phase(body);
            return phaseNameTokens != null && phase >= 0 && phase < phaseNameTokens.Length && phaseNameTokens[phase] != null
                ? phaseNameTokens[phase]
                : nameToken;
        }

        public string DescriptionToken(CharacterBody body)
        {
            int phase = Phase(body);
            return phaseDescriptionTokens != null && phase >= 0 && phase < phaseDescriptionTokens.Length && phaseDescriptionTokens[phase] != null
                ? phaseDescriptionTokens[phase]
                : descriptionToken;
        }
    }
}
