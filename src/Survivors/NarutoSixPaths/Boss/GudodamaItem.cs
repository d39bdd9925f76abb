/*
 * Keeps each wearer's count of ready orbs as a buff, and turns a qualifying hit into an orb flight
 * followed by an area blast. SixPathsItems.OnServerDamageDealt passes each qualifying hit to
 * Behavior.Hit, which writes down when the thrown orb returns. Behavior.FixedUpdate runs on the
 * server only and turns that list into the buff count. Look, added by Behavior, reads the count
 * each frame to draw the spheres. Init must run first: until readyBuff exists, FixedUpdate and
 * OnDestroy skip the buff and Look draws nothing.
 */
using NarutoSixPathsMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // The Truth-Seeking Orbs item's behaviour.
    public static class GudodamaItem
    {
        // Levels 1 / 2 / 3 hold 3 / 5 / 9 orbs. At level 3, every 9th throw is a big one
        // that hits wider and knocks harder.
        private static readonly int[] orbs = { 3, 5, 9 };
        /// <summary>
        /// Indexed by level minus one, and multiplied by the owner's damage when the blast lands.
        /// For example, level 1 with 12 damage gives 12 × 4 = 48. A big throw uses bigDamage
        /// instead.
        /// </summary>
        private static readonly float[] damage = { 4f, 5.5f, 5.5f };
        private const float radius = 4f;          // throw reach, metres
        private const float bigDamage = 25f;      // flat rate (2500% of the wearer's damage)
        private const float bigRadius = 8f;
        /// <summary>
        /// A hit that comes sooner than this after lastThrow is dropped, not queued.
        /// </summary>
        private const float every = 1f;           // minimum seconds between throws
        /// <summary>
        /// Each throw stores now + 3 in away, and FixedUpdate drops that entry once fixedTime
        /// reaches it.
        /// </summary>
        private const float returnTime = 3f;      // an orb thrown comes back after this
        /// <summary>
        /// The same delay is used for the visual flight and for SpStrike.After, so the blast lands
        /// as the orb arrives.
        /// </summary>
        private const float flight = 0.25f;
        /// <summary>
        /// Counted on thrown, which also counts throws made at lower levels. After 7 throws at
        /// level 2, the second throw at level 3 is the 9th in total and so is big.
        /// </summary>
        private const int bigEvery = 9;           // at level 3, every 9th throw is the big one

        /// <summary>
        /// Stays null until Init; every reader checks it.
        /// </summary>
        public static BuffDef readyBuff;          // the orbs ready at a wearer's back

        public static void Init(AssetBundle bundle)
        {
            Sprite readyIcon = bundle.LoadAsset<Sprite>("texNarutoSixPathsGudodamaBuffIcon");
            if (!readyIcon) readyIcon = bundle.LoadAsset<Sprite>("texNarutoSixPathsPassiveIcon");
            readyBuff = Content.CreateAndAddBuff("NarutoSixPathsGudodamaReady", readyIcon,
                new Color(0.35f, 0.30f, 0.45f), true, false);
        }

        // One BuffDef on whoever wears the item: its count is how many orbs are ready, one is
        // thrown per hit, and the count climbs back as each one comes back.
        public class Behavior : CharacterBody.ItemBehavior
        {
            /// <summary>
            /// Stack 0 reads as level 1, and any stack above 3 reads as level 3, so 5 stacks still
            /// hold 9 orbs.
            /// </summary>
            private int Level => Mathf.Clamp(stack, 1, 3);

            // -------------------------------------------------------------- the loop --

            private void Start()
            {
                // Look goes on the wearer's own GameObject and is destroyed in OnDestroy below.
                if (body) look = body.gameObject.AddComponent<Look>();
            }

            private void FixedUpdate()
            {
                // Only the server writes the count, and only once readyBuff exists.
                if (!NetworkServer.active || !body || !readyBuff) return;
                float now = Time.fixedTime;
                away.RemoveAll(at => now >= at);
                // Max(0) covers a level drop while orbs are out. For example, 5 away and a new
                // capacity of 3 gives −2, which is clamped to 0.
                int ready = Mathf.Max(0, orbs[Level - 1] - away.Count);
                // Writing only on a change avoids resetting the buff every tick.
                if (body.GetBuffCount(readyBuff) != ready) body.SetBuffCount(readyBuff.buffIndex, ready);
            }

            private void OnDestroy()
            {
                if (look) Destroy(look);
                // Clears the orbs from the buff once the behaviour goes away.
                if (NetworkServer.active && body && readyBuff)
                    body.SetBuffCount(readyBuff.buffIndex, 0);
            }

            // -------------------------------------------------------------- a throw --

            public void Hit(CharacterBody victim)
            {
                float now = Time.fixedTime;
                int level = Level;
                // Uses away.Count without first pruning it, so an orb due back this tick still
                // counts as away until the next FixedUpdate.
                if (!victim || now - lastThrow < every || orbs[level - 1] - away.Count <= 0) return;
                lastThrow = now;
                away.Add(now + returnTime);
                // thrown grows before the check, so the first big throw is the 9th, not the 10th.
                thrown++;
                bool big = level >= 3 && thrown % bigEvery == 0;

                Vector3 forward = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                forward.y = 0f;
                // Aim is flattened to the ground plane; aim that is close to straight up or down
                // falls back to world forward.
                forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
                // Starts behind and above the body, near where Look draws the ring.
                Vector3 from = body.corePosition - forward * body.radius * 1.4f + Vector3.up * body.radius;
                SpVfx.Fly(SpVfx.Look.Orb, from, victim.corePosition, flight, big ? 0.9f : 0.35f, 1.5f);

                // Copied into locals for the delayed callback, which checks them again when it
                // runs.
                CharacterBody owner = body, aimed = victim;
                // Crit is rolled at throw time. The owner's damage, by contrast, is read on
                // landing.
                bool crit = owner.RollCrit();
                float coefficient = big ? bigDamage : damage[level - 1];
                float reach = big ? bigRadius : radius;
                SpStrike.After(flight, () =>
                {
                    if (!owner || !owner.teamComponent) return;
                    // If the victim is gone by landing, the blast centres 5 m ahead of the start
                    // point along the flattened aim.
                    Vector3 centre = aimed ? aimed.corePosition : from + forward * 5f;
                    // OnServerDamageDealt returns early while this is true, so damage from this
                    // blast cannot throw more orbs. The procCoefficient of 0.5 alone would not
                    // stop it. The finally clears the flag even if Fire throws.
                    SixPathsItems.firing = true;
                    try
                    {
                        new BlastAttack
                        {
                            attacker = owner.gameObject, inflictor = owner.gameObject,
                            teamIndex = owner.teamComponent.teamIndex, position = centre, radius = reach,
                            baseDamage = owner.damage * coefficient, procCoefficient = 0.5f, crit = crit,
                            falloffModel = BlastAttack.FalloffModel.None, baseForce = big ? 1500f : 400f,
                            attackerFiltering = AttackerFiltering.NeverHitSelf,
                            damageColorIndex = DamageColorIndex.Item, damageType = DamageTypeCombo.Generic
                        }.Fire();
                    }
                    finally { SixPathsItems.firing = false; }
                    // The effect's scale is the blast radius: 4, or 8 for a big throw.
                    if (NarutoAssets.orbBurstEffect)
                        EffectManager.SpawnEffect(NarutoAssets.orbBurstEffect,
                            new EffectData { origin = centre, scale = reach }, true);
                });
            }

            // -------------------------------------------------------------- state --

            private readonly System.Collections.Generic.List<float> away = new System.Collections.Generic.List<float>();
            /// <summary>
            /// Starting at −10 lets the very first hit pass the one-second gate.
            /// </summary>
            private float lastThrow = -10f;
            /// <summary>
            /// Never reset, so the count toward the 9th carries across level changes while the
            /// behaviour lives.
            /// </summary>
            private int thrown;
            private Look look;
        }

        // The black orbs, drawn behind the wearer — as many as are ready.
        private class Look : MonoBehaviour
        {
            /// <summary>
            /// Matches the largest entry in orbs.
            /// </summary>
            private const int most = 9;
            private readonly GameObject[] shown = new GameObject[most];
            private CharacterBody body;

            private void Start() { body = GetComponent<CharacterBody>(); }

            private void LateUpdate()
            {
                int ready = body && readyBuff ? body.GetBuffCount(readyBuff) : 0;
                // A dead or missing body hides every sphere.
                if (!body || !body.healthComponent || !body.healthComponent.alive) ready = 0;
                // Everything below scales with the wearer's size.
                float size = Mathf.Clamp(body ? body.radius / 0.5f : 1f, 0.8f, 3f);
                Vector3 ahead = body && body.characterDirection ? body.characterDirection.forward : transform.forward;
                ahead.y = 0f;
                ahead = ahead.sqrMagnitude > 0.001f ? ahead.normalized : Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, ahead);
                // Ring centre sits behind and slightly above the core, scaled with the body.
                Vector3 core = (body ? body.corePosition : transform.position) - ahead * 0.6f * size + Vector3.up * 0.2f * size;
                for (int i = 0; i < most; i++)
                {
                    bool on = i < ready;
                    // Spheres are made lazily on first need, then only toggled with SetActive.
                    if (on && !shown[i]) shown[i] = SpVfx.Ball(SpVfx.Look.Orb, null, 0.10f * size);
                    if (!shown[i]) continue;
                    shown[i].SetActive(on);
                    if (!on) continue;
                    // A ring of them slowly turning, rather than stacked on one another.
                    float around = (360f * i / Mathf.Max(1, ready) + Time.time * 40f) * Mathf.Deg2Rad;
                    // Ready spheres sit evenly round an ellipse, 0.85 wide by 0.6 tall, turning
                    // 40° a second. With 3 ready they start at 0°, 120° and 240°.
                    shown[i].transform.position = core + (right * Mathf.Cos(around) * 0.85f + Vector3.up * Mathf.Sin(around) * 0.6f) * size;
                }
            }

            private void OnDestroy()
            {
                // The spheres were made with no parent, so they must be destroyed by hand.
                foreach (GameObject orb in shown) if (orb) Destroy(orb);
            }
        }
    }
}
