/*
 * Holds the survivor's tuning numbers as one flat set of constants, grouped by the skill or system
 * they belong to: the orb volley, the bijuu bonus, flight and wall climbing, the ground combo, the
 * air combo and dive, the shuriken, the grip, the dash, the barrage, and the gauge with the Ashura
 * finisher. Every scalar is a const, so its value is copied into the code that reads it when that
 * code is compiled. The three arrays are static readonly and are read at run time.
 */
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoStaticValues
    {
        public const float modelScale = 1.17f;

        /// <summary>
        /// Orb volley settings. orbHits and orbVolleyMax are both 3, and orbProcCoefficient (0.8)
        /// is set apart from orbDamageCoefficient (1.2).
        /// </summary>
        public const int orbHits = 3;
        public const int orbVolleyMax = 3;
        public const float orbVolleyInterval = 0.09f;
        public const float orbSeekRange = 35f;
        public const float orbDamageCoefficient = 1.2f;
        public const float orbRadius = 3.5f;
        public const float orbProcCoefficient = 0.8f;
        public const float orbFlight = 0.32f;

        public const float bijuuLifetime = 40f;
        public const float bijuuBonus = 0.03f;
        public const int bijuuBonusCap = 100;

        /// <summary>
        /// Flight and wall-climb settings. flightLeanFrom (0.1) and flightLeanFull (0.65) form a
        /// low and high pair, as do flightMoveStop (0.2) and flightMoveFrom (0.3).
        /// </summary>
        public const float flightHoldTime = 0.3f;
        public const float flightSpeedCoefficient = 1.66f;
        public const float flightSprintCoefficient = 1.33f;
        public const float flightClimbCoefficient = 2f;
        public const float flightAcceleration = 7f;
        public const float flightMoveFrom = 0.3f;
        public const float flightMoveStop = 0.2f;
        public const float flightLeanFrom = 0.1f;
        public const float flightLeanFull = 0.65f;
        public const float flightLeanTime = 0.28f;
        public const float climbSpeedCoefficient = 1.25f;
        public const float climbWallDistance = 0.6f;
        public const float climbLedgeBoost = 9f;

        /// <summary>
        /// These ground combo arrays hold five entries each. readonly fixes only the array
        /// reference, so any code can still overwrite an element, and every reader then sees the
        /// new value for the rest of the session, unlike the const fields.
        /// </summary>
        public static readonly float[] comboDurations = new float[] { 0.62f, 0.4f, 0.6f, 0.6f, 1f };
        public static readonly float[] comboSteps = new float[] { 0.6f, 0.7f, 1f, 0.8f, 1.2f };

        /// <summary>
        /// Ground combo hit values. finisherDamageCoefficient (3.5) is the largest here, and
        /// finisherKillForce (2000) is two and a half times finisherForce (800).
        /// </summary>
        public const float thrustDamageCoefficient = 1f;
        public const float swingDamageCoefficient = 1.5f;
        public const float leapSwingDamageCoefficient = 1.1f;
        public const float leapBlowDamageCoefficient = 1.6f;
        public const float armPunchDamageCoefficient = 2.6f;
        public const float armBlowDamageCoefficient = 1.3f;
        public const float finisherDamageCoefficient = 3.5f;
        public const float finisherForce = 800f;
        public const float finisherKillForce = 2000f;
        public const float sheatheDelay = 0.12f;
        public const float comboMoveSlow = 0.18f;
        public const float staffReachBonus = 0.5f;

        public const float airSwingDamageCoefficient = 1f;
        public const float airSpinDamageCoefficient = 1f;
        public const float airHeavyDamageCoefficient = 1.5f;
        public const float airFallSpeed = 2f;
        public const float airHoldTime = 0.6f;
        public const float airFollowRange = 10f;
        public const float airFollowAngle = 25f;
        public const float airFollowStop = 2f;
        public const float airFollowMax = 5f;
        public const float airFollowPercentTime = 0.3f;
        /// <summary>
        /// Three entries for the air combo. The same readonly rule applies as for the ground combo
        /// arrays, so the elements stay writable.
        /// </summary>
        public static readonly float[] airDurations = new float[] { 0.45f, 0.6f, 0.5f };

        public const float airDiveAimAngle = 35f;
        public const float diveDamageCoefficient = 3.3f;
        public const float diveRadius = 5f;
        public const float diveSpeed = 38f;
        public const float diveMaxDuration = 2.5f;
        public const float diveStartDuration = 0.28f;

        /// <summary>
        /// The shuriken and dash groups are the two with charges, each set to 2, and both have a
        /// cooldown of 6.
        /// </summary>
        public const float shurikenCooldown = 6f;
        public const int shurikenCharges = 2;
        public const float shurikenThrowDuration = 0.45f;
        public const float shurikenThrowAt = 0.3f;
        public const float shurikenSpeed = 70f;
        public const float shurikenRange = 55f;
        public const float shurikenGrindDuration = 1.5f;
        public const int shurikenTicks = 6;
        public const float shurikenTickDamageCoefficient = 0.6f;
        public const float shurikenTickProcCoefficient = 0.5f;
        public const float shurikenFinalDamageCoefficient = 2.5f;
        public const float shurikenRadius = 7f;
        public const float shurikenReach = 1.4f;

        public const float gripCooldown = 8f;
        public const float gripRange = 60f;
        public const float gripFocusAngle = 6f;
        public const float gripReachTime = 0.2f;
        public const float gripCloseTime = 0.26f;
        public const float gripRadius = 13f;
        public const float gripSpread = 1.5f;
        public const float gripDamageCoefficient = 3.2f;
        public const float gripBlastRadius = 7f;
        public const float gripHoldTime = 2.5f;
        public const float gripClenchTime = 0.14f;
        public const float gripReturnTime = 0.22f;
        public const float gripHandSize = 4.5f;

        public const float dashCooldown = 6f;
        public const int dashCharges = 2;
        public const float dashDistance = 18f;
        public const float dashSpeed = 62f;
        public const float dashDamageCoefficient = 1.5f;
        public const float dashExitSpeed = 0.3f;

        /// <summary>
        /// Barrage settings. barrageFlightMin (0.28) and barrageFlightMax (0.9) bound one range,
        /// and barrageCount is 9.
        /// </summary>
        public const float barrageCooldown = 12f;
        public const int barrageCount = 9;
        public const float barrageFirstAt = 0.3f;
        public const float barrageInterval = 0.1f;
        public const float barrageRange = 70f;
        public const float barrageAheadAngle = 75f;
        public const float barrageSpeed = 55f;
        public const float barrageFlightMin = 0.28f;
        public const float barrageFlightMax = 0.9f;
        public const float barrageStraight = 40f;
        public const float barrageFocusAngle = 5f;
        public const float barrageDamageCoefficient = 2.2f;
        public const float barrageSameTargetBonus = 0.15f;
        public const float barrageRadius = 6f;
        public const float barrageOrbShare = 0.34f;

        /// <summary>
        /// castThreshold is half of gaugeMax. The gain values rise from 0.5 per hit to 25 per boss
        /// kill, so one boss kill's value equals half the threshold.
        /// </summary>
        public const float gaugeMax = 100f;
        public const float castThreshold = 50f;
        public const float gaugePerHit = 0.5f;
        public const float gaugePerOrb = 1f;
        public const float gaugePerKill = 3f;
        public const float gaugePerEliteKill = 10f;
        public const float gaugePerBossKill = 25f;
        public const float ashuraBehind = 4.5f;
        public const float ashuraChargeDuration = 1.2f;
        public const float ashuraRange = 150f;
        public const float ashuraShurikenSpeed = 140f;
        public const float ashuraSecondAfter = 0.18f;
        public const float ashuraSeekRadius = 25f;
        public const float ashuraSkyAngle = 15f;
        /// <summary>
        /// Damage and radius are given as min and max pairs, 6 to 22 and 14 to 22, with each min
        /// below its max.
        /// </summary>
        public const float ashuraDamageMin = 6f;
        public const float ashuraDamageMax = 22f;
        public const float ashuraRadiusMin = 14f;
        public const float ashuraRadiusMax = 22f;
        public const float ashuraArmor = 100f;
        public const float ashuraLinger = 0.7f;
        /// <summary>
        /// Camera offsets for the Ashura finisher: depth is negative, while height and side are
        /// positive.
        /// </summary>
        public const float ashuraCameraDepth = -18f;
        public const float ashuraCameraHeight = 4.5f;
        public const float ashuraCameraSide = 7.5f;
    }
}
