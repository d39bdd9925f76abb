// Working replacement for KizunaMod (the maker's other mod, not to be had here): the bond registry.
// Characters register when they count as charged; parts register which state a body plays in a
// named bond. Each server tick two registered bodies of one team with a bond in common, both
// charged, near each other and in their main states, start that bond on an enemy near them (then
// the pair waits out a cooldown). Also the server-side signal bus and the named queries, places,
// effects and transforms the mods share.
using System;
using System.Collections.Generic;
using System.Linq;
using KizunaMod.Bonds;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace KizunaMod
{
    public static class Kizuna
    {
        public struct Signal
        {
            public CharacterBody source;
            public CharacterBody other;
            public Vector3 point;
            public float value;
        }

        const float pairRange = 30f;
        const float targetRange = 60f;
        const float cooldown = 20f;

        static readonly Dictionary<string, Func<CharacterBody, bool>> charged = new Dictionary<string, Func<CharacterBody, bool>>();
        static readonly Dictionary<string, GameObject> chargeEffects = new Dictionary<string, GameObject>();
        // bond -> body name -> part state type
        static readonly Dictionary<string, Dictionary<string, Type>> parts = new Dictionary<string, Dictionary<string, Type>>();
        static readonly Dictionary<string, Action<Signal>> listeners = new Dictionary<string, Action<Signal>>();
        static readonly Dictionary<string, Func<CharacterBody, bool>> checks = new Dictionary<string, Func<CharacterBody, bool>>();
        static readonly Dictionary<string, Func<CharacterBody, List<Vector3>>> places = new Dictionary<string, Func<CharacterBody, List<Vector3>>>();
        static readonly Dictionary<string, GameObject> shared = new Dictionary<string, GameObject>();
        static readonly Dictionary<(GameObject, string), Transform> published = new Dictionary<(GameObject, string), Transform>();
        static readonly Dictionary<CharacterBody, bool> wasCharged = new Dictionary<CharacterBody, bool>();
        static readonly Dictionary<CharacterBody, float> busyUntil = new Dictionary<CharacterBody, float>();
        static int played;

        public static void RegisterCharacter(string bodyName, Func<CharacterBody, bool> isCharged, GameObject chargeEffect)
        {
            charged[bodyName] = isCharged;
            chargeEffects[bodyName] = chargeEffect;
        }

        public static void RegisterPart<T>(string bond, string bodyName) where T : KizunaPart
        {
            if (!parts.TryGetValue(bond, out var of))
            {
                parts[bond] = of = new Dictionary<string, Type>();
            }
            of[bodyName] = typeof(T);
        }

        public static void On(string name, Action<Signal> listener)
        {
            listeners.TryGetValue(name, out var all);
            listeners[name] = all + listener;
        }

        public static void Raise(string name, Signal signal)
        {
            if (NetworkServer.active && listeners.TryGetValue(name, out var all))
            {
                all?.Invoke(signal);
            }
        }

        public static void Raise(string name, CharacterBody source, Vector3 point) => Raise(name, new Signal { source = source, point = point });

        // another mod's named yes/no question about a body (e.g. "SasukeMangekyou.Marked")
        public static void RegisterCheck(string name, Func<CharacterBody, bool> check) => checks[name] = check;

        public static bool Check(string name, CharacterBody body) => checks.TryGetValue(name, out var check) && check(body);

        public static void RegisterPlaces(string name, Func<CharacterBody, List<Vector3>> find) => places[name] = find;

        public static void Share(string name, GameObject effect) => shared[name] = effect;

        public static void Publish(GameObject owner, string name, Transform at) => published[(owner, name)] = at;

        internal static Transform Published(GameObject owner, string name) => published.TryGetValue((owner, name), out var at) && at ? at : null;

        public static GameObject OwnBodyPrefab(string bodyName) => BodyCatalog.FindBodyPrefab(bodyName);

        // the bodies named bodyName that share a bond with body and stand on its team
        public static List<CharacterBody> Partners(CharacterBody body, string bodyName)
        {
            var found = new List<CharacterBody>();
            if (!body || !Shares(NameOf(body), bodyName))
            {
                return found;
            }
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (other && other != body && Alive(other) && NameOf(other) == bodyName && Team(other) == Team(body))
                {
                    found.Add(other);
                }
            }
            return found;
        }

        public static bool AnyPair(string first, string second)
        {
            return CharacterBody.readOnlyInstancesList.Any(body => body && Alive(body) && NameOf(body) == first && Partners(body, second).Count > 0);
        }

        // the bond's thread drawn between two bodies (a blank placeholder: recorded only)
        public static void Thread(CharacterBody from, CharacterBody to)
        {
            if (from && to)
            {
                StandIn.Report.Add("kizuna", $"thread {NameOf(from)} -> {NameOf(to)}");
            }
        }

        // the body's charge effect played on it again
        public static void Flare(CharacterBody body)
        {
            if (body && chargeEffects.TryGetValue(NameOf(body), out var effect) && effect)
            {
                EffectManager.SpawnEffect(effect, new EffectData { origin = body.corePosition, rootObject = body.gameObject }, true);
            }
        }

        // the ground under a point (searched from `up` above to `down` below), else the point
        public static Vector3 Ground(Vector3 at, float up, float down)
        {
            return Physics.Raycast(at + Vector3.up * up, Vector3.down, out RaycastHit hit, up + down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : at;
        }

        // a direction laid flat, or the fallback when nothing is left
        public static Vector3 Level(Vector3 direction, Vector3 fallback)
        {
            direction.y = 0f;
            return direction.sqrMagnitude > 0.0001f ? direction.normalized : fallback;
        }

        internal static string NameOf(CharacterBody body) => body.gameObject.name.Replace("(Clone)", "").Trim();

        static bool Alive(CharacterBody body) => body.healthComponent && body.healthComponent.alive;

        static TeamIndex Team(CharacterBody body) => body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;

        static bool Shares(string first, string second) => Common(first, second).Any();

        static IEnumerable<string> Common(string first, string second)
        {
            return parts.Where(bond => first != second && bond.Value.ContainsKey(first) && bond.Value.ContainsKey(second)).Select(bond => bond.Key);
        }

        // a body free to start a bond: its Body machine in its main state with nothing pending
        static bool Free(CharacterBody body)
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            return machine && machine.IsInMainState() && !machine.HasPendingState();
        }

        // each server tick: charge flares, then any pair ready for a bond
        internal static void Tick()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            foreach (CharacterBody gone in wasCharged.Keys.Where(body => !body).ToList())
            {
                wasCharged.Remove(gone);
                busyUntil.Remove(gone);
            }
            var ready = new List<CharacterBody>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !Alive(body) || !charged.TryGetValue(NameOf(body), out var isCharged))
                {
                    continue;
                }
                bool now = isCharged(body);
                wasCharged.TryGetValue(body, out bool before);
                wasCharged[body] = now;
                if (now && !before)
                {
                    Flare(body);
                }
                if (now && (!busyUntil.TryGetValue(body, out float until) || Time.fixedTime >= until) && Free(body))
                {
                    ready.Add(body);
                }
            }
            for (int i = 0; i < ready.Count; i++)
            {
                for (int j = i + 1; j < ready.Count; j++)
                {
                    if (TryBond(ready[i], ready[j]))
                    {
                        ready.RemoveAt(j);
                        ready.RemoveAt(i--);
                        break;
                    }
                }
            }
        }

        static bool TryBond(CharacterBody first, CharacterBody second)
        {
            if (Team(first) != Team(second) || (first.footPosition - second.footPosition).sqrMagnitude > pairRange * pairRange)
            {
                return false;
            }
            List<string> bonds = Common(NameOf(first), NameOf(second)).Where(KizunaBonds.combos.ContainsKey).ToList();
            if (bonds.Count == 0)
            {
                return false;
            }
            Vector3 middle = (first.footPosition + second.footPosition) * 0.5f;
            CharacterBody target = null;
            float best = targetRange * targetRange;
            foreach (CharacterBody enemy in CharacterBody.readOnlyInstancesList)
            {
                float distance = enemy ? (enemy.footPosition - middle).sqrMagnitude : 0f;
                if (enemy && Alive(enemy) && Team(enemy) != Team(first) && distance < best)
                {
                    best = distance;
                    target = enemy;
                }
            }
            if (!target)
            {
                return false;
            }
            string bond = bonds[played++ % bonds.Count];
            KizunaCombo combo = KizunaBonds.combos[bond];
            Vector3 forward = Level(target.footPosition - middle, first.transform.forward);
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Enter(first, second, bond, combo, target.footPosition, forward, right);
            Enter(second, first, bond, combo, target.footPosition, forward, right);
            StandIn.Report.Add("kizuna", $"{bond}: {NameOf(first)} + {NameOf(second)} on {NameOf(target)}");
            Thread(first, second);
            return true;
        }

        static void Enter(CharacterBody body, CharacterBody partner, string bond, KizunaCombo combo, Vector3 target, Vector3 forward, Vector3 right)
        {
            var part = (KizunaPart)Activator.CreateInstance(parts[bond][NameOf(body)]);
            part.combo = combo;
            part.target = target;
            part.forward = forward;
            part.right = right;
            part.partner = partner;
            EntityStateMachine.FindByCustomName(body.gameObject, "Body").SetNextState(part);
            busyUntil[body] = Time.fixedTime + combo.duration + cooldown;
        }
    }
}
