// Stand-in for Risk of Rain 2's attacks and target searches (the game can't be had here): BlastAttack
// (sphere), OverlapAttack (the attacker model's hit boxes), BulletAttack (ray or sphere cast) and
// BullseyeSearch, against the hurtboxes the stand-in physics finds on the entityPrecise layer. Each
// deals a DamageInfo carrying the attack's DamageTypeCombo (and its modded tags) to the health component.
using System.Collections.Generic;
using System.Linq;
using RoR2.Audio;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Each attack turns colliders found on the entityPrecise layer into their HurtBox's
    /// HealthComponent, skips dead victims and those FriendlyFireManager refuses, and calls
    /// TakeDamage and then GlobalEventManager's OnHitEnemy and OnHitAll with the DamageInfo it
    /// builds. BlastAttack keeps the nearest point per victim, deals damage in order of distance,
    /// and scales damage and force by falloff: Linear at distance 3 with radius 6 gives half, and
    /// SweetSpot gives a quarter beyond half the radius. OverlapAttack keeps every victim it struck
    /// in the instance, so later Fire calls skip them, and returns true only when someone new was
    /// hit. BulletAttack casts once per bullet along a spread direction and passes the hits to
    /// hitCallback, nearest first and one per entity, until the callback returns false; the default
    /// callback stops on stopperMask layers. BullseyeSearch deals no damage and only gathers,
    /// filters and sorts the main hurtboxes of team members.
    /// </summary>
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 hitNormal;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public LoSType losType;

        public Result Fire()
        {
            Dictionary<HealthComponent, HitPoint> nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurtBox = collider.GetComponent<HurtBox>();
                HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
                if (!victim || !victim.alive) continue;
                bool self = victim.gameObject == attacker;
                if (self && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                if (!(self && attackerFiltering == AttackerFiltering.AlwaysHitSelf) && !FriendlyFireManager.ShouldSplashHitProceed(victim, teamIndex)) continue;
                Vector3 point = collider.ClosestPoint(position);
                HitPoint hit = new HitPoint { hurtBox = hurtBox, hitPosition = point, hitNormal = (point - position).normalized, distanceSqr = (point - position).sqrMagnitude };
                if (losType == LoSType.NearestHit && Physics.Linecast(position, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                if (!nearest.TryGetValue(victim, out HitPoint old) || hit.distanceSqr < old.distanceSqr) nearest[victim] = hit;
            }
            HitPoint[] hits = nearest.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (HitPoint hit in hits)
            {
                float distance = Mathf.Sqrt(hit.distanceSqr);
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius)
                    : falloffModel == FalloffModel.SweetSpot ? (distance > radius / 2f ? 0.25f : 1f) : 1f;
                HealthComponent victim = hit.hurtBox.healthComponent;
                Vector3 away = hit.hurtBox.transform.position - position;
                if (away == Vector3.zero) away = hit.hitNormal;
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit,
                    force = bonusForce * falloff + baseForce * falloff * away.normalized, procChainMask = procChainMask,
                    procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex,
                    position = hit.hitPosition, inflictedHurtbox = hit.hurtBox
                };
                victim.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, victim.gameObject);
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 forceVector;
        public float pushAwayForce;
        public float damage = 1f;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public HitBoxGroup hitBoxGroup;
        public GameObject hitEffectPrefab;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;

        private readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            bool hitNew = false;
            foreach (HitBox hitBox in hitBoxGroup.hitBoxes)
            {
                if (!hitBox || !hitBox.enabled || !hitBox.gameObject.activeInHierarchy) continue;
                Transform box = hitBox.transform;
                foreach (Collider collider in Physics.OverlapBox(box.position, box.lossyScale * 0.5f, box.rotation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hurtBox = collider.GetComponent<HurtBox>();
                    HealthComponent victim = hurtBox ? hurtBox.healthComponent : null;
                    if (!victim || !victim.alive || ignoredHealthComponentList.Contains(victim) || victim.gameObject == attacker
                        || !FriendlyFireManager.ShouldDirectHitProceed(victim, teamIndex)) continue;
                    ignoredHealthComponentList.Add(victim);
                    hitResults?.Add(hurtBox);
                    hitNew = true;
                    Vector3 point = collider.ClosestPoint(box.position);
                    Vector3 push = (hurtBox.transform.position - (attacker ? attacker.transform.position : box.position)).normalized;
                    DamageInfo damageInfo = new DamageInfo
                    {
                        attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, force = forceVector + pushAwayForce * push,
                        procChainMask = procChainMask, procCoefficient = procCoefficient, damageType = damageType,
                        damageColorIndex = damageColorIndex, position = point, inflictedHurtbox = hurtBox
                    };
                    victim.TakeDamage(damageInfo);
                    GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
                    GlobalEventManager.instance.OnHitAll(damageInfo, victim.gameObject);
                    if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, point, -push, true);
                    if (impactSound != NetworkSoundEventIndex.Invalid) PointSoundManager.EmitSoundServer(impactSound, point);
                }
            }
            return hitNew;
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public Vector3 surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }

        // Returns true when the bullet goes on past this hit.
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage = 1f;
        public float force;
        public float procCoefficient = 1f;
        public float radius;
        public float maxDistance = 200f;
        public bool smartCollision;
        public bool isCrit;
        public LayerMask hitMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public LayerMask stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        public GameObject hitEffectPrefab;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType = DamageTypeCombo.Generic;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public HitCallback hitCallback = DefaultHitCallbackImplementation;

        public void Fire()
        {
            for (int i = 0; i < bulletCount; i++)
            {
                Vector3 direction = aimVector.normalized;
                if (maxSpread > 0f)
                {
                    Vector3 side = Vector3.Cross(direction, Vector3.up);
                    if (side == Vector3.zero) side = Vector3.right;
                    direction = Quaternion.AngleAxis(Random.Range(0f, 360f), direction) * (Quaternion.AngleAxis(Random.Range(minSpread, maxSpread), side) * direction);
                }
                FireSingle(direction);
            }
        }

        private void FireSingle(Vector3 direction)
        {
            int mask = hitMask | stopperMask;
            RaycastHit[] hits = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, maxDistance, mask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastAll(new Ray(origin, direction), maxDistance, mask, QueryTriggerInteraction.Ignore);
            List<GameObject> struck = new List<GameObject> { owner };
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
            {
                HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
                GameObject entity = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : hit.collider.gameObject;
                if (struck.Contains(entity)) continue;
                struck.Add(entity);
                BulletHit bulletHit = new BulletHit
                {
                    direction = direction, point = hit.point, surfaceNormal = hit.normal, distance = hit.distance,
                    collider = hit.collider, hitHurtBox = hurtBox, entityObject = entity
                };
                if (!hitCallback(this, ref bulletHit)) break;
            }
        }

        public static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            if (bulletAttack.hitEffectPrefab) EffectManager.SimpleImpactEffect(bulletAttack.hitEffectPrefab, hitInfo.point, hitInfo.surfaceNormal, true);
            HealthComponent victim = hitInfo.hitHurtBox ? hitInfo.hitHurtBox.healthComponent : null;
            if (victim && victim.alive && FriendlyFireManager.ShouldDirectHitProceed(victim, DamageReport.TeamOf(bulletAttack.owner)))
            {
                float distance = hitInfo.distance;
                float falloff = bulletAttack.falloffModel == FalloffModel.DefaultBullet ? 0.5f + Mathf.Clamp01(Mathf.InverseLerp(60f, 25f, distance)) * 0.5f
                    : bulletAttack.falloffModel == FalloffModel.Buckshot ? 0.25f + Mathf.Clamp01(Mathf.InverseLerp(25f, 7f, distance)) * 0.75f : 1f;
                DamageInfo damageInfo = new DamageInfo
                {
                    attacker = bulletAttack.owner, inflictor = bulletAttack.weapon, damage = bulletAttack.damage * falloff,
                    crit = bulletAttack.isCrit, force = hitInfo.direction * bulletAttack.force * falloff, procChainMask = bulletAttack.procChainMask,
                    procCoefficient = bulletAttack.procCoefficient, damageType = bulletAttack.damageType,
                    damageColorIndex = bulletAttack.damageColorIndex, position = hitInfo.point, inflictedHurtbox = hitInfo.hitHurtBox
                };
                victim.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, victim.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, victim.gameObject);
            }
            return (bulletAttack.stopperMask & (1 << hitInfo.collider.gameObject.layer)) == 0;
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        private struct Candidate
        {
            public HurtBox hurtBox;
            public float dot;
            public float distanceSqr;
        }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public SortMode sortMode = SortMode.Distance;

        private List<Candidate> candidates = new List<Candidate>();

        public void RefreshCandidates()
        {
            candidates = new List<Candidate>();
            float minDot = Mathf.Cos(Mathf.Clamp(maxAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            float maxDot = Mathf.Cos(Mathf.Clamp(minAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            Vector3 forward = searchDirection.normalized;
            for (TeamIndex team = 0; team < TeamIndex.Count; team++)
            {
                if (!teamMaskFilter.HasTeam(team)) continue;
                foreach (TeamComponent member in TeamComponent.GetTeamMembers(team))
                {
                    HurtBox hurtBox = member && member.body ? member.body.mainHurtBox : null;
                    if (!hurtBox) continue;
                    Vector3 to = hurtBox.transform.position - searchOrigin;
                    float distanceSqr = to.sqrMagnitude;
                    if (distanceSqr < minDistanceFilter * minDistanceFilter || distanceSqr > maxDistanceFilter * maxDistanceFilter) continue;
                    float dot = forward == Vector3.zero || to == Vector3.zero ? 1f : Vector3.Dot(forward, to.normalized);
                    if (dot < minDot || dot > maxDot) continue;
                    if (filterByLoS && Physics.Linecast(searchOrigin, hurtBox.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    if (filterByDistinctEntity && candidates.Any(c => c.hurtBox.healthComponent == hurtBox.healthComponent)) continue;
                    candidates.Add(new Candidate { hurtBox = hurtBox, dot = dot, distanceSqr = distanceSqr });
                }
            }
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(c => c.distanceSqr).ToList();
            else if (sortMode == SortMode.Angle) candidates = candidates.OrderByDescending(c => c.dot).ToList();
            else if (sortMode == SortMode.DistanceAndAngle) candidates = candidates.OrderBy(c => c.distanceSqr * (2f - c.dot)).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(c => c.hurtBox.healthComponent && c.hurtBox.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }
}
