/*
 * Runs the server-side life of a thrown projectile. While flying, it detonates on hitting a
 * collider that isn't a teammate, on an enemy coming within 1.4 units, or after Range/Speed
 * seconds. Burst then freezes it where it stands. FixedUpdate next fires small pulling blasts
 * spread across 1.5 seconds, with a tick count set by the owner's attack speed. A final larger
 * igniting blast and effect follow, and the object is destroyed. Clients run none of this logic
 * and only see the spawned effects.
 */
using EntityStates;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    /// <summary>
    /// A hurled jutsu: flies straight until it reaches an enemy or its range, then detonates in place.
    /// </summary>
    [RequireComponent(typeof(ProjectileController))]
    public class ThrownJutsu : MonoBehaviour, IProjectileImpactBehavior
    {
        const float tickPullForce = -450f;

        public enum Kind
        {
            RasenShuriken,
            KuramaShuriken
        }

        public Kind kind;

        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        private ProjectileSimple simple;
        private Rigidbody body;

        private float Speed => 70f;

        private float Range => 55f;

        /// <summary>How close an enemy must come to the flying sphere to set it off.</summary>
        private float Reach => 1.4f;

        private float age;
        private bool burst;
        private float burstAge;
        private int ticks = 6;
        private int ticksDone;
        private Vector3 center;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            simple = GetComponent<ProjectileSimple>();
            body = GetComponent<Rigidbody>();
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            // Only the server decides detonation, and once burst is set, later impacts do nothing.
            if (!NetworkServer.active || burst)
            {
                return;
            }

            // Teammates don't stop it.
            HurtBox hurtBox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            // Hitting a same-team hurtbox is ignored and flight continues; world geometry or any
            // other hurtbox detonates it at the estimated point of impact.
            if (hurtBox && hurtBox.healthComponent && controller.teamFilter && hurtBox.healthComponent.body && hurtBox.healthComponent.body.teamComponent && hurtBox.healthComponent.body.teamComponent.teamIndex == controller.teamFilter.teamIndex)
            {
                return;
            }

            Burst(impactInfo.estimatedPointOfImpact);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (!burst)
            {
                age += Time.fixedDeltaTime;
                if (TouchesEnemy())
                {
                    Burst(transform.position);
                    return;
                }

                // Flight is timed rather than measured: 55 / 70 gives about 0.79 seconds before it
                // bursts in the air.
                if (age >= Range / Speed)
                {
                    Burst(transform.position);
                }
                return;
            }

            burstAge += Time.fixedDeltaTime;

            // Ticks spread over a second and a half.
            float interval = 1.5f / (ticks + 1);
            // Negative force pulls hit bodies toward the center, and the total pull stays -2700
            // whatever the tick count. Example: 6 ticks give -450 each, spaced about 0.214 seconds
            // apart.
            float force = -2700f / ticks;

            // The grind sound plays about six times, whatever the tick count.
            int ticksPerSound = Mathf.Max(1, ticks / 6);
            // The loop catches up when one physics step passes more than one tick time.
            while (ticksDone < ticks && burstAge >= (ticksDone + 1) * interval)
            {
                ticksDone++;
                Blast(0.6f, 0.5f, 7f, force);

                // Example: 12 ticks give a sound on every second tick, while 9 ticks divide to 1,
                // so every tick sounds.
                if (ticksDone % ticksPerSound == 0 && NarutoAssets.shurikenGrindSound)
                {
                    EffectManager.SimpleSoundEffect(NarutoAssets.shurikenGrindSound.index, center, true);
                }
            }

            // The last tick is due at 1.5 × ticks/(ticks+1), which is before 1.5, so every tick
            // has fired by the time the final blast runs.
            if (burstAge >= 1.5f)
            {
                // Final blast: 2.5 times damage, full proc, radius 7, outward force 800, with
                // ignite.
                Blast(2.5f, 1, 7, 800, true);

                if (NarutoAssets.shurikenBlastEffect)
                {
                    EffectManager.SpawnEffect(NarutoAssets.shurikenBlastEffect, new EffectData
                    {
                        origin = center,
                        scale = 7f
                    }, true);
                }

                Destroy(gameObject);
            }
        }

        /// <summary>Whether an enemy health component is within reach of the sphere.</summary>
        private bool TouchesEnemy()
        {
            TeamIndex team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None;

            // Only hurtboxes on the precise entity layer count, trigger colliders included.
            foreach (Collider collider in Physics.OverlapSphere(transform.position, Reach, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive)
                {
                    continue;
                }

                // The owner's own body never sets it off.
                if (controller.owner && hurtBox.healthComponent.gameObject == controller.owner)
                {
                    continue;
                }

                if (!FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, team))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private void Burst(Vector3 point)
        {
            burst = true;
            center = point;

            // Attack speed adds ticks, never shortens the burst.
            CharacterBody ownerBody = controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            // Example: attack speed 1.3 gives round(7.8) = 8 ticks, and 0.5 gives 3; at least one
            // tick always runs.
            ticks = Mathf.Max(1, Mathf.RoundToInt(6 * (ownerBody ? ownerBody.attackSpeed : 1f)));

            if (simple)
            {
                // ProjectileSimple is switched off and the rigidbody made kinematic so the
                // projectile stays at the burst point.
                simple.enabled = false;
            }

            if (body)
            {
                body.velocity = Vector3.zero;
                body.isKinematic = true;
            }

            transform.position = point;

            // Nothing more to collide with once it has burst.
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                // With colliders disabled, no further impact callbacks arrive.
                collider.enabled = false;
            }

            if (NarutoAssets.shurikenGrindEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.shurikenGrindEffect, new EffectData
                {
                    origin = center,
                    scale = 7f
                }, true);
            }
        }

        private void Blast(float damageCoefficient, float procCoefficient, float radius, float force, bool ignite = false)
        {
            DamageTypeCombo damageType = projectileDamage.damageType;
            if (ignite)
            {
                // IgniteOnHit is added only to blasts called with ignite set.
                damageType.damageType |= DamageType.IgniteOnHit;
            }

            // With no falloff, every target in the radius takes the full baseDamage, which is the
            // projectile damage times the coefficient; NeverHitSelf spares the owner.
            new BlastAttack
            {
                attacker = controller.owner,
                inflictor = gameObject,
                teamIndex = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = center,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = projectileDamage.damage * damageCoefficient,
                crit = projectileDamage.crit,
                damageType = damageType,
                damageColorIndex = projectileDamage.damageColorIndex,
                procCoefficient = procCoefficient,
                baseForce = force
            }.Fire();
        }
    }
}
