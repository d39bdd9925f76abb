using System.Collections.Generic;
using EntityStates;
using EntityStates.GrandParent;
using KizunaMod;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    /// <summary>The Six Paths rival's boss rules. Server-only, on the rival's body, polling
    /// the rival's <c>phase</c>. Phase 1 is the Sage of Six Paths; phase 2 is Kurama.
    ///
    /// Every move enters through <c>machine.SetInterruptState</c>. A new move is set only
    /// from the brain's FixedUpdate, when the machine is back in its main state with no
    /// pending state.</summary>
    public class SixPathsBossBrain : MonoBehaviour
    {
        public enum Pattern
        {
            None,
            OrbRain,    // Sage
            Lava,       // Sage
            Arms,       // Sage
            Flash,      // Sage
            Sphere,     // Sage: at the sphereAt marks of its bar
            Leap,       // Kurama
            Roar,       // Kurama
            Barrage,    // Kurama
            TailsBall,  // Kurama: at the tailsBallAt marks of its bar, or with full tails
            Clones,     // Kurama: only at or under 0.6 of its bar
            Sweep,      // Kurama: onto a player behind it
            Shuriken,   // Kurama
        }

        struct Hurt { public float at; public CharacterBody who; public float amount; }

        internal static Pattern forced;

        /// <summary>
        /// The value is the time a pattern becomes ready again; a missing key means it is ready
        /// now.
        /// </summary>
        readonly Dictionary<Pattern, float> ready = new Dictionary<Pattern, float>();
        readonly List<Hurt> hurts = new List<Hurt>();
        CharacterBody body;
        EntityStateMachine machine;
        KizunaRivalBoss rival;
        SpKuramaTails tails;

        Pattern last;
        float nextPattern;   // set in Start
        bool patternRunning;
        bool basicRunning;
        float nextBasic;
        float nextLeap;
        CharacterBody walkingAt;     // the target Stuck is measuring
        float nearest;
        float nearestAt;
        CharacterBody airborne;      // the target last seen in the air
        float airSince;
        /// <summary>
        /// A value of -1 means the clock is not running.
        /// </summary>
        float apartSince = -1f;      // apart clock (leap or flash)
        int lastPhase = 1;
        int basicStep;
        readonly Dictionary<CharacterBody, float> behindSince = new Dictionary<CharacterBody, float>();
        readonly Dictionary<CharacterBody, float> upSince = new Dictionary<CharacterBody, float>();
        readonly Dictionary<CharacterBody, float> pulledAt = new Dictionary<CharacterBody, float>();
        CharacterBody target;
        float pickedAt;
        int spheres;
        int balls;
        bool homeSet;

        /// <summary>The player the boss is chasing; null until one is picked.</summary>
        public CharacterBody Target => target;

        /// <summary>Set once when Kurama first appears: 20 m out from the arena's pool along
        /// its facing, or the body's own feet while the arena is unknown.</summary>
        public Vector3 Home { get; private set; }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            rival = GetComponent<KizunaRivalBoss>();
            tails = GetComponent<SpKuramaTails>();
        }

        void Start()
        {
            machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // The first pattern waits out the start-up delays plus 8-11 s.
            nextPattern = Time.fixedTime + SixPathsBossValues.entranceColumnAt + SixPathsBossValues.entranceFall + SixPathsBossValues.entranceAfter + Random.Range(SixPathsBossValues.gapMin1, SixPathsBossValues.gapMax1);
        }

        /// <summary>A hit the rival took, in damage. A minion's hit is credited to its
        /// owner's body.</summary>
        internal void Hurted(CharacterBody attacker, float amount)
        {
            // Zero or negative damage never counts toward the pick.
            if (!attacker || amount <= 0f) { return; }
            CharacterMaster master = attacker.master;
            CharacterMaster owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            // If the owner has no body, the minion itself is credited.
            CharacterBody who = owner && owner.GetBody() ? owner.GetBody() : attacker;
            hurts.Add(new Hurt { at = Time.fixedTime, who = who, amount = amount });
        }

        /// <summary>Puts Kurama into its stagger state. Server-side only; does nothing while
        /// the rival is changing phase, on Sage, or when the body is not alive.</summary>
        internal void Stagger()
        {
            if (!NetworkServer.active || !machine) { return; }
            if (rival && rival.changing) { return; }   // never interrupt the phase change
            if (!SixPathsBoss.IsKurama(body)) { return; }   // Stagger is Kurama-only
            if (!body.healthComponent || !body.healthComponent.alive) { return; }
            machine.SetInterruptState(new SpKurStagger(), InterruptPriority.Pain);
        }

        TeamIndex Team => body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Monster;

        void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) { return; }
            // The lookup is repeated here in case Start found no Body machine.
            if (!machine) { machine = EntityStateMachine.FindByCustomName(gameObject, "Body"); }
            float now = Time.fixedTime;

            // Only the last 10 s of hits count toward the pick, and a hit whose credited body is
            // gone is dropped.
            hurts.RemoveAll(delegate (Hurt hurt) { return now - hurt.at > SixPathsBossValues.damageMemory || !hurt.who; });
            int phase = rival ? rival.phase : 1;
            if (!homeSet && SixPathsBoss.IsKurama(body))
            {
                homeSet = true;
                KizunaArena arena = KizunaArena.current;
                // Home is set only once. If the arena is unknown at that moment, it stays at these
                // feet.
                Home = arena != null && arena.poolRadius > 0f ? arena.poolGiant + arena.poolFacing * SixPathsBossValues.homeAhead : body.footPosition;
            }
            if (phase >= 2)
            {
                // This runs before the idle gate below, so players are thrown even while a move
                // plays. It never runs during the phase change.
                if (!rival || !rival.changing) { PullDown(now); }
            }
            if (!machine || (rival && rival.changing) || !machine.IsInMainState() || machine.HasPendingState()
                || body.HasBuff(RoR2.RoR2Content.Buffs.Immune) || !AiOn()) { return; }
            // A new phase restarts the pattern rhythm.
            if (phase != lastPhase)
            {
                // lastPhase starts at 1, so this runs once, on the first idle tick after the phase
                // change ends.
                lastPhase = phase;
                patternRunning = basicRunning = false;
                apartSince = -1f;
                nextPattern = now + SixPathsBossValues.phaseTwoBreath;
                nextBasic = now + SixPathsBossValues.basicRest;
                nextLeap = now + 3f;
            }
            // These flags clear on the first idle tick after a move ends, so the next pattern's
            // 7-10 s (Kurama) or 8-11 s (Sage) wait counts from the move's end, not its start. A
            // basic attack is also held at least 1.5 s past that end.
            if (patternRunning) { patternRunning = false; nextPattern = now + (phase >= 2 ? Random.Range(SixPathsBossValues.gapMin2, SixPathsBossValues.gapMax2) : Random.Range(SixPathsBossValues.gapMin1, SixPathsBossValues.gapMax1)); nextBasic = Mathf.Max(nextBasic, now + SixPathsBossValues.patternRest); }
            if (basicRunning) { basicRunning = false; nextBasic = Mathf.Max(nextBasic, now + SixPathsBossValues.basicRest); }

            target = Pick(now);
            Aim(target);
            if (!target) { return; }

            if (phase >= 2) { Kurama(now); } else { Sage(now); }
        }

        /// <summary>Sage of Six Paths: Giant Rasengan at its sphereAt marks, a flash or a
        /// leap when the target stays apart, then orbs, lava, arms and flash on a rotation
        /// and a combo in reach.</summary>
        void Sage(float now)
        {
            float life = Life();
            // At most one mark is taken per idle tick. A drop past two marks fires the second on
            // the next idle tick.
            if (spheres < SixPathsBossValues.sphereAt.Length && life <= SixPathsBossValues.sphereAt[spheres])
            {
                spheres++;
                Begin(Pattern.Sphere, now);
                return;
            }
            CharacterBody of = target;
            bool footed = Footing(of, now, out Vector3 under);
            float distance = SpStrike.Flat(under - body.footPosition).magnitude;
            // Level means within 6 m vertically.
            bool level = Mathf.Abs(under.y - body.footPosition.y) <= SixPathsBossValues.levelHeight;
            // The apart clock: away from the target for 1.2 s, then a flash or a leap,
            // with 4 s between leaps.
            if (!footed || (level && distance <= SixPathsBossValues.chaseDistance && !Stuck(now, distance))) { apartSince = -1f; }
            else if (apartSince < 0f) { apartSince = now; }
            else if (now - apartSince >= SixPathsBossValues.chaseDelay && now >= nextLeap)
            {
                apartSince = -1f;
                // Flash needs the target level, at least 20 m away and Flash off cooldown.
                // Otherwise the boss leaps onto the ground under the target.
                if (level && distance >= SixPathsBossValues.flashMinDistance && Ready(Pattern.Flash, now)) { Begin(Pattern.Flash, now); return; }
                nextLeap = now + SixPathsBossValues.chaseCooldown;
                Log.Info("the Six Paths rival flies after " + of.GetDisplayName() + " (" + (level ? "far" : "another level") + ", " + distance.ToString("0") + " m)");
                Do(new SpBossLeap { destination = under, target = of.gameObject });
                return;
            }
            // A forced pattern skips the cooldown and range checks and is cleared after one use.
            // Being static, it is shared by every brain and taken by whichever reaches it first.
            if ((forced != Pattern.None) || now >= nextPattern)
            {
                Pattern pick = forced != Pattern.None ? forced : ChooseSage(now, distance, level);
                forced = Pattern.None;
                if (pick != Pattern.None) { Begin(pick, now); return; }
            }
            // The combo needs the target level and within 10 m plus its radius.
            if (level && distance < SixPathsBossValues.basicReach + of.radius && now >= nextBasic)
            {
                basicRunning = true;
                Do(new SpBossCombo { target = of.gameObject });
            }
        }

        /// <summary>Kurama: tails' ball at its tailsBallAt marks or when the tails are full,
        /// a sweep onto a player behind it, then leap, roar, barrage, shuriken and clones
        /// on a rotation and claws in reach.</summary>
        void Kurama(float now)
        {
            float life = Life();
            // A health mark ignores the TailsBall cooldown, but Begin still sets that cooldown,
            // which then gates the full-tails bite.
            bool ritual = balls < SixPathsBossValues.tailsBallAt.Length && life <= SixPathsBossValues.tailsBallAt[balls];
            bool bite = tails && tails.Full && Ready(Pattern.TailsBall, now);
            if (ritual || bite)
            {
                if (ritual) { balls++; }
                Log.Info("the Six Paths rival's tails' ball: " + (ritual ? "its bar at " + life.ToString("0.00") : "nine tails lit"));
                Begin(Pattern.TailsBall, now);
                return;
            }
            CharacterBody behind = Behind(now);
            if (behind && Ready(Pattern.Sweep, now))
            {
                // Clearing the entry makes the player stand behind for another 4 s before a second
                // sweep.
                behindSince.Remove(behind);
                Begin(Pattern.Sweep, now, behind);
                return;
            }
            // Kurama reads raw foot positions and has no apart clock. Its leaps come only from the
            // rotation.
            float distance = SpStrike.Flat(target.footPosition - body.footPosition).magnitude;
            if ((forced != Pattern.None) || now >= nextPattern)
            {
                Pattern pick = forced != Pattern.None ? forced : ChooseKurama(now, distance, life);
                forced = Pattern.None;
                if (pick != Pattern.None) { Begin(pick, now); return; }
            }
            Vector3 facing = body.characterDirection ? SpStrike.Flat(body.characterDirection.forward) : body.transform.forward;
            // Claws only reach a target in the front half-plane, within 22 m plus its radius.
            if (Vector3.Dot(SpStrike.Flat(target.footPosition - body.footPosition), facing) > 0f
                && distance < SixPathsBossValues.clawRadius + target.radius && now >= nextBasic)
            {
                basicRunning = true;
                Do(new SpKurClaws { step = basicStep++, target = target.gameObject });
            }
        }

        Pattern ChooseSage(float now, float distance, bool level)
        {
            List<Pattern> pool = new List<Pattern>();
            if (Ready(Pattern.OrbRain, now)) { pool.Add(Pattern.OrbRain); }
            if (Ready(Pattern.Lava, now)) { pool.Add(Pattern.Lava); }
            // Arms need the target within 40 m. Flash needs it level and at least 20 m away.
            if (Ready(Pattern.Arms, now) && distance <= 40f) { pool.Add(Pattern.Arms); }
            if (level && Ready(Pattern.Flash, now) && distance >= SixPathsBossValues.flashMinDistance) { pool.Add(Pattern.Flash); }
            // Dropping the last pattern only when another is ready lets a lone ready pattern
            // repeat.
            if (pool.Count > 1) { pool.Remove(last); }
            return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : Pattern.None;
        }

        Pattern ChooseKurama(float now, float distance, float life)
        {
            List<Pattern> pool = new List<Pattern>();
            // Clones join only at or under 0.6 of the bar. Roar needs the target within 24 m.
            if (life <= SixPathsBossValues.clonesBelow && Ready(Pattern.Clones, now)) { pool.Add(Pattern.Clones); }
            if (Ready(Pattern.Leap, now)) { pool.Add(Pattern.Leap); }
            if (Ready(Pattern.Roar, now) && distance <= 24f) { pool.Add(Pattern.Roar); }
            if (Ready(Pattern.Barrage, now)) { pool.Add(Pattern.Barrage); }
            if (Ready(Pattern.Shuriken, now)) { pool.Add(Pattern.Shuriken); }
            if (pool.Count > 1) { pool.Remove(last); }   // no pattern twice in a row
            return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : Pattern.None;
        }

        /// <summary>A player who has stood behind the boss, within 26 m, for 4 s.</summary>
        CharacterBody Behind(float now)
        {
            Vector3 aim = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            aim.y = 0f;
            aim = aim.sqrMagnitude > 0.001f ? aim.normalized : Vector3.forward;
            CharacterBody hit = null;
            List<CharacterBody> touched = new List<CharacterBody>(behindSince.Keys);
            foreach (CharacterBody player in SpStrike.Foes(Team))
            {
                if (!player.isPlayerControlled) { continue; }
                Vector3 toward = SpStrike.Flat(player.footPosition - body.footPosition);
                // Behind means more than about 101.5° off the boss's flat facing, since the cosine
                // is under -0.2, and within 26 m. A player standing exactly on the boss's feet has
                // a dot of 0 and never counts.
                if (toward.magnitude > SixPathsBossValues.sweepRadius || Vector3.Dot(toward, aim) >= -0.2f * toward.magnitude) { continue; }
                touched.Remove(player);
                float since;
                if (!behindSince.TryGetValue(player, out since)) { behindSince[player] = now; continue; }
                if (now - since >= SixPathsBossValues.sweepBehindTime) { hit = player; }
            }
            // Players who were not behind this tick lose their clock, so the 4 s must be
            // continuous.
            foreach (CharacterBody player in touched) { behindSince.Remove(player); }
            return hit;
        }

        /// <summary>A player out of the pool for 3 s is thrown back down into it, at most
        /// once every 6 s each.</summary>
        void PullDown(float now)
        {
            KizunaArena arena = KizunaArena.current;
            if (arena == null || arena.poolRadius <= 0f) { return; }
            foreach (CharacterBody player in SpStrike.Foes(Team))
            {
                if (!player.isPlayerControlled || !player.characterMotor) { continue; }
                if (arena.InPool(player.footPosition, 6f))
                {
                    // Leaving the pool resets the 3 s, so it must be spent out of the pool without
                    // a break.
                    upSince.Remove(player);
                    continue;
                }
                float since;
                if (!upSince.TryGetValue(player, out since)) { upSince[player] = now; continue; }
                if (now - since < SixPathsBossValues.upTime) { continue; }
                float cast;
                // Entries in pulledAt are kept, so each player waits at least 6 s between throws.
                if (pulledAt.TryGetValue(player, out cast) && now - cast < SixPathsBossValues.upCooldown) { continue; }
                pulledAt[player] = now;
                upSince.Remove(player);
                Vector3 off = Vector3.Cross(Vector3.up, arena.poolFacing) * Random.Range(-15f, 15f);
                // Once Home is set, the drop is centred 50 m out along the pool's facing (20 m to
                // Home plus 30 m). It is then spread up to 15 m either side.
                Vector3 drop = SpStrike.Ground((homeSet ? Home : arena.poolGiant) + arena.poolFacing * SixPathsBossValues.poolSpread + off, 15f, 30f);
                if (NarutoAssets.giantBurstGoldEffect)
                {
                    EffectManager.SpawnEffect(NarutoAssets.giantBurstGoldEffect,
                        new EffectData { origin = player.corePosition, scale = 5f }, transmit: true);
                }
                Util.PlaySound(KuramaSounds.swing, player.gameObject);
                arena.Throw(player, drop);
                Log.Info("the Six Paths rival's Kurama pulls " + player.GetDisplayName() + " back down to the pool");
            }
        }

        /// <summary>Where the target stands: its feet when grounded, a ray down onto the world
        /// when airborne (for at most 3 s).</summary>
        bool Footing(CharacterBody of, float now, out Vector3 ground)
        {
            ground = of.footPosition;
            CharacterMotor motor = of.characterMotor;
            if (motor && motor.isGrounded) { airborne = null; return true; }
            if (airborne != of) { airborne = of; airSince = now; }
            // After 3 s in the air the target has no footing, which resets the apart clock in
            // Sage.
            if (now - airSince > SixPathsBossValues.airSettle) { return false; }
            // The ray starts 0.5 m above the feet, reaches 200 m, and hits world geometry only,
            // ignoring triggers.
            if (!Physics.Raycast(of.footPosition + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 200f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { return false; }
            ground = hit.point;
            return true;
        }

        bool Stuck(float now, float distance)
        {
            // Progress means closing more than 2 m past the best distance so far. Example: the
            // best is 25 m at t = 10; at t = 13.1 the target is at 24 m, which is over 13 m with
            // no progress for 3 s, so the boss is stuck.
            if (walkingAt != target || distance < nearest - 2f)
            {
                walkingAt = target;
                nearest = distance;
                nearestAt = now;
                return false;
            }
            return distance > 13f && now - nearestAt > SixPathsBossValues.stuckTime;
        }

        /// <summary>Whether any of the master's AIs is enabled; with none the brain leaves
        /// the rival alone.</summary>
        bool AiOn()
        {
            CharacterMaster master = body.master;
            if (!master) { return false; }
            foreach (BaseAI ai in master.GetComponents<BaseAI>())
            {
                if (ai.enabled) { return true; }
            }
            return false;
        }

        /// <summary>Put the rival into a move at once through SetInterruptState.</summary>
        void Do(EntityState state)
        {
            // Any move restarts the Stuck measurement.
            walkingAt = null;
            machine.SetInterruptState(state, InterruptPriority.Skill);
        }

        CharacterBody Pick(float now)
        {
            TeamIndex team = Team;
            Dictionary<CharacterBody, float> totals = new Dictionary<CharacterBody, float>();
            foreach (Hurt hurt in hurts) { if (SpStrike.Foe(hurt.who, team)) { float sum; totals.TryGetValue(hurt.who, out sum); totals[hurt.who] = sum + hurt.amount; } }
            CharacterBody most = null;
            float biggest = 0f;
            foreach (KeyValuePair<CharacterBody, float> pair in totals)
            {
                if (pair.Value > biggest) { biggest = pair.Value; most = pair.Key; }
            }
            // With no damage on record, the boss chases the nearest player, then any nearest foe.
            if (!most) { most = Nearest(true) ?? Nearest(false); }
            // Four-second rule: don't pop between two players trading hits across the floor.
            if (target && most != target && SpStrike.Foe(target, team))
            {
                totals.TryGetValue(target, out float stays);
                // Switch only when the incumbent's damage falls under 60% of the newcomer's.
                if (now - pickedAt < SixPathsBossValues.targetHold || stays >= biggest * SixPathsBossValues.targetSwitchShare) { return target; }
            }
            // pickedAt moves only on a switch, so the 4 s lock counts from the last change of
            // target.
            if (most != target) { pickedAt = now; }
            return most;
        }

        CharacterBody Nearest(bool players)
        {
            TeamIndex team = Team;
            CharacterBody nearestBody = null;
            float best = float.PositiveInfinity;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (!SpStrike.Foe(candidate, team) || (players && !candidate.isPlayerControlled)) { continue; }
                // Squared core distance, with no range cap.
                float distance = (candidate.corePosition - body.corePosition).sqrMagnitude;
                if (distance < best) { best = distance; nearestBody = candidate; }
            }
            return nearestBody;
        }

        /// <summary>Keep the AI's enemy on the boss's own pick.</summary>
        void Aim(CharacterBody at)
        {
            CharacterMaster master = body.master;
            if (!master || !at) { return; }
            foreach (BaseAI ai in master.GetComponents<BaseAI>())
            {
                if (ai.currentEnemy.gameObject != at.gameObject)
                {
                    ai.currentEnemy.gameObject = at.gameObject;
                    ai.currentEnemy.bestHurtBox = at.mainHurtBox;
                }
                // Attention is refilled every tick so the AI never drops the boss's pick.
                ai.enemyAttention = ai.enemyAttentionDuration;
            }
        }

        bool Ready(Pattern pattern, float now) { return !ready.TryGetValue(pattern, out float at) || now >= at; }

        float Life()
        {
            HealthComponent health = body.healthComponent;
            // A zero full health reads as 1, so no health mark fires.
            return health.fullHealth > 0f ? health.health / health.fullHealth : 1f;
        }

        static float Cooldown(Pattern pattern)
        {
            switch (pattern)
            {
                case Pattern.OrbRain: return SixPathsBossValues.orbsCooldown;
                case Pattern.Lava: return SixPathsBossValues.lavaCooldown;
                case Pattern.Arms: return SixPathsBossValues.armsCooldown;
                case Pattern.Flash: return SixPathsBossValues.flashCooldown;
                case Pattern.Leap: return SixPathsBossValues.leapCooldown;
                case Pattern.Roar: return SixPathsBossValues.roarCooldown;
                case Pattern.Barrage: return SixPathsBossValues.barrageCooldown;
                case Pattern.Clones: return SixPathsBossValues.clonesCooldown;
                case Pattern.Sweep: return SixPathsBossValues.sweepCooldown;
                case Pattern.Shuriken: return SixPathsBossValues.shurikenCooldown;
                case Pattern.TailsBall: return SixPathsBossValues.tailsBallCooldown;
                // Sphere and anything unlisted fall back to 5 s.
                default: return 5f;
            }
        }

        void Begin(Pattern pattern, float now, CharacterBody at = null)
        {
            // The cooldown starts when the move begins, not when it ends.
            ready[pattern] = now + Cooldown(pattern);
            last = pattern;
            patternRunning = true;
            // Sweep passes the player behind the boss, not the chased target.
            CharacterBody of = at ? at : target;
            GameObject aim = of ? of.gameObject : null;
            EntityState next;
            switch (pattern)
            {
                case Pattern.OrbRain: next = new SpBossOrbRain { target = aim }; break;
                case Pattern.Lava: next = new SpBossLava { target = aim }; break;
                case Pattern.Arms: next = new SpBossArms { target = aim }; break;
                case Pattern.Flash: next = new SpBossFlash { target = aim }; break;
                case Pattern.Sphere: next = new SpBossSphere { target = aim }; break;
                case Pattern.Leap: next = new SpKurLeap { target = aim }; break;
                case Pattern.Roar: next = new SpKurRoar { target = aim }; break;
                case Pattern.Barrage: next = new SpKurBarrage { target = aim }; break;
                case Pattern.TailsBall: next = new SpKurTailsBall { target = aim }; break;
                case Pattern.Clones: next = new SpKurClones { target = aim }; break;
                case Pattern.Sweep: next = new SpKurSweep { target = aim }; break;
                case Pattern.Shuriken: next = new SpKurShuriken { target = aim }; break;
                default: return;
            }
            Log.Info("the Six Paths rival: " + pattern + " at " + (of ? of.GetDisplayName() : "no one"));
            Do(next);
        }
    }
}
