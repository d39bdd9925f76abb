// Stand-in for Risk of Rain 2's CharacterMotor and CharacterDirection and the bits of
// KinematicCharacterController they stand on (the game can't be had here): a kinematic capsule mover
// with velocity, gravity, acceleration and air control, jumps, root motion, a ground check and wall
// collision against the world layer, landing with fall damage; and the body's turning toward its
// move vector.
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;

        internal float ungroundTimer;

        public float CurrentCapsuleRadius => Capsule.radius;
        public float CurrentCapsuleHeight => Capsule.height;
        public float CurrentCapsuleYOffset => Capsule.center.y;
        /// <summary>
        /// In Kinematic Character Controller, TransientPosition is the motor's own simulated
        /// position and can differ from the transform between ticks; in this stub it is always the
        /// transform's current position.
        /// </summary>
        public Vector3 TransientPosition => transform.position;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            Capsule.radius = radius;
            Capsule.height = height;
            Capsule.center = new Vector3(0f, yOffset, 0f);
        }

        /// <summary>
        /// The bypassInterpolation flag is ignored in this stub, which has no interpolation and
        /// only writes the transform; Kinematic Character Controller also resets its simulated and
        /// interpolation start positions so the move is not smoothed.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
        }

        public void ForceUnground(float time = 0.1f)
        {
            ungroundTimer = Mathf.Max(ungroundTimer, time);
        }
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int antiGravityNeutralizerCount;
        public int channeledAntiGravityGranterCount;

        public bool CheckShouldUseGravity()
        {
            return channeledAntiGravityGranterCount <= 0 && (antiGravityNeutralizerCount > 0 || environmentalAntiGravityGranterCount <= 0);
        }
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool ignoreGroundStick;
        public bool disableAirControlUntilCollision;
        public bool massIsOne;
        public bool doNotExceed;
        public bool resetVelocity;

        public static PhysForceInfo Create()
        {
            return new PhysForceInfo();
        }
    }

    public class CharacterMotor : MonoBehaviour, IDisplacementReceiver
    {
        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
        }

        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);

        private const float skin = 0.02f;
        private const float groundSnap = 0.35f;

        public event HitGroundDelegate onHitGroundServer;

        public Vector3 velocity;
        public Vector3 rootMotion;
        public float airControl = 0.25f;
        public float mass = 1f;
        public bool disableAirControlUntilCollision;
        public CharacterGravityParameters gravityParameters { get; set; }
        public Vector3 moveDirection { get; set; }
        public int jumpCount { get; set; }
        public bool isGrounded { get; private set; }

        public KinematicCharacterMotor Motor { get; private set; }
        public CharacterBody body { get; private set; }

        public bool useGravity => gravityParameters.CheckShouldUseGravity();

        public void AddDisplacement(Vector3 displacement) => rootMotion += displacement;
        public float walkSpeed => body ? body.moveSpeed : 0f;
        public float capsuleHeight => Motor.Capsule.height;
        public float capsuleRadius => Motor.Capsule.radius;
        internal Vector3 capsuleCenter => Motor.Capsule.center;

        private void Awake()
        {
            Motor = GetComponent<KinematicCharacterMotor>();
            body = GetComponent<CharacterBody>();
        }

        private void FixedUpdate()
        {
            float deltaTime = Time.fixedDeltaTime;
            UpdateVelocity(deltaTime);
            Vector3 displacement = velocity * deltaTime + rootMotion;
            rootMotion = Vector3.zero;
            Vector3 position = transform.position;
            Vector3 horizontal = new Vector3(displacement.x, 0f, displacement.z);
            for (int i = 0; i < 2 && horizontal.sqrMagnitude > 1e-8f; i++)
            {
                horizontal = MoveHorizontal(ref position, horizontal);
            }
            bool wasGrounded = isGrounded;
            Vector3 fallVelocity = velocity;
            Motor.ungroundTimer -= deltaTime;
            // Ungrounding only stops the snap down to the ground: a body moving down still lands on it.
            bool unground = Motor.ungroundTimer > 0f;
            float probe = Mathf.Max(-displacement.y, 0f) + (wasGrounded && !unground ? groundSnap : skin);
            if ((!unground || displacement.y < 0f) && velocity.y <= 0f && GroundGap(position, probe, out float gap) && gap <= probe)
            {
                position.y -= gap;
                isGrounded = true;
                velocity.y = Mathf.Max(velocity.y, 0f);
            }
            else
            {
                position.y += displacement.y;
                isGrounded = false;
            }
            transform.position = position;
            if (isGrounded && !wasGrounded)
            {
                OnLanded(fallVelocity);
            }
        }

        private void UpdateVelocity(float deltaTime)
        {
            float accel = body ? body.acceleration : 80f;
            if (!isGrounded)
            {
                accel *= disableAirControlUntilCollision ? 0f : airControl;
            }
            Vector3 direction = moveDirection;
            direction.y = 0f;
            if (direction.sqrMagnitude > 1f)
            {
                direction.Normalize();
            }
            Vector3 target = direction * walkSpeed;
            target.y = velocity.y;
            velocity = Vector3.MoveTowards(velocity, target, accel * deltaTime);
            if (useGravity)
            {
                velocity.y += Physics.gravity.y * deltaTime;
                if (isGrounded)
                {
                    velocity.y = Mathf.Max(velocity.y, 0f);
                }
            }
        }

        private Vector3 Center(Vector3 position)
        {
            return position + transform.rotation * Motor.Capsule.center;
        }

        // Sweeps the capsule's middle sphere along the step; stops at a wall and gives back the
        // rest of the step slid along it.
        private Vector3 MoveHorizontal(ref Vector3 position, Vector3 step)
        {
            float distance = step.magnitude;
            Vector3 direction = step / distance;
            if (!Physics.SphereCast(Center(position), capsuleRadius, direction, out RaycastHit hit, distance + skin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                position += step;
                return Vector3.zero;
            }
            float allowed = Mathf.Max(hit.distance - skin, 0f);
            position += direction * allowed;
            Vector3 normal = hit.normal;
            normal.y = 0f;
            normal.Normalize();
            float into = Vector3.Dot(velocity, normal);
            if (into < 0f)
            {
                velocity -= normal * into;
            }
            disableAirControlUntilCollision = false;
            Vector3 rest = direction * (distance - allowed);
            return rest - normal * Vector3.Dot(rest, normal);
        }

        // How far the capsule's bottom is above the world below it (negative when sunk in), cast
        // down from the capsule's top so a body sunk into the ground still finds it.
        private bool GroundGap(Vector3 position, float probe, out float gap)
        {
            float castRadius = Mathf.Min(capsuleRadius, capsuleHeight * 0.5f) * 0.95f;
            float lift = capsuleHeight - 2f * castRadius;
            Vector3 start = Center(position) + Vector3.up * (capsuleHeight * 0.5f - castRadius);
            gap = 0f;
            if (!Physics.SphereCast(start, castRadius, Vector3.down, out RaycastHit hit, lift + probe, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                || hit.normal.y < 0.7f)
            {
                return false;
            }
            gap = hit.distance - lift;
            return true;
        }

        private void OnLanded(Vector3 fallVelocity)
        {
            jumpCount = 0;
            disableAirControlUntilCollision = false;
            HitGroundInfo info = new HitGroundInfo { velocity = fallVelocity, position = body ? body.footPosition : transform.position };
            if (!NetworkServer.active)
            {
                return;
            }
            if (body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0 && body.healthComponent)
            {
                float excess = Mathf.Max(Mathf.Abs(fallVelocity.y) - (body.jumpPower + 20f), 0f);
                if (excess > 0f)
                {
                    body.healthComponent.TakeDamage(new DamageInfo
                    {
                        damage = excess / 60f * body.maxHealth,
                        damageType = DamageType.NonLethal | DamageType.FallDamage,
                        position = info.position,
                        procCoefficient = 0f
                    });
                }
            }
            onHitGroundServer?.Invoke(ref info);
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            PhysForceInfo info = new PhysForceInfo { force = force, disableAirControlUntilCollision = disableAirControlUntilCollision };
            ApplyForceImpulse(ref info);
        }

        public void ApplyForceImpulse(ref PhysForceInfo force)
        {
            Vector3 change = force.massIsOne ? force.force : force.force / mass;
            if (force.resetVelocity)
            {
                velocity = Vector3.zero;
            }
            if (force.doNotExceed && change.sqrMagnitude > 0f)
            {
                float along = Vector3.Dot(velocity, change.normalized);
                change = change.normalized * Mathf.Clamp(change.magnitude - along, 0f, change.magnitude);
            }
            if (change.y > 0f || force.ignoreGroundStick)
            {
                Motor.ForceUnground();
            }
            velocity += change;
            disableAirControlUntilCollision |= force.disableAirControlUntilCollision;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 360f;
        public Vector3 moveVector;
        public float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f)
                {
                    yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                    Apply();
                }
            }
        }

        private void Awake()
        {
            yaw = (targetTransform ? targetTransform : transform).eulerAngles.y;
        }

        private void FixedUpdate()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                float targetYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                yaw = Mathf.MoveTowardsAngle(yaw, targetYaw, turnSpeed * Time.fixedDeltaTime);
            }
            Apply();
        }

        private void Apply()
        {
            if (targetTransform)
            {
                targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }
    }
}
