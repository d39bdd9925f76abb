using System.Linq;
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    public class NarutoSixPathsMain : GenericCharacterMain
    {
        // Wall running: holding jump against a wall in the air lets the runner run up
        // it or sideways along it.
        const float chestHeight = 1.2f;
        const float shinHeight = 0.35f;
        const float maxWallNormalUp = 0.6f;
        const float wallAcceleration = 90f;
        const float wallTurnRate = 12f;
        internal const float stickSpeed = 1f;
        const float stillSpeed = 0.5f;
        const float ledgeForwardCoefficient = 0.5f;
        const float headingTurnRate = 720f;
        const float aimAlongWall = 0.35f;
        const float remoteStickSpeed = 2f;
        const float remoteFallMargin = 1.5f;

        const string wallLayer = "Wall, Override";
        const string runState = "WallRun";
        const string hangState = "WallHang";
        const string wallRunRate = "WallRun.playbackRate";
        const string wallHeadingParameter = "WallHeading";
        const string releaseState = "BufferEmpty";

        bool climbing;
        bool gravityOff;
        float normalTurnSpeed = -1f;
        Vector3 intoWall;
        // Held independently of the motor's velocity so the climb can be tuned without
        // fighting what we just set ourselves.
        Vector3 wallVelocity;
        // The run's own facing around the wall's vertical, which the model turns toward.
        float heading;
        float targetHeading;
        bool snapHeading;
        string wallAnimation;
        int fullBodyLayer = -2;
        int headingParameterFound;
        // The wall bearing kept from before a skill took over; cleared at the next
        // climbing check.
        Vector3 resumeWall;

        const string hoverState = "FlyHover";
        const string moveState = "FlyMove";
        const string fastState = "FlyFast";
        bool flying;
        string flightPose;
        bool flightGravityOff;
        float jumpHeld;
        Vector3 flightVelocity;
        bool flightShown;
        float flightLean;
        EntityStateMachine flightMachine;
        EntityStateMachine ogiMachine;
        // A body that is not ours has no meaningful motor velocity, so its motion is
        // measured from its position.
        Vector3 remotePosition;
        Vector3 remoteVelocity;
        bool remoteMeasured;

        public override void OnEnter()
        {
            base.OnEnter();
            // The wall bearing left by the last state, if it ended on a wall.
            var cast = GetComponent<NarutoCast>();
            if (cast)
            {
                if (isAuthority)
                {
                    resumeWall = cast.wallInto;
                }
                // Cleared on every body so an old bearing is never used for a later entry.
                cast.wallInto = Vector3.zero;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority)
            {
                // Climbing first: flight only starts off the wall.
                UpdateClimbing();
                UpdateFlight();
            }
            else
            {
                MeasureRemoteVelocity();
                // Other bodies guess the climb from measured motion, since their input is not
                // known here.
                UpdateRemoteClimbing(false);
                if (!flightMachine)
                {
                    flightMachine = EntityStateMachine.FindByCustomName(gameObject, "Flight");
                }
                flying = flightMachine && flightMachine.state is Flying;
            }

            if (climbing)
            {
                FaceWall();
            }
            UpdateFlightPose();
            UpdateWallAnimation();
            UpdateFlightLook();
        }

        // Flight: holding jump for a moment, or holding it while falling, off the wall.
        void UpdateFlight()
        {
            bool jump = hasInputBank && inputBank.jump.down;
            jumpHeld = jump ? jumpHeld + Time.fixedDeltaTime : 0f;
            // Flight starts after jump is held 0.3 seconds, or at once while airborne and no
            // longer rising faster than 0.5; once flying, holding jump keeps it on.
            bool on = hasCharacterMotor && jump && !climbing
                && (flying || jumpHeld >= NarutoStaticValues.flightHoldTime || (!characterMotor.isGrounded && characterMotor.velocity.y <= 0.5f));
            SetFlight(on);
            if (!flying)
            {
                return;
            }
            float cruise = characterBody.moveSpeed * NarutoStaticValues.flightSpeedCoefficient;
            Vector3 wish = inputBank.moveVector;
            wish.y = 0f;
            Vector3 goal = Vector3.zero;
            if (wish.sqrMagnitude > 0.01f)
            {
                wish.Normalize();
                Vector3 aim = inputBank.aimDirection;
                var flat = new Vector3(aim.x, 0f, aim.z);
                // Moving against the aim flips the climb, so aiming up while backing
                // away still rises.
                bool mirrored = flat.sqrMagnitude > 0.0001f && Vector3.Dot(flat.normalized, wish) < -0.1f;
                goal = wish * (cruise * (characterBody.isSprinting ? NarutoStaticValues.flightSprintCoefficient : 1f));
                // Vertical speed is the aim's vertical part times twice the cruise speed, so
                // aiming fully up at cruise 10 rises at 20.
                goal.y = aim.y * (mirrored ? -1f : 1f) * cruise * NarutoStaticValues.flightClimbCoefficient;
            }
            // The velocity reaches its goal at seven times cruise per second, so from rest it hits
            // full cruise in about a seventh of a second.
            flightVelocity = Vector3.MoveTowards(flightVelocity, goal, cruise * NarutoStaticValues.flightAcceleration * Time.fixedDeltaTime);
            // Keep the motor from snapping him back onto the ground.
            characterMotor.Motor.ForceUnground();
            characterMotor.moveDirection = Vector3.zero;
            characterMotor.velocity = flightVelocity;
        }

        void SetFlight(bool on)
        {
            // Both flags are checked because a body without a motor can set flying while gravity
            // stays untouched.
            if (flying == on && flightGravityOff == on)
            {
                return;
            }
            flying = on;
            // Without a motor the flag changes but gravity, flags and the flight machine are left
            // alone.
            if (!hasCharacterMotor || flightGravityOff == on)
            {
                return;
            }
            flightGravityOff = on;
            CharacterGravityParameters gravityParameters = characterMotor.gravityParameters;
            // Flight holds its own increment apart from the climb's, so either can end without
            // undoing the other.
            gravityParameters.channeledAntiGravityGranterCount += on ? 1 : -1;
            characterMotor.gravityParameters = gravityParameters;
            if (!flightMachine)
            {
                flightMachine = EntityStateMachine.FindByCustomName(gameObject, "Flight");
            }
            if (on)
            {
                flightVelocity = characterMotor.velocity;
                characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                if (flightMachine && !(flightMachine.state is Flying))
                {
                    flightMachine.SetNextState(new Flying());
                }
            }
            else
            {
                LaunchFlight.Begin(characterBody, true);
                if (flightMachine && flightMachine.state is Flying)
                {
                    flightMachine.SetNextStateToMain();
                }
            }
        }

        // Where he is going: the driven body's motor velocity, or the measured one.
        Vector3 Velocity()
        {
            return isAuthority && hasCharacterMotor ? characterMotor.velocity : remoteVelocity;
        }

        void MeasureRemoteVelocity()
        {
            float dt = Time.fixedDeltaTime;
            // A zero tick length would divide by zero in the step below.
            if (dt <= 0f)
            {
                return;
            }
            Vector3 now = hasCharacterMotor ? characterMotor.Motor.TransientPosition : transform.position;
            // The first sample only records the position, since there is no earlier one to measure
            // from.
            if (remoteMeasured)
            {
                // The position step per tick is smoothed with a rate of 12 per second; at a 60 Hz
                // tick each sample moves the estimate about 18% of the way.
                remoteVelocity = Vector3.Lerp(remoteVelocity, (now - remotePosition) / dt, 1f - Mathf.Exp(-12f * dt));
            }
            remotePosition = now;
            remoteMeasured = true;
        }

        // The flight cruising speed the poses are judged against, never below one.
        float Cruise()
        {
            return characterBody ? Mathf.Max(1f, characterBody.moveSpeed * NarutoStaticValues.flightSpeedCoefficient) : 1f;
        }

        void UpdateFlightPose()
        {
            if (!flying || climbing)
            {
                flightPose = null;
                return;
            }
            // The threshold is 0.3 of cruise to leave the hover and 0.2 to return, so the pose
            // does not flicker near one value.
            bool moving = Velocity().magnitude / Cruise() > (flightPose == hoverState || flightPose == null ? NarutoStaticValues.flightMoveFrom : NarutoStaticValues.flightMoveStop);
            flightPose = !moving ? hoverState : characterBody && characterBody.isSprinting ? fastState : moveState;
        }

        // Whether an attack animation or the Ogi machine is busy with the body.
        bool BodyBusy()
        {
            Animator animator = modelAnimator;
            if (animator)
            {
                // -2 means the layer index has not been looked up; a missing layer gives -1 and is
                // not looked up again.
                if (fullBodyLayer == -2)
                {
                    fullBodyLayer = animator.GetLayerIndex("FullBody, Override");
                }
                if (fullBodyLayer >= 0
                    && (animator.GetCurrentAnimatorClipInfoCount(fullBodyLayer) > 0
                        || animator.GetNextAnimatorClipInfoCount(fullBodyLayer) > 0))
                {
                    return true;
                }
            }
            if (!ogiMachine)
            {
                ogiMachine = EntityStateMachine.FindByCustomName(gameObject, "Ogi");
            }
            return ogiMachine && !ogiMachine.IsInMainState();
        }

        void UpdateFlightLook()
        {
            bool winged = flying && !climbing;
            if (winged)
            {
                Vector3 velocity = Velocity();
                // The lean eases in, only in the fast pose and while nothing else holds
                // the body.
                float target = BodyBusy() || flightPose != fastState
                    ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(NarutoStaticValues.flightLeanFrom, NarutoStaticValues.flightLeanFull, velocity.magnitude / Cruise()));
                flightLean = Mathf.MoveTowards(flightLean, target, Time.fixedDeltaTime / NarutoStaticValues.flightLeanTime);
                ModelTilt.Along(gameObject, velocity, flightLean);
                // Hovering floats the model.
                ModelTilt.Float(gameObject, flightPose == hoverState);
            }
            if (winged == flightShown)
            {
                return;
            }
            flightShown = winged;
            FlightVisual.Set(gameObject, winged);
            // Out of flight, the model stands straight again.
            if (!winged)
            {
                flightLean = 0f;
                ModelTilt.Float(gameObject, false);
                ModelTilt.Set(gameObject, 0f);
            }
        }

        public override void Update()
        {
            base.Update();

            // On the wall the facing follows the wall rather than the aim.
            if (climbing)
            {
                FaceWall();
            }

            TurnOnWall();
        }

        public override void OnExit()
        {
            // A skill taking over the body keeps the wall bearing, so the run can
            // resume afterwards.
            if (climbing && isAuthority)
            {
                NarutoCast.Get(gameObject).wallInto = intoWall;
            }
            // Gravity and facing are given back before the state ends, so the next state does not
            // inherit them.
            StopClimbing();
            // Flight ends with this state.
            if (isAuthority)
            {
                SetFlight(false);
            }
            // Set for every body, since on others flying only mirrors the flight machine.
            flying = false;
            UpdateFlightPose();
            UpdateWallAnimation();
            UpdateFlightLook();
            base.OnExit();
        }

        public override void ProcessJump()
        {
            // In the air against a wall, jump climbs rather than jumping.
            RaycastHit wall;
            // Jump is consumed here so the climb takes over instead of a normal jump.
            if (hasCharacterMotor && jumpInputReceived && !characterMotor.isGrounded
                && FindWall(chestHeight, WallDirection(), out wall))
            {
                jumpInputReceived = false;
                return;
            }
            base.ProcessJump();
        }

        void UpdateClimbing()
        {
            if (!hasCharacterMotor || !hasInputBank)
            {
                StopClimbing();
                return;
            }

            // Climbing only happens in the air while jump is held; releasing jump or landing ends
            // it below.
            bool jump = inputBank.jump.down && !characterMotor.isGrounded;
            RaycastHit wall = default;
            bool want = jump && FindWall(chestHeight, WallDirection(), out wall);
            // The kept bearing lasts only for this first check after the state is entered.
            resumeWall = Vector3.zero;
            if (want)
            {
                Climb(wall);
                return;
            }

            if (climbing)
            {
                // Running off the top of a wall while rising vaults him over the ledge.
                bool rising = wallVelocity.y > 0.5f;
                Vector3 into = intoWall;
                StopClimbing();
                // The shin-height ray still hits when the chest ray no longer does, which means
                // the top edge is between them.
                if (jump && rising && FindWall(shinHeight, into, out wall))
                {
                    // At least 9 upward, so a slow climb still clears the ledge.
                    float launch = Mathf.Max(NarutoStaticValues.climbLedgeBoost, ClimbSpeed());
                    characterMotor.velocity = Vector3.up * launch + into * characterBody.moveSpeed * ledgeForwardCoefficient;
                }
            }
        }

        void Climb(RaycastHit wall)
        {
            // Into the wall along its flat normal.
            Vector3 into = WallInto(wall);
            if (!climbing)
            {
                climbing = true;
                intoWall = into;
                wallVelocity = Vector3.zero;
                targetHeading = 0f;
                snapHeading = true;
            }
            else
            {
                // Bearing changes on a curved wall are eased at wallTurnRate instead of snapping.
                intoWall = Vector3.Slerp(intoWall, into, 1f - Mathf.Exp(-wallTurnRate * Time.fixedDeltaTime)).normalized;
            }
            SetGravity(false);

            Vector3 flat = moveVector;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f)
            {
                flat.Normalize();
            }
            // Stick toward the wall climbs, sideways runs along it.
            float along = Vector3.Dot(flat, intoWall);
            Vector3 across = flat - intoWall * along;
            Vector3 goal = (Vector3.up * along + across) * ClimbSpeed();
            wallVelocity = Vector3.MoveTowards(wallVelocity, goal, wallAcceleration * Time.fixedDeltaTime);
            // A small push into the wall keeps the body touching it so the ray keeps hitting.
            characterMotor.velocity = wallVelocity + intoWall * stickSpeed;
            characterMotor.moveDirection = Vector3.zero;
        }

        float ClimbSpeed()
        {
            if (!characterBody)
            {
                return moveSpeedStat * NarutoStaticValues.climbSpeedCoefficient;
            }
            // Always at sprinting pace.
            float speed = characterBody.moveSpeed;
            if (!characterBody.isSprinting)
            {
                // Non-sprinting speed is scaled up by the sprint multiplier, so the climb matches
                // sprinting either way.
                speed *= characterBody.sprintingSpeedMultiplier;
            }
            return speed * NarutoStaticValues.climbSpeedCoefficient;
        }

        void StopClimbing()
        {
            // Also runs when only gravity is still off, so it is always given back.
            if (!climbing && !gravityOff)
            {
                return;
            }
            climbing = false;
            wallVelocity = Vector3.zero;
            SetGravity(true);
            ReleaseFacing();
        }

        static Vector3 WallInto(RaycastHit wall)
        {
            Vector3 into = wall.normal;
            into.y = 0f;
            // The normal is flattened before normalizing, so a slanted wall still gives a level
            // bearing.
            return -into.normalized;
        }

        void SetGravity(bool on)
        {
            // Repeated calls with the same setting return here, so the count is never raised or
            // lowered twice.
            if (!hasCharacterMotor || gravityOff == !on)
            {
                return;
            }
            gravityOff = !on;
            CharacterGravityParameters gravityParameters = characterMotor.gravityParameters;
            // Gravity is turned off through the anti-gravity count, so other sources that raise it
            // stay counted; this flag keeps the climb to a single increment.
            gravityParameters.channeledAntiGravityGranterCount += on ? -1 : 1;
            characterMotor.gravityParameters = gravityParameters;
        }

        // Turns the body into the wall and stops it turning anywhere else.
        void FaceWall()
        {
            if (!hasCharacterDirection)
            {
                return;
            }
            // The usual turn speed is saved once and zeroed while on the wall; -1 means nothing is
            // saved.
            if (normalTurnSpeed < 0f)
            {
                normalTurnSpeed = characterDirection.turnSpeed;
                characterDirection.turnSpeed = 0f;
            }
            characterDirection.moveVector = intoWall;
            characterDirection.forward = intoWall;
        }

        void ReleaseFacing()
        {
            if (normalTurnSpeed >= 0f && hasCharacterDirection)
            {
                characterDirection.turnSpeed = normalTurnSpeed;
            }
            // Reset to -1 so the next climb saves the turn speed again.
            normalTurnSpeed = -1f;
        }

        // Where to look for a wall: the one being climbed, the bearing kept from before
        // a skill, else the stick or the aim.
        Vector3 WallDirection()
        {
            if (climbing)
            {
                return intoWall;
            }
            if (resumeWall.sqrMagnitude > 0.01f)
            {
                return resumeWall;
            }
            Vector3 forward = moveVector;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f && hasInputBank)
            {
                forward = inputBank.aimDirection;
                forward.y = 0f;
            }
            return forward;
        }

        // The remote twin of the climb: off the ground, not falling too fast, and with a
        // wall ahead, the body is taken to be climbing it.
        void UpdateRemoteClimbing(bool winged)
        {
            bool was = climbing;
            climbing = false;
            // A climb already running tolerates a faster fall than one starting.
            float margin = was ? ClimbSpeed() + remoteFallMargin : remoteStickSpeed;
            if (!winged && hasCharacterMotor && !characterMotor.isGrounded
                && estimatedVelocity.y >= -margin)
            {
                // A new climb looks along the body's facing; a running one keeps looking at its
                // wall.
                Vector3 heading = was ? intoWall
                    : hasCharacterDirection ? characterDirection.forward : transform.forward;
                RaycastHit hit;
                if (FindWall(chestHeight, heading, out hit))
                {
                    climbing = true;
                    Vector3 into = WallInto(hit);
                    intoWall = was
                        ? Vector3.Slerp(intoWall, into, 1f - Mathf.Exp(-wallTurnRate * Time.fixedDeltaTime)).normalized
                        : into;
                    // The measured motion along the wall.
                    wallVelocity = estimatedVelocity - intoWall * Vector3.Dot(estimatedVelocity, intoWall);
                    if (!was)
                    {
                        targetHeading = 0f;
                        snapHeading = true;
                    }
                }
            }
            if (!climbing)
            {
                wallVelocity = Vector3.zero;
                if (was)
                {
                    ReleaseFacing();
                }
            }
        }

        // A steep world surface within reach at the given height.
        bool FindWall(float height, Vector3 direction, out RaycastHit hit)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f || !hasCharacterMotor)
            {
                hit = default;
                return false;
            }
            Vector3 start = characterBody.footPosition + Vector3.up * height;
            // The ray reaches past the capsule by maxWallNormalUp, and the same value caps the hit
            // normal's height.
            float range = characterMotor.capsuleRadius + maxWallNormalUp;
            return Physics.Raycast(start, direction.normalized, out hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) < maxWallNormalUp;
        }

        // The bearing on the wall the body turns toward: zero facing straight up, from
        // the climbing motion, or from the aim along the wall while standing still.
        void UpdateHeading(bool moving)
        {
            Vector3 along = Vector3.zero;
            if (moving)
            {
                along = wallVelocity;
            }
            else if (characterBody && characterBody.shouldAim && hasInputBank)
            {
                Vector3 aim = inputBank.aimDirection;
                Vector3 across = aim - intoWall * Vector3.Dot(aim, intoWall);
                // The aim only turns the heading when it points at least 0.35 along the wall.
                if (across.magnitude >= aimAlongWall)
                {
                    along = across;
                }
            }

            if (along.sqrMagnitude >= 0.0001f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, intoWall);
                // Zero means straight up the wall and the sign follows the sideways component;
                // moving straight along the wall to one side gives 90 or -90, straight down gives
                // 180.
                targetHeading = Mathf.Atan2(-Vector3.Dot(along, side), along.y) * Mathf.Rad2Deg;
            }
            if (snapHeading)
            {
                heading = targetHeading;
                snapHeading = false;
            }
        }

        void TurnOnWall()
        {
            if (!climbing)
            {
                return;
            }
            // heading is wrapped back to -180..180 each frame, so the value sent to the animator
            // never drifts past a full turn while targetHeading stays in that range from Atan2.
            heading = Mathf.DeltaAngle(0f, Mathf.MoveTowardsAngle(heading, targetHeading, headingTurnRate * Time.deltaTime));
            Animator animator = modelAnimator;
            if (HasHeadingParameter(animator))
            {
                animator.SetFloat(wallHeadingParameter, heading);
            }
        }

        void UpdateWallAnimation()
        {
            Animator animator = modelAnimator;
            bool moving = wallVelocity.magnitude > 0.5f;
            string wanted = null;
            if (climbing)
            {
                UpdateHeading(moving);
                string state = moving ? runState : hangState;
                if (HasState(animator, state))
                {
                    wanted = state;
                }
            }
            else if (flightPose != null && HasState(animator, flightPose))
            {
                wanted = flightPose;
            }
            if (wanted != wallAnimation)
            {
                // Between two flight poses the crossfade is longer.
                bool between = wanted != null && wallAnimation != null
                    && wanted.StartsWith("Fly") && wallAnimation.StartsWith("Fly");
                // Nothing is played when there was and is no wall or flight animation.
                if (wanted != null || wallAnimation != null)
                {
                    PlayCrossfade(wallLayer, wanted ?? releaseState, between ? 0.3f : 0.15f);
                }
                wallAnimation = wanted;
            }
            // Run playback follows the climbing speed.
            if (wanted != null && moving && animator)
            {
                float ceiling = Mathf.Max(1f, ClimbSpeed());
                // Playback is the wall speed over the climb speed, kept between 0.3 and 1.5.
                animator.SetFloat(wallRunRate, Mathf.Clamp(wallVelocity.magnitude / ceiling, 0.3f, 1.5f));
            }
        }

        static bool HasState(Animator animator, string state)
        {
            if (!animator)
            {
                return false;
            }
            int layer = animator.GetLayerIndex(wallLayer);
            return layer >= 0 && animator.HasState(layer, Animator.StringToHash(state));
        }

        bool HasHeadingParameter(Animator animator)
        {
            if (!animator)
            {
                return false;
            }
            // animator.parameters allocates, so it is looked up once.
            if (headingParameterFound == 0)
            {
                headingParameterFound = -1;
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.name == wallHeadingParameter)
                    {
                        headingParameterFound = 1;
                    }
                }
            }
            return headingParameterFound > 0;
        }
    }

    // Marker state on the flight machine while he flies.
    public class Flying : EntityStates.BaseState
    {
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            return EntityStates.InterruptPriority.Any;
        }
    }

    // Whether the player is asking for a skill that can start now.
    internal static class SkillCancel
    {
        public static bool Requested(SkillLocator skills, InputBankTest inputs, bool heldCounts)
        {
            if (!skills || !inputs)
            {
                return false;
            }
            return Wants(skills.primary, inputs.skill1, heldCounts)
                || Wants(skills.secondary, inputs.skill2, heldCounts)
                || Wants(skills.utility, inputs.skill3, heldCounts)
                || Wants(skills.special, inputs.skill4, heldCounts);
        }

        static bool Wants(GenericSkill skill, InputBankTest.ButtonState input, bool heldCounts)
        {
            if (!skill || !input.down)
            {
                return false;
            }
            // A claimed press only counts for skills that may be held, when held
            // presses count.
            if (input.hasPressBeenClaimed && (skill.mustKeyPress || !heldCounts))
            {
                return false;
            }
            return skill.IsReady();
        }

        // Drops the weapon machine back to idle, ending a combo swing.
        public static void CancelCombo(GameObject body)
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body, "Weapon");
            if (machine && !machine.IsInMainState())
            {
                machine.SetState(new EntityStates.Idle());
            }
        }
    }

    // Primary: staff blows on the ground with an arm finisher; in the air, staff blows
    // and one hammer dive per chain when aiming down.
    public class NarutoPrimary : EntityStates.BaseSkillState, RoR2.Skills.SteppedSkillDef.IStepSetter
    {
        public int step;

        public void SetStep(int i)
        {
            step = i;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority)
            {
                return;
            }
            if (isGrounded)
            {
                // Steps 0 to 3 are staff blows; step 4 and above is the finisher.
                if (step >= 4)
                {
                    outer.SetNextState(new ArmFinisher());
                }
                else
                {
                    outer.SetNextState(new StaffBlow { swingIndex = step });
                }
            }
            else
            {
                var chain = AirChain.Get(gameObject);
                // Once per chain, aiming down turns the press into the hammer dive.
                if (!chain.spent && AirChain.LookingDown(GetAimRay().direction, NarutoStaticValues.airDiveAimAngle))
                {
                    chain.spent = true;
                    EntityStateMachine body = EntityStateMachine.FindByCustomName(gameObject, "Body");
                    if (body)
                    {
                        body.SetInterruptState(new ChakraHammer(), EntityStates.InterruptPriority.Skill);
                    }
                    // The weapon machine goes back to idle while the body machine runs the dive.
                    outer.SetNextStateToMain();
                }
                else
                {
                    // The three air blows in turn.
                    outer.SetNextState(new AirStaff { blow = chain.hits % 3 });
                    chain.hits++;
                }
            }
        }

        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
        {
            return EntityStates.InterruptPriority.Skill;
        }

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step is sent so every body plays the same swing.
            writer.Write(step);
        }

        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadInt32();
        }
    }

    // A melee swing with one or more damage windows; the first is the base attack's
    // own, each later one fires its own overlap attack.
    public abstract class MultiBlow : NarutoSixPathsMod.Modules.BaseStates.BaseMeleeAttack
    {
        protected float[] windowStarts = new float[0];
        // Per window: false skips its slash arc, true also allows the slanted fallback
        // arc. Null: every window gets an arc.
        protected System.Nullable<bool>[] windowCuts;
        protected float[] windowEnds = new float[0];
        protected float[] windowDamage = new float[0];
        // Whether the windows spawn slash arcs.
        protected bool slashes = true;
        // Whether the swing uses the staff's trail and arcs.
        protected bool staff = true;
        private RoR2.OverlapAttack[] extra;
        private bool[] entered;
        private bool[] fired;

        private float[] slashSince;
        private int[] slashTries;

        public override void OnEnter()
        {
            // With no windows the base attack keeps its own timing and damage.
            if (windowStarts.Length > 0)
            {
                // The first window is the base attack's own, set before it starts.
                attackStartPercentTime = windowStarts[0];
                attackEndPercentTime = windowEnds[0];
                damageCoefficient = windowDamage[0];
            }
            base.OnEnter();
            // Window 0 belongs to the base attack, so extra attacks cover windows 1 and up,
            // indexed one lower.
            int n = Mathf.Max(0, windowStarts.Length - 1);
            extra = new RoR2.OverlapAttack[n];
            entered = new bool[n];
            fired = new bool[n];
            if (isAuthority)
            {
                for (int i = 0; i < n; i++)
                {
                    extra[i] = new RoR2.OverlapAttack
                    {
                        damageType = damageType,
                        attacker = gameObject,
                        inflictor = gameObject,
                        teamIndex = GetTeam(),
                        damage = windowDamage[i + 1] * damageStat,
                        procCoefficient = procCoefficient,
                        hitEffectPrefab = hitEffectPrefab,
                        forceVector = bonusForce,
                        pushAwayForce = pushForce,
                        hitBoxGroup = FindHitBoxGroup(hitboxGroupName),
                        isCrit = RollCrit(),
                        impactSound = impactSound
                    };
                }
            }
            // Slash bookkeeping covers every window, including the base one.
            slashSince = new float[windowStarts.Length];
            slashTries = new int[windowStarts.Length];
            if (staff)
            {
                // The trail runs to the last window's end, plus a short tail.
                float last = windowEnds.Length > 0 ? windowEnds.Max() : attackEndPercentTime;
                // The trail lasts the latest window end plus 8% of the swing, plus 0.1 seconds.
                BladeTrail.Emit(gameObject, duration * (last + 0.08f) + 0.1f, false);
            }
        }

        // The swing effect sits in front of the body along its facing.
        protected override void PlaySwingEffect()
        {
            if (!swingEffectPrefab || !characterBody)
            {
                return;
            }
            Vector3 direction = characterDirection ? characterDirection.forward : transform.forward;
            EffectManager.SpawnEffect(swingEffectPrefab, new EffectData
            {
                origin = characterBody.corePosition + direction * 1.4f,
                rotation = Util.QuaternionSafeLookRotation(direction)
            }, transmit: false);
        }

        // One arc per window, tried from the window's middle and again at its end, each
        // dated from when its window opened.
        void Slashes()
        {
            if (!slashes || !staff || slashSince == null)
            {
                return;
            }
            for (int i = 0; i < windowStarts.Length; i++)
            {
                // Only an explicit false skips a window; null or a missing entry still gets an
                // arc.
                if (windowCuts != null && i < windowCuts.Length && windowCuts[i] == false)
                {
                    continue;
                }
                float window = duration * windowStarts[i];
                float close = duration * windowEnds[i];
                // Each window gets at most two tries; 2 means done.
                if (stopwatch < window || slashTries[i] >= 2)
                {
                    continue;
                }
                if (slashSince[i] <= 0f)
                {
                    // The opening time is dated back by how long the window has been open, less
                    // 0.03 seconds, so a late first check still dates the arc right.
                    slashSince[i] = Time.time - (stopwatch - window) - 0.03f;
                }
                bool last = stopwatch >= close;
                // The first try waits until the window's middle; the second comes once the window
                // has closed.
                if (!last && stopwatch < (window + close) / 2f)
                {
                    continue;
                }
                slashTries[i] = last ? 2 : 1;
                Vector3 direction = characterDirection ? characterDirection.forward : transform.forward;
                if (SlashArc.Spawn(gameObject, characterBody.corePosition, direction, slashSince[i], true))
                {
                    slashTries[i] = 2;
                }
                else if (last && windowCuts != null && i < windowCuts.Length && windowCuts[i].GetValueOrDefault())
                {
                    // A window marked for cuts that found no place for its arc gets the
                    // slanted one instead.
                    SlashArc.SpawnSlanted(characterBody.corePosition, direction, true, i);
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Nothing advances during a hit pause.
            if (!inHitPause)
            {
                Slashes();
            }
            // Extra windows only exist on the authority; elsewhere they stay null and are skipped.
            if (extra == null || inHitPause)
            {
                return;
            }
            for (int i = 0; i < extra.Length; i++)
            {
                if (stopwatch < duration * windowStarts[i + 1])
                {
                    continue;
                }
                if (!entered[i])
                {
                    entered[i] = true;
                    Util.PlayAttackSpeedSound(swingSoundString, gameObject, attackSpeedStat);
                    PlaySwingEffect();
                }
                if (extra[i] == null)
                {
                    continue;
                }
                // After its window closes, an extra attack is still fired once if it never fired.
                if (stopwatch > duration * windowEnds[i + 1] && fired[i])
                {
                    continue;
                }
                fired[i] = true;
                // OverlapAttack keeps its own hit list, so firing each tick does not hit the same
                // target twice.
                if (extra[i].Fire())
                {
                    OnHitEnemyAuthority();
                }
            }
        }

        public override void OnExit()
        {
            // Windows that opened but never got their arc spawn it on the way out.
            if (slashes && staff && slashSince != null && characterBody)
            {
                Vector3 direction = characterDirection ? characterDirection.forward : transform.forward;
                for (int i = 0; i < windowStarts.Length; i++)
                {
                    // Arcs skipped by an explicit false stay skipped on exit too.
                    if ((windowCuts == null || i >= windowCuts.Length || windowCuts[i].GetValueOrDefault())
                        && slashTries[i] < 2 && slashSince[i] > 0f)
                    {
                        slashTries[i] = 2;
                        if (!SlashArc.Spawn(gameObject, characterBody.corePosition, direction, slashSince[i], true)
                            && windowCuts != null)
                        {
                            SlashArc.SpawnSlanted(characterBody.corePosition, direction, true, i);
                        }
                    }
                }
            }
            if (staff)
            {
                BladeTrail.Stop(gameObject);
            }
            base.OnExit();
        }

        // Moves the body forward by root motion over the first part of the swing, up to
        // the given distance in total.
        protected void StepForward(ref float stepped, float distance, float within)
        {
            if (!isAuthority || !characterMotor || inHitPause)
            {
                return;
            }
            // The distance is spread evenly over the first within seconds; the floor of 0.02
            // avoids dividing by zero.
            float want = distance * Mathf.Clamp01(stopwatch / Mathf.Max(0.02f, within));
            // Only the part not yet stepped is added, so a pause or repeated tick never steps
            // twice.
            if (want <= stepped)
            {
                return;
            }
            Vector3 push = characterDirection ? characterDirection.forward : transform.forward;
            push.y = 0f;
            characterMotor.rootMotion += push.normalized * (want - stepped);
            stepped = want;
        }
    }
}
