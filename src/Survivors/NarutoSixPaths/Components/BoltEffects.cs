using System.Collections.Generic;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    // Sky-lit-style bolt: a jagged arc in the given colour with a white core, short-lived, re-jagged
    // every few frames while it fades out.
    public class SkyBolt : MonoBehaviour
    {
        const float reshapeInterval = 0.04f;
        const float coreWidth = 0.4f;

        Vector3 from;
        Vector3 to;
        float boltWidth;
        float boltJitter;
        float boltLifetime;
        float kinkSpacing;
        Color boltColor;
        LineRenderer outer;
        LineRenderer core;
        float age;
        float reshapeTimer;

        public static void Spawn(Vector3 from, Vector3 to, float width, float jitter, float lifetime, float kinkSpacing, Color color)
        {
            var material = NarutoAssets.kirinMaterial;
            // no material, or too short to draw a bolt
            if (!material || (to - from).sqrMagnitude < 0.25f)
            {
                return;
            }
            var bolt = new GameObject("NarutoSixPathsSkyBolt").AddComponent<SkyBolt>();
            bolt.from = from;
            bolt.to = to;
            bolt.boltWidth = width;
            bolt.boltJitter = jitter;
            bolt.boltLifetime = lifetime;
            // Kink spacing is floored at 0.1 so the kink count stays finite; a zero spacing would
            // divide by zero in Reshape.
            bolt.kinkSpacing = Mathf.Max(0.1f, kinkSpacing);
            bolt.boltColor = color;
            bolt.outer = bolt.AddLine(material);
            bolt.core = bolt.AddLine(material);
            // Shaped and faded once at spawn so the first rendered frame already shows a jagged
            // bolt at full width, before any Update runs.
            bolt.Reshape();
            bolt.Fade();
        }

        LineRenderer AddLine(Material material)
        {
            var line = new GameObject("Bolt").AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.sharedMaterial = material;
            line.textureMode = LineTextureMode.Stretch;
            line.useWorldSpace = true;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>Re-jags the path around the straight line, so the bolt reads as jagged lightning
        /// rather than a rod swinging from whichever end it hangs off.</summary>
        void Reshape()
        {
            var path = to - from;
            // At least two segments, so even a short bolt has one free middle point to jag; a
            // 3-unit path at spacing 1.1 gives ceil(2.73) = 3 kinks and 4 points.
            var kinks = Mathf.Max(2, Mathf.CeilToInt(path.magnitude / kinkSpacing));
            // Sideways is perpendicular to the path and horizontal; it goes to zero when the path
            // is vertical, hence the fallback below.
            var sideways = Vector3.Cross(path, Vector3.up);
            if (sideways.sqrMagnitude < 0.0001f)
            {
                // straight up or straight down —
                // any sideways picks a plane of its own
                sideways = Vector3.Cross(path, Vector3.right);
            }
            sideways.Normalize();
            // Across is perpendicular to both the path and sideways, so jitter spreads in the full
            // plane across the bolt rather than along one line.
            var across = Vector3.Cross(sideways, path).normalized;
            var points = new Vector3[kinks + 1];
            for (var k = 0; k <= kinks; k++)
            {
                points[k] = from + path * ((float)k / kinks);
                if (k > 0 && k < kinks)
                {
                    // the ends stay pinned
                    points[k] += (sideways * Random.Range(-1f, 1f) + across * Random.Range(-1f, 1f)) * boltJitter;
                }
            }
            // Both lines share one point array, keeping the white core inside the coloured outer
            // arc.
            foreach (var line in new[] { outer, core })
            {
                line.positionCount = points.Length;
                line.SetPositions(points);
            }
        }

        void Fade()
        {
            // t runs from 1 at spawn to 0 at the end of life; width and alpha both scale with it,
            // so the bolt thins as it fades.
            var t = 1f - age / boltLifetime;
            outer.widthMultiplier = boltWidth * t;
            // The core is 0.4 of the outer width; at width 0.45 and full life that is 0.18.
            core.widthMultiplier = boltWidth * coreWidth * t;
            var tint = boltColor;
            tint.a = t;
            outer.startColor = outer.endColor = tint;
            core.startColor = core.endColor = new Color(1f, 1f, 1f, t);
        }

        void Update()
        {
            age += Time.deltaTime;
            // Destroyed before any fade with a negative t could be applied.
            if (age >= boltLifetime)
            {
                Destroy(gameObject);
                return;
            }
            reshapeTimer -= Time.deltaTime;
            if (reshapeTimer <= 0f)
            {
                // Re-jagging every 0.04 s, not every frame, so the flicker rate stays the same
                // regardless of frame rate.
                reshapeTimer = reshapeInterval;
                Reshape();
            }
            Fade();
        }
    }

    // Lightning strike effect: spawns SkyBolts from the effect data's start point down to where the
    // effect was placed.
    public class SkyBolts : MonoBehaviour
    {
        public static readonly Color boltColor = new Color(0.55f, 0.8f, 1f);
        const float strikeScale = 5f;
        const int sideBolts = 3;

        void Start()
        {
            var effect = GetComponent<RoR2.EffectComponent>();
            var data = effect ? effect.effectData : null;
            // A zero start point is treated as no origin given, so no bolt is drawn.
            if (data == null || data.start == Vector3.zero)
            {
                return;
            }
            var landed = transform.position;
            var origin = data.start;
            // Scale is floored at 0.5; a scale below 5 counts as a small strike.
            var scale = Mathf.Max(0.5f, data.scale);
            if (scale < strikeScale)
            {
                // a small strike — a single bolt onto the landing point
                SkyBolt.Spawn(origin, landed, 0.45f, 0.9f, /*t*/ 0.3f, 1.1f, boltColor);
                return;
            }
            // A full strike: several bolts from around the origin onto the ground around the landing point.
            for (var bolt = 0; bolt < sideBolts; bolt++)
            {
                // Each side bolt starts within a disc of radius half the scale around the origin;
                // at scale 10 that is a 5-unit radius.
                var top = origin + Flat(Random.insideUnitCircle * 0.5f * scale);
                // The landing end is scattered over the same radius and then dropped onto world
                // geometry, so bolts end on the ground instead of in the air.
                SkyBolt.Spawn(top, OnGround(landed + Flat(Random.insideUnitCircle * 0.5f * scale)),
                    /*width*/ 0.04f * scale, /*jitter*/ 0.08f * scale, /*lifetime*/ 0.35f, /*kinkSpacing*/ 0.1f * scale, boltColor);
            }
        }

        static Vector3 Flat(Vector2 offset) => new Vector3(offset.x, 0f, offset.y);

        /// <summary>Where a bolt lands — probed downward from above the point onto the world geometry,
        /// falling back to the point itself when nothing is hit.</summary>
        public static Vector3 OnGround(Vector3 point)
        {
            // The probe starts 5 units above the point and reaches 15, so it finds ground from 5
            // above down to 10 below; triggers are ignored.
            if (Physics.Raycast(point + Vector3.up * 5f, Vector3.down, out var hit, 15f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return point;
        }
    }

    // Flickering lightning arc between two points, re-jagged at short random intervals and fading
    // out over its lifetime.
    public class LightningBolt : MonoBehaviour
    {
        const int points = 10;
        const float interval = 0.04f;
        const float jag = 0.14f;

        Vector3 from;
        Vector3 to;
        bool pinned;
        float width;
        float lifetime;
        float age;
        float nextJump;
        Color color;
        LineRenderer line;

        public static void Create(Vector3 from, Vector3 to, float width, float lifetime, bool pinned, bool dark = false)
        {
            var material = dark ? NarutoAssets.darkArcMaterial : NarutoAssets.arcMaterial;
            if (!material)
            {
                return;
            }
            var bolt = new GameObject("NarutoSixPathsLightningBolt").AddComponent<LightningBolt>();
            bolt.from = from;
            bolt.to = to;
            bolt.width = width;
            bolt.lifetime = lifetime;
            bolt.pinned = pinned;
            // the dark material keeps its own colour; the regular one is tinted pale blue
            bolt.color = dark ? Color.white : new Color(0.8f, 0.92f, 1f, 1f);

            var line = bolt.gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // Fixed at 10 points, so every arc has the same number of kinks whatever its length.
            line.positionCount = points;
            line.sharedMaterial = material;
            // The arc tapers from full width at the start to 0.35 at the end.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.35f));
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            bolt.line = line;
            // Drawn at full alpha at creation so the arc is visible on its first frame.
            bolt.Redraw(1f);
        }

        void Update()
        {
            age += Time.deltaTime;
            var alpha = 1f - age / lifetime;
            if (alpha <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            // Between jumps the arc keeps its shape and alpha; fading only advances in steps at
            // each redraw.
            if (age < nextJump)
            {
                return;
            }
            // The next jump lands 0.028 to 0.052 s ahead, so the flicker does not beat at a steady
            // rate.
            nextJump = age + interval * Random.Range(0.7f, 1.3f);
            Redraw(alpha);
        }

        /// <summary>Jags the arc around the straight line between its ends. A pinned arc is held at
        /// both ends and jags deepest in the middle; an unpinned one is held only at its start and
        /// jags more and more toward its end.</summary>
        void Redraw(float alpha)
        {
            var path = to - from;
            var forward = path.sqrMagnitude > 0.0001f ? path.normalized : Vector3.up;
            // A random sideways direction on every redraw, so the jag plane turns from one flicker
            // to the next.
            var sideways = Vector3.Cross(forward, Random.onUnitSphere);
            sideways = sideways.sqrMagnitude > 0.0001f ? sideways.normalized : Vector3.Cross(forward, Vector3.right).normalized;
            var across = Vector3.Cross(forward, sideways);
            // The jag depth scales with length; a 5-unit arc jags up to 0.7 units.
            var kink = jag * path.magnitude;
            for (var p = 0; p < points; p++)
            {
                var t = p / (float)(points - 1);
                // Pinned: sin(πt) is zero at both ends and 1 in the middle. Unpinned: sin(πt/2) is
                // zero at the start and 1 at the far end.
                var pinch = pinned ? Mathf.Sin(t * Mathf.PI) : Mathf.Sin(t * Mathf.PI * 0.5f);
                var off = (sideways * Random.Range(-1f, 1f) + across * Random.Range(-1f, 1f)) * kink * pinch;
                line.SetPosition(p, from + path * t + off);
            }
            // It flickers — up a few flashes, down a few, like a light bulb giving up its last few
            // breaths.
            line.enabled = Random.value < 0.85f;
            line.widthMultiplier = width * Random.Range(0.7f, 1.3f);
            line.startColor = new Color(color.r, color.g, color.b, alpha);
            line.endColor = new Color(color.r, color.g, color.b, alpha * 0.6f);
        }
    }

    // A transparent body-shaped shell that fades out: every visible skinned renderer of the model is
    // baked to a mesh in world space at spawn, so the ghost keeps that pose wherever the body goes.
    public class Afterimage : MonoBehaviour
    {
        static readonly int intensityId = Shader.PropertyToID("_Intensity");
        static readonly int rimId = Shader.PropertyToID("_RimColor");
        static readonly int fillId = Shader.PropertyToID("_FillColor");

        readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
        readonly List<Mesh> meshes = new List<Mesh>();
        MaterialPropertyBlock block;
        Color rim;
        Color fill;
        float lifetime;
        float age;

        /// <summary><see cref="Spawn"/>, with the copy shifted so the model's position lands on
        /// <paramref name="feet"/>.</summary>
        public static void SpawnAt(GameObject bodyObject, Vector3 feet, Color rim, Color fill, float lifetime)
        {
            var locator = bodyObject ? bodyObject.GetComponent<RoR2.ModelLocator>() : null;
            var model = locator ? locator.modelTransform : null;
            var ghost = Create(bodyObject, rim, fill, lifetime);
            if (ghost && model)
            {
                // The offset between the model position and feet moves every baked part by the
                // same amount, so the pose stays intact.
                ghost.transform.position += feet - model.position;
            }
        }

        public static void Spawn(GameObject bodyObject, Color rim, Color fill, float lifetime) => Create(bodyObject, rim, fill, lifetime);

        static Afterimage Create(GameObject bodyObject, Color rim, Color fill, float lifetime)
        {
            var locator = bodyObject ? bodyObject.GetComponent<RoR2.ModelLocator>() : null;
            var model = locator ? locator.modelTransform : null;
            if (!model || !NarutoAssets.ghostMaterial)
            {
                return null;
            }
            var ghost = new GameObject("NarutoSixPathsAfterimage").AddComponent<Afterimage>();
            ghost.rim = rim;
            ghost.fill = fill;
            ghost.lifetime = lifetime;
            ghost.block = new MaterialPropertyBlock();
            foreach (var skinned in model.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Disabled or inactive renderers and parts whose name contains "Eye" or "Mark" are
                // not baked into the ghost.
                if (!skinned.enabled || !skinned.gameObject.activeInHierarchy || skinned.name.Contains("Eye") || skinned.name.Contains("Mark"))
                {
                    continue;
                }
                var mesh = new Mesh { name = "NarutoSixPathsAfterimage" };
                // BakeMesh captures the current animated pose; the copy takes the renderer's world
                // position and rotation so the pose lines up.
                skinned.BakeMesh(mesh);
                var copy = new GameObject(skinned.name);
                copy.transform.SetParent(ghost.transform, false);
                copy.transform.SetPositionAndRotation(skinned.transform.position, skinned.transform.rotation);
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = copy.AddComponent<MeshRenderer>();
                // All parts share one material; the per-ghost colours come through the property
                // block, so the shared material is never changed.
                renderer.sharedMaterial = NarutoAssets.ghostMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                ghost.renderers.Add(renderer);
                // Baked meshes are kept so OnDestroy can free them; they are runtime objects and
                // are not released with the GameObject.
                ghost.meshes.Add(mesh);
            }
            ghost.Apply(1f);
            return ghost;
        }

        void Apply(float intensity)
        {
            block.SetFloat(intensityId, intensity);
            block.SetColor(rimId, rim);
            block.SetColor(fillId, fill);
            foreach (var renderer in renderers)
            {
                renderer.SetPropertyBlock(block);
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            var progress = age / lifetime;
            if (progress >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // ^1.5: holds through the first part of the life, then gives way sooner
            Apply(Mathf.Pow(1f - progress, 1.5f));
        }

        void OnDestroy()
        {
            foreach (var mesh in meshes)
            {
                if (mesh)
                {
                    Destroy(mesh);
                }
            }
        }
    }

    // Fades a light's intensity from its authored value down to zero over `duration`.
    public class LightFade : MonoBehaviour
    {
        public float duration = 0.3f;

        Light lightSource;
        float intensity;
        float age;

        void Awake()
        {
            lightSource = GetComponent<Light>();
            // The authored intensity is captured once in Awake; OnEnable restores it, so a reused
            // object starts bright again.
            intensity = lightSource ? lightSource.intensity : 0f;
        }

        void OnEnable()
        {
            age = 0f;
            if (lightSource)
            {
                lightSource.intensity = intensity;
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            if (lightSource)
            {
                // Clamped, so after the duration the light stays at zero rather than going
                // negative.
                lightSource.intensity = intensity * Mathf.Clamp01(1f - age / duration);
            }
        }

        public static void AddTo(GameObject prefab, float duration)
        {
            if (!prefab)
            {
                return;
            }
            // Inactive children are included, so lights switched on later also fade.
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.gameObject.AddComponent<LightFade>().duration = duration;
            }
        }
    }

    // Randomly flickers a light's intensity every frame between `min` and `max` times its authored value.
    public class LightFlicker : MonoBehaviour
    {
        public float min = 0.45f;
        public float max = 1.4f;

        Light lightSource;
        float intensity;

        void Awake()
        {
            lightSource = GetComponent<Light>();
            intensity = lightSource ? lightSource.intensity : 0f;
        }

        void Update()
        {
            if (lightSource)
            {
                // Intensity always derives from the value captured in Awake, never from the last
                // frame's value, so it does not drift.
                lightSource.intensity = intensity * Random.Range(min, max);
            }
        }

        public static void AddTo(GameObject prefab)
        {
            if (!prefab)
            {
                return;
            }
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.gameObject.AddComponent<LightFlicker>();
            }
        }
    }

    // A fire-like flicker for all lights under the object: smooth Perlin noise instead of random jumps,
    // and, when a lifetime is set, a fade to dark over the last `fadeOut` seconds of it.
    public class FireFlicker : MonoBehaviour
    {
        public float lifetime;
        public float fadeOut = 0.6f;

        Light[] lights;
        float[] intensities;
        float seed;
        float age;

        void Awake()
        {
            lights = GetComponentsInChildren<Light>(true);
            intensities = new float[lights.Length];
            for (var i = 0; i < lights.Length; i++)
            {
                intensities[i] = lights[i].intensity;
            }
            // A random seed per instance keeps several fires from flickering in step.
            seed = Random.value * 100f;
        }

        void OnEnable() => age = 0f;

        void Update()
        {
            age += Time.deltaTime;
            // With no lifetime there is no fade. Otherwise fade is 1 until the last 0.6 s,
            // reaching 0 at the lifetime.
            var fade = lifetime > 0f ? Mathf.Clamp01((lifetime - age) / fadeOut) : 1f;
            // Flicker stays between 0.75 and 1.15 of the authored intensity.
            var flicker = 0.75f + 0.4f * Mathf.PerlinNoise(seed, Time.time * 12f);
            for (var i = 0; i < lights.Length; i++)
            {
                if (lights[i])
                {
                    lights[i].intensity = intensities[i] * fade * flicker;
                }
            }
        }
    }

    // Stops a looping effect after `duration` (or the effect data's genericFloat, when set): particle
    // systems stop emitting and let their live particles die out, flickers are switched off and the
    // lights fade out over half a second.
    public class LoopFor : MonoBehaviour
    {
        public float duration = 1f;

        float age;
        bool stopped;

        void Start()
        {
            var effect = GetComponent<RoR2.EffectComponent>();
            if (effect && effect.effectData != null && effect.effectData.genericFloat > 0f)
            {
                duration = effect.effectData.genericFloat;
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            // The shutdown runs only once; stopped keeps the light fades from being added again
            // each frame.
            if (stopped || age < duration)
            {
                return;
            }
            stopped = true;
            foreach (var system in GetComponentsInChildren<ParticleSystem>())
            {
                // StopEmitting lets live particles finish, so the effect does not vanish all at
                // once.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            foreach (var flicker in GetComponentsInChildren<LightFlicker>())
            {
                // Flickers are switched off first so they stop overwriting the intensity that
                // LightFade now drives.
                flicker.enabled = false;
            }
            foreach (var flicker in GetComponentsInChildren<FireFlicker>())
            {
                flicker.enabled = false;
            }
            foreach (var light in GetComponentsInChildren<Light>())
            {
                // LightFade captures the light's intensity at this moment in its Awake and fades
                // from there.
                light.gameObject.AddComponent<LightFade>().duration = 0.5f;
            }
        }
    }

    // Grows the object from a fraction of its size up to its full size over `duration`, instead of
    // popping on at full size.
    public class ScaleIn : MonoBehaviour
    {
        public float duration = 0.2f;
        /// <summary>The fraction of its full size the effect is spawned at; it eases out from there
        /// to full size.</summary>
        public float startScale = 0.35f;

        Vector3 fullScale;
        float age;

        /// <summary>
        /// The full size is captured before OnEnable shrinks the object, so it is the authored
        /// scale.
        /// </summary>
        void Awake() => fullScale = transform.localScale;

        void OnEnable()
        {
            age = 0f;
            Apply();
        }

        void Update()
        {
            if (age >= duration)
            {
                return;
            }
            age += Time.deltaTime;
            Apply();
        }

        void Apply()
        {
            var t = Mathf.Clamp01(age / duration);
            // fast ease-out: most of the rise in the first half, settling at the end
            var eased = 1f - (1f - t) * (1f - t);
            transform.localScale = fullScale * Mathf.Lerp(startScale, 1f, eased);
        }
    }
}
