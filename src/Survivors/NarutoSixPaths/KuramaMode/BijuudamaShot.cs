/*
 * Turns a projectile into a one-shot blast on the server. An impact, an enemy inside the overlap
 * sphere, or the age limit in FixedUpdate each lead to Burst, which fires a stunning BlastAttack,
 * spawns effects and a camera shake, and destroys the object. The burst flag is set first in
 * Burst, so no later trigger can fire a second blast before the object is gone. Shots with
 * spendsTails also call KuramaTails.Reset on the owner's body once, in Start, and use a wider
 * touch radius, an extra gold effect and a stronger shake.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    /// <summary>
    /// The ball's payload: a single stunning blast, fired on impact, on touching an enemy, or
    /// when its time runs out, and never again.
    /// </summary>
    [RequireComponent(typeof(ProjectileController))]
    public class BijuudamaShot : MonoBehaviour, IProjectileImpactBehavior
    {
        /// <summary>Whether this shot spends the owner's tails and fires the larger burst.</summary>
        public bool spendsTails;
        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        private float age;
        private bool burst;

        private void Awake()
        {
            // Cached once because every later callback reads both; RequireComponent guarantees the
            // controller.
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
        }

        private void Start()
        {
            if (!NetworkServer.active || !spendsTails) return;
            // If the owner is gone or has no CharacterBody, nothing is reset.
            var body = controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            if (body) KuramaTails.Reset(body);
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!NetworkServer.active || burst) return;
            var hit = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            // A hit is ignored only when its hurtbox, health, body and team all resolve and the
            // team matches the shot's. Walls and any collider without a HurtBox always burst.
            if (hit && hit.healthComponent && controller.teamFilter && hit.healthComponent.body &&
                hit.healthComponent.body.teamComponent &&
                hit.healthComponent.body.teamComponent.teamIndex == controller.teamFilter.teamIndex)
                return; // sails through its own side
            Burst(impactInfo.estimatedPointOfImpact);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || burst) return;
            // Age counts fixed steps only while this runs on the server, so the limit is in
            // simulated time.
            age += Time.fixedDeltaTime;
            // Bursts on brushing past an enemy as well, or once its time runs out.
            if (TouchesEnemy() || age >= 1.8666667f)
                Burst(transform.position);
        }

        private bool TouchesEnemy()
        {
            var team = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None;
            // The sphere is 2 units for a tail-spending shot and 1.2 otherwise, and it includes
            // trigger colliders on the precise entity layer.
            foreach (var col in Physics.OverlapSphere(transform.position,
                         spendsTails ? 2f : 1.2f, (int)RoR2.LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hit = col.GetComponent<HurtBox>();
                if (!hit || !hit.healthComponent || !hit.healthComponent.alive) continue;
                // Skips the owner's own hurtboxes, then lets FriendlyFireManager reject targets of
                // the shot's team. The first collider passing every check ends the search.
                if (controller.owner && hit.healthComponent.gameObject == controller.owner) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(hit.healthComponent, team)) continue;
                return true;
            }
            return false;
        }

        private void Burst(Vector3 point)
        {
            burst = true;
            // Force doubles as the blast radius, with a floor of 4: force 0 gives 4, and force 12
            // gives 12.
            float radius = Mathf.Max(4f, projectileDamage.force);
            var type = projectileDamage.damageType;
            // OR-ing adds the stun while keeping any damage-type flags the projectile already
            // carried.
            type.damageType |= DamageType.Stun1s;
            var blast = new BlastAttack
            {
                attacker = controller.owner,
                inflictor = gameObject,
                teamIndex = controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = point,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.SweetSpot,
                baseDamage = projectileDamage.damage,
                crit = projectileDamage.crit,
                damageType = type,
                damageColorIndex = projectileDamage.damageColorIndex,
                procCoefficient = 1f,
                baseForce = 2500f,
                bonusForce = Vector3.up * 1200f
            };

            // Each kind of shot is tagged through its own NarutoDamage call before firing.
            if (spendsTails) NarutoDamage.MarkKuramaBall(blast);
            else NarutoDamage.MarkKurama(blast);
            blast.Fire();
            if (NarutoAssets.giantBurstDarkEffect)
                EffectManager.SpawnEffect(NarutoAssets.giantBurstDarkEffect,
                    new EffectData { origin = point, scale = radius }, true);
            // The gold burst is drawn at 60% of the radius, for example 6 for a radius of 10.
            if (spendsTails && NarutoAssets.giantBurstGoldEffect)
                EffectManager.SpawnEffect(NarutoAssets.giantBurstGoldEffect,
                    new EffectData { origin = point, scale = radius * 0.6f }, true);
            // The tail-spending shot shakes with amplitude 3.5 for 0.6 s out to 100 units; the
            // plain one uses 0.9 for 0.3 s out to 60.
            var shake = new Wave { amplitude = spendsTails ? 3.5f : 0.9f, frequency = 14f, cycleOffset = 0f };
            ShakeEmitter.CreateSimpleShakeEmitter(point, shake, spendsTails ? 0.6f : 0.3f, spendsTails ? 100f : 60f, true);

            Destroy(gameObject);
        }
    }
}
