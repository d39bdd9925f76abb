/*
 * Shared base for the boss states, with helpers for playing override-layer animations, turning,
 * freezing or teleporting the body, picking a ground spot near a point, reading the health
 * fraction and arena center, and spawning effects. The only field it adds is target, which is
 * written and read in the state's network serialization so every copy of the state acts on the
 * same body. The movement helpers act only on the authority, which drives the character motor.
 */
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    public abstract class SpBossState : EntityStates.BaseState
    {
        public GameObject target;

        protected CharacterBody TargetBody => target ? target.GetComponent<CharacterBody>() : null;

        protected bool Kurama => SixPathsBoss.IsKurama(characterBody) || SixPathsBossLook.Shown(gameObject);

        /// <summary>
        /// Resolves the requested state on the FullBody, Override layer, using fallback when
        /// needed, and plays it scaled to duration, which is floored at 0.05 s.
        /// </summary>
        protected void Play(string state, float duration, float crossfade = 0.08f, string fallback = "BufferEmpty")
        {
            string resolved = NarutoAnimator.Resolve(GetModelAnimator(), "FullBody, Override", state, fallback);
            PlayCrossfade("FullBody, Override", resolved, "Roll.playbackRate",
                Mathf.Max(0.05f, duration), crossfade);
        }

        protected void Release(float crossfade = 0.2f)
        {
            PlayCrossfade("FullBody, Override", "BufferEmpty", crossfade);
        }

        /// <summary>
        /// Snaps the facing to the flattened direction of point; points within 0.1 units
        /// horizontally are ignored, so the facing is never set to a zero vector.
        /// </summary>
        protected void Face(Vector3 point)
        {
            Vector3 toward = SpStrike.Flat(point - transform.position);
            if (characterDirection && toward.sqrMagnitude > 0.01f)
            {
                characterDirection.forward = toward.normalized;
            }
        }

        protected void Turn(Vector3 point, float most)
        {
            Vector3 toward = SpStrike.Flat(point - transform.position);
            if (characterDirection && toward.sqrMagnitude > 0.01f)
            {
                // Rotates toward the point by at most most degrees per call, with the same
                // 0.1-unit dead zone as Face.
                characterDirection.forward = Vector3.RotateTowards(Forward, toward.normalized, most * Mathf.Deg2Rad, 0f);
            }
        }

        protected Vector3 Forward
        {
            get
            {
                Vector3 direction = characterDirection ? characterDirection.forward : transform.forward;
                direction.y = 0f;
                // Flattened facing, which falls back to world forward when the facing is nearly
                // vertical.
                return direction.sqrMagnitude > 1e-3f ? direction.normalized : Vector3.forward;
            }
        }

        protected void Hold()
        {
            if (!isAuthority || !characterMotor)
            {
                return;
            }
            characterMotor.moveDirection = Vector3.zero;
            // Clears horizontal speed but keeps any downward speed, so a held body still falls.
            characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
        }

        protected void PlaceFeet(Vector3 feet)
        {
            if (!isAuthority || !characterMotor)
            {
                return;
            }
            characterMotor.moveDirection = Vector3.zero;
            characterMotor.velocity = Vector3.zero;
            // Offsets by the gap between the transform and the feet, so the body's feet, not its
            // pivot, end up at the given point.
            characterMotor.Motor.SetPosition(feet + (transform.position - characterBody.footPosition), false);
        }

        /// <summary>
        /// Looks for ground just short of or just past to along the from-to line, at radius + 2
        /// units; with radius 1.5 that is 3.5 units on either side. Each probe casts 8 units down
        /// from 4 units above and counts only within 3 units of to's height. The near side is tried
        /// first, and to itself is returned if neither probe hits.
        /// </summary>
        protected Vector3 Short(Vector3 from, Vector3 to)
        {
            Vector3 toward = SpStrike.Flat(to - from);
            float radius = Mathf.Max(characterBody.radius, 1.5f);
            toward = toward.sqrMagnitude > 0.25f ? toward.normalized : Forward;
            float[] gap = { -1f, 1f };
            foreach (float direction in gap)
            {
                if (Physics.Raycast(to + toward * (radius + 2f) * direction + Vector3.up * 4f, Vector3.down,
                        out RaycastHit found, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(found.point.y - to.y) < 3f)
                {
                    return found.point;
                }
            }
            return to;
        }

        protected Vector3 ChildAt(string name, Vector3 fallback)
        {
            Transform found = FindModelChild(name);
            return found ? found.position : fallback;
        }

        protected void Say(string[] lines, float volume = 1f, bool important = true)
        {
            StormVoice.Say(gameObject, lines, volume, important);
        }

        protected TeamIndex Team => GetTeam();

        protected float Life
        {
            get
            {
                HealthComponent health = characterBody.healthComponent;
                // Health fraction, reported as 1 when there is no health component or full health
                // is zero.
                return health && health.fullHealth > 0f ? health.health / health.fullHealth : 1f;
            }
        }

        protected Vector3 FloorCenter
        {
            get
            {
                // The arena center when an arena is active, otherwise the boss's own feet.
                return KizunaMod.KizunaArena.current is null
                    ? characterBody.footPosition
                    : KizunaMod.KizunaArena.current.center;
            }
        }

        protected SpKuramaTails Tails => GetComponent<SpKuramaTails>();

        protected static void Fx(GameObject effect, Vector3 at, float scale, bool networked)
        {
            if (!effect)
            {
                return;
            }
            // Networked effects are spawned only from the server; local effects can be spawned on
            // any machine.
            if (networked && !NetworkServer.active)
            {
                return;
            }
            EffectManager.SpawnEffect(effect, new EffectData { origin = at, scale = scale }, networked);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Target is sent with the rest of the state, so remote copies act on the same body.
            writer.Write(target);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            target = reader.ReadGameObject();
        }
    }
}
