// Working replacement for KizunaMod (the maker's other mod, not to be had here): shared entrances.
// Each body registers its intro state and an actor. Bodies that spawn together wait in their intros
// (Awaited); once all have said Ready, one scene plays for them: each stands on its own anchor
// facing the middle, and its actor gets Begin, a Tick every fixed step with the scene's time, and
// End. A body alone plays its own intro.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace KizunaMod
{
    public static class KizunaEntrance
    {
        const float spread = 12f;
        const float clashHeight = 17f;

        static readonly Dictionary<string, Type> intros = new Dictionary<string, Type>();
        static readonly Dictionary<string, Func<KizunaEntranceActor>> actors = new Dictionary<string, Func<KizunaEntranceActor>>();
        static readonly HashSet<CharacterBody> entered = new HashSet<CharacterBody>();
        static readonly HashSet<CharacterBody> ready = new HashSet<CharacterBody>();
        static readonly Dictionary<CharacterBody, KizunaEntranceScene> scenes = new Dictionary<CharacterBody, KizunaEntranceScene>();

        public static void Register(string bodyName, Type introState, Func<KizunaEntranceActor> makeActor)
        {
            intros[bodyName] = introState;
            actors[bodyName] = makeActor;
        }

        // does another registered body share this one's entrance (one in its intro, or one about
        // to enter it)?
        public static bool Awaited(CharacterBody body)
        {
            entered.RemoveWhere(b => !b);
            if (body)
            {
                entered.Add(body);
            }
            return Others(body).Any();
        }

        public static void Ready(CharacterBody body)
        {
            if (!body || !intros.ContainsKey(Kizuna.NameOf(body)))
            {
                return;
            }
            ready.RemoveWhere(b => !b);
            ready.Add(body);
            List<CharacterBody> group = Others(null).ToList();
            if (group.Count >= 2 && group.All(ready.Contains))
            {
                Play(group);
            }
        }

        public static KizunaEntranceScene Scene(CharacterBody body)
        {
            return body && scenes.TryGetValue(body, out KizunaEntranceScene scene) ? scene : null;
        }

        internal static bool InIntro(CharacterBody body)
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            return machine && machine.state != null && machine.state.GetType() == intros[Kizuna.NameOf(body)];
        }

        static IEnumerable<CharacterBody> Others(CharacterBody body)
        {
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !intros.TryGetValue(Kizuna.NameOf(other), out Type intro) || Scene(other))
                {
                    continue;
                }
                // not started yet, with the intro as its first state (a player's body is sent to its
                // preferred initial state)
                EntityStateMachine machine = EntityStateMachine.FindByCustomName(other.gameObject, "Body");
                bool coming = machine && !entered.Contains(other) && (machine.state == null || machine.state is Uninitialized)
                    && (machine.initialStateType.stateType == intro || other.preferredInitialStateType.stateType == intro);
                if (coming || InIntro(other))
                {
                    yield return other;
                }
            }
        }

        static void Play(List<CharacterBody> group)
        {
            Vector3 middle = Vector3.zero;
            foreach (CharacterBody body in group)
            {
                middle += body.footPosition / group.Count;
                ready.Remove(body);
            }
            Vector3 axis = Kizuna.Level(group[1].footPosition - group[0].footPosition, group[0].transform.forward);
            var holder = new GameObject("KizunaEntrance");
            var cast = new List<KizunaEntranceScene>();
            for (int i = 0; i < group.Count; i++)
            {
                Vector3 away = Quaternion.AngleAxis(360f * i / group.Count, Vector3.up) * -axis;
                KizunaEntranceScene scene = holder.AddComponent<KizunaEntranceScene>();
                scene.members = group;
                scene.middle = middle;
                scene.clash = middle + Vector3.up * clashHeight;
                scene.forward = Vector3.Cross(axis, Vector3.up);
                scene.right = -away;
                scene.anchor = Kizuna.Ground(middle + away * spread, 10f, 30f);
                TeleportHelper.TeleportBody(group[i], scene.anchor);
                scene.actor = actors[Kizuna.NameOf(group[i])]();
                scene.actor.body = group[i];
                scene.actor.scene = scene;
                scenes[group[i]] = scene;
                cast.Add(scene);
            }
            StandIn.Report.Add("kizuna", "entrance: " + string.Join(" + ", group.Select(Kizuna.NameOf)));
            foreach (KizunaEntranceScene scene in cast)
            {
                scene.actor.Begin();
            }
        }
    }

    public class KizunaEntranceScene : MonoBehaviour
    {
        public float length = 8f;
        public float time;
        // this actor's feet, the way it looks (toward the middle: right) and the shared camera side
        public Vector3 anchor;
        public Vector3 forward;
        public Vector3 right;
        public Vector3 middle;
        public Vector3 clash;
        internal List<CharacterBody> members;
        internal KizunaEntranceActor actor;

        // is the body still in the scene (in its intro)?
        public bool Held(CharacterBody body) => body && members.Contains(body) && KizunaEntrance.InIntro(body);

        private void FixedUpdate()
        {
            time += Time.fixedDeltaTime;
            if (actor.body)
            {
                actor.Tick(time);
            }
            if (time >= length || !members.Any(body => body))
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy() => actor?.End();
    }

    public abstract class KizunaEntranceActor
    {
        public CharacterBody body;
        public KizunaEntranceScene scene;

        public abstract void Begin();
        public abstract void Tick(float time);
        public abstract void End();

        // true once, when the scene's time first reaches `at`
        protected bool Passed(ref bool done, float at)
        {
            if (done || scene.time < at)
            {
                return false;
            }
            return done = true;
        }

        protected static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => UnityEngine.Object.Instantiate(original, position, rotation);

        protected static void Destroy(UnityEngine.Object obj, float t = 0f) => UnityEngine.Object.Destroy(obj, t);
    }
}
