// Stand-in for Risk of Rain 2's projectiles (the game can't be had here): ProjectileManager spawns a
// projectile prefab and fills its controller, damage and team; ProjectileSimple flies it; the
// controller sweeps each step's travel against world and hurtbox colliders and tells every
// IProjectileImpactBehavior on the projectile about a contact.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public bool useSpeedOverride;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;
        private float _speedOverride;

        public float speedOverride
        {
            get => _speedOverride;
            set { useSpeedOverride = true; _speedOverride = value; }
        }
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
        {
            // The target argument is dropped because this FireProjectileInfo has no target field,
            // while the game passes it on to the projectile's targeting component.
            FireProjectileInfo info = new FireProjectileInfo
            {
                projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force,
                crit = crit, damageColorIndex = damageColorIndex, damageTypeOverride = damageType
            };
            if (speedOverride != -1f) info.speedOverride = speedOverride;
            FireProjectile(info);
        }

        /// <summary>
        /// On a client the game sends the request to the server, which spawns the projectile over
        /// the network; here the prefab is instantiated at once, in the caller's frame.
        /// </summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (!fireProjectileInfo.projectilePrefab) return;
            GameObject projectile = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = fireProjectileInfo.owner;
                controller.procChainMask = fireProjectileInfo.procChainMask;
            }
            TeamFilter teamFilter = projectile.GetComponent<TeamFilter>();
            if (teamFilter) teamFilter.teamIndex = DamageReport.TeamOf(fireProjectileInfo.owner);
            ProjectileDamage projectileDamage = projectile.GetComponent<ProjectileDamage>();
            if (projectileDamage)
            {
                projectileDamage.damage = fireProjectileInfo.damage;
                projectileDamage.force = fireProjectileInfo.force;
                projectileDamage.crit = fireProjectileInfo.crit;
                projectileDamage.damageColorIndex = fireProjectileInfo.damageColorIndex;
                if (fireProjectileInfo.damageTypeOverride.HasValue) projectileDamage.damageType = fireProjectileInfo.damageTypeOverride.Value;
            }
            ProjectileSimple simple = projectile.GetComponent<ProjectileSimple>();
            if (simple && fireProjectileInfo.useSpeedOverride) simple.desiredForwardSpeed = fireProjectileInfo.speedOverride;
            StandIn.Report.Add("projectile", $"{HealthComponent.Name(fireProjectileInfo.owner)}: {HealthComponent.Name(fireProjectileInfo.projectilePrefab)}");
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public float procCoefficient = 1f;
        public int catalogIndex = -1;
        [System.NonSerialized]
        public GameObject owner;
        [System.NonSerialized]
        public ProcChainMask procChainMask;

        private Vector3 lastPosition;
        private readonly HashSet<Collider> touched = new HashSet<Collider>();

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        private void Start()
        {
            lastPosition = transform.position;
            if (!ghostPrefab) return;
            ProjectileGhostController ghost = Object.Instantiate(ghostPrefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
            if (ghost) ghost.authorityTransform = transform;
        }

        // Contacts of the travel since the last step, nearest first, each collider once.
        private void FixedUpdate()
        {
            Vector3 position = transform.position;
            Vector3 travel = position - lastPosition;
            Collider[] own = GetComponentsInChildren<Collider>();
            if (travel == Vector3.zero || !own.Any(c => c.enabled))
            {
                lastPosition = position;
                return;
            }
            SphereCollider sphere = GetComponent<SphereCollider>();
            float radius = sphere ? sphere.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.y, transform.lossyScale.z) : 0f;
            Vector3 from = lastPosition;
            lastPosition = position;
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            // The game takes impacts from Unity's collision callbacks; here the stretch moved
            // since the last step is swept instead, with a sphere sized by the SphereCollider and
            // the largest scale axis, or with a ray when there is none, against world and
            // precise-entity layers, triggers included.
            RaycastHit[] hits = radius > 0f
                ? Physics.SphereCastAll(from, radius, travel.normalized, travel.magnitude, mask, QueryTriggerInteraction.Collide)
                : Physics.RaycastAll(new Ray(from, travel.normalized), travel.magnitude, mask, QueryTriggerInteraction.Collide);
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
            {
                if (own.Contains(hit.collider) || touched.Contains(hit.collider)) continue;
                HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
                if (owner && hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.gameObject == owner) continue;
                // A collider stays in touched for the projectile's whole life, so it is reported
                // at most once, where collision callbacks report each new contact.
                touched.Add(hit.collider);
                ProjectileImpactInfo impact = new ProjectileImpactInfo { collider = hit.collider, estimatedPointOfImpact = hit.distance > 0f ? hit.point : from, estimatedImpactNormal = hit.normal };
                foreach (IProjectileImpactBehavior behavior in GetComponents<IProjectileImpactBehavior>()) behavior.OnProjectileImpact(impact);
            }
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public bool updateAfterFiring;
        public float lifetime = 5f;
        private float stopwatch;

        private void Start() => SetForwardSpeed(desiredForwardSpeed);

        private void FixedUpdate()
        {
            if (updateAfterFiring) SetForwardSpeed(desiredForwardSpeed);
            Rigidbody body = GetComponent<Rigidbody>();
            if (!body || body.isKinematic) transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch > lifetime) Destroy(gameObject);
        }

        public void SetForwardSpeed(float speed)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            if (body && !body.isKinematic) body.velocity = transform.forward * speed;
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public bool inheritScaleFromProjectile;
        [System.NonSerialized]
        public Transform authorityTransform;

        private void Update()
        {
            if (!authorityTransform)
            {
                Destroy(gameObject);
                return;
            }
            transform.SetPositionAndRotation(authorityTransform.position, authorityTransform.rotation);
            if (inheritScaleFromProjectile) transform.localScale = authorityTransform.localScale;
        }
    }

    // Deals the projectile's damage to the hurtbox it strikes (or just ends on the world), then ends it.
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        private bool alive = true;

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            if (!alive) return;
            ProjectileController controller = GetComponent<ProjectileController>();
            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
            HurtBox hurtBox = impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null;
            HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
            TeamIndex team = controller && controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None;
            if (victim && !FriendlyFireManager.ShouldDirectHitProceed(victim, team)) return;
            // The game's component has a destroyOnWorld setting, but this one ends on the first
            // contact that passes the team check, whether world or hurtbox.
            alive = false;
            if (victim && projectileDamage)
            {
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = controller ? controller.owner : null, inflictor = gameObject, damage = projectileDamage.damage,
                    crit = projectileDamage.crit, force = transform.forward * projectileDamage.force, position = impactInfo.estimatedPointOfImpact,
                    procChainMask = controller ? controller.procChainMask : default, procCoefficient = controller ? controller.procCoefficient : 1f,
                    damageType = projectileDamage.damageType, damageColorIndex = projectileDamage.damageColorIndex, inflictedHurtbox = hurtBox
                };
                victim.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, victim.gameObject);
            }
            if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, impactInfo.estimatedPointOfImpact, impactInfo.estimatedImpactNormal, true);
            Destroy(gameObject);
        }
    }

    // Components of the game's projectile prefabs that the sources only strip away (no behaviour here).
    public class ProjectileImpactExplosion : MonoBehaviour
    {
    }

    /// <summary>
    /// These bodies are empty here, so a projectile that keeps one neither explodes, sticks nor
    /// leaves a damage zone as the game's would.
    /// </summary>
    public class ProjectileStickOnImpact : MonoBehaviour
    {
    }

    public class ProjectileDotZone : MonoBehaviour
    {
    }
}
