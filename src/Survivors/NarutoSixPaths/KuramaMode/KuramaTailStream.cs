using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    /// <summary>
    /// The five tails while the Kurama model is shown: they stream behind the body, sway and bob
    /// with its movement, lash at random and drop into a lower stance in combat. Each tail is a
    /// chain of four bones plus its end bone, and each segment is aimed at the next one's live
    /// position.
    /// </summary>
    [DefaultExecutionOrder(10002)]
    public class KuramaTailStream : MonoBehaviour
    {
        private const string P = "3nrv02t0 "; // the tail bones' name prefix

        private const float spread = 48f;        // sideways opening of a side tail, degrees
        private const float middleSwing = 28f;   // swing of a centre tail, degrees
        private const float curl = 8f;
        private const float swayAcross = 18f;    // sideways sway, degrees
        private const float swayRate = 1.25f;    // and how fast it oscillates, rad/s
        private const float swayUp = 11f;        // the slow vertical bob, degrees
        private const float swayUpRate = 0.9f;
        private const float ripple = 13f;        // per-segment ripple, degrees, lagging by rippleLag per segment
        private const float rippleRate = 2.6f;
        private const float rippleLag = 0.8f;
        private const float lashFrom = 1.1f, lashTo = 2.4f;   // seconds between random lashes
        // A lash lifts and opens one tail along a half sine over lashTime seconds.
        private const float lashUp = 24f, lashOut = 16f, lashTime = 0.65f;
        private const float clearAngle = 32f, lowCurl = 7f, lowSpread = 30f;
        private const float combatBlendRate = 3.5f;       // towards the in-combat stance, ~0.28 s
        private const float liftLag = 1.3f, liftLagMax = 28f;   // climbing and falling tilt the tails against the motion, clamped
        /// <summary>
        /// Per-tail values indexed by chain number, so each array needs exactly five entries, one
        /// per chain built in Start. Pitches and opens are degrees, and phases are radians that
        /// keep the tails from swaying in unison.
        /// </summary>
        private static readonly float[] pitches = { 38f, 50f, 20f, 46f, 34f };
        private static readonly float[] opens = { -8f, 14f, 0f, 16f, -6f };
        private static readonly float[] lowPitches = { -12f, -9f, -15f, -10f, -13f };
        private static readonly float[] phases = { 0f, 1.7f, 3.1f, 4.4f, 5.6f };
        private float[] sides;
        private Transform[][] chains;
        private Transform shownBy;
        private Renderer tails;
        private MaterialPropertyBlock block;
        private CharacterModel model;
        /// <summary>
        /// The first lash comes one second after spawn.
        /// </summary>
        private float nextLash = 1f;
        /// <summary>
        /// -1 means no tail has been picked yet, so no lash plays.
        /// </summary>
        private int lashChain = -1;
        private float lashAge;
        /// <summary>
        /// combat and weight both stay within 0..1; combat blends towards the low stance and weight
        /// eases the whole pose in.
        /// </summary>
        private float combat, weight, shownFor, speed, lift;
        private Vector3 lastPosition;
        public bool alwaysLow;   // forces the in-combat stance

        // Seconds for the tails to blend in once the model is shown.
        private const float easeIn = 0.45f;
        /// <summary>
        /// Distances to the nearest tail point: full opacity from 8 units out, down to fadeLeast at
        /// 3 or closer. fadeLeast is also the share by which side tails close up at full travel.
        /// </summary>
        private const float fadeFar = 8f, fadeNear = 3f, fadeLeast = 0.2f;

        private void Start()
        {
            model = GetComponent<CharacterModel>();
            var loc = GetComponent<ChildLocator>();
            shownBy = loc ? loc.FindChild("NarutoSixPathsKurama") : null;
            var tailTip = loc ? loc.FindChild("NarutoSixPathsKuramaTails") : null;
            tails = tailTip ? tailTip.GetComponent<Renderer>() : null;
            block = new MaterialPropertyBlock();

            // Bones per chain, equal to the class constant n that LateUpdate uses. Bones are
            // numbered straight through the tails, so tail 2 uses bones 09 to 12 and ends at
            // "12nub".
            const int n = 4;
            chains = new Transform[5][];
            sides = new float[5];
            var all = new Dictionary<string, Transform>();
            // Inactive bones are included so the chains are found even while the model starts
            // hidden.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith(P)) all[t.name] = t;
            for (int tail = 0; tail < 5; tail++)
            {
                var b = new Transform[n + 1];
                for (int i = 0; i < n; i++)
                    all.TryGetValue(P + "tail bone" + (tail * n + i + 1).ToString("00"), out b[i]);
                // The chain's end is its "nub" bone.
                all.TryGetValue(P + "tail bone" + (tail * n + n).ToString("00") + "nub", out b[n]);
                chains[tail] = b;
                // Which side of the body this tail ends on, in model space; 0 for a centre tail.
                if (b[0] && b[n])
                {
                    var d = transform.InverseTransformPoint(b[n].position) - transform.InverseTransformPoint(b[0].position);
                    // A nub less than 0.5 model units off centre sideways counts as a centre tail.
                    sides[tail] = Mathf.Abs(d.x) > 0.5f ? Mathf.Sign(d.x) : 0f;
                }
            }
            int found = 0;
            foreach (var c in chains)
                if (Array.TrueForAll(c, bone => bone)) found++;
            Log.Info($"KuramaTailStream: {found} of 5 tail chains found, sides {string.Join(", ", sides)}");
            // Seeds the last position so the first frame doesn't read as a jump in speed.
            lastPosition = transform.position;
        }

        private void LateUpdate()
        {
            // The floor keeps the speed and climb divisions finite on a frame with no time step.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            var d = transform.position - lastPosition;
            // Frame-rate independent smoothing of horizontal speed at rate 4: about 63% of the way
            // to the new value after 0.25 s.
            speed = Mathf.Lerp(speed, new Vector3(d.x, 0f, d.z).magnitude / dt, 1f - Mathf.Exp(-dt * 4f));
            // The clamp keeps a teleport from producing a huge climb rate.
            float climbRate = Mathf.Clamp(d.y / dt, -40f, 40f);
            // Example: climbing at 10 units/s gives a tilt of -13 degrees, and falling at 30 gives
            // +39, clamped to 28.
            lift = Mathf.Lerp(lift, Mathf.Clamp(-climbRate * liftLag, -liftLagMax, liftLagMax), 1f - Mathf.Exp(-dt * 6f));
            lastPosition = transform.position;

            bool on = shownBy && shownBy.gameObject.activeInHierarchy;
            shownFor = on ? shownFor + dt : 0f;
            // Hiding the model resets shownFor, so every reappearance eases in again. At 0.225 s
            // shown, weight is 0.5.
            weight = on ? Mathf.Clamp01(shownFor / easeIn) : 0f;

            var body = model ? model.body : null;
            bool low = alwaysLow || (body && !body.outOfCombat);
            // Updated before the early return so the stance is already current when the model
            // reappears.
            combat = Mathf.MoveTowards(combat, low ? 1f : 0f, dt * combatBlendRate);
            // Returning here also skips Fade, so the renderer keeps its last fade while hidden.
            if (weight <= 0f || chains == null) return;

            // The body's heading flattened onto the ground; the tails stream opposite to it,
            // pitching about the flat sideways axis and opening about world up.
            var up = Vector3.up;
            var fwd = Vector3.ProjectOnPlane(transform.forward, up);
            // Fallback when the body faces straight up or down and its forward has no ground
            // component.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.ProjectOnPlane(transform.up, up);
            fwd.Normalize();
            var sideways = Vector3.Cross(up, fwd);
            var axis = -fwd;

            // Speed is divided by swayAcross's value, so ridden is 0.5 at 9 units/s and 1 from 18
            // up.
            float ridden = Mathf.Clamp01(speed / swayAcross); // ride-along travel fades as the fox slows to a standstill
            float t = Time.time;

            nextLash -= dt;
            if (nextLash <= 0f)
            {
                nextLash = UnityEngine.Random.Range(lashFrom, lashTo);
                // The upper bound is exclusive, so any of the five tails can be picked, including
                // the previous one. Lashes never overlap because lashTime is shorter than
                // lashFrom.
                lashChain = UnityEngine.Random.Range(0, chains.Length);
                lashAge = 0f;
            }
            lashAge += dt;

            // One lash at a time, a half-sine bump on the chosen tail.
            float lash = lashChain >= 0 && lashAge < lashTime
                ? Mathf.Sin(lashAge / lashTime * Mathf.PI)
                : 0f;

            for (int c = 0; c < chains.Length; c++)
            {
                var chain = chains[c];
                if (chain == null || !Array.TrueForAll(chain, bone => bone)) continue;
                float phase = phases[c];
                // 1 at a standstill, down to 0.6 at full travel.
                float motion = 1f - 0.4f * ridden; // it streams behind while its fox keeps moving, then settles back in
                float strike = c == lashChain ? lash : 0f;

                // Example: tail 1 (side +1) opens 48 + 14 = 62 degrees at rest, 49.6 at full
                // travel, plus up to 16 during a lash.
                float open = sides[c] != 0f
                    ? sides[c] * ((spread + opens[c]) * (1f - fadeLeast * ridden) + lashOut * strike)
                    : middleSwing * Mathf.Sin(t * swayRate * rippleLag + phase);
                open += swayAcross * motion * Mathf.Sin(t * swayRate + phase);
                float pitch = pitches[c] * (1f - 0.4f * ridden) + swayUp * motion * Mathf.Sin(t * swayUpRate + phase * liftLag) + (lashUp * strike);
                float lowOpen = sides[c] != 0f
                    ? sides[c] * ((lowSpread + opens[c] * 0.4f) * (1f - 0.25f * ridden) + curl * strike)
                    : middleSwing * 0.4f * Mathf.Sin(t * swayRate * rippleLag + phase);
                lowOpen += swayAcross * 0.7f * motion * Mathf.Sin(t * swayRate + phase);
                float lowPitch = lowPitches[c] + swayUp * 0.45f * motion * Mathf.Sin(t * swayUpRate + phase * liftLag)
                               + lowCurl * 1.2f * strike;
                open = Mathf.Lerp(open, lowOpen, combat);
                // lift is added after the blend so climbing and falling tilt both stances.
                pitch = Mathf.Lerp(pitch, lowPitch, combat) + lift;

                // Aim each segment at the next one's current position, blended in by weight.
                for (int i = 0; i < n; i++)
                {
                    var bone = chain[i];
                    var aim = chain[i + 1].position - bone.position;
                    // Coincident bones give no direction to aim from.
                    if (aim.sqrMagnitude < 1e-6f) continue;
                    // Each segment lags 0.8 rad behind the one before it, so the ripple travels
                    // towards the tip.
                    float segOpen = open + ripple * motion * Mathf.Sin(t * rippleRate + phase - i * rippleLag);
                    float segPitch = pitch
                        + Mathf.Lerp(i == 0 ? 12f : (i - 1) * 8f, i == 0 ? -6f : (i - 1) * 7f, combat);
                    // The stream direction is pitched about the flat sideways axis first, then
                    // opened about world up.
                    var want = Quaternion.AngleAxis(segOpen, up) * (Quaternion.AngleAxis(segPitch, sideways) * axis);
                    var aimRotation = Quaternion.FromToRotation(aim.normalized, want);
                    // At weight 1 the segment ends up pointing exactly along want. Going root to
                    // tip means each aim uses the child positions already moved by the parent's
                    // turn.
                    bone.rotation = Quaternion.Slerp(Quaternion.identity, aimRotation, weight) * bone.rotation;
                }
            }

            Fade();
        }

        /// <summary>
        /// The Start local of the same name must keep this value.
        /// </summary>
        private const int n = 4;

        /// <summary>
        /// Fades the tails as the camera comes close to the nearest tail point, keeping any lower
        /// fade already set on the renderer.
        /// </summary>
        private void Fade()
        {
            var cam = Camera.main;
            if (!tails || !cam || !tails.gameObject.activeInHierarchy) return;
            var from = cam.transform.position;
            float nearest = float.MaxValue;
            foreach (var c in chains)
            {
                if (c == null) continue;
                for (int i = 0; i < c.Length; i++)
                {
                    if (!c[i]) continue;
                    // Squared distances are compared, with a single square root afterwards.
                    // Segment midpoints count too, so a long segment passing the camera fades the
                    // tails.
                    nearest = Mathf.Min(nearest, (c[i].position - from).sqrMagnitude);
                    if (i + 1 < c.Length && c[i + 1])
                        nearest = Mathf.Min(nearest, ((c[i].position + c[i + 1].position) * 0.5f - from).sqrMagnitude);
                }
            }
            // Example: a nearest point 5.5 units away gives InverseLerp 0.5 and a fade of 0.6.
            float fade = Mathf.Lerp(fadeLeast, 1f, Mathf.InverseLerp(fadeNear, fadeFar, Mathf.Sqrt(nearest)));
            tails.GetPropertyBlock(block);
            float existing = block.GetFloat("_Fade");
            // A stored 0 counts as no fade set; otherwise the lower of the two values wins.
            block.SetFloat("_Fade", Mathf.Min(fade, existing > 0f ? existing : 1f));
            tails.SetPropertyBlock(block);
        }
    }
}
