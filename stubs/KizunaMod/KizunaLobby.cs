// Working replacement for KizunaMod (the maker's other mod, not to be had here): gifts between
// allies, the lobby's skill panel rows and the lobby's valley scene. The panel and the scene are
// the real mod's own screens; here Register holds what the panel would list and KizunaValley.Play
// plays the scene in the world (its art and sound are blank placeholders).
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace KizunaMod
{
    public static class KizunaGifts
    {
        // the giver's living allies within range
        public static List<CharacterBody> Receivers(CharacterBody giver, float range)
        {
            var found = new List<CharacterBody>();
            if (!giver || !giver.teamComponent)
            {
                return found;
            }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body && body != giver && body.teamComponent && body.teamComponent.teamIndex == giver.teamComponent.teamIndex
                    && body.healthComponent && body.healthComponent.alive && (body.corePosition - giver.corePosition).sqrMagnitude <= range * range)
                {
                    found.Add(body);
                }
            }
            return found;
        }

        public static void Give(CharacterBody from, CharacterBody to, float seconds)
        {
            Kizuna.Thread(from, to);
            StandIn.Report.Add("kizuna", $"gift {Kizuna.NameOf(from)} -> {Kizuna.NameOf(to)} {seconds:0.##}s");
        }
    }

    public static class KizunaSkillList
    {
        public class Row
        {
            public Sprite icon;
            public string nameToken;
            public string descriptionToken;
            public Color color;
            // the key's label on a key row; null on a skill row
            public string keyLabel;
            public SkillDef skill;
        }

        static readonly Dictionary<string, Func<IEnumerable<Row>>> lists = new Dictionary<string, Func<IEnumerable<Row>>>();

        public static void Register(string bodyName, Func<IEnumerable<Row>> rows) => lists[bodyName] = rows;

        public static Row Key(Sprite icon, string nameToken, string descriptionToken, Color color, string keyLabel)
        {
            return new Row { icon = icon, nameToken = nameToken, descriptionToken = descriptionToken, color = color, keyLabel = keyLabel };
        }

        public static Row Skill(SkillDef skill, Color color)
        {
            return new Row { icon = skill.icon, nameToken = skill.skillNameToken, descriptionToken = skill.skillDescriptionToken, color = color, skill = skill };
        }
    }

    public static class KizunaValley
    {
        static readonly Dictionary<string, Func<KizunaValleyActor>> actors = new Dictionary<string, Func<KizunaValleyActor>>();

        public static void Register(string key, bool enabled, Func<KizunaValleyActor> makeActor)
        {
            if (enabled)
            {
                actors[key] = makeActor;
            }
        }

        // the host's way to play the lobby scene: the actors of the given keys meet at core
        public static KizunaValleyStage Play(Vector3 core, params string[] keys)
        {
            KizunaValleyStage stage = new GameObject("KizunaValley").AddComponent<KizunaValleyStage>();
            stage.Core = core;
            for (int i = 0; i < keys.Length; i++)
            {
                KizunaValleyActor actor = actors[keys[i]]();
                stage.actors.Add(actor);
                actor.Enter(stage, i % 2 == 0 ? -1f : 1f);
            }
            StandIn.Report.Add("kizuna", "valley: " + string.Join(" + ", keys));
            return stage;
        }
    }

    public class KizunaValleyStage : MonoBehaviour
    {
        public const float length = 5f;

        public Vector3 Core { get; set; }
        public float CharacterScale { get; set; } = 1f;
        public float time;
        internal readonly List<KizunaValleyActor> actors = new List<KizunaValleyActor>();

        private void Update()
        {
            time += Time.deltaTime;
            foreach (KizunaValleyActor actor in actors)
            {
                actor.Step(time);
            }
            if (time >= length)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            foreach (KizunaValleyActor actor in actors)
            {
                actor.Leave();
            }
        }
    }

    // one side of the valley scene: the model stands apart, forms its jutsu in hand (Formed), lets
    // it grow, runs to meet the other at the core (Met) and bursts it there (Burst)
    public abstract class KizunaValleyActor
    {
        const float formAt = 1f;
        const float runAt = 2.4f;
        const float metAt = 3f;
        const float burstAt = 3.4f;

        protected string handChild;
        protected GameObject jutsuPrefab;
        protected float jutsuScale = 1f;
        protected float jutsuGrowth = 1f;
        protected Color glow = Color.white;
        protected AnimationClip perchPose;
        protected GameObject jutsu;
        protected GameObject model;
        protected KizunaValleyStage stage;

        private float side;
        private Vector3 home;
        private bool formed, met, burst;

        protected abstract GameObject MakeModel();

        protected virtual void Ticked(float time)
        {
        }

        protected virtual void Formed()
        {
        }

        protected virtual void Met()
        {
        }

        protected virtual void Burst()
        {
        }

        protected virtual void Puff(Vector3 at, float size)
        {
        }

        // a copy of the body's model without the named components
        protected static GameObject ModelOf(GameObject bodyPrefab, string[] leaveOut)
        {
            ModelLocator locator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
            if (!locator || !locator.modelTransform)
            {
                return null;
            }
            GameObject copy = UnityEngine.Object.Instantiate(locator.modelTransform.gameObject);
            foreach (Component component in copy.GetComponentsInChildren<Component>(true))
            {
                if (component && leaveOut.Contains(component.GetType().Name))
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            return copy;
        }

        protected void Sound(string eventName) => Util.PlaySound(eventName, model ? model : stage.gameObject);

        protected static void Effect(GameObject prefab, Vector3 at, float scale)
        {
            if (prefab)
            {
                EffectManager.SpawnEffect(prefab, new EffectData { origin = at, scale = scale }, false);
            }
        }

        Vector3 Spot(float distance) => stage.Core + Vector3.right * (side * distance * stage.CharacterScale);

        internal void Enter(KizunaValleyStage on, float whichSide)
        {
            stage = on;
            side = whichSide;
            home = Spot(6f);
            model = MakeModel();
            if (!model)
            {
                return;
            }
            model.transform.SetPositionAndRotation(home, Quaternion.LookRotation(Vector3.right * -side));
            Animator animator = model.GetComponentInChildren<Animator>();
            if (animator && perchPose)
            {
                animator.Play(perchPose.name, 0, 0f);
            }
            Puff(home + Vector3.up, stage.CharacterScale);
        }

        internal void Step(float time)
        {
            if (!formed && time >= formAt)
            {
                formed = true;
                Transform hand = Hand();
                if (jutsuPrefab && hand)
                {
                    jutsu = UnityEngine.Object.Instantiate(jutsuPrefab, hand);
                    jutsu.transform.localPosition = Vector3.zero;
                }
                Formed();
            }
            if (jutsu)
            {
                jutsu.transform.localScale = Vector3.one * (jutsuScale * stage.CharacterScale * Mathf.Lerp(1f, jutsuGrowth, (time - formAt) / (runAt - formAt)));
            }
            if (model && time >= runAt)
            {
                model.transform.position = Vector3.Lerp(home, Spot(1.2f), Mathf.SmoothStep(0f, 1f, (time - runAt) / (metAt - runAt)));
            }
            if (!met && time >= metAt)
            {
                met = true;
                Met();
            }
            if (!burst && time >= burstAt)
            {
                burst = true;
                if (jutsu)
                {
                    UnityEngine.Object.Destroy(jutsu);
                }
                Burst();
            }
            Ticked(time);
        }

        internal void Leave()
        {
            if (model)
            {
                Puff(model.transform.position + Vector3.up, stage.CharacterScale);
                UnityEngine.Object.Destroy(model);
            }
        }

        Transform Hand()
        {
            if (!model)
            {
                return null;
            }
            ChildLocator locator = model.GetComponent<ChildLocator>();
            Transform hand = locator ? locator.FindChild(handChild) : null;
            return hand ? hand : model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == handChild) ?? model.transform;
        }
    }
}

namespace KizunaMod.Ichiraku
{
    // the item tier of Ichiraku's dishes
    public static class KizunaTier
    {
        public static readonly ItemTierDef def = Make();

        static ItemTierDef Make()
        {
            ItemTierDef tier = ScriptableObject.CreateInstance<ItemTierDef>();
            tier.name = "KizunaIchirakuTier";
            tier.tier = ItemTier.AssignedAtRuntime;
            tier.isDroppable = true;
            tier.canScrap = false;
            return tier;
        }

        public static void Assign(ItemDef item) => item._itemTierDef = def;
    }
}
