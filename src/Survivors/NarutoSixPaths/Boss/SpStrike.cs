using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    internal static class SpStrike
    {
        private static bool hooked;
        private static readonly List<Later> later = new List<Later>();

        internal static void Init()
        {
            // Subscribes only once, however often Init is called.
            if (hooked) return;
            hooked = true;
            RoR2Application.onFixedUpdate += Tick;
            // Pending blows belong to the stage that scheduled them, so a new stage drops them
            // unrun.
            Stage.onServerStageBegin += delegate { later.Clear(); };
        }

        // Run an action a moment from now, on the server only; anything still pending is dropped when a new stage begins.
        internal static void After(float seconds, Action action)
        {
            if (!NetworkServer.active || action == null) return;
            // The time is absolute: After(1.5) called at fixedTime 100 fires on the first tick
            // where fixedTime reaches 101.5.
            later.Add(new Later { at = Time.fixedTime + seconds, action = action });
        }

        private static void Tick()
        {
            if (!NetworkServer.active || later.Count == 0) return;

            float now = Time.fixedTime;
            // Walks backwards so RemoveAt never shifts an entry not yet visited. An action that
            // calls After appends past i, so it waits for the next tick even with zero or negative
            // seconds.
            for (int i = later.Count - 1; i >= 0; i--)
            {
                if (later[i].at > now) continue;
                Action action = later[i].action;
                // Removed before it runs, so an action that throws is not retried on every later
                // tick.
                later.RemoveAt(i);
                // One failing action is logged and the sweep carries on with the rest.
                try { action(); } catch (Exception e) { Log.Error("the Six Paths rival's delayed blow failed: " + e); }
            }
        }

        // A foe is any living body on another team than the rival's, leaving out bodies with no team and neutral ones.
        internal static bool Foe(CharacterBody body, TeamIndex team)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive) return false;

            TeamIndex other = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            return other != team && other != TeamIndex.None && other != TeamIndex.Neutral;
        }

        internal static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        // A circle on the floor, with a little of the ground's relief allowed either side — being "in" a blast is never a question of
        // whether you stand exactly on its centre, and a target on an incline is no safer for being a metre or two off it.
        // The radius is a little flattering: these fights already gift the player ample safety, and a strike that grazes counts as hit
        // is what keeps "the answer is to stand somewhere else" from sometimes meaning "the answer is to stand two pixels over".
        internal static bool InCircle(Vector3 center, float radius, CharacterBody body, float above = 6f, float below = 4f)
        {
            Vector3 foot = body.footPosition;
            float rise = foot.y - center.y;
            // Both vertical bounds are exclusive: with the defaults a foot 5.9 m up is in, 6 m is
            // out.
            if (rise >= above || rise <= -below) return false;

            // The body radius is added in quadrature, not linearly: a 10 m zone and a 1 m body
            // reach √101 ≈ 10.05 m, not 11.
            return Flat(foot - center).sqrMagnitude <= radius * radius + body.radius * body.radius;
        }

        internal static bool InSector(Vector3 apex, Vector3 forward, float radius, float halfAngle, CharacterBody body, float above = 6f)
        {
            Vector3 to = body.corePosition - apex;
            // Height is measured from the core, not the feet, with a fixed 8 m below.
            if (to.y > above || to.y < -8f) return false;

            to = Flat(to);
            // Unlike the circle, the sector grows its radius linearly by the body radius.
            if (to.sqrMagnitude > (radius + body.radius) * (radius + body.radius)) return false;

            // A body standing almost on the apex counts as inside whatever its angle.
            if (to.sqrMagnitude < 4f) return true;

            return Vector3.Angle(Flat(forward), to) <= halfAngle;
        }

        internal static bool InStrip(Vector3 start, Vector3 forward, float length, float halfWidth, CharacterBody body, float above = 6f)
        {
            forward = Flat(forward).normalized;
            Vector3 foot = body.footPosition;
            Vector3 to = foot - start;
            if (to.y > above || to.y < -6f) return false;

            float along = Vector3.Dot(Flat(to), forward);
            // Cross(up, forward) is the horizontal unit sideways vector, so across is lateral
            // distance in metres.
            float across = Mathf.Abs(Vector3.Dot(Flat(to), Vector3.Cross(Vector3.up, forward)));
            // The strip is padded by the body radius on every side, including behind its start.
            return along > -body.radius && along < length + body.radius && across < halfWidth + body.radius;
        }

        // Whether the weak point has a clear line to the player, with nothing of the world in between.
        internal static bool Exposed(Vector3 heart, CharacterBody body)
        {
            // Only world geometry blocks the line; other characters do not.
            return !Physics.Linecast(heart, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // Settle a point onto the stage floor — the quick descent lands where it lands, but the lunge and the follow-through
        // strikes want to know the ground themselves instead of assuming a flat arena, which the Trial's ruins are very much not.
        internal static Vector3 Ground(Vector3 at, float above = 3f, float below = 25f)
        {
            // The ray starts `above` over the point and reaches `below` under it. If no floor is
            // found, the point is returned unchanged.
            if (Physics.Raycast(at + Vector3.up * above, Vector3.down, out RaycastHit hit, above + below, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return at;
        }

        // A hit with no ability attached, passed through the body's real incoming-damage pipeline, so shields and armour
        // settle here exactly as they would anywhere else.
        internal static int Hit(CharacterBody attacker, Func<CharacterBody, bool> inside, float coefficient, Func<CharacterBody, Vector3> push,
            DamageTypeCombo type, float proc = 1f, HashSet<HealthComponent> already = null, GameObject effect = null)
        {
            if (!NetworkServer.active || !attacker) return 0;

            // An attacker with no team component is treated as Monster.
            TeamIndex team = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Monster;
            int hit = 0;

            // Read once for the whole sweep, so a swing either lands a crit on everything it touches or on nothing — re-rolling per
            // target would make one hit of this read as two different characters.
            bool crit = attacker.RollCrit();

            // Works on a snapshot, because TakeDamage can kill bodies and change the live list
            // mid-loop.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!Foe(body, team) || !inside(body)) continue;
                HealthComponent health = body.healthComponent;
                // A set shared across calls lets each HealthComponent be struck only once over
                // several sweeps. It is filled only with bodies that passed the foe and zone
                // tests.
                if (already != null && !already.Add(health)) continue;

                DamageInfo info = new DamageInfo
                {
                    attacker = attacker.gameObject,
                    inflictor = attacker.gameObject,
                    damage = coefficient * attacker.damage,
                    crit = crit,
                    position = body.corePosition,
                    force = push != null ? push(body) : Vector3.zero,
                    procCoefficient = proc,
                    damageType = type,
                    damageColorIndex = DamageColorIndex.Default,
                    inflictedHurtbox = body.mainHurtBox
                };
                health.TakeDamage(info);

                // Called by hand so on-hit and on-any-hit item effects fire as they would for an
                // ordinary attack, scaled by proc.
                GlobalEventManager.instance.OnHitEnemy(info, body.gameObject);
                GlobalEventManager.instance.OnHitAll(info, body.gameObject);
                if (effect) EffectManager.SpawnEffect(effect, new EffectData { origin = body.corePosition, scale = 1.5f }, true);
                hit++;
            }
            return hit;
        }

        internal static int Blast(CharacterBody attacker, Vector3 at, float radius, float coefficient, float force, float lift,
            DamageTypeCombo type, float proc = 1f)
        {
            // The radius also serves as the height window above and below the centre.
            return Hit(attacker, body => InCircle(at, radius, body, radius, radius), coefficient,
                body => Flat(body.corePosition - at).normalized * force + Vector3.up * lift, type, proc);
        }

        // The hit reacts by being thrown directly away from the point.
        internal static Func<CharacterBody, Vector3> Away(Vector3 from, float force, float lift)
        {
            return body =>
            {
                Vector3 away = Flat(body.corePosition - from);
                // A body within 0.1 m of the point has no usable direction, so it is thrown along
                // world forward.
                return (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * force + Vector3.up * lift;
            };
        }

        // A short camera shake around a point.
        internal static void Shake(Vector3 at, float intensity, float duration, float range)
        {
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = intensity, frequency = 22f, cycleOffset = 0f },
                duration, range, true);
        }

        // A hard, even pull toward a point, clamped to the ground plane so it is a drag rather than a throw.
        internal static void Pull(CharacterBody victim, Vector3 toward, float speed)
        {
            if (!victim) return;

            Vector3 flat = Flat(toward - victim.footPosition);
            // Within 1 m of the target point the pull does nothing.
            if (flat.sqrMagnitude < 1.0f) return;
            flat.Normalize();

            if (victim.characterMotor)
            {
                PhysForceInfo force = PhysForceInfo.Create();
                force.force = flat * speed;
                // massIsOne makes the impulse act as a velocity change regardless of the victim's
                // mass.
                force.massIsOne = true;
                force.doNotExceed = true;
                victim.characterMotor.ApplyForceImpulse(ref force);
            }
            else if (victim.rigidbody)
            {
                // This overwrites the rigidbody's velocity rather than adding to it.
                victim.rigidbody.velocity = flat * speed;
            }
        }

        // Entangle holds the body where it stands, and disabling its skills keeps it from acting until the stun runs out.
        internal static void Stun(CharacterBody victim, float seconds)
        {
            if (!NetworkServer.active || !victim) return;

            victim.AddTimedBuff(RoR2Content.Buffs.Entangle, seconds);
            victim.AddTimedBuff(DLC2Content.Buffs.DisableAllSkills, seconds);
        }

        internal static List<CharacterBody> Foes(TeamIndex team)
        {
            List<CharacterBody> survivors = new List<CharacterBody>();
            List<CharacterBody> others = new List<CharacterBody>();

            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!Foe(body, team)) continue;
                (body.isPlayerControlled ? survivors : others).Add(body);
            }

            // Player-controlled foes are preferred. Other foes are returned only when no
            // player-controlled one is alive, and the list is empty if there are none.
            return survivors.Count > 0 ? survivors : others;
        }

        private struct Later
        {
            public float at;
            public Action action;
        }
    }
}
