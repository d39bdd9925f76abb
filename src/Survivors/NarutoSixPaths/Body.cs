/*
 * Builds the AI master for this survivor and holds animator helpers. NarutoAI clones a blank
 * master from the body prefab, tunes its aim and adds skill drivers in priority order, ending with
 * a catch-all chase. NarutoAnimator names the animator layers and parameters that skill states
 * use. It also picks a state that exists on a layer, falling back when it does not, and gives clip
 * lengths from a fixed table.
 */
using RoR2;
using RoR2.CharacterAI;
using System.Collections.Generic;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoAI
    {
        public static void Init(GameObject bodyPrefab, string masterName)
        {
            GameObject master = Modules.Prefabs.CreateBlankMasterPrefab(bodyPrefab, masterName);

            // The short damp time and high max aim speed make the AI track its target closely.
            BaseAI baseAI = master.GetComponent<BaseAI>();
            baseAI.aimVectorDampTime = 0.1f;
            baseAI.aimVectorMaxSpeed = 360f;

            // BaseAI takes the first driver whose conditions hold, so the order of these calls is
            // the priority. The three cooldown skills come first, each used from 6 units out to
            // its max range, then the melee primary, then the chase. AddDriver returns the driver
            // so its default Hold press can be switched to TapContinuous here.
            AddDriver(master, "Use Special Bijuu Barrage", SkillSlot.Special, 6f,  60f, requireLineOfSight: true)
                .buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;
            AddDriver(master, "Use Secondary Rasen-Shuriken", SkillSlot.Secondary, 6f,  45f, requireLineOfSight: true)
                .buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;
            AddDriver(master, "Use Utility Chakra Grip", SkillSlot.Utility, 6f, 45f, requireLineOfSight: true)
                .buttonPressType = AISkillDriver.ButtonPressType.TapContinuous;
            // The primary ignores readiness and line of sight, so it is chosen whenever an enemy
            // is within 5 units.
            AddDriver(master, "Use Primary Taijutsu", SkillSlot.Primary, 0f,  5f, requireLineOfSight: false, requireSkillReady: false);

            AddChase(master);
        }

        /// <summary>
        /// Both the selection and the activation line-of-sight checks follow requireLineOfSight.
        /// </summary>
        private static AISkillDriver AddDriver(GameObject master, string name, SkillSlot slot, float minDistance, float maxDistance, bool requireLineOfSight, bool requireSkillReady = true)
        {
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = slot;
            driver.requireSkillReady = requireSkillReady;
            driver.minDistance = minDistance;
            driver.maxDistance = maxDistance;
            driver.selectionRequiresTargetLoS = requireLineOfSight;
            driver.selectionRequiresOnGround = false;
            driver.selectionRequiresAimTarget = false;
            // -1 lets the driver be selected any number of times.
            driver.maxTimesSelected = -1;

            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.activationRequiresTargetLoS = requireLineOfSight;
            driver.activationRequiresAimTargetLoS = false;
            // Non-primary skills fire only once the aim is confirmed on the target; the primary
            // fires without that confirmation.
            driver.activationRequiresAimConfirmation = slot != SkillSlot.Primary;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.moveInputScale = 1f;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            return driver;
        }

        // Fallback driver used when no skill driver applies: just chase the current enemy.
        private static void AddChase(GameObject master)
        {
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = "Chase";
            driver.skillSlot = SkillSlot.None;
            driver.requireSkillReady = false;
            driver.minDistance = 0f;
            // With infinite range and no skill slot this driver matches at any distance, so any
            // driver added after it would never be reached.
            driver.maxDistance = float.PositiveInfinity;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.activationRequiresTargetLoS = false;
            driver.activationRequiresAimTargetLoS = false;
            driver.activationRequiresAimConfirmation = false;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.moveInputScale = 1f;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
        }
    }

    public static class NarutoAnimator
    {
        /// <summary>
        /// These are layer and parameter names from the animator controller, so they must match its
        /// spelling exactly.
        /// </summary>
        public const string FullBody = "FullBody, Override";
        public const string Rate = "Roll.playbackRate";
        public const string Gesture = "Gesture, Override";
        public const string GestureRate = "ThrowBomb.playbackRate";
        public const string FaceLayer = "Face, Override";

        /*
         * Returns stateName if the animator has it on the given layer, otherwise fallbackStateName.
         * Without an animator, stateName is returned unchanged.
         */
        public static string Resolve(Animator animator, string layerName, string stateName, string fallbackStateName)
        {
            if (!animator)
            {
                return stateName;
            }

            // GetLayerIndex returns -1 for an unknown layer. In that case the fallback is returned
            // without checking the state at all.
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0)
            {
                return fallbackStateName;
            }

            // HasState compares the hash of stateName on that layer, so stateName must be the
            // state's name exactly as it is in the controller.
            return animator.HasState(layer, Animator.StringToHash(stateName)) ? stateName : fallbackStateName;
        }

        // Length in seconds of a known clip; 1 second for unknown clips.
        public static float ClipLength(string clip)
        {
            return clipLengths.TryGetValue(clip, out float length) ? length : 1f;
        }

        /// <summary>
        /// Keys are matched case-sensitively. A duplicate key here would throw when the class is
        /// first used.
        /// </summary>
        private static readonly Dictionary<string, float> clipLengths = new Dictionary<string, float>
        {
            { "Staff1", 1.0666667f },
            { "Staff2", 0.6f },
            { "Staff3", 0.8f },
            { "ArmPunch", 1f },
            { "ArmFinisher", 1.3333334f },
            { "AirStaff1", 0.6f },
            { "AirStaff2", 0.8666667f },
            { "AirStaff3", 0.53333336f },
            { "DiveStart", 0.33333334f },
            { "DiveFall", 1.3333334f },
            { "DiveLand", 0.7f },
            { "Throw", 0.8333333f },
            { "ThrowBody", 0.6666667f },
            { "DashStart", 0.33333334f },
            { "DashFly", 1.3333334f },
            { "Bijuudama", 1.3333334f },
            { "OgiCast", 1.5666667f },
            { "Arrive", 0.6f },
            { "Awaken", 0.23333333f },
            { "Land", 0.46666667f },
        };
    }
}
