/*
 * Runs a barrage special in which nine spinning blades are thrown on a fixed schedule and each one
 * lands as an area blast. On entry the authority captures the aim direction and the body under the
 * crosshair, and these are serialized so other instances throw from the same aim. FixedUpdate
 * throws every blade on all instances for the visuals. On the server each throw also queues a
 * Strike that FixedUpdate lands once its flight time has passed. OnExit lands whatever is still
 * queued and adds the cast's totals to BarrageStats, which keeps counting across casts until
 * Report is called.
 */
using NarutoSixPathsMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using System.Collections.Generic;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    public class BijuuBarrage : BaseSkillState
    {
        public Vector3 aim;
        public GameObject focus;
        /// <summary>
        /// Number of blades thrown so far, which is also the index of the next blade to throw.
        /// </summary>
        int thrown;
        bool crit;
        /// <summary>
        /// Sum of hitCount over every blast this cast has fired, passed to BarrageStats on exit.
        /// </summary>
        int hit;
        /// <summary>
        /// Server-only queue of blades in flight, each waiting for its landing time.
        /// </summary>
        readonly List<Strike> strikes = new List<Strike>();
        /// <summary>
        /// Counts how many strikes have already landed on each target, which raises the damage of
        /// later strikes on that same target.
        /// </summary>
        readonly Dictionary<HealthComponent, int> landed = new System.Collections.Generic.Dictionary<HealthComponent, int>();

        const float range = 70f;
        const int throwCount = 9;
        /// <summary>
        /// Blade i is thrown at 0.3 + 0.1 * i seconds, so the ninth blade (i = 8) leaves at 1.1 s,
        /// well before the 2.1 s duration ends.
        /// </summary>
        const float throwStart = 0.3f;
        const float throwTime = 0.1f;
        const float duration = 2.1f;
        const float landRadius = 6f;
        const float blastDamageCoefficient = 2.2f;

        class Strike
        {
            /// <summary>
            /// The fixedAge at which this strike lands, set as the throw time plus the flight time.
            /// </summary>
            public float at;
            public int index;
            public HealthComponent target;
            public Vector3 point;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                Ray ray = GetAimRay();
                aim = ray.direction;
                focus = Focus(ray);
            }
            if (NetworkServer.active)
            {
                // One crit roll for the cast so every ring hits alike.
                crit = characterBody.RollCrit();
                Bonds.NarutoKizuna.BarrageCast(characterBody);
            }
            PlayCrossfade("Gesture, Override", "OgiCast", "ThrowBomb.playbackRate", 1.3f, 0.08f);
            // Shurikendo gathers chakra then frees the ring — a beat of stillness.
            Components.ChakraShell.Flare(gameObject, 1.8f);
            if (NarutoAssets.awakenEffect && characterBody)
                EffectManager.SpawnEffect(NarutoAssets.awakenEffect, new EffectData { origin = characterBody.corePosition, scale = 2f }, false);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            Modules.StormVoice.Say(gameObject, NarutoVoiceLines.Ogi, 1f, true);
        }

        // Pointing IS aiming: the throws home to what the scope is on.
        GameObject Focus(Ray ray)
        {
            HealthComponent hc = Components.Targets.UnderCrosshair(characterBody, ray, range, NarutoStaticValues.barrageFocusAngle);
            return hc ? hc.gameObject : null;
        }

        // Forward through the crosshair, and the same way level — so the blades
        // stream on the aimed horizontal even when the scope is aimed down.
        void Ways(out Vector3 ahead, out Vector3 level)
        {
            // An aim that is near zero falls back to the character's facing direction.
            ahead = aim.sqrMagnitude > 0.01f ? aim.normalized
                : characterDirection ? characterDirection.forward : transform.forward;
            level = new Vector3(ahead.x, 0, ahead.z);
            // Flattening an aim that points almost straight up or down leaves a tiny vector, so
            // the code falls back to the facing direction there too.
            level = level.sqrMagnitude > 0.01f ? level.normalized
                : characterDirection ? characterDirection.forward : transform.forward;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // This uses a while loop rather than an if, so a frame that skips past several throw
            // times still throws each overdue blade in order.
            while (thrown < throwCount && fixedAge >= throwStart + thrown * throwTime)
                Throw(thrown++);
            if (NetworkServer.active)
                for (int i = strikes.Count - 1; i >= 0; i--)
                    if (strikes[i].at <= fixedAge)
                    {
                        var strike = strikes[i];
                        strikes.RemoveAt(i);
                        Land(strike);
                    }
            // Only the authority ends the state; other instances follow through networked state
            // changes.
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        const float landedGain = 0.15f;

        void Throw(int i)
        {
            Vector3 ahead, level;
            Ways(out ahead, out level);
            // Ring 0 straight from the grip; the clones throw the aimed ring.
            Vector3 spawn;
            if (i == 0)
            {
                Transform grip = FindModelChild("HandR");
                spawn = grip ? grip.position : characterBody.corePosition + Vector3.up;
            }
            else
            {
                // Clones come in pairs, one row per pair. For i=1, n is 0, giving row 0 on the
                // right at 1.8 out, 0.9 up and 0.5 back. For i=2, the same row sits on the left.
                // For i=3, row 1 is on the right at 3.3 out, 1.75 up and 0.85 back. For i=8, row 3
                // is on the left at 6.3 out.
                int n = i - 1;
                int row = n / 2;
                Vector3 side = Vector3.Cross(Vector3.up, level);
                float s = ((n % 2 == 0) ? 1f : -1f) * (1.8f + 1.5f * row);
                Vector3 at = characterBody.footPosition + side * s + Vector3.up * (0.9f + 0.85f * row)
                             - level * (0.5f + 0.35f * row);
                // They appear before they throw — you never miss seeing where it came from.
                Components.ScenicClone clone = Components.ScenicClone.Spawn(at, Quaternion.LookRotation(level), "ThrowBody",
                    0.5f, 1.4f, GetModelTransform());
                spawn = clone ? clone.Middle + Vector3.up * 0.7f : at + Vector3.up * 1.7f;
                Util.PlaySound(NarutoSounds.cloneAppear, gameObject);
            }
            // Pointing makes the throws home on what the scope is on; nothing
            // there means the blades fly true on the aimed line.
            CharacterBody focused = focus ? focus.GetComponent<CharacterBody>() : null;
            // If the focus is missing or dead, the blade picks the nearest valid body in the
            // forward cone from its own spawn point.
            if (!focused || !focused.healthComponent || !focused.healthComponent.alive)
                focused = Ahead(spawn, ahead);
            Vector3 aimPoint = focused ? focused.corePosition : Straight(spawn, ahead);
            // Flight time is distance divided by speed, clamped to the configured minimum and
            // maximum, so very near and very far targets still take a bounded time.
            float flyTime = Mathf.Clamp(Vector3.Distance(spawn, aimPoint) / NarutoStaticValues.barrageSpeed, NarutoStaticValues.barrageFlightMin, NarutoStaticValues.barrageFlightMax);
            GameObject blade = NarutoAssets.BijuuShuriken(i);
            if (blade)
                Components.HomingFlight.Begin(Instantiate(blade, spawn, Quaternion.identity),
                    focused, aimPoint, flyTime, 0.4f + 0.25f * (i % 3));
            Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
            // The aim point is stored as a fallback landing spot in case the target is gone by the
            // time the strike lands.
            if (NetworkServer.active) strikes.Add(new Strike{ at = fixedAge + flyTime,
                index = i, target = focused ? focused.healthComponent : null, point = aimPoint });
        }

        CharacterBody Ahead(Vector3 from, Vector3 ahead)
        {
            TeamIndex team = GetTeam();
            CharacterBody best = null;
            // Starting at range squared means no body 70 or more units away can be chosen. The
            // strict comparison keeps the first of two bodies at equal distance.
            float bestSqr = range * range;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HealthComponent hc = body ? body.healthComponent : null;
                if (!hc || !hc.alive || body == characterBody) continue;
                Vector3 offset = body.corePosition - from;
                float sqr = offset.sqrMagnitude;
                if (sqr >= bestSqr || Vector3.Angle(ahead, offset) > NarutoStaticValues.barrageAheadAngle) continue;
                // This skips bodies that the friendly-fire rules would not let this team hit.
                if (!FriendlyFireManager.ShouldDirectHitProceed(hc, team)) continue;
                bestSqr = sqr;
                best = body;
            }
            return best;
        }

        // The wall wins the aim, so a blade never claims something behind it.
        static Vector3 Straight(Vector3 from, Vector3 ahead)
        {
            // This raycast only checks world geometry, so it ends the straight line at the first
            // wall rather than at a creature.
            if (Physics.Raycast(from, ahead, out RaycastHit hit, NarutoStaticValues.barrageStraight, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                return hit.point;
            return from + ahead * NarutoStaticValues.barrageStraight;
        }

        void Land(Strike strike)
        {
            // A target that is still alive is hit where it stands now; otherwise the blast goes
            // off at the point stored at throw time.
            Vector3 point = strike.target && strike.target.alive && strike.target.body
                ? strike.target.body.corePosition : strike.point;
            GameObject burst = NarutoAssets.BijuuBurst(strike.index);
            if (burst) EffectManager.SpawnEffect(burst, new EffectData
            {
                origin = point, scale = 6f
            }, true);
            // For example, the first strike on a target uses prior 0 for a coefficient of 2.2, and
            // the third strike uses prior 2 for 2.2 * 1.3 = 2.86. A strike with no target gets no
            // increase.
            int prior = 0;
            if (strike.target)
            {
                landed.TryGetValue(strike.target, out prior);
                landed[strike.target] = prior + 1;
            }
            // This adds a one-second stun on top of the special damage type.
            DamageTypeCombo barrage = DamageTypeCombo.GenericSpecial; barrage.damageType |= DamageType.Stun1s;
            BlastAttack blast = new BlastAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = point, radius = landRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = blastDamageCoefficient * (1f + prior * landedGain)
                             * Components.Gudodama.Bonus(characterBody) * characterBody.damage,
                baseForce = 900f, crit = crit, damageType = barrage,
                procCoefficient = 1f, losType = BlastAttack.LoSType.None
            };
            NarutoDamage.MarkBarrage(blast);
            // Adds how many bodies this blast struck to the cast's running total.
            hit += blast.Fire().hitCount;
        }

        public override void OnExit()
        {
            // A cast cut mid-flight still lands the blades already in the air.
            if (NetworkServer.active)
            {
                // This lands every queued strike at once, whatever its landing time, and then
                // clears the queue so none can land twice.
                foreach (Strike strike in strikes)
                    Land(strike);
                strikes.Clear();
                BarrageStats.Count(thrown, hit);
            }
            base.OnExit();
        }

        /// <summary>
        /// Nothing short of death can interrupt the barrage.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        // Remote clients predict projectiles and wounds from the same aim.
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The writes must stay in the same order as the reads in OnDeserialize.
            writer.Write(aim);
            writer.Write(focus);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            aim = reader.ReadVector3();
            focus = reader.ReadGameObject();
        }
    }

    public static class BarrageStats
    {
        /// <summary>
        /// Static totals that are shared by every cast until Report clears them.
        /// </summary>
        static int casts, shuriken, hit;
        public static void Count(int thrown, int hitCount) { casts++; shuriken += thrown; hit += hitCount; }

        public static string Report()
        {
            string text = $"\n    barrage: {casts} casts, {shuriken} shuriken, hits {hit};";
            // Reading the report resets all three counters, so each report covers only the casts
            // since the last one.
            casts = shuriken = hit = 0;
            return text;
        }
    }
}
