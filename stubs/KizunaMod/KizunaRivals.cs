// Working replacement for KizunaMod (the maker's other mod, not to be had here): rival fights.
// A rival is a master another mod registers; Fight stands for the real mod's choice of stage: it
// lays the arena and spawns the rival there as a boss. A KizunaRivalBoss on the rival's body keeps
// it alive through phase one, plays the mod's transition state and then phase two. Beating the
// rival calls each registered mastery reward for the players' bodies of that name.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KizunaMod
{
    public static class KizunaRivals
    {
        static readonly Dictionary<string, GameObject> rivals = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Action<CharacterBody, int>> masteries = new Dictionary<string, Action<CharacterBody, int>>();
        static CharacterMaster fighting;

        public static void Register(string key, bool enabled, GameObject masterPrefab)
        {
            if (enabled)
            {
                rivals[key] = masterPrefab;
            }
        }

        public static void RegisterMastery(string bodyName, bool enabled, Action<CharacterBody, int> reward)
        {
            if (enabled)
            {
                masteries[bodyName] = reward;
            }
        }

        // the host's way in (the real mod picks a stage): an arena around center whose pool lies
        // there too, the rival spawned 25 m out facing back along facing (toward the players)
        public static CharacterBody Fight(string key, Vector3 center, Vector3 facing, float poolRadius = 60f)
        {
            facing = Kizuna.Level(facing, Vector3.forward);
            KizunaArena.current = new KizunaArena
            {
                center = center,
                pool = center,
                poolRadius = poolRadius,
                poolFacing = facing,
                poolGiant = center - facing * 40f
            };
            var master = UnityEngine.Object.Instantiate(rivals[key]).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            NetworkServer.Spawn(master.gameObject);
            fighting = master;
            StandIn.Report.Add("kizuna", "rival: " + key);
            Vector3 spot = Kizuna.Ground(center - facing * 25f, 10f, 30f);
            CharacterBody body = master.SpawnBody(spot, Quaternion.LookRotation(facing));
            TeleportHelper.TeleportBody(body, spot);
            return body;
        }

        internal static void OnDeath(DamageReport report)
        {
            if (!fighting || report.victimMaster != fighting)
            {
                return;
            }
            fighting = null;
            KizunaArena.current = null;
            StandIn.Report.Add("kizuna", "rival beaten");
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body && body.isPlayerControlled && masteries.TryGetValue(Kizuna.NameOf(body), out var reward))
                {
                    reward(body, 1);
                }
            }
        }
    }

    public class KizunaRivalBoss : MonoBehaviour, IOnIncomingDamageServerReceiver, IOnTakeDamageServerReceiver
    {
        public SerializableEntityStateType transitionState;
        public string phaseTwoNameToken;
        public string phaseTwoSubtitleToken;
        // phase two's health against phase one's
        public float phaseTwoHealth = 1f;
        // the longest the change may last before phase two starts anyway
        public float longestChange = 15f;

        [NonSerialized] public int phase = 1;
        [NonSerialized] public bool changing;
        [NonSerialized] public float paceBoost = 1f;
        // the guard bar (a blank placeholder): its fill, below zero hidden
        [NonSerialized] public float guard = -1f;
        [NonSerialized] public Color guardColor;

        private CharacterBody body;
        private float changedAt;

        private void Awake() => body = GetComponent<CharacterBody>();

        public void SetGuard(float fraction, Color color)
        {
            guard = fraction;
            guardColor = color;
        }

        // phase one never dies: its last point of health starts the change
        public void OnIncomingDamageServer(DamageInfo damageInfo)
        {
            if (phase == 1)
            {
                damageInfo.damageType.damageType |= DamageType.NonLethal;
            }
        }

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (phase == 1 && !changing && body.healthComponent.combinedHealth <= 1.01f)
            {
                changing = true;
                changedAt = Time.fixedTime;
                StandIn.Report.Add("kizuna", "rival changing");
                EntityStateMachine.FindByCustomName(gameObject, "Body").SetNextState((EntityState)Activator.CreateInstance(transitionState.stateType));
            }
        }

        public void PhaseTwo()
        {
            if (phase >= 2)
            {
                return;
            }
            phase = 2;
            changing = false;
            body.baseMaxHealth *= phaseTwoHealth;
            body.levelMaxHealth *= phaseTwoHealth;
            if (!string.IsNullOrEmpty(phaseTwoNameToken))
            {
                body.baseNameToken = phaseTwoNameToken;
            }
            if (!string.IsNullOrEmpty(phaseTwoSubtitleToken))
            {
                body.subtitleNameToken = phaseTwoSubtitleToken;
            }
            body.RecalculateStats();
            body.healthComponent.health = body.healthComponent.fullHealth;
            StandIn.Report.Add("kizuna", "rival phase two");
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            if (changing && Time.fixedTime - changedAt > longestChange)
            {
                PhaseTwo();
            }
            // a faster pace: the rival's skills recharge paceBoost times as fast
            if (paceBoost > 1f && body.skillLocator)
            {
                foreach (GenericSkill skill in body.skillLocator.allSkills)
                {
                    skill.RunRecharge(Time.fixedDeltaTime * (paceBoost - 1f));
                }
            }
        }
    }

    public class KizunaArena
    {
        public static KizunaArena current;

        public Vector3 center;
        public Vector3 pool;
        public float poolRadius;
        // where the giant stands at the pool's edge, and the way it looks into the pool
        public Vector3 poolGiant;
        public Vector3 poolFacing;

        public bool InPool(Vector3 at, float margin)
        {
            Vector3 offset = at - pool;
            float height = offset.y;
            offset.y = 0f;
            return poolRadius > 0f && offset.magnitude <= poolRadius + margin && height <= margin;
        }

        // a body thrown along a falling arc that lands at `to`
        public void Throw(CharacterBody body, Vector3 to)
        {
            CharacterMotor motor = body.characterMotor;
            Vector3 from = body.footPosition;
            float flight = Mathf.Clamp(Vector3.Distance(from, to) / 30f, 0.6f, 1.6f);
            motor.Motor.ForceUnground(0.1f);
            motor.disableAirControlUntilCollision = true;
            motor.velocity = (to - from) / flight - 0.5f * flight * Physics.gravity;
            StandIn.Report.Add("kizuna", "thrown: " + Kizuna.NameOf(body));
        }

        public void MoveDuel(Vector3 at) => center = at;

        public void Tremble(float strength)
        {
            ShakeEmitter.CreateSimpleShakeEmitter(center, new Wave { amplitude = strength, frequency = 12f }, 0.5f + 0.1f * strength, 300f, true);
        }
    }

    public static class KizunaBossCinematic
    {
        public enum Kind
        {
            Entrance,
            Transform
        }

        // the cinematic playing (a blank placeholder: the camera is not drawn)
        public static CharacterBody body;
        public static Kind kind;
        public static float until;
        public static Vector3? camera;

        public static void Play(CharacterBody of, Kind what, float seconds, Vector3? cameraAt = null)
        {
            body = of;
            kind = what;
            until = Time.time + seconds;
            camera = cameraAt;
            StandIn.Report.Add("kizuna", $"cinematic {what} {seconds:0.##}s");
        }

        public static void Stop(CharacterBody of)
        {
            if (body == of)
            {
                body = null;
            }
        }
    }

    // a leap from one spot to another: its time from the distance at speed (kept between shortest
    // and longest) and a hop of the given height (below zero: a quarter of the distance)
    public struct KizunaLeap
    {
        private Vector3 from;
        private Vector3 to;
        private float height;

        public float Duration { get; private set; }

        public static KizunaLeap Plan(Vector3 from, Vector3 to, float speed, float shortest, float longest, float height)
        {
            float distance = Vector3.Distance(from, to);
            return new KizunaLeap
            {
                from = from,
                to = to,
                height = height >= 0f ? height : distance * 0.25f,
                Duration = Mathf.Clamp(distance / speed, shortest, longest)
            };
        }

        public Vector3 At(float t)
        {
            t = Mathf.Clamp01(t);
            return Vector3.Lerp(from, to, t) + Vector3.up * (4f * height * t * (1f - t));
        }
    }
}
