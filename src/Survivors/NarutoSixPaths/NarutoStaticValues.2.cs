/*
 * Collects the survivor's tuning numbers as float and int constants and three static readonly
 * float arrays, grouped by skill under the headings below. NarutoTokens puts many of them into the
 * English and Spanish skill descriptions, turning coefficients into percents by multiplying by
 * 100, so editing a value here also edits the text players read. Each const is copied into the
 * code that reads it when that code compiles, so every assembly using these values must be rebuilt
 * after a change.
 */
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths;

public static class NarutoStaticValues {
    public const float modelScale = 1.17f;

    //Truth-Seeking Orbs: up to three per volley, 1.2 coefficient, 3% a hit for 40 s.
    public const int orbHits = 3;
    /// <summary>
    /// Printed as the upper bound in the passive text, "1 to 3 orbs"; the lower bound 1 is written
    /// there as a literal.
    /// </summary>
    public const int orbVolleyMax = 3;
    public const float orbVolleyInterval = 0.09f;
    public const float orbSeekRange = 35f;
    /// <summary>
    /// Shown as "120%" in the passive text, because Pc multiplies by 100 and rounds to a whole
    /// number.
    /// </summary>
    public const float orbDamageCoefficient = 1.2f;
    public const float orbRadius = 3.5f;
    public const float orbProcCoefficient = 0.8f;
    public const float orbFlight = 0.32f;
    /// <summary>
    /// Formatted with no decimals in the passive text, so 40 reads "40s" and a value like 40.5
    /// would be rounded there.
    /// </summary>
    public const float bijuuLifetime = 40f;
    public const float bijuuBonus = 0.03f;

    //Flight: hold jump to fly.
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
    //Running upright along vertical surfaces.
    public const float climbSpeedCoefficient = 1.25f;
    public const float climbWallDistance = 0.6f;
    public const float climbLedgeBoost = 9f;

    //Primary, Six Paths Taijutsu.
    public const float thrustDamageCoefficient = 1.0f;
    public const float swingDamageCoefficient = 1.5f;
    public const float leapSwingDamageCoefficient = 1.1f;
    public const float leapBlowDamageCoefficient = 1.6f;
    public const float armPunchDamageCoefficient = 2.6f;
    public const float armBlowDamageCoefficient = 1.3f;
    public const float finisherDamageCoefficient = 3.5f;
    public const float finisherForce = 800f;
    public const float finisherKillForce = 2000f;
    public const float sheatheDelay = 0.12f;
    /// <summary>
    /// Both combo arrays hold five entries. readonly fixes only the array reference: entries can
    /// still be assigned, and every reader sees such a change.
    /// </summary>
    public static readonly float[] comboDurations = { 0.62f, 0.40f, 0.60f, 0.60f, 1.00f };
    public static readonly float[] comboSteps = { 0.60f, 0.70f, 1.00f, 0.80f, 1.20f };
    public const float comboMoveSlow = 0.18f;
    public const float staffReachBonus = 0.5f;

    //Air combo.
    public const float airSwingDamageCoefficient = 1.0f;
    public const float airSpinDamageCoefficient = 1.0f;
    public const float airHeavyDamageCoefficient = 1.5f;
    public const float airFallSpeed = 2.0f;
    public const float airHoldTime = 0.6f;
    public static readonly float[] airDurations = { 0.45f, 0.60f, 0.50f };
    public const float airFollowRange = 10f;
    public const float airFollowAngle = 25f;
    public const float airFollowStop = 2f;
    public const float airFollowMax = 5f;
    public const float airFollowPercentTime = 0.3f;
    //In the air, looking down, both arms join in one fist.
    public const float airDiveAimAngle = 35f;
    /// <summary>
    /// Shown on its own in the primary description as "330% in 5m", with diveRadius printed without
    /// decimals.
    /// </summary>
    public const float diveDamageCoefficient = 3.3f;
    public const float diveRadius = 5f;
    public const float diveSpeed = 38f;
    public const float diveMaxDuration = 2.5f;
    public const float diveStartDuration = 0.28f;

    //Secondary, Lava Release: Rasen-Shuriken.
    public const float shurikenCooldown = 6f;
    public const int shurikenCharges = 2;
    public const float shurikenThrowDuration = 0.45f;
    public const float shurikenThrowAt = 0.30f;
    public const float shurikenSpeed = 70f;
    public const float shurikenRange = 55f;
    /// <summary>
    /// Formatted with "0.#", so 1.5 prints "1.5s" and a whole value such as 2 prints "2s".
    /// </summary>
    public const float shurikenGrindDuration = 1.5f;
    public const int shurikenTicks = 6;
    public const float shurikenTickDamageCoefficient = 0.6f;
    public const float shurikenTickProcCoefficient = 0.5f;
    public const float shurikenFinalDamageCoefficient = 2.5f;
    public const float shurikenRadius = 7f;
    public const float shurikenReach = 1.4f;

    //Utility, Kurama's Arms: two arms of chakra close where he aims and hold everything within the radius.
    public const float gripCooldown = 8f;
    public const float gripRange = 60f;
    public const float gripFocusAngle = 6f;
    public const float gripReachTime = 0.20f;
    public const float gripCloseTime = 0.26f;
    /// <summary>
    /// Printed as "13m" in the grip text, beside gripRange "60m", gripHoldTime "2.5s" and the
    /// damage "320%".
    /// </summary>
    public const float gripRadius = 13f;
    public const float gripSpread = 1.5f;
    public const float gripDamageCoefficient = 3.2f;
    public const float gripBlastRadius = 7f;
    public const float gripHoldTime = 2.5f;
    public const float gripClenchTime = 0.14f;
    public const float gripReturnTime = 0.22f;
    public const float gripHandSize = 4.5f;

    //Utility, Golden Flash: a flash step.
    public const float dashCooldown = 6f;
    public const int dashCharges = 2;
    public const float dashDistance = 18f;
    public const float dashSpeed = 62f;
    public const float dashDamageCoefficient = 1.5f;
    public const float dashExitSpeed = 0.3f;

    //Special, Super Tailed Beast Rasen-Shuriken: Rasen-Shuriken that home on the enemy at the crosshair.
    public const float barrageCooldown = 12f;
    public const int barrageCount = 9;
    public const float barrageFirstAt = 0.30f;
    public const float barrageInterval = 0.10f;
    public const float barrageRange = 70f;
    public const float barrageAheadAngle = 75f;
    public const float barrageSpeed = 55f;
    public const float barrageFlightMin = 0.28f;
    public const float barrageFlightMax = 0.90f;
    public const float barrageStraight = 40f;
    public const float barrageFocusAngle = 5f;
    public const float barrageDamageCoefficient = 2.2f;
    //Per Rasen-Shuriken that already hit this target.
    public const float barrageSameTargetBonus = 0.15f;
    public const float barrageRadius = 6f;
    public const float barrageOrbShare = 0.34f;

    //Ogi, the Six Paths Ultra-Big Ball Rasen-Shuriken: fighting fills the gauge, and the whole gauge is spent when it is cast.
    public const float gaugeMax = 100f;
    /// <summary>
    /// The Ogi text prints this number followed by a literal "%", which matches the share of the
    /// gauge only while gaugeMax is 100; 50 of 100 reads "From 50%".
    /// </summary>
    public const float castThreshold = 50f;
    public const float gaugePerHit = 0.5f;
    public const float gaugePerOrb = 1f;
    public const float gaugePerKill = 3f;
    public const float gaugePerEliteKill = 10f;
    public const float gaugePerBossKill = 25f;
    public const float ashuraBehind = 4.5f;
    public const float ashuraChargeDuration = 1.2f;
    public const float ashuraRange = 150f;
    //How fast the two giant Rasen-Shuriken fly.
    public const float ashuraShurikenSpeed = 140f;
    public const float ashuraSecondAfter = 0.18f;
    public const float ashuraSeekRadius = 25f;
    public const float ashuraSkyAngle = 15f;
    /// <summary>
    /// Through Pc these bounds read "600-2200%" in the Ogi text, while the radius bounds below are
    /// printed as they are, "14-22m".
    /// </summary>
    public const float ashuraDamageMin = 6f;
    public const float ashuraDamageMax = 22f;
    public const float ashuraRadiusMin = 14f;
    public const float ashuraRadiusMax = 22f;
    public const float ashuraArmor = 100f;
    public const float ashuraLinger = 0.7f;
    //Where the shot is watched from.
    public const float ashuraCameraDepth = -18f;
    public const float ashuraCameraHeight = 4.5f;
    public const float ashuraCameraSide = 7.5f;
}
