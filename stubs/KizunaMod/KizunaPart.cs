// Working replacement for KizunaMod (the maker's other mod, not to be had here): the base state of
// a body's part in a bond, and the spots and times of the bonds' combos. Both partners' parts get
// the same combo, mark (target), forward and right, so every spot computed here is the same for both.
using System.Collections.Generic;
using EntityStates;
using KizunaMod.Bonds;
using RoR2;
using UnityEngine;

namespace KizunaMod
{
    public abstract class KizunaPart : BaseState
    {
        public KizunaCombo combo;
        public Vector3 target;
        public Vector3 forward;
        public Vector3 right;
        public CharacterBody partner;

        private readonly HashSet<string> passed = new HashSet<string>();
        private bool hovering;
        private Vector3 hoverAt;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && (combo == null || fixedAge >= combo.duration))
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;

        // a spot in the bond's frame: beside the mark (side), along forward, and up
        protected Vector3 Frame(float side, float along, float up = 0f) => target + right * side + forward * along + Vector3.up * up;

        // true on the first tick at or past the cue
        protected bool Passed(string cue)
        {
            if (passed.Contains(cue) || fixedAge < combo[cue])
            {
                return false;
            }
            passed.Add(cue);
            return true;
        }

        // stand still, falling if in the air
        protected void Hold()
        {
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
            }
        }

        // stay where the body is, held up against gravity
        protected void Hover()
        {
            if (!hovering)
            {
                hovering = true;
                hoverAt = characterBody.footPosition;
            }
            Track(hoverAt, 100f);
        }

        // move the feet toward a spot at up to speed
        protected void Track(Vector3 feet, float speed)
        {
            if (!isAuthority || !characterMotor)
            {
                return;
            }
            Vector3 velocity = (feet - characterBody.footPosition) / Time.fixedDeltaTime;
            characterMotor.moveDirection = Vector3.zero;
            characterMotor.velocity = Vector3.ClampMagnitude(velocity, speed);
            if (velocity.y > 0f && characterMotor.isGrounded)
            {
                characterMotor.Motor.ForceUnground(0.1f);
            }
        }

        protected void Face(Vector3 direction)
        {
            if (isAuthority && characterDirection)
            {
                direction = Kizuna.Level(direction, characterDirection.forward);
                characterDirection.moveVector = direction;
                characterDirection.forward = direction;
            }
        }

        // the body set down on the ground at a spot; returns where its feet are
        protected Vector3 Appear(Vector3 feet)
        {
            Vector3 spot = Kizuna.Ground(feet, 3f, 12f);
            if (isAuthority)
            {
                TeleportHelper.TeleportBody(characterBody, spot);
                if (characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                }
            }
            return spot;
        }

        // the finisher: a blast at the mark of the combo's radius and damage, ready to fire
        protected BlastAttack FinalBlast(DamageTypeCombo type)
        {
            return new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = target + Vector3.up,
                radius = combo.radius,
                baseDamage = damageStat * combo.damage,
                procCoefficient = 1f,
                crit = RollCrit(),
                damageType = type,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
        }

        // a transform of the partner's: one it published, else a child of its model
        protected Transform PartnerChild(string name)
        {
            if (!partner)
            {
                return null;
            }
            Transform published = Kizuna.Published(partner.gameObject, name);
            if (published)
            {
                return published;
            }
            Transform model = partner.modelLocator ? partner.modelLocator.modelTransform : null;
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            return locator ? locator.FindChild(name) : null;
        }

        // from one spot to another along a hop of the given height (t from 0 to 1)
        public static Vector3 Arc(Vector3 from, Vector3 to, float t, float height)
        {
            t = Mathf.Clamp01(t);
            return Vector3.Lerp(from, to, t) + Vector3.up * (4f * height * t * (1f - t));
        }
    }

    public static class KizunaCombos
    {
        static Vector3 Right(Vector3 forward) => Vector3.Cross(Vector3.up, forward).normalized;

        // Nine Beasts: nine shurikens fan out over the hovering hero, then dive one after another to
        // a ring around the mark; the ninth falls into the mark itself
        public static float NineDiveStart(KizunaCombo c, int i) => c["leap"] + i * c["diveStep"];

        public static Vector3 NineShurikenSpot(KizunaCombo c, Vector3 target, Vector3 forward, int i)
        {
            float k = i / 8f;
            return target + Vector3.up * (c["hoverHeight"] + 2.5f + 2f * Mathf.Sin(Mathf.PI * k)) + Right(forward) * Mathf.Lerp(-c["fan"], c["fan"], k);
        }

        public static Vector3 NineStrikeSpot(KizunaCombo c, Vector3 target, Vector3 forward, int i)
        {
            return i >= 8 ? target : Kizuna.Ground(target + Quaternion.AngleAxis(45f * i, Vector3.up) * forward * c["strikeRing"], 3f, 6f);
        }

        // Truth Cleaver: the orbs strike the mark one by one, then take places in a fan above it
        public static float TruthOrbHit(KizunaCombo c, int i) => c["orbs"] + c["hitLead"] + i * c["hitStep"];

        public static Vector3 TruthOrbPlace(KizunaCombo c, Vector3 target, Vector3 forward, int i)
        {
            return target + Vector3.up * c["placeHeight"] + Quaternion.AngleAxis(Mathf.Lerp(-80f, 80f, i / 8f), forward) * Vector3.up * c["placeRing"];
        }

        // Truth Reflected: a ring of mirrors above the mark; each orb reaches its mirror in turn and
        // copies rain from the mirrors, round after round
        public static int HakuMirrorCount(KizunaCombo c) => Mathf.RoundToInt(c["mirrors"]);

        public static int TruthCopies(KizunaCombo c) => Mathf.RoundToInt(c["copies"]);

        public static float TruthEnter(KizunaCombo c, int i) => c["orbs"] + c["enterTime"] + i * c["enterStep"];

        public static float TruthRain(KizunaCombo c, int mirror, int copy) => c["rain"] + (copy * HakuMirrorCount(c) + mirror) * c["rainStep"];

        public static Vector3 HakuMirror(KizunaCombo c, Vector3 target, Vector3 forward, int i)
        {
            return target + Vector3.up * c["mirrorHeight"] + Quaternion.AngleAxis(360f * i / HakuMirrorCount(c), Vector3.up) * forward * c["mirrorRing"];
        }

        // Eclipse: nine orbs on a ring facing along forward around the sun; from "close" the ring
        // turns and shrinks until "dark" (t is the time since "close")
        public static Vector3 EclipseOrb(KizunaCombo c, Vector3 target, Vector3 forward, int o, float t)
        {
            float closing = Mathf.Clamp01(t / Mathf.Max(0.1f, c["dark"] - c["close"]));
            float angle = 40f * o + c["spin"] * Mathf.Max(0f, t);
            return target + Vector3.up * c["sunHeight"]
                + Quaternion.AngleAxis(angle, forward) * Vector3.up * Mathf.Lerp(c["ringRadius"], c["darkRadius"], closing);
        }

        // Yin and Yang: the two halves circle the mark opposite each other from the meeting, and
        // close in to one through the merge (t is the time since "meet")
        public static Vector3 YinYangSpot(KizunaCombo c, Vector3 target, Vector3 forward, bool dark, float t)
        {
            float merging = Mathf.Clamp01((t - (c["merge"] - c["meet"])) / Mathf.Max(0.05f, c["burst"] - c["merge"]));
            float angle = (dark ? 180f : 0f) + c["spin"] * t;
            return target + Vector3.up * c["halfHeight"] + Quaternion.AngleAxis(angle, Vector3.up) * Right(forward) * (c["circle"] * (1f - merging));
        }

        // Kurama Kumite: where the hands come down - either side of the mark, before it, then the mark
        public static Vector3 KumiteHandSpot(KizunaCombo c, Vector3 target, Vector3 forward, int k)
        {
            Vector3 side = Right(forward) * c["handGap"];
            Vector3 spot = k == 0 ? target + side : k == 1 ? target - side : k == 2 ? target + forward * c["handGap"] : target;
            return Kizuna.Ground(spot, 3f, 6f);
        }
    }
}
