/*
 * Runs the Ashura Ogi and three other skill states, plus a static tally of Ogi results.
 * AshuraShuriken holds a charge pose while the authority reads the gauge into power and the server
 * spends it. When the charge ends, the authority picks a landing point and target and hands all
 * three to AshuraThrow. AshuraThrow releases two shuriken on a timed schedule, retargets while the
 * target dies before the first strike, and has the server fire one blast per strike, reporting
 * each to OgiStats. ChakraGrip and RasenShurikenThrow are standalone timed states that reach, grab
 * and strike, or throw a projectile.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Ogi;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    /// <summary>
    /// The charge phase. Leaving for AshuraThrow keeps the avatar up, while leaving any other way
    /// dismisses it in OnExit.
    /// </summary>
    public class AshuraShuriken : BaseSkillState, IOgiState
    {
        /// <summary>
        /// Computed only on the authority and sent to other peers by OnSerialize. Mathf.Lerp clamps
        /// it later, so values outside 0 to 1 act as the nearest end.
        /// </summary>
        private float power;
        /// <summary>
        /// Set by ModifyNextState, which runs before OnExit, so OnExit knows whether the throw
        /// follows.
        /// </summary>
        private bool throwing;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                // Read before the server spends the gauge below. On a host both blocks run in this
                // order, so the reading still sees the full gauge.
                power = OgiController.Power(characterBody, OgiController.Gauge(characterBody));
            }
            if (NetworkServer.active)
            {
                // The gauge spend, the bond call and the 2.9 s buff run on the server only.
                OgiGauge.SpendAll(characterBody);
                Bonds.NarutoKizuna.OgiCast(characterBody);
                characterBody.AddTimedBuff(NarutoBuffs.ashuraBuff, 2.9f);
            }
            // The avatar starts on every peer and is told whether this peer is the authority.
            AshuraAvatar.Begin(gameObject, NarutoStaticValues.ashuraChargeDuration, isAuthority);
            PlayCrossfade("Gesture, Override", "AshuraPose", "ThrowBomb.playbackRate", 1.4f, 0.1f);
            ChakraShell.Flare(gameObject, 2.5f);
            if (NarutoAssets.awakenEffect && characterBody)
            {
                EffectManager.SpawnEffect(NarutoAssets.awakenEffect,
                    new EffectData { origin = characterBody.corePosition, scale = 2.4f }, false);
            }
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Ogi);
        }

        public void Again() { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority leaves the charge, once ashuraChargeDuration has passed. The next
            // state's fields travel to other peers through AshuraThrow.OnSerialize.
            if (!isAuthority || fixedAge < NarutoStaticValues.ashuraChargeDuration) return;
            Vector3 to = Landing(GetAimRay(), out CharacterBody target);
            // The target is passed as a GameObject because that is what AshuraThrow serializes.
            outer.SetNextState(new AshuraThrow
            {
                power = power,
                to = to,
                target = target ? target.gameObject : null
            });
        }

        // Where the throw lands: a body the aim hits directly, else the
        // nearest enemy around the hit point. With nothing hit, the
        // farthest body along a wide cast of the aim, then the enemy
        // closest to the aim within a narrow cone.
        private Vector3 Landing(Ray aim, out CharacterBody target)
        {
            TeamIndex team = GetTeam();
            // First pass is a precise ray against world and hurtboxes. Hitting a wall also counts,
            // and the seek below then looks for an enemy near that spot.
            if (Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, NarutoStaticValues.ashuraRange,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                HurtBox box = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                HealthComponent struck = box ? box.healthComponent : null;
                // A live body the team may hit directly wins. Otherwise Nearest searches
                // ashuraSeekRadius around the hit point, and if that is empty the bare hit point
                // is the landing.
                target = struck && struck.alive && struck.body
                         && FriendlyFireManager.ShouldDirectHitProceed(struck, team)
                    ? struck.body
                    : AshuraThrow.Nearest(hit.point, NarutoStaticValues.ashuraSeekRadius, team, characterBody);
                return target ? target.corePosition : hit.point;
            }
            target = null;
            // Starting at -1 lets the first valid pass be taken even at distance 0. Later passes
            // replace it only when strictly farther, so the farthest body along the cast wins.
            float far = -1f;
            Vector3 at = aim.GetPoint(NarutoStaticValues.ashuraRange);
            const float radius = 3f;
            // This cast uses QueryTriggerInteraction.Collide, unlike the ray above, so trigger
            // colliders are reported too.
            foreach (RaycastHit pass in Physics.SphereCastAll(aim, radius, NarutoStaticValues.ashuraRange,
                         LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = pass.collider.GetComponent<HurtBox>();
                HealthComponent struck = box ? box.healthComponent : null;
                if (!struck || !struck.alive || !struck.body
                    || ReferenceEquals(struck.gameObject, gameObject)
                    || !FriendlyFireManager.ShouldDirectHitProceed(struck, team)
                    || pass.distance <= far) continue;
                far = pass.distance;
                target = struck.body;
                at = struck.body.corePosition;
            }
            if (target) return at;
            // Third pass, used only when the cast found no body. It keeps enemies in line of
            // sight, within range and within 15 degrees of the aim, sorted by angle, so the first
            // live result is the one nearest the crosshair.
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(team),
                filterByLoS = true,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                sortMode = BullseyeSearch.SortMode.Angle,
                maxDistanceFilter = NarutoStaticValues.ashuraRange,
                maxAngleFilter = 15f
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            foreach (HurtBox box in search.GetResults())
            {
                HealthComponent struck = box ? box.healthComponent : null;
                if (!struck || !struck.alive || !struck.body) continue;
                target = struck.body;
                return target.corePosition;
            }
            // With no body in any pass, the throw lands at full range along the aim and the target
            // stays null.
            return at;
        }

        public override void ModifyNextState(EntityState nextState)
        {
            base.ModifyNextState(nextState);
            throwing = nextState is AshuraThrow;
        }

        // Handing on to the throw keeps the avatar up; the throw ends it.
        public override void OnExit()
        {
            // Any exit other than into AshuraThrow dismisses the avatar over 0.3 s and clears the
            // pose.
            if (!throwing)
            {
                AshuraAvatar.End(gameObject, 0.3f);
                PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }

        /// <summary>
        /// Only power is sent, because the landing is chosen by the authority and travels in
        /// AshuraThrow's own serialization.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(power);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            power = reader.ReadSingle();
        }
    }

    // The throws: two shuriken released in turn at a target they
    // follow in flight, each landing with its own burst and blast.
    public class AshuraThrow : BaseSkillState, IOgiState
    {
        public float power;
        public Vector3 to;
        public GameObject target;
        /// <summary>
        /// The released shuriken, indexed by throw order, so Follow can retarget both of them.
        /// </summary>
        private readonly GameObject[] flying = new GameObject[2];
        private CharacterBody followed;
        /// <summary>
        /// Once this is false, Follow returns at once and `to` keeps its last value.
        /// </summary>
        private bool following;
        /// <summary>
        /// Seconds from a release to its strike, fixed at entry and shared by both shuriken.
        /// </summary>
        private float flight;
        /// <summary>
        /// thrown and struck count from 0 to 2 and drive the schedule in FixedUpdate.
        /// </summary>
        private int thrown;
        private int struck;
        /// <summary>
        /// Rolled only on the server, which is the only peer that fires the blast.
        /// </summary>
        private bool crit;

        // The nearest living body within the radius that the team may hit.
        public static CharacterBody Nearest(Vector3 point, float radius, TeamIndex team, CharacterBody self)
        {
            CharacterBody best = null;
            float reach = radius * radius;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HealthComponent health = body ? body.healthComponent : null;
                if (!health || !health.alive || ReferenceEquals(body, self)) continue;
                float sqr = (body.corePosition - point).sqrMagnitude;
                if (sqr >= reach || !FriendlyFireManager.ShouldDirectHitProceed(health, team)) continue;
                reach = sqr;
                best = body;
            }
            return best;
        }

        private void Follow()
        {
            if (!following) return;
            // When the followed body is gone or dead, a replacement near the current landing point
            // is sought only while nothing has struck yet. After the first strike, following stops
            // and the second shuriken lands where the target last was.
            if (!followed || !followed.healthComponent || !followed.healthComponent.alive)
            {
                followed = struck == 0 ? Nearest(to, NarutoStaticValues.ashuraSeekRadius, GetTeam(), characterBody) : null;
                following = followed;
                // Both shuriken slots are retargeted, including the new null when no replacement
                // was found.
                foreach (GameObject fly in flying) HomingFlight.Turn(fly, followed);
            }
            if (followed) to = followed.corePosition;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            followed = target ? target.GetComponent<CharacterBody>() : null;
            // Follow runs right away so a target that died during the hand-off is replaced before
            // flight time is measured.
            following = followed;
            Follow();
            AshuraAvatar ashura = AshuraAvatar.Of(gameObject);
            if (ashura) ashura.Throw();
            // This point, 5 units above the core, is used only for the flight time and the shake.
            Vector3 mouth = characterBody.corePosition + Vector3.up * 5f;
            // Example: if distance over ashuraShurikenSpeed gave 1.2 s, flight is clamped to 0.7;
            // a very close landing is raised to 0.14.
            flight = Mathf.Clamp(Vector3.Distance(mouth, to) / NarutoStaticValues.ashuraShurikenSpeed, 0.14f, 0.7f);
            if (NetworkServer.active) crit = characterBody.RollCrit();
            PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", 0.6f, 0.05f);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Throw);
            ShakeEmitter.CreateSimpleShakeEmitter(mouth,
                new Wave { amplitude = 2.5f, frequency = 20f, cycleOffset = 0f }, 0.3f, 30f, true);
        }

        public void Again() { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Follow runs first so `to` is current for releases and strikes. Shuriken i leaves at
            // i × ashuraSecondAfter and strikes flight seconds later, and each loop catches up on
            // every step already due. Example: with a gap of 0.3 and flight 0.5, throws come at 0
            // and 0.3 and strikes at 0.5 and 0.8.
            Follow();
            while (thrown < 2 && fixedAge >= thrown * NarutoStaticValues.ashuraSecondAfter) Fly(thrown++);
            while (struck < 2 && fixedAge >= struck * NarutoStaticValues.ashuraSecondAfter + flight) Strike(struck++);
            // The authority ends the state ashuraLinger seconds after the second strike's time.
            if (isAuthority && fixedAge >= NarutoStaticValues.ashuraSecondAfter + flight + NarutoStaticValues.ashuraLinger) outer.SetNextStateToMain();
        }

        // Releases one shuriken from the avatar, turned toward the
        // landing point and sent homing on the followed target.
        private void Fly(int i)
        {
            AshuraAvatar ashura = AshuraAvatar.Of(gameObject);
            // The avatar is told whether this is the second shuriken. Without an avatar, nothing
            // flies, but the sound still plays.
            GameObject shuriken = ashura ? ashura.Release(i == 1) : null;
            if (shuriken)
            {
                // Skips turning when the shuriken already sits on the point, where LookRotation would
                // get a zero vector.
                if ((to - shuriken.transform.position).sqrMagnitude > 0.01f)
                {
                    shuriken.transform.rotation = Quaternion.LookRotation(to - shuriken.transform.position);
                }
                HomingFlight.Begin(shuriken, followed, to, flight);
                flying[i] = shuriken;
            }
            Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
        }

        private void Strike(int i)
        {
            // Example: power 0.5 puts the radius midway between ashuraRadiusMin and
            // ashuraRadiusMax. The shake reaches four times that radius.
            float radius = Mathf.Lerp(NarutoStaticValues.ashuraRadiusMin, NarutoStaticValues.ashuraRadiusMax, power);
            ShakeEmitter.CreateSimpleShakeEmitter(to,
                new Wave { amplitude = 5f, frequency = 18f, cycleOffset = 0f }, 0.6f, radius * 4f, true);
            // The burst goes out from the authority; the blast is the server's.
            if (isAuthority)
            {
                // The first strike uses the gold burst and the second the dark one, spawned once
                // from the authority and sent to other peers.
                GameObject burst = i == 1 ? NarutoAssets.giantBurstDarkEffect : NarutoAssets.giantBurstGoldEffect;
                if (burst) EffectManager.SpawnEffect(burst, new EffectData { origin = to, scale = radius }, true);
            }
            // Everything below, including the stats count, runs on the server only.
            if (!NetworkServer.active) return;
            DamageTypeCombo type = DamageTypeCombo.Generic;
            type.damageType |= DamageType.Stun1s;
            BlastAttack attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = to,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = Mathf.Lerp(NarutoStaticValues.ashuraDamageMin, NarutoStaticValues.ashuraDamageMax, power) * characterBody.damage,
                baseForce = 2500f,
                bonusForce = Vector3.down * 1500f,
                crit = crit,
                damageType = type,
                procCoefficient = 1f,
                losType = BlastAttack.LoSType.None
            };
            NarutoDamage.MarkOgi(attack);
            int hits = attack.Fire().hitCount;
            // Only the first strike passes power, so each cast counts once. The second passes -1
            // and adds its hits only.
            OgiStats.Count(i == 0 ? power : -1f, hits);
        }

        public override void OnExit()
        {
            // The throw always ends the avatar, which was kept up from the charge.
            AshuraAvatar.End(gameObject, 0.6f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }

        /// <summary>
        /// power, `to` and target are written, so peers that did not choose them start the throw
        /// with the same values.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(power);
            writer.Write(to);
            writer.Write(target);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            power = reader.ReadSingle();
            to = reader.ReadVector3();
            target = reader.ReadGameObject();
        }
    }

    // Running totals of Ogi casts, their power and hits, read out and
    // reset by Report.
    public static class OgiStats
    {
        private static int casts;
        private static float power;
        private static int hit;
        public static void Count(float castPower, int hitCount)
        {
            // A negative power adds hits without counting a cast.
            if (castPower >= 0)
            {
                casts += 1;
                power += castPower;
            }
            hit += hitCount;
        }
        public static string Report()
        {
            // Dividing by at least 1 makes the average read 0.00 when there were no casts. The
            // totals are then reset.
            string line = "\n    ogi: " + casts + " casts, power avg " + (power / Mathf.Max(1, casts)).ToString("0.00") + ", hits " + hit + ";";
            casts = 0;
            hit = 0;
            power = 0f;
            return line;
        }
    }

    // Chakra Grip: the arms reach to the point under the crosshair,
    // root and pull in what they catch there, then strike it.
    public class ChakraGrip : BaseSkillState
    {
        /// <summary>
        /// Chosen on the authority in OnEnter and serialized, so the arms reach for the same spot
        /// on every peer.
        /// </summary>
        public Vector3 point;
        private bool grabbed;
        private bool met;
        private bool dealt;
        private bool crit;

        private static float meetAt => 0.46f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) point = Point(GetAimRay());
            if (NetworkServer.active) crit = characterBody.RollCrit();
            ChakraArms.Begin(gameObject, point, NarutoStaticValues.gripRadius);
            PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate", 0.7f, 0.05f);
            StartAimMode(meetAt + 0.4f, false);
            ChakraShell.Flare(gameObject, meetAt + 0.3f);
            Util.PlaySound(NarutoSounds.armSwing, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Dash, 0.5f, false);
        }

        // The body under the crosshair, else the aim point, dropped to
        // the ground when the ground is close below it.
        private Vector3 Point(Ray aim)
        {
            HealthComponent mark = Targets.UnderCrosshair(characterBody, aim, NarutoStaticValues.gripRange, NarutoStaticValues.gripFocusAngle);
            Vector3 at = mark ? mark.body.corePosition : Targets.AimPoint(gameObject, aim, NarutoStaticValues.gripRange);
            // The probe starts 0.5 above the point and reaches 5 down, so ground up to 4.5 below,
            // or just under 0.5 above, becomes the point.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit,
                    5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) at = hit.point;
            return at;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Each flag makes its step run once. The order is grab at gripReachTime, meet at 0.46,
            // strike at 0.51, and the authority exits at 0.60.
            if (!grabbed && fixedAge >= NarutoStaticValues.gripReachTime)
            {
                grabbed = true;
                Grab();
            }
            if (!met && fixedAge >= meetAt)
            {
                met = true;
                Meet();
            }
            if (!dealt && fixedAge >= meetAt + 0.05f)
            {
                dealt = true;
                Strike();
            }
            if (isAuthority && fixedAge >= meetAt + 0.14f) outer.SetNextStateToMain();
        }

        // Every enemy in reach of the point is entangled; all but bosses
        // and champions are pulled in close around it.
        private void Grab()
        {
            if (!NetworkServer.active) return;
            TeamIndex team = GetTeam();
            List<CharacterBody> taken = new List<CharacterBody>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HealthComponent health = body ? body.healthComponent : null;
                if (!health || !health.alive || ReferenceEquals(body, characterBody)) continue;
                // Reach adds the body's own radius, so large bodies are caught from farther out.
                float reach = NarutoStaticValues.gripRadius + body.radius;
                if ((body.corePosition - point).sqrMagnitude > reach * reach) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(health, team)) continue;
                taken.Add(body);
            }
            foreach (CharacterBody body in taken)
            {
                body.AddTimedBuff(RoR2Content.Buffs.Entangle, NarutoStaticValues.gripHoldTime);
                // Bosses and champions are entangled but not pulled.
                if (body.isBoss || body.isChampion) continue;
                // The horizontal offset is clamped to 1.5 plus the body radius, and the core is
                // lifted by the core-to-foot height, putting the feet at the point's height.
                // Example: a radius-1 body 5 units east is pulled to 2.5 east.
                Vector3 side = body.corePosition - point;
                side.y = 0f;
                side = Vector3.ClampMagnitude(side, 1.5f + body.radius);
                Vector3 at = point + side + Vector3.up * (body.corePosition.y - body.footPosition.y);
                GripPull.Begin(body, at, 0.26f);
            }
        }

        // The meeting: shake, sound and the burst effect.
        private void Meet()
        {
            Vector3 at = point + Vector3.up;
            ShakeEmitter.CreateSimpleShakeEmitter(at,
                new Wave { amplitude = 3f, frequency = 20f, cycleOffset = 0f }, 0.3f, 35f, true);
            Util.PlaySound(NarutoSounds.armHit, gameObject);
            // Only the authority spawns the burst and sends it to others, while shake and sound
            // play on each peer.
            if (isAuthority && NarutoAssets.hammerBurstEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect,
                    new EffectData { origin = at, scale = 4.2f }, true);
            }
        }

        // The blast at the grab's point, where the pulled targets rest.
        private void Strike()
        {
            if (!NetworkServer.active) return;
            DamageTypeCombo type = DamageTypeCombo.GenericUtility;
            type.damageType |= DamageType.Stun1s;
            // The blast sits one unit above the point, stuns and has no force, so pulled bodies
            // stay put.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = point + Vector3.up,
                radius = NarutoStaticValues.gripBlastRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = NarutoStaticValues.gripDamageCoefficient * characterBody.damage,
                baseForce = 0f,
                crit = crit,
                damageType = type,
                procCoefficient = 1f,
                losType = BlastAttack.LoSType.None
            }.Fire();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(point);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            point = reader.ReadVector3();
        }
    }

    // Rasenshuriken: the ball held in the left palm, thrown as a
    // projectile.
    public class RasenShurikenThrow : BaseSkillState
    {
        private float duration;
        private bool thrown;
        private GameObject held;

        public override void OnEnter()
        {
            base.OnEnter();
            // Scaled by attack speed; doubling it halves the throw, the aim hold and the release
            // time.
            duration = NarutoStaticValues.shurikenThrowDuration / attackSpeedStat;
            PlayCrossfade("Gesture, Override", "Throw", "ThrowBomb.playbackRate",
                duration * 1.6f, 0.05f);
            StartAimMode(duration + 0.6f, false);
            Transform palm = FindModelChild("PalmL");
            if (palm && NarutoAssets.shurikenHandPrefab)
            {
                // A visual ball parented to the left palm. It is removed on release or on exit,
                // whichever comes first.
                held = Object.Instantiate(NarutoAssets.shurikenHandPrefab, palm);
                held.transform.localPosition = Vector3.zero;
                held.transform.rotation = Quaternion.identity;
            }
            Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Throw, 0.6f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The release comes at the shurikenThrowAt fraction of the duration.
            if (!thrown && fixedAge >= duration * NarutoStaticValues.shurikenThrowAt) Throw();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void Throw()
        {
            // Set first so the interrupt priority and OnExit see the throw even on peers that fire
            // nothing.
            thrown = true;
            if (held) Object.Destroy(held);
            Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
            // Removing the held ball and the sound happen on every peer, but only the authority
            // fires the projectile.
            if (!isAuthority || !NarutoAssets.shurikenProjectile) return;
            Ray aim = GetAimRay();
            // Damage is damageStat, with zero force and shurikenSpeed as the speed override.
            ProjectileManager.instance.FireProjectile(NarutoAssets.shurikenProjectile, aim.origin,
                Util.QuaternionSafeLookRotation(aim.direction), gameObject, damageStat, 0f, RollCrit(),
                DamageColorIndex.Default, null, NarutoStaticValues.shurikenSpeed);
        }

        public override void OnExit()
        {
            if (held) Object.Destroy(held);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the release only PrioritySkill can interrupt; after it, anything can.
            return thrown ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }
    }
}
