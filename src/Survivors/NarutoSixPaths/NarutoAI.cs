/*
 * Builds the AI master for a body: a blank master prefab gets quick aim, then five skill drivers
 * added as components. These are three ranged skills, the melee primary and a catch-all chase.
 * AddDriver sets the fields every skill driver shares and leaves the button unpressed, and the
 * caller then switches it to Hold. AddChase adds a driver with no skill that only moves. BaseAI
 * checks drivers in component order and takes the first whose conditions hold, so this call order
 * is the priority order and the chase driver must stay last.
 */
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoAI
    {
        public static void Init(GameObject bodyPrefab, string masterName)
        {
            GameObject master = Prefabs.CreateBlankMasterPrefab(bodyPrefab, masterName);

            BaseAI ai = master.GetComponent<BaseAI>();
            // Short damping and a 360 degrees-per-second cap let the aim swing onto a new target
            // quickly.
            ai.aimVectorDampTime = 0.1f;
            ai.aimVectorMaxSpeed = 360f;

            // The three ranged skills come first, need line of sight and a ready skill, and start
            // at 6 units. When one of them qualifies, it is chosen over the primary.
            AISkillDriver barrage = AddDriver(master, "Use Special Bijuu Barrage", SkillSlot.Special, 6f, 60f, true);
            barrage.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            AISkillDriver ShunShin = AddDriver(master, "Use Secondary Rasen-Shuriken", SkillSlot.Secondary, 6f, 45f, true);
            ShunShin.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            AISkillDriver dash = AddDriver(master, "Use Utility Chakra Grip", SkillSlot.Utility, 6f, 45f, true);
            dash.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            // The primary skips the readiness check and has no line-of-sight rule. Within 5 units
            // it is picked whenever no earlier driver qualifies.
            AddDriver(master, "Use Primary Taijutsu", SkillSlot.Primary, 0f, 5f, false, false).buttonPressType = AISkillDriver.ButtonPressType.Hold;
            AddChase(master);
        }

        /// <summary>
        /// Every driver built here chases and aims at the current enemy and can be selected without
        /// limit (maxTimesSelected -1). It presses nothing until the caller changes
        /// buttonPressType.
        /// </summary>
        static AISkillDriver AddDriver(GameObject master, string name, SkillSlot slot, float minDistance, float maxDistance, bool requireLineOfSight, bool requireSkillReady = true)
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
            driver.maxTimesSelected = -1;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.activationRequiresTargetLoS = requireLineOfSight;
            driver.activationRequiresAimTargetLoS = false;
            // Only the primary may fire without waiting for aim confirmation. Every other slot
            // waits until the aim is on target.
            driver.activationRequiresAimConfirmation = slot != SkillSlot.Primary;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.moveInputScale = 1f;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Abstain;
            return driver;
        }

        static void AddChase(GameObject master)
        {
            // With no skill, a zero minimum and an infinite maximum distance, this driver matches
            // at any range. It is the fallback that just runs toward the enemy.
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = "Chase";
            driver.skillSlot = SkillSlot.None;
            driver.requireSkillReady = false;
            driver.minDistance = 0f;
            driver.maxDistance = float.PositiveInfinity;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.activationRequiresTargetLoS = false;
            driver.activationRequiresAimTargetLoS = false;
            driver.activationRequiresAimConfirmation = false;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.moveInputScale = 1f;
            driver.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Abstain;
        }
    }
}
