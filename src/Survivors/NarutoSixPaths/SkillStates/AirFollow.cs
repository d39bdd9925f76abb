namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    using HG;
    using RoR2;
    using System.Linq;
    using UnityEngine;

    // Air-strike targeting: the enemy closest to the aim, within range and in line of sight, and a lunge toward it that
    // stops short of its body. No enemy in the cone is a no-lunge, not a lunge into nothing.
    internal static class AirFollow
    {
        public static Vector3 Lunge(CharacterBody body, Ray aim, TeamIndex team, float range, float angle, float stop, float max)
        {
            if (!body)
            {
                return Vector3.zero;
            }
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(team),
                filterByLoS = true,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                sortMode = BullseyeSearch.SortMode.Angle,
                maxDistanceFilter = range,
                maxAngleFilter = angle,
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(body.gameObject);
            // Results are sorted by angle, so this is the enemy closest to the aim line, not the
            // nearest one.
            HurtBox target = search.GetResults().FirstOrDefault();
            if (!target)
            {
                return Vector3.zero;
            }
            Vector3 to = target.transform.position - body.corePosition;
            float distance = to.magnitude;
            // A target at the core itself has no direction to lunge along.
            if (distance < 0.01f)
            {
                return Vector3.zero;
            }
            // At distance 6 with stop 2 and max 5, the lunge is 4. At distance 1.5 it is 0, and
            // past 7 it is capped at 5.
            return to / distance * Mathf.Clamp(distance - stop, 0f, max);
        }
    }
}
