/*
 * Aiming helpers shared by the Kurama skill states. Point turns an aim ray into a world target,
 * Mouth finds the muzzle on the current model, and FireSmall launches one scattered small ball
 * from that muzzle toward a target. A caller typically passes its aim ray through Point and hands
 * the result to FireSmall, which calls Mouth itself for the origin.
 */
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    internal static class KuramaAim
    {
        // What the player is looking at: the ground hit, or a nearer enemy close to the aim line.
        public static Vector3 Point(BaseState state, Ray aim, float range)
        {
            RaycastHit hit;
            // The ground target is the first world-geometry hit within range, with triggers
            // ignored. With no hit it is the point at full range along the ray, so a result always
            // exists.
            var ground = Physics.Raycast(aim, out hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : aim.GetPoint(range);

            // Only the authority runs the enemy search; other peers get just the ground point.
            if (!state.isAuthority)
                return ground;

            // Candidates are enemies of the caller's team, in line of sight, within range and
            // inside a 5 degree cone around the ray. They are ordered by angle, so the one nearest
            // the crosshair is checked first.
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(state.GetTeam()),
                filterByLoS = true,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = range,
                maxAngleFilter = 5f,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(state.outer.gameObject);

            foreach (var candidate in search.GetResults())
            {
                // An enemy is taken only if it is alive and nearer to the ray origin than the
                // ground point. Enemies beyond the ground hit are skipped, and the ground point is
                // returned when no enemy qualifies.
                if (candidate && candidate.healthComponent && candidate.healthComponent.alive
                    && Vector3.Distance(aim.origin, candidate.transform.position) < Vector3.Distance(aim.origin, ground))
                    return candidate.transform.position;
            }
            return ground;
        }

        // The muzzle the skills fire from.
        public static Vector3 Mouth(BaseState state)
        {
            var model = state.outer.commonComponents.modelLocator;
            // If the model, its ChildLocator or a child named KuramaMouth is missing, the muzzle
            // falls back to the body's core position raised 3 units.
            var children = model && model.modelTransform ? model.modelTransform.GetComponent<ChildLocator>() : null;
            var mouth = children != null ? children.FindChild("KuramaMouth") : null;
            return mouth
                ? mouth.position
                : state.outer.commonComponents.characterBody.corePosition + Vector3.up * 3f;
        }

        // One Tailed Beast Ball at `target`, with a little scatter of its own.
        public static void FireSmall(BaseState state, Vector3 target, float damage, float radius, bool crit)
        {
            if (!KuramaContent.smallBallProjectile)
                return;

            var origin = Mouth(state);
            var direction = (target - origin).normalized;
            // Scatter is a yaw of up to ±barrageSpread degrees about world up, then a pitch of up
            // to half that about the horizontal axis across the shot. With barrageSpread 3 that is
            // ±3° sideways and ±1.5° vertically.
            direction = Quaternion.AngleAxis(Random.Range(-KuramaStaticValues.barrageSpread, KuramaStaticValues.barrageSpread), Vector3.up) *
                        Quaternion.AngleAxis(Random.Range(-KuramaStaticValues.barrageSpread, KuramaStaticValues.barrageSpread) * 0.5f, Vector3.Cross(Vector3.up, direction)) *
                        direction;

            // The projectile flies at barrageSpeed rather than the prefab's own speed.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = KuramaContent.smallBallProjectile,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = state.outer.gameObject,
                damage = damage,
                force = radius,
                crit = crit,
                speedOverride = KuramaStaticValues.barrageSpeed,
                useSpeedOverride = true
            });
        }
    }
}
