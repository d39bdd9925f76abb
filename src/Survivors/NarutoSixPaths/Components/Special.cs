using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Ogi;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    // The effect and looping sound of the current Chidori cast on one body.  Both
    // are cleared as soon as the body's machine leaves a Chidori state.
    public class NarutoCast : MonoBehaviour
    {
        public GameObject lightning;       // The effect attached to the cast's anchor.
        public Vector3 wallInto;
        private bool active;
        private EntityStateMachine bodyMachine;
        private uint chirp;                // The looping zap answering this cast.

        public void Chirp(uint playingId) { chirp = playingId; }

        public static NarutoCast Get(GameObject body)
        {
            NarutoCast cast = body.GetComponent<NarutoCast>();
            // Reuses the component already on the body, so each body only ever holds one cast and
            // one pair of effect and sound.
            return cast ? cast : body.AddComponent<NarutoCast>();
        }

        public void Light(ChildLocator childLocator, GameObject prefab, string anchor)
        {
            // Any earlier effect and loop sound are dropped first, so a new cast never leaves an
            // orphaned one behind.
            Clear();
            Transform spot = childLocator ? childLocator.FindChild(anchor) : null;
            // With no locator, no anchor of that name or no prefab, nothing is lit and the cast
            // stays inactive, so Update will not clear it.
            if (!spot || !prefab) return;
            lightning = Instantiate(prefab, spot);
            lightning.transform.localPosition = Vector3.zero;
            lightning.transform.localRotation = Quaternion.identity;
            active = true;
        }

        public void Clear()
        {
            if (lightning) Destroy(lightning);
            lightning = null;
            active = false;
            // Fades the loop out over 150 ms rather than cutting it; an id of 0 means no loop was
            // handed over by Chirp.
            if (chirp != 0) AkSoundEngine.StopPlayingID(chirp, 150, AkCurveInterpolation.AkCurveInterpolation_Linear);
            chirp = 0;
        }

        private void Update()
        {
            // The source goes the moment this player's machine is no longer
            // holding the state that was meant to last -- dash, death, anything.
            if (!active) return;
            // The machine is looked up lazily and only while a cast is active; if the body has no
            // "Body" machine the cast is cleared at once.
            if (!bodyMachine) bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Any state that does not implement IChidoriState counts as leaving the cast,
            // including a null state.
            if (!bodyMachine || !(bodyMachine.state is IChidoriState)) Clear();
        }

        private void OnDestroy() => Clear();
    }

    // Finding enemies near a point or along the caster's aim.
    internal static class Targets
    {
        public static bool EnemyNear(GameObject self, TeamIndex team, Vector3 point, float radius)
        {
            // The caster's own health component is excluded explicitly, since the sphere can
            // overlap its own hurtboxes.
            HealthComponent own = self ? self.GetComponent<HealthComponent>() : null;
            // Triggers are included because hurtboxes on the precise entity layer may be trigger
            // colliders.
            foreach (Collider collider in Physics.OverlapSphere(point, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = collider.GetComponent<HurtBox>();
                // A hurtbox without a live health component, or one friendly fire rules out for
                // this team, does not count.
                if (box && box.healthComponent && box.healthComponent.alive && box.healthComponent != own
                    && FriendlyFireManager.ShouldDirectHitProceed(box.healthComponent, team)) return true;
            }
            return false;
        }

        public static HealthComponent UnderCrosshair(CharacterBody self, Ray aim, float range, float angle)
        {
            // A body with no team component searches as TeamIndex.None, so every team counts as an
            // enemy for the angle search.
            TeamIndex team = self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.None;

            // Whatever is hit straight on counts first, no matter how it scores.
            if (Util.CharacterRaycast(self.gameObject, aim, out RaycastHit direct, range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                HurtBox box = direct.collider ? direct.collider.GetComponent<HurtBox>() : null;
                HealthComponent hit = box ? box.healthComponent : null;
                // A direct hit on a wall, an ally or a body-less health component falls through to
                // the angle search.
                if (hit && hit.alive && hit.body && FriendlyFireManager.ShouldDirectHitProceed(hit, team)) return hit;
            }

            // Otherwise the enemy closest in angle to that line.
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(team),
                filterByLoS = true,
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                sortMode = BullseyeSearch.SortMode.Angle,
                maxDistanceFilter = range,
                maxAngleFilter = angle
            };
            // Candidates have to be refreshed before filtering; the caster is then removed so it
            // can never pick itself.
            search.RefreshCandidates();
            search.FilterOutGameObject(self.gameObject);
            // Results come out sorted by angle, so the first live one with a body is the closest
            // to the aim line.
            foreach (HurtBox box in search.GetResults())
            {
                HealthComponent health = box ? box.healthComponent : null;
                if (health && health.alive && health.body) return health;
            }
            return null;
        }

        // Where that line meets the scene -- or the point out ahead on it.
        public static Vector3 AimPoint(GameObject self, Ray aim, float range)
        {
            // Stops on world or entity colliders, ignoring triggers, so the point is the first
            // solid thing along the aim.
            if (Util.CharacterRaycast(self, aim, out RaycastHit hit, range, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)) return hit.point;
            // With nothing hit, the point is the full range out along the ray.
            return aim.GetPoint(range);
        }
    }

    // Counts how many orbs were used and how much chakra each held, reported and
    // reset together.
    public static class OrbStats
    {
        private static int orbs, chakra, most;

        /// <summary>
        /// most keeps the largest single amount since the last report; chakra is the running total
        /// behind the average.
        /// </summary>
        public static void Count(int held) { orbs++; chakra += held; most = Mathf.Max(most, held); }

        public static string Report()
        {
            // Max(1, orbs) keeps an empty report from dividing by zero; with no orbs it reads avg
            // 0.0, most 0.
            string line = "\n    gudodama: " + orbs + " orbs, bijuu chakra avg " + ((float)chakra / Mathf.Max(1, orbs)).ToString("0.0")
                + ", most " + most + ";";
            // All three counters reset after each report, so every report covers only what
            // happened since the previous one.
            orbs = chakra = most = 0;
            return line;
        }
    }

    // The nine Gudodama on one model, pinned to a circle every frame after the
    // rig has moved them, hidden for a moment when launched and grown back after.
    public class OrbsVisual : MonoBehaviour
    {
        public const int count = 9;
        private const float away = 0.5f;     // How long one stays hidden after it is launched.
        private const float regrow = 0.3f;   // How long it takes to grow back after that.
        private readonly Transform[] orbs = new Transform[count];
        private readonly float[] awayUntil = new float[count];
        private readonly Transform[] places = new Transform[count];   // The parents the orbs sit under.
        private readonly Vector3[] restPosition = new Vector3[count];
        private readonly Quaternion[] restRotation = new Quaternion[count];
        private int next;
        private CharacterModel characterModel;
        private float strayed;      // The farthest any one has been caught from where it belongs.
        private int strayedOrb;

        // Whole sphere hidden at once.
        private bool allAway;

        private void Awake()
        {
            ChildLocator childLocator = GetComponent<ChildLocator>();
            characterModel = GetComponent<CharacterModel>();

            // Looked up by name rather than by childLocator index.
            for (int i = 0; i < count; i++)
            {
                // Child names run Gudodama1 to Gudodama9, one higher than the array index.
                orbs[i] = childLocator ? childLocator.FindChild("Gudodama" + (i + 1)) : null;
                // The parent is what gets pinned; the orb itself is only scaled.
                places[i] = orbs[i] ? orbs[i].parent : null;
                if (places[i])
                {
                    restPosition[i] = places[i].localPosition;
                    restRotation[i] = places[i].localRotation;
                }
            }

            // The rest positions are spread evenly around the circle spanned by
            // the first and third places.
            if (places[0] && places[2])
            {
                Vector3 along = restPosition[0];
                Vector3 across = restPosition[2];
                for (int i = 0; i < count; i++)
                {
                    float angle = Mathf.PI * 2 * i / count;
                    // Only the positions are redistributed; each place keeps its own authored rest
                    // rotation.
                    restPosition[i] = along * Mathf.Cos(angle) + across * Mathf.Sin(angle);
                }
            }
        }

        private void Pin()
        {
            // Skipped when the model has no body, such as a display model, so the rig's own motion
            // shows there.
            if (!characterModel || !characterModel.body) return;

            for (int i = 0; i < count; i++)
            {
                Transform place = places[i];
                if (!place) continue;
                // Records the largest drift before snapping back; strayedOrb is one-based like the
                // child names.
                float drift = (place.localPosition - restPosition[i]).magnitude;
                if (drift > strayed) { strayed = drift; strayedOrb = i + 1; }
                place.localPosition = restPosition[i];
                place.localRotation = restRotation[i];
                // Scale is forced to one on the parent every frame, so only the orb's own scale
                // can hide or grow it.
                place.localScale = Vector3.one;
            }
        }

        // Takes the next orb in turn, hides it for a while and returns where it was.
        public static Vector3 Launch(GameObject bodyObject, Vector3 fallback)
        {
            ModelLocator modelLocator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
            OrbsVisual visual = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<OrbsVisual>() : null;
            if (!visual) return fallback;

            int i = visual.next;
            // Round robin over all nine, wrapping from 8 back to 0, whether or not the chosen orb
            // exists.
            visual.next = (visual.next + 1) % count;
            Transform orb = visual.orbs[i];
            if (!orb) return fallback;

            // The orb is not shrunk here; LateUpdate does that while now is still before
            // awayUntil.
            visual.awayUntil[i] = Time.time + away;

            // Returned before LateUpdate hides it, so this is where the orb was shown this frame.
            return orb.position;
        }

        // Hides or shows the whole sphere at once.
        public static void Away(GameObject bodyObject, bool away)
        {
            ModelLocator modelLocator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
            OrbsVisual visual = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<OrbsVisual>() : null;
            // Repeated calls with the same value do nothing, so the regrowth timestamps are not
            // reset on every call.
            if (!visual || visual.allAway == away) return;
            visual.allAway = away;
            if (!away)
                // All of them grow back together.
                for (int i = 0; i < count; i++) visual.awayUntil[i] = Time.time;
        }

        // Where one orb is now, or the fallback if there is none.
        public static Vector3 Place(GameObject bodyObject, int index, Vector3 fallback)
        {
            ModelLocator modelLocator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
            OrbsVisual visual = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<OrbsVisual>() : null;
            Transform orb = visual && index >= 0 && index < count ? visual.orbs[index] : null;
            return orb ? orb.position : fallback;
        }

        private void LateUpdate()
        {
            // Runs in LateUpdate so the pinning wins over whatever the animator set this frame.
            Pin();
            float now = Time.time;

            for (int i = 0; i < count; i++)
            {
                if (allAway)
                {
                    // A tiny scale rather than zero hides the orb while keeping its transform
                    // usable.
                    if (orbs[i]) orbs[i].localScale = Vector3.one * 0.001f;
                    continue;
                }
                // Zero means at full size and not pending, so nothing is touched.
                if (!orbs[i] || awayUntil[i] <= 0) continue;

                // Hidden until its time is up, then grows back over its regrowth time.
                float size = (now - awayUntil[i]) / regrow;
                if (size >= 1)
                {
                    // Clearing the timestamp ends the grow-in so later frames leave the scale
                    // alone.
                    awayUntil[i] = 0;
                    orbs[i].localScale = Vector3.one;
                    continue;
                }
                orbs[i].localScale = Vector3.one * Mathf.Max(0.001f, size);
            }
        }
    }

    // A posed stand-in of the character, dressed like the given model, that
    // flashes in and out and removes itself after its lifetime.
    public class ScenicClone : MonoBehaviour
    {
        private float lifetime, age;
        private bool vanished;

        public static ScenicClone Spawn(Vector3 feet, Quaternion rotation, string state, float lifetime, float speed = 1, Transform like = null)
        {
            if (!NarutoAssets.clonePrefab) return null;
            GameObject clone = Instantiate(NarutoAssets.clonePrefab, feet, rotation);
            // A fixed 1.17 times the prefab's size.
            clone.transform.localScale = Vector3.one * 1.17f;
            NarutoSkins.Dress(clone, like);
            ScenicClone scenic = clone.AddComponent<ScenicClone>();
            scenic.lifetime = lifetime;
            foreach (MeshRenderer renderer in clone.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.name.StartsWith("GudodamaBall")) renderer.enabled = false;
            Animator animator = clone.GetComponent<Animator>();
            if (animator)
            {
                animator.speed = speed;
                // With no layer of that name the clone stays on its default pose.
                int layer = animator.GetLayerIndex("FullBody, Override");
                // Posed right away, so it never shows a T-pose.
                if (layer >= 0) { animator.Play(state, layer, 0f); animator.Update(0f); }
            }
            Flash(scenic.Middle);
            return scenic;
        }

        public Vector3 Middle => transform.position + Vector3.up;
        /// <summary>
        /// Falls back to the clone's middle when the child is not found.
        /// </summary>
        public Vector3 Point(string child)
        {
            ChildLocator childLocator = GetComponent<ChildLocator>();
            Transform point = childLocator ? childLocator.FindChild(child) : null;
            return point ? point.position : Middle;
        }

        private static void Flash(Vector3 point)
        {
            if (NarutoAssets.cloneFlashEffect)
                EffectManager.SpawnEffect(NarutoAssets.cloneFlashEffect, new EffectData { origin = point, scale = 1f }, false);
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            // vanished keeps the closing flash from firing twice before the destroy takes effect.
            if (!vanished && age >= lifetime)
            {
                vanished = true;
                Flash(Middle);
                Destroy(gameObject);
            }
        }
    }

    // A flat, in-line drift to one point over a fixed time, after which the
    // object is destroyed.
    public class StraightFlight : MonoBehaviour
    {
        private Vector3 from, to;
        private float duration, age;

        public static void Begin(GameObject thing, Vector3 to, float duration)
        {
            if (!thing) return;
            StraightFlight flight = thing.AddComponent<StraightFlight>();
            flight.from = thing.transform.position;
            flight.to = to;
            // A floor of 0.02 s keeps the lerp from dividing by zero.
            flight.duration = Mathf.Max(0.02f, duration);
            // Turned once to face the destination; skipped for moves under 0.1 units, where the
            // direction is unreliable.
            if ((to - flight.from).sqrMagnitude > 0.01f) thing.transform.rotation = Quaternion.LookRotation(to - flight.from);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Lerp clamps at 1, so the last frame lands exactly on the target before the object is
            // destroyed.
            transform.position = Vector3.Lerp(from, to, age / duration);
            // The whole object is destroyed, not just this component.
            if (age >= duration) Destroy(gameObject);
        }
    }

    // Spins the object around its own up axis.
    public class SpinAround : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second.
        /// </summary>
        public float speed = 900;
        private void Update() => transform.Rotate(0, speed * Time.deltaTime, 0, Space.Self);
    }

    // A thing growing to its authored size over a fraction of a second.
    public class GrowIn : MonoBehaviour
    {
        public float duration = 0.4f;
        private Vector3 full;
        private float age;

        public static void AddTo(GameObject thing, float duration)
        {
            if (!thing) return;
            GrowIn grow = thing.AddComponent<GrowIn>();
            // AddComponent runs Awake before this line, so the starting size is taken from the
            // scale the object already has.
            grow.duration = Mathf.Max(0.02f, duration);
        }

        private void Awake()
        {
            // What the object has been authored at is what it grows to.
            full = transform.localScale;
            // Starts at 2% rather than zero so it never collapses to a degenerate scale.
            transform.localScale = full * 0.02f;
        }

        // Jumps straight to full size.
        public void Finish()
        {
            // Holds full size on later frames too, since the smoothstep of age / duration stays at
            // 1.
            age = duration;
            transform.localScale = full;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The clamp keeps the size between 2% and full even while age is still zero.
            transform.localScale = full * Mathf.Clamp(Mathf.SmoothStep(0, 1, age / duration), 0.02f, 1);
        }
    }

    // Recoloring an effect instance: particles, meshes, lights and trails.
    public static class Tint
    {
        // The bijuu's own color for each wielder.
        public static readonly Color[] bijuu =
        {
            new Color(0.95f, 0.8f, 0.45f),
            new Color(0.35f, 0.55f, 1.0f),
            new Color(0.55f, 0.95f, 0.9f),
            new Color(1.0f, 0.3f, 0.2f),
            new Color(0.95f, 0.95f, 1.0f),
            new Color(0.75f, 0.5f, 1.0f),
            new Color(0.5f, 1.0f, 0.45f),
            new Color(0.85f, 0.4f, 0.75f),
            new Color(1.0f, 0.6f, 0.15f),
        };

        // Set on a property block per renderer rather than on the shared material,
        // so other instances keep their own color.
        private static readonly int tintId = Shader.PropertyToID("_Tint");

        public static void Apply(GameObject thing, Color color)
        {
            if (!thing) return;
            foreach (ParticleSystem system in thing.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                ParticleSystem.MinMaxGradient gradient = main.startColor;
                // Only the start color is touched, and alpha is kept; gradients of other modes are
                // left as authored.
                gradient.color = Multiply(gradient.color, color);
                gradient.colorMin = Multiply(gradient.colorMin, color);
                gradient.colorMax = Multiply(gradient.colorMax, color);
                main.startColor = gradient;
            }
            // Meshes named "Heart..." keep their own color.
            MaterialPropertyBlock shared = null;
            foreach (MeshRenderer mesh in thing.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mesh.name.StartsWith("Heart")) continue;
                // One block is reused across renderers, but each one first reads its own current
                // values into it.
                shared ??= new MaterialPropertyBlock();
                mesh.GetPropertyBlock(shared);
                shared.SetColor(tintId, color);
                mesh.SetPropertyBlock(shared);
            }
            // Lights take the color outright rather than multiplying into it.
            foreach (Light light in thing.GetComponentsInChildren<Light>(true))
                light.color = color;
            foreach (TrailRenderer trail in thing.GetComponentsInChildren<TrailRenderer>(true))
            {
                // Alpha of the trail ends is kept as it was.
                trail.startColor = Multiply(trail.startColor, color);
                trail.endColor = Multiply(trail.endColor, color);
            }
        }

        private static Color Multiply(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);
    }

    // The camera the intro's own shots run on.  Each shot gives a time, a yaw
    // around the player's starting point, a distance and height off it, the
    // height to look at, a field of view and how far ahead of the feet it is
    // centered; the shots are blended between in time.
    public class IntroCamera
    {
        public struct Shot
        {
            public float time, yaw, distance, height, look, fov, ahead;

            /// <param name="yaw">Where the camera stands around the player: 0 straight ahead of them, 180 squarely behind.</param>
            /// <param name="ahead">How far ahead of the player's feet the shot is centered.</param>
            public Shot(float time, float yaw, float distance, float height, float look, float fov = 60f, float ahead = 0f)
            {
                this.time = time; this.yaw = yaw; this.distance = distance; this.height = height; this.look = look; this.fov = fov; this.ahead = ahead;
            }
        }

        private readonly GameObject body;
        private readonly Vector3 feet;
        private readonly Vector3 forward;
        private readonly Shot[] shots;
        private readonly float scale;
        /// <summary>
        /// Both distances are in world units before scaling.
        /// </summary>
        private const float scaledUpTo = 4f;     // Shots this close use the model's full scale.
        private const float framedScale = 10f;   // A shot this far out or beyond is unscaled.

        private CameraRigController rig;
        private Stand stand;
        private bool released;
        private float time;

        // A point the view is pulled toward, by trackWeight.
        public Vector3 track;
        public float trackWeight;

        // Whether the fade to black is gone or nearly so.  The alpha is read off
        // its field by reflection.
        private static readonly System.Reflection.FieldInfo fadeAlpha = typeof(FadeToBlackManager).GetField("alpha", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        public static bool ScreenClear()
        {
            // Any active fade counts as dark regardless of the alpha.
            if (FadeToBlackManager.fadeCount > 0) return false;
            const float clearEnough = 0.6f;
            // If the field cannot be found, the screen is treated as clear rather than waiting
            // forever.
            return fadeAlpha == null || (float)fadeAlpha.GetValue(null) <= clearEnough;
        }

        // The rig's blend source, set back by reflection when the camera is handed back.
        private static readonly System.Reflection.FieldInfo lerpCameraState = typeof(CameraRigController).GetField("lerpCameraState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

        public IntroCamera(GameObject body, Vector3 feet, Vector3 forward, params Shot[] shots)
        {
            this.body = body;
            this.feet = feet;
            forward.y = 0;
            // Flattened to the ground plane; a straight up or zero forward falls back to world
            // forward.
            this.forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            this.shots = shots;
            ModelLocator modelLocator = body ? body.GetComponent<ModelLocator>() : null;
            // The model's world height scale; e.g. 2 makes close shots twice as far and high.
            scale = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.lossyScale.y : 1f;
        }

        public void Update(float time)
        {
            this.time = time;
            // Only one rig is ever claimed; after Release it never claims again.
            if (rig || released) return;

            foreach (CameraRigController candidate in CameraRigController.readOnlyInstancesList)
            {
                // Rigs already overridden by something else are left to it.
                if (!candidate || candidate.target != body || candidate.hasOverride) continue;
                if (!Own(candidate)) continue;

                rig = candidate;
                // Fading is turned off while the intro holds the rig and turned back on in
                // Release.
                rig.enableFading = false;
                stand = Stand.Create(this, body);
                // Zero blend time, so the intro view takes over immediately.
                rig.SetOverrideCam(stand, 0f);
                return;
            }
        }

        private bool Own(CameraRigController candidate)
        {
            CharacterBody current = candidate.viewer ? candidate.viewer.GetCurrentBody() : null;
            // Only the rig whose viewer is actually playing this body is taken, not any rig merely
            // following it.
            return current && current.gameObject == body;
        }

        public void Release(float blend)
        {
            released = true;
            if (rig)
            {
                rig.enableFading = true;
                if (stand && rig.IsOverrideCam(stand))
                {
                    // The hand-back blends from a view facing the starting direction,
                    // then the rig's own state is put back as it was.
                    CameraState state = rig.currentCameraState;
                    CameraState blendStart = state;
                    blendStart.rotation = Quaternion.LookRotation(forward);
                    // The temporary state sets where the blend starts, facing forward.
                    rig.currentCameraState = blendStart;

                    rig.SetOverrideCam(null, blend);
                    // The saved state is restored into the blend source and the current state, so
                    // only the blend itself sees the forward view.
                    if (lerpCameraState != null) lerpCameraState.SetValue(rig, state);
                    rig.currentCameraState = state;
                }
                rig = null;
            }
            // The stand is destroyed even if the rig was lost or overridden by something else.
            if (stand) UnityEngine.Object.Destroy(stand.gameObject);
            stand = null;
        }

        // Where the camera is at this moment, from the shot sampled at the current time.
        private void GetCameraState(ref CameraState cameraState)
        {
            Shot shot = Sample(time);

            // The model's scale applies in full to close shots and fades out
            // between scaledUpTo and framedScale.
            float contribution = Mathf.Lerp(scale, 1f, Mathf.SmoothStep(0f, 1f, (shot.distance - scaledUpTo) / (framedScale - scaledUpTo)));

            Vector3 center = feet + forward * shot.ahead * contribution;
            Vector3 target = center + Vector3.up * shot.look * contribution;
            Vector3 offset = (Quaternion.AngleAxis(shot.yaw, Vector3.up) * forward * shot.distance + Vector3.up * shot.height) * contribution;
            // Kept off whatever world geometry stands between the two.
            Vector3 from = target;
            Vector3 to = center + offset;
            Vector3 delta = to - from;
            float reach = delta.magnitude;
            if (reach > 0.01f && Physics.SphereCast(from, 0.3f, delta / reach, out RaycastHit hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                to = from + delta / reach * Mathf.Max(0.8f, hit.distance);

            // Only the look point is pulled; the camera position stays on the shot.
            if (trackWeight > 0f) target = Vector3.Lerp(target, track, Mathf.Clamp01(trackWeight));

            cameraState.position = to;
            cameraState.rotation = Quaternion.LookRotation(target - to);
            cameraState.fov = shot.fov;
        }

        private Shot Sample(float t)
        {
            // With no shots a plain default view is used.
            if (shots.Length == 0) return new Shot(0, 0, 6f, 1.2f, 1f);
            if (t <= shots[0].time) return shots[0];

            for (int i = 1; i < shots.Length; i++)
            {
                Shot next = shots[i];
                if (t < next.time)
                {
                    Shot previous = shots[i - 1];
                    // Smoothed between shots; e.g. halfway in time gives f = 0.5, a quarter gives
                    // about 0.16.
                    float f = Mathf.SmoothStep(0, 1, (t - previous.time) / Mathf.Max(0.001f, next.time - previous.time));
                    // Yaw is lerped as a plain number, so 350 to 10 sweeps back through 180 rather
                    // than 20 degrees.
                    return new Shot(t, Mathf.Lerp(previous.yaw, next.yaw, f), Mathf.Lerp(previous.distance, next.distance, f), Mathf.Lerp(previous.height, next.height, f), Mathf.Lerp(previous.look, next.look, f), Mathf.Lerp(previous.fov, next.fov, f), Mathf.Lerp(previous.ahead, next.ahead, f));
                }
            }
            // Past the last shot the camera holds it.
            return shots[shots.Length - 1];
        }

        // The state provider the rig is overridden with; no user look, no HUD.
        private class Stand : MonoBehaviour, ICameraStateProvider
        {
            private IntroCamera owner;
            private GameObject body;

            public static Stand Create(IntroCamera owner, GameObject body)
            {
                Stand stand = new GameObject("IntroCamera").AddComponent<Stand>();
                stand.owner = owner;
                stand.body = body;
                return stand;
            }

            private void Update()
            {
                // Gone with the body rather than outliving it.
                if (!body) Destroy(gameObject);
            }

            public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState) => owner.GetCameraState(ref cameraState);
            public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;
            /// <summary>
            /// Movement input stays on even though look and HUD are off.
            /// </summary>
            public bool IsUserControlAllowed(CameraRigController cameraRigController) => true;
            public bool IsHudAllowed(CameraRigController cameraRigController) => false;
        }
    }
}
