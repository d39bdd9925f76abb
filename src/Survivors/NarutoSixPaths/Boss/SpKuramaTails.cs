/*
 * keeps a server-side count of the giant Kurama's lit tails, from 0 to 9. While he is alive and
 * not changing form, FixedUpdate lights one every tailEvery seconds and shows lit/9 as the rival's
 * guard bar. Every change goes through Sync into a buff stack, which is what Lit reads on clients.
 * Struck adds up damage that lands on the tails. Each full share of health puts a tail out, and
 * Out may stagger him through the brain. The static half builds tail and body hurtboxes onto the
 * prefab, switched off, and EnableHurtBoxes switches them; Start finds the tail boxes again by
 * their name.
 */
using KizunaMod;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using Rewired;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using SkillLocator = RoR2.SkillLocator;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // the tails of the boss's giant Kurama: one is lit every six seconds, up to nine, and the count is shown as his
    // guard. Damage landed on the tails adds up, and each share of his health knocked off puts one out and may
    // stagger him.
    public class SpKuramaTails : MonoBehaviour
    {
        public const int most = 9;
        const float staggerEvery = 4f;             // a tail out staggers him, no more often than this

        public int Lit
        {
            // reads the buff stack when there is one, so clients see the server's count, and falls
            // back to the local field otherwise.
            get
            {
                return body && KuramaContent.tailsBuff
                    ? body.GetBuffCount(KuramaContent.tailsBuff)
                    : lit;
            }
        }
        public bool Full { get { return lit >= most; } }

        CharacterBody body;
        KizunaRivalBoss rival;
        SixPathsBossBrain brain;
        int lit;
        float timer, tally;
        /// <summary>
        /// starting at -10 lets the first stagger and the first struck line through at once, since
        /// fixedTime + 10 is past both limits.
        /// </summary>
        float lastStagger = -10f, lastStruckLog = -10f;
        /// <summary>
        /// records that a guard was shown, so leaving Kurama or dying clears it once with -1.
        /// </summary>
        bool guarded;

        static readonly Color guardColor = new Color(1f, 0.5f, 0.1f);

        // any of his tail hurtboxes still there
        internal HurtBox AnyTail()
        {
            // gives the first box that still exists, or null if all are gone; the set's order
            // decides which one.
            foreach (var item in tailBoxes)
            {
                if (item)
                {
                    return item;
                }
            }
            return null;
        }
        readonly HashSet<HurtBox> tailBoxes = new HashSet<HurtBox>();
        readonly List<Transform> tailBones = new List<Transform>();

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            rival = GetComponent<KizunaRivalBoss>();
            brain = GetComponent<SixPathsBossBrain>();
        }

        void Start()
        {
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model)
            {
                return;
            }
            // includes inactive children and matches the exact name AddHurtBoxes gives its tail
            // boxes, so it finds nothing on a model built without them.
            foreach (var box in model.GetComponentsInChildren<HurtBox>(true))
            {
                if (box.name != tailBoxName)
                {
                    continue;
                }
                tailBoxes.Add(box);
                tailBones.Add(box.transform);
            }
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !body)
            {
                return;
            }
            if (!SixPathsBoss.IsKurama(body) || !body.healthComponent || !body.healthComponent.alive)
            {
                if (guarded && rival)
                {
                    rival.SetGuard(-1f, guardColor);
                }
                guarded = false;
                return;
            }
            // while the rival is changing, the timer is paused and the guard bar is left as it
            // was.
            if (rival && rival.changing)
            {
                return;
            }
            timer += Time.fixedDeltaTime;
            if (timer >= SixPathsBossValues.tailEvery)
            {
                // the timer restarts at zero rather than carrying the overshoot. At nine, Add
                // returns at once, so the timer keeps cycling without effect.
                timer = 0f;
                Add(1);
            }
            if (rival)
            {
                // the bar shows the local count as a fraction; 3 lit shows about 0.33.
                rival.SetGuard(lit / (float)most, guardColor);
                guarded = true;
            }
        }

        void Sync()
        {
            SixPathsBoss.Count(body, KuramaContent.tailsBuff, lit);
        }

        public void Add(int count)
        {
            if (!NetworkServer.active || !SixPathsBoss.IsKurama(body) || count <= 0 || lit >= most)
            {
                return;
            }
            // clamps at nine, so 8 lit plus 3 gives 9. The sound plays once per call, not once per
            // tail.
            lit = Mathf.Min(most, lit + count);
            Sync();
            Util.PlaySound(KuramaSounds.tails, gameObject);
        }

        public void Light(int count)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            // sets the count outright, clamped to 0–9, with no sound and no Kurama check.
            lit = Mathf.Clamp(count, 0, most);
            Sync();
        }

        public int Spend()
        {
            // hands back how many were lit. It clears the damage tally and the timer, so the next
            // tail takes a full interval.
            var count = lit;
            lit = 0;
            tally = 0f;
            timer = 0f;
            Sync();
            return count;
        }

        public void Struck(DamageReport report)
        {
            if (!NetworkServer.active || lit <= 0 || report?.damageInfo == null || !SixPathsBoss.IsKurama(body) ||
                !OnTails(report.damageInfo))
            {
                return;
            }
            // one tail out per 1.5% of his full health dealt to the tails
            var health = body.healthComponent;
            // falls back to 1000 health without a health component, and never lets the share drop
            // below 1. With 20000 health and a share of 0.015 the bar is 300.
            var bar = Mathf.Max(1f, (health ? health.fullHealth : 1000f) * SixPathsBossValues.tailShare);
            tally += report.damageDealt;
            // at most one line a second
            if (Time.fixedTime - lastStruckLog > 1f)
            {
                lastStruckLog = Time.fixedTime;
                Log.Info($"the Six Paths rival's Kurama: its tails struck, {tally:0}/{bar:0} to put one out");
            }
            // one hit can put out several tails. Continuing the example, a 700 hit puts out two
            // and leaves 100 toward the next. The loop stops at zero lit with any leftover kept.
            while (tally >= bar && lit > 0)
            {
                tally -= bar;
                lit--;
                Sync();
                Out(report.damageInfo.position);
            }
        }

        // a hit lands on a tail through the hurtbox it struck, or, without one, close enough to a tail's bone
        bool OnTails(DamageInfo info)
        {
            // when the hit names a hurtbox, only that decides. The bone check is used only without
            // one, within 6m (36 is 6 squared) of any tail bone.
            if (info.inflictedHurtbox)
            {
                return tailBoxes.Contains(info.inflictedHurtbox);
            }
            foreach (var bone in tailBones)
            {
                if (bone && (bone.position - info.position).sqrMagnitude < 36f)
                {
                    return true;
                }
            }
            return false;
        }

        // a tail put out: a burst, a sound, and a stagger if the last one was long enough ago
        void Out(Vector3 at)
        {
            Log.Info($"the Six Paths rival's Kurama: a tail put out, {lit} lit");
            if (NarutoAssets.giantBurstGoldEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.giantBurstGoldEffect,
                    new EffectData { origin = at, scale = 6f }, true);
            }
            if (KuramaSounds.hitNetwork)
            {
                EffectManager.SimpleSoundEffect(KuramaSounds.hitNetwork.index, at, true);
            }
            // the burst and sound always play; only the stagger waits out the 4 seconds or needs a
            // brain.
            if (Time.fixedTime - lastStagger < staggerEvery || !brain)
            {
                return;
            }
            lastStagger = Time.fixedTime;
            brain.Stagger();
        }

        internal const string tailBoxName = "SpKuramaTailHurtBox";
        internal const string bodyBoxName = "SpKuramaBodyHurtBox";

        // the prefix of the tail bones' names
        const string bones = "3nrv02t0 tail bone";

        // giant Kurama's own hurtboxes: one on each tail bone found, plus his chest (the bullseye) and center
        internal static void AddHurtBoxes(GameObject bodyPrefab)
        {
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            var model = locator ? locator.modelTransform : null;
            var group = model ? model.GetComponent<HurtBoxGroup>() : null;
            var health = bodyPrefab.GetComponent<HealthComponent>();
            var childLocator = model ? model.GetComponent<ChildLocator>() : null;
            if (!group || !health || !model)
            {
                Log.Error("the Six Paths rival: no hurtbox group on his model, giant Kurama has no hurtboxes of its own");
                return;
            }
            // keeps the group's existing hurtboxes and appends the new ones after them.
            var boxes = new List<HurtBox>(group.hurtBoxes ?? new HurtBox[0]);
            // every tail bone under his model, by name
            var found = new Dictionary<string, Transform>();
            foreach (var item in model.GetComponentsInChildren<Transform>(true))
            {
                // matched by prefix and stored by full name, so a repeated name keeps the last
                // transform found.
                if (item.name.StartsWith(bones))
                {
                    found[item.name] = item;
                }
            }
            // five tails of four bones each, the last one its nub
            var resolved = 0;
            for (var segment = 0; segment < 5; segment++)
            {
                for (var nub = 1; nub < 5; nub++)
                {
                    // for segment s, nubs 1–3 look for numbers 4s+2 to 4s+4 and nub 4 for 4s+4
                    // followed by "nub"; segment 1 looks for 06, 07, 08 and 08nub. Names not found
                    // are skipped.
                    var name = nub < 4
                        ? bones + (4 * segment + nub + 1).ToString("00") : bones + (4 * segment + 4).ToString("00") + "nub";
                    if (!found.TryGetValue(name, out var bone))
                    {
                        continue;
                    }
                    // the first bone of each tail gets a 3m sphere, the rest 4.5m.
                    boxes.Add(Box(bone, tailBoxName, nub >= 2 ? 4.5f : 3f, false, health, group));
                    resolved++;
                }
            }
            // his chest and his center
            var chest = childLocator ? childLocator.FindChild("KuramaChest") : null;
            var center = childLocator ? childLocator.FindChild("KuramaCenter") : null;
            if (chest)
            {
                boxes.Add(Box(chest, bodyBoxName, 9f, true, health, group));
            }
            if (center)
            {
                boxes.Add(Box(center, bodyBoxName, 8f, false, health, group));
            }
            // renumbers every box, old and new, so each index matches its place in the array
            // written back below.
            for (var index = 0; index < boxes.Count; index++)
            {
                boxes[index].indexInGroup = (short)index;
            }
            group.hurtBoxes = boxes.ToArray();
            Log.Info($"the Six Paths rival: giant Kurama's hurtboxes, {resolved} on its tails, " +
                $"body {(chest ? "yes" : "no")}/{(center ? "yes" : "no")}");
        }

        // one sphere collider hurtbox on a joint, its radius scaled against the joint's scale, off until enabled
        static HurtBox Box(Transform parent, string name, float worldRadius, bool bullseye,
            HealthComponent health, HurtBoxGroup group)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            holder.layer = LayerIndex.entityPrecise.intVal;
            var shape = holder.AddComponent<SphereCollider>();
            // the world radius is divided by 1.6 and by the joint's x scale; 9m on a joint scaled
            // 2 gives a local radius of 2.8125.
            shape.radius = worldRadius / 1.6f / Mathf.Max(0.0001f, Mathf.Abs(parent.lossyScale.x));
            // both the collider and the hurtbox start off, and stay off until EnableHurtBoxes
            // turns them on.
            shape.enabled = false;
            var box = holder.AddComponent<HurtBox>();
            box.healthComponent = health;
            box.hurtBoxGroup = group;
            box.isBullseye = bullseye;
            box.isSniperTarget = false;
            box.damageModifier = HurtBox.DamageModifier.Normal;
            box.enabled = false;
            return box;
        }

        // switches the tail and body hurtboxes and their colliders on or off
        internal static void EnableHurtBoxes(Transform model, bool on)
        {
            if (!model)
            {
                return;
            }
            // finds boxes by the two names, inactive ones too, and switches each collider along
            // with its hurtbox.
            foreach (var box in model.GetComponentsInChildren<HurtBox>(true))
            {
                if (box.name != tailBoxName && box.name != bodyBoxName)
                {
                    continue;
                }
                box.enabled = on;
                var shape = box.GetComponent<Collider>();
                if (shape)
                {
                    shape.enabled = on;
                }
            }
        }
    }
}
