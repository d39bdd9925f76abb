/*
 * Declares the boss fight's balance figures as public constants and static arrays, with no logic
 * or state of its own. Each const is copied into the code that reads it when that code is
 * compiled, while the arrays are read at run time. comboStates and the four combo arrays below it
 * each hold four entries that line up by index. sphereAt and tailsBallAt hold two health shares
 * each.
 */
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    /// <summary>
    /// The run's last boss. Dragged down into the arena, it stands up and fights the whole room
    /// until it is dead. These numbers are the fight's balance and nothing else — change a move's
    /// damage here and only here.
    /// </summary>
    public static class SixPathsBossValues
    {
        // ------------------------------------------------------------- standing together --

        public const float scale = 2.5f;
        /// <summary>
        /// levelHealth is 30% of maxHealth (1140 / 3800 = 0.3).
        /// </summary>
        public const float maxHealth = 3800f;
        public const float levelHealth = 1140f;
        public const float armor = 25f;
        public const float damage = 20f;
        /// <summary>
        /// levelDamage is 20% of damage (4 / 20 = 0.2), so the damage pair keeps a different ratio
        /// from the health pair.
        /// </summary>
        public const float levelDamage = 4f;

        public const float moveSpeed = 13f;
        public const float mass = 3200f;

        // --------------------------------------------------------- the brother at the front

        public const float kuramaHealth = 1.3f;
        /// <summary>
        /// kuramaArmor sits 10 below armor (15 against 25).
        /// </summary>
        public const float kuramaArmor = 15f;
        public const float kuramaDamage = 0.3f;
        /// <summary>
        /// kuramaScale is smaller than scale (1.6 against 2.5), a ratio of 0.64.
        /// </summary>
        public const float kuramaScale = 1.6f;

        public const float poolMargin = 18f;

        // ----------------------------------------------------------------------- walking --

        public const float homeRadius = 10f;
        public const float homeTurn = 30f;
        public const float patternTurn = 40f;

        /// <summary>
        /// chaseDistance is three times homeRadius and basicReach, which are both 10.
        /// </summary>
        public const float chaseDistance = 30f;
        public const float chaseDelay = 1.2f;
        /// <summary>
        /// chaseCooldown equals targetHold (4) and is more than three times chaseDelay.
        /// </summary>
        public const float chaseCooldown = 4f;
        public const float airSettle = 3f;
        public const float stuckTime = 3f;

        public const float walkingSpeed = 2f;
        public const float homeAhead = 20f;
        public const float phaseTwoBreath = 3f;
        /// <summary>
        /// The two gap ranges are each 3 wide (8–11 and 7–10), with the second starting one lower.
        /// Keep each min at or below its max.
        /// </summary>
        public const float gapMin1 = 8f;
        public const float gapMax1 = 11f;
        public const float gapMin2 = 7f;
        public const float gapMax2 = 10f;

        public const float damageMemory = 10f;
        public const float targetHold = 4f;
        public const float targetSwitchShare = 0.6f;
        public const float basicReach = 10f;
        public const float basicRest = 1.5f;
        /// <summary>
        /// basicRest and patternRest are both 1.5.
        /// </summary>
        public const float patternRest = 1.5f;

        public const float levelHeight = 6f;

        // -------------------------------------------------------- the run home's entry --

        public const float leapSpeed = 34f;
        /// <summary>
        /// leapMaxTime is three times leapMinTime (2.4 / 0.8). Keep the min at or below the max.
        /// </summary>
        public const float leapMinTime = 0.8f;
        public const float leapMaxTime = 2.4f;
        /// <summary>
        /// leapLandRadius is 7, two under entranceRadius at 9.
        /// </summary>
        public const float leapLandRadius = 7f;
        public const float leapLandDamage = 2f;
        public const float leapLandForce = 2000f;
        public const float leapRecover = 0.5f;

        public const float entranceOrbsFall = 1f;
        /// <summary>
        /// The entrance timings climb in small steps: entranceOrbsFall 1, entranceColumnAt 1.2,
        /// entranceFall 1.4, entranceAfter 1.6.
        /// </summary>
        public const float entranceColumnAt = 1.2f;
        public const float entranceHeight = 40f;
        public const float entranceFall = 1.4f;
        public const float entranceRadius = 9f;
        public const float entranceDamage = 1.5f;
        public const float entranceForce = 2600f;
        public const float entranceAfter = 1.6f;

        // ------------------------------------------------------------ the melee ground --

        public static readonly string[] comboStates = { "Staff1", "Staff2", "Staff3", "ArmPunch" };

        /// <summary>
        /// Index i in each combo array belongs to comboStates[i], so all five must keep the same
        /// length. The arrays are readonly only as references, and any code can still overwrite
        /// their elements at run time.
        /// </summary>
        public static readonly float[] comboDurations = { 0.60f, 0.65f, 0.70f, 1.00f };
        /// <summary>
        /// Each entry stays below its duration: 0.40 &lt; 0.60, 0.40 &lt; 0.65, 0.45 &lt; 0.70 and
        /// 0.45 &lt; 1.00.
        /// </summary>
        public static readonly float[] comboHits = { 0.40f, 0.40f, 0.45f, 0.45f };
        /// <summary>
        /// The fourth entry, 3.5, is more than double each of the first two (1.6).
        /// </summary>
        public static readonly float[] comboDamages = { 1.6f, 1.6f, 2.0f, 3.5f };
        public static readonly float[] comboLunges = { 2f, 2f, 2.5f, 3f };
        public const float comboWindup = 0.55f;
        public const float comboRadius = 8f;
        public const float comboHalfAngle = 70f;
        public const float comboTurn = 30f;
        public const float comboRecover = 1f;
        public const float comboForce = 800f;
        /// <summary>
        /// comboLastForce is 3.25 times comboForce (2600 / 800).
        /// </summary>
        public const float comboLastForce = 2600f;
        public const float comboLastLift = 800f;

        // --------------------------------------------------------- the ranged throughs --

        public const float orbsCooldown = 14f;
        /// <summary>
        /// These counts are ints. orbsCountLow (5) is above orbsCount (3), the same pair as
        /// barrageCount and barrageCountLow.
        /// </summary>
        public const int orbsCount = 3;
        public const int orbsCountLow = 5;
        /// <summary>
        /// A share between 0 and 1 (0.5), equal to the first entry of tailsBallAt.
        /// </summary>
        public const float orbsLowBelow = 0.5f;
        public const float orbsWarning = 0.8f;
        public const float orbsEvery = 0.35f;
        public const float orbsFlight = 0.45f;
        public const float orbsRadius = 4f;
        public const float orbsDamage = 2f;

        public const float lavaCooldown = 18f;
        public const float lavaWindup = 0.9f;
        public const float lavaFlight = 0.6f;
        public const float lavaGrind = 1.5f;
        public const float lavaPull = 8f;
        public const float lavaRadius = 8f;
        public const float lavaHitDamage = 3.5f;
        public const float lavaGrindDamage = 0.4f;
        /// <summary>
        /// Six ticks at lavaGrindDamage 0.4 add up to 2.4, below lavaHitDamage at 3.5.
        /// </summary>
        public const int lavaGrindTicks = 6;
        public const float lavaPoolTime = 8f;
        public const float lavaPoolRadius = 6f;
        public const float lavaPoolDamage = 1f;
        /// <summary>
        /// An int cap of 3.
        /// </summary>
        public const int lavaPoolsMost = 3;

        public const float armsCooldown = 16f;
        public const float armsWarning = 1f;
        /// <summary>
        /// armsRadius equals orbsRadius (4).
        /// </summary>
        public const float armsRadius = 4f;
        public const float armsDrag = 0.9f;
        public const float armsDamage = 5f;
        public const float armsStun = 1.5f;
        public const float armsReach = 10f;

        public const float flashCooldown = 12f;
        /// <summary>
        /// flashMinDistance equals homeAhead and tailsBallMinAhead (20).
        /// </summary>
        public const float flashMinDistance = 20f;
        public const float flashCharge = 1f;
        public const float flashSpeed = 70f;
        public const float flashRadius = 6f;
        public const float flashDamage = 2.5f;
        public const float flashForce = 2200f;
        public const float flashRest = 1f;

        // ----------------------------------------------------------- the Tailed Beast Ball --

        public const float sphereRise = 8f;
        public const float sphereRiseTime = 1.2f;
        public const float sphereCharge = 8f;
        public const float sphereOrbRadius = 6f;
        /// <summary>
        /// Nine, the same as the sphere slots GudodamaItem's Look draws at most.
        /// </summary>
        public const int sphereOrbs = 9;
        /// <summary>
        /// orbShare equals cloneShare (0.02).
        /// </summary>
        public const float orbShare = 0.02f;
        public const float orbSharePerPlayer = 0.006f;
        public const float sphereShrink = 0.11f;
        public const float sphereShurikenDamage = 8f;
        public const float sphereShurikenRadius = 15f;
        public const float sphereShurikenGrind = 1.5f;
        public const float sphereShurikenPull = 12f;
        public const float sphereShurikenFlight = 0.7f;
        public const float sphereSecondAfter = 0.35f;
        public const float sphereDescend = 0.8f;
        public const float sphereDown = 5f;
        /// <summary>
        /// downTaken (0.5) is above spentTaken (0.3).
        /// </summary>
        public const float downTaken = 0.5f;
        public const float wakeRise = 1.4f;
        public const float wakeRiseHeight = 12f;
        public const float wakeDive = 1.2f;
        public const float wakeEmerge = 1f;
        /// <summary>
        /// The five wake timings from wakeRise to wakeAfter add up to 7.0.
        /// </summary>
        public const float wakeRoar = 2.4f;
        public const float wakeAfter = 1f;
        public const float wakeCameraAhead = 62f;
        public const float wakeCameraUp = 14f;

        /// <summary>Health shares at which the sphere phase starts.</summary>
        public static readonly float[] sphereAt = { 0.70f, 0.35f };

        // ------------------------------------------------------- the bijūdama volley --

        public const float poolSpread = 30f;
        public const float poolSpreadAngle = 45f;
        public const float tailEvery = 6f;
        public const float tailShare = 0.015f;
        public const float tailStagger = 1f;
        /// <summary>Health shares at which the tails ball is fired.</summary>
        public static readonly float[] tailsBallAt = { 0.50f, 0.20f };
        public const float tailsBallCharge = 3.5f;
        public const float tailsBallFlight = 1f;
        public const float tailsBallPerTail = 2f;
        public const float tailsBallRadiusBase = 8f;
        public const float tailsBallRadiusPerTail = 3f;
        public const float tailsBallMinAhead = 20f;
        /// <summary>
        /// tailsBallMaxAhead (45) is 25 past tailsBallMinAhead (20). Keep the min at or below the
        /// max.
        /// </summary>
        public const float tailsBallMaxAhead = 45f;
        public const float tailsBallCooldown = 25f;
        public const float spentTime = 5f;
        public const float spentTaken = 0.3f;

        // ------------------------------------------------ the brother at the front --

        public const float clawWindup = 1.0f;
        /// <summary>
        /// clawDuration (1.3) is longer than clawWindup (1.0).
        /// </summary>
        public const float clawDuration = 1.3f;
        public const float clawRadius = 22f;
        public const float clawHalfAngle = 65f;
        public const float clawDamage = 5f;
        public const float clawForce = 3000f;
        /// <summary>
        /// Two entries here, against four in comboStates.
        /// </summary>
        public static readonly string[] clawStates = { "KurClaw1", "KurClaw2" };

        public const float waveSpeed = 22f;
        /// <summary>
        /// waveReach divided by waveSpeed is about 2.05 (45 / 22).
        /// </summary>
        public const float waveReach = 45f;
        public const float waveDamage = 3f;
        public const float waveDepth = 3f;
        public const float waveJump = 1.6f;

        /// <summary>
        /// leapCooldown equals armsCooldown (16).
        /// </summary>
        public const float leapCooldown = 16f;
        public const float leapWarning = 1.2f;
        public const float leapCrouch = 0.4f;
        public const float leapRadius = 12f;
        public const float leapDamage = 6f;
        public const float leapForce = 3200f;
        public const float leapShort = 12f;

        /// <summary>
        /// roarCooldown equals lavaCooldown (18).
        /// </summary>
        public const float roarCooldown = 18f;
        public const float roarWindup = 1f;
        public const float roarRadius = 18f;
        public const float roarDamage = 4f;
        public const float roarStun = 1.5f;
        public const float roarAfter = 0.8f;

        public const float barrageCooldown = 14f;
        public const int barrageCount = 3;
        public const int barrageCountLow = 5;
        public const float barrageWindup = 0.8f;
        public const float barrageEvery = 0.45f;
        public const float barrageFlight = 0.9f;
        public const float barrageRadius = 6f;
        public const float barrageDamage = 3f;

        public const float sweepBehindTime = 4f;
        public const float sweepCooldown = 10f;
        public const float sweepWarning = 1f;
        public const float sweepRadius = 26f;
        public const float sweepDamage = 4f;
        public const float sweepLift = 2200f;

        public const float shurikenCooldown = 20f;
        public const float shurikenWindup = 1.2f;
        public const float shurikenFlight = 0.8f;
        public const float shurikenGrind = 1.5f;
        public const float shurikenPull = 10f;
        public const float shurikenRadius = 12f;
        public const float shurikenGrindDamage = 0.6f;
        public const float shurikenBurstDamage = 6f;
        /// <summary>
        /// Six ticks at shurikenGrindDamage 0.6 add up to 3.6, below shurikenBurstDamage at 6.
        /// </summary>
        public const int shurikenTicks = 6;

        /// <summary>
        /// From full health downward, the shares set in this file run 0.70 (sphereAt), 0.60 (here),
        /// 0.50 (tailsBallAt and orbsLowBelow), 0.35 (sphereAt) and 0.20 (tailsBallAt).
        /// </summary>
        public const float clonesBelow = 0.60f;
        public const float clonesCooldown = 30f;
        public const float clonesWarning = 1f;
        public const float clonesBeam = 4f;
        /// <summary>
        /// clonesBeam divided by clonesTick is 16 (4 / 0.25).
        /// </summary>
        public const float clonesTick = 0.25f;
        public const float clonesDamage = 1.2f;
        public const float clonesSweep = 70f;
        /// <summary>
        /// clonesBeside (46) is 4 more than clonesAhead (42).
        /// </summary>
        public const float clonesBeside = 46f;
        public const float clonesBack = 4f;
        public const float clonesAhead = 42f;
        public const float clonesBeamRadius = 4.5f;

        // ------------------------------------------------------------------------ down --

        public const float cloneShare = 0.02f;
        /// <summary>
        /// upTime is half of upCooldown (3 against 6).
        /// </summary>
        public const float upTime = 3f;
        public const float upCooldown = 6f;
        /// <summary>
        /// The three death timings add up to 4.2 (1.2 + 1.6 + 1.4).
        /// </summary>
        public const float deathDown = 1.2f;
        public const float deathFist = 1.6f;
        public const float deathLeave = 1.4f;
    }
}
