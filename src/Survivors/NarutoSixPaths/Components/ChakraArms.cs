/*
 * Builds two golden chakra arms for a body: a posed copy of a clone prefab supplies the hands, and
 * one tube mesh per arm is rebuilt each LateUpdate from the chest to each wrist. Begin makes a
 * container, finds the model's Chest and coat renderer, builds the arms and places them once,
 * returning null and cleaning up when a piece is missing. Undriven arms play a timed reach, join,
 * hold and retract around a center and end after about 0.82 s. Driven arms, from BeginDriven,
 * follow values set through Drive until the body is gone or End is called.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after scripts with lower order in the same
    /// frame, so it reads the Chest where they left it.
    /// </summary>
    [DefaultExecutionOrder(10001)]
    public class ChakraArms : MonoBehaviour
    {
        /// <summary>
        /// Joined with "l" or "r" and a bone name to look up the clone's hand bones by exact name
        /// in Build.
        /// </summary>
        private const string bonePrefix = "5nrt00t0 ";
        private const float shoulderOut = 0.3f;
        private const float meetHeight = 1.3f;
        private const float handGap = 0.7f;
        private const float sideShare = 0.7f;
        private const float fingersUp = 0.8f;
        private const float fingersOut = 0.45f;
        private const float palmAhead = 0.6f;
        private const float bow = 0.2f;
        private const float rise = 0.1f;
        private const float girth = 0.5f;
        private const float girthAtBack = 0.4f;
        /// <summary>
        /// The tube has rings + 1 = 15 rings of sides = 10 vertices: rings 0 to 12 follow the
        /// curve, and rings 13 and 14 cap the hand end.
        /// </summary>
        private const int rings = 14;
        private const int sides = 10;
        /// <summary>
        /// Every tube vertex gets this one UV, so the whole tube samples a single spot of the coat
        /// texture.
        /// </summary>
        private static readonly Vector2 gold = new Vector2(0.12f, 0.83f);

        private class Arm
        {
            /// <summary>
            /// +1 for the left arm, -1 for the right; Place turns it into the outward direction.
            /// </summary>
            public float side;
            /// <summary>
            /// New transform that takes over the clone's hand trall bone, so scaling the knot
            /// scales everything under it.
            /// </summary>
            public Transform knot;
            public Transform hand;
            /// <summary>
            /// Maps a frame built from finger direction and palm normal onto the hand bone's own
            /// rotation; see Build.
            /// </summary>
            public Quaternion handTurn;
            public float wristRadius;
            public Mesh tube;
            public Vector3[] points;
            public Vector3[] normals;
        }

        private GameObject bodyObject;
        private Transform model;
        private Transform chest;
        private Vector3 center;
        private float radius;
        private float age;
        /// <summary>
        /// True for BeginDriven arms: LateUpdate then follows the driven arrays and never times
        /// out.
        /// </summary>
        private bool driven;
        private readonly List<Arm> arms = new List<Arm>();
        /// <summary>
        /// Per-arm targets indexed 0 = left and 1 = right, written by Drive and read each frame by
        /// PlaceDriven.
        /// </summary>
        private readonly Vector3[] drivenWrist = new Vector3[2];
        private readonly Vector3[] drivenFingers = new Vector3[2];
        private readonly Vector3[] drivenPalm = new Vector3[2];
        private readonly float[] drivenSize = new float[2];

        public static ChakraArms Begin(GameObject bodyObject, Vector3 center, float radius)
        {
            if (!bodyObject || !NarutoAssets.clonePrefab) return null;
            ModelLocator locator = bodyObject.GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;
            if (!model) return null;
            GameObject container = new GameObject("NarutoSixPathsChakraArms");
            ChakraArms arms = container.AddComponent<ChakraArms>();
            arms.bodyObject = bodyObject;
            arms.model = model;
            ChildLocator liveChildren = model.GetComponent<ChildLocator>();
            arms.chest = liveChildren ? liveChildren.FindChild("Chest") : null;
            arms.center = center;
            arms.radius = radius;
            // Build fails when the coat renderer, its material, any hand bone or a matching body
            // renderer is missing, and the half-built container is then destroyed.
            if (!arms.Build(liveChildren))
            {
                Destroy(container);
                return null;
            }
            // Placing once right away gives the tubes vertices and the hands a pose before the
            // first LateUpdate.
            arms.Place();
            return arms;
        }

        // A stream that never ends: both arms, held always, with their hands driven by a jutsu.
        public static ChakraArms BeginDriven(GameObject bodyObject)
        {
            // Begin needs a center and radius for its first Place; the body's position and 1 serve
            // only that call, since PlaceDriven overwrites the pose.
            ChakraArms arms = Begin(bodyObject, bodyObject ? bodyObject.transform.position : Vector3.zero, 1f);
            if (!arms) return null;
            arms.driven = true;
            for (int i = 0; i < 2; i++)
            {
                // Starting values: each wrist half a unit above its shoulder, fingers up, palm
                // toward the model's forward and the hand at 0.3 scale.
                arms.drivenWrist[i] = arms.Shoulder(i) + Vector3.up * 0.5f;
                arms.drivenFingers[i] = Vector3.up;
                arms.drivenPalm[i] = arms.model.forward;
                arms.drivenSize[i] = 0.3f;
            }
            arms.PlaceDriven();
            return arms;
        }

        public Vector3 Shoulder(int index)
        {
            // Without a Chest child, the point 1.2 units above the model root is used.
            Vector3 top = chest ? chest.position : model.position + Vector3.up * 1.2f;
            Vector3 facing = model.forward;
            facing.y = 0;
            // Crossing world up with the flattened facing gives +X for a +Z facing, so index 0
            // lands 0.3 units to the model's left and index 1 to its right; a near-vertical facing
            // uses +Z.
            Vector3 side = Vector3.Cross(Vector3.up, facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward);
            return top + side * ((index == 0 ? -1f : 1f) * shoulderOut);
        }

        public void Drive(int index, Vector3 wrist, Vector3 fingers, Vector3 palm, float size)
        {
            // Indices other than 0 and 1 are ignored; new values show at the next LateUpdate.
            if (index < 0 || index > 1) return;
            drivenWrist[index] = wrist;
            drivenFingers[index] = fingers;
            drivenPalm[index] = palm;
            drivenSize[index] = size;
        }

        public void End()
        {
            // Destroying the container also removes the clone and the hands parented under it, and
            // OnDestroy frees the tube meshes.
            Destroy(gameObject);
        }

        private void PlaceDriven()
        {
            for (int i = 0; i < arms.Count && i < 2; i++)
            {
                Arm arm = arms[i];
                Vector3 top = Shoulder(i);
                Vector3 wrist = drivenWrist[i];
                Vector3 outward = top - (chest ? chest.position : model.position + Vector3.up * 1.2f);
                outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.right;
                // The bend point sits midway, pushed outward and up by bow times the arm length: a
                // 1 unit reach bows 0.2 out and 0.2 up. Lengths under 0.05 are raised to 0.05.
                float reach = Mathf.Max(0.05f, (wrist - top).magnitude);
                Vector3 bend = (top + wrist) * 0.5f + (outward * bow + Vector3.up * bow) * reach;
                float size = Mathf.Max(0.05f, drivenSize[i]);
                // wristRadius * 0.5 * 2 equals wristRadius, so the wrist end of the tube scales
                // with the hand: size 1 gives the radius measured in Build.
                Tube(arm, top, bend, wrist, arm.wristRadius * 0.5f * 2f * size);

                Vector3 fingers = drivenFingers[i].sqrMagnitude > 0.0001f ? drivenFingers[i].normalized : Vector3.forward;
                // The palm is made perpendicular to the fingers to serve as LookRotation's up
                // vector; when it was parallel to them, a vector crossed from the fingers is used
                // instead.
                Vector3 palm = drivenPalm[i] - fingers * Vector3.Dot(drivenPalm[i], fingers);
                if (palm.sqrMagnitude < 0.0001f) palm = Vector3.Cross(fingers, Mathf.Abs(fingers.y) < 0.9f ? Vector3.up : Vector3.right);
                Quaternion turn = Quaternion.LookRotation(fingers, palm.normalized) * arm.handTurn;
                arm.hand.SetPositionAndRotation(wrist, turn);
                arm.hand.localScale = Vector3.one * size;
                arm.knot.SetPositionAndRotation(wrist, turn);
                arm.knot.localScale = Vector3.one * (size * 0.02f);
            }
        }

        private bool Build(ChildLocator liveChildren)
        {
            // The live model's own arm-coat renderer supplies the material and the name of the
            // clone renderer to keep.
            Transform ownCoat = liveChildren ? liveChildren.FindChild("NarutoSixPathsArms") : null;
            Renderer coat = ownCoat ? ownCoat.GetComponent<Renderer>() : null;
            if (!coat || !coat.sharedMaterial) return false;

            // The clone is parented to the container with every behaviour disabled, so none of its
            // scripts or animator run and it only serves as a source of bones and mesh.
            GameObject clone = Instantiate(NarutoAssets.clonePrefab, Vector3.zero, Quaternion.identity, transform);
            clone.transform.localScale = Vector3.one;
            foreach (Behaviour behaviour in clone.GetComponentsInChildren<Behaviour>(true))
            {
                behaviour.enabled = false;
            }
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            // Bones are keyed by name; with duplicate names the last one found wins.
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true)) bones[t.name] = t;
            foreach (string sideName in new[] { "l", "r" })
            {
                string h = bonePrefix + sideName + "hand ";
                // Missing any of the five named bones for either side fails the whole build.
                if (!bones.TryGetValue(h + "hand trall", out Transform trall) || !bones.TryGetValue(h + "hand", out Transform hand) ||
                    !bones.TryGetValue(h + "finger2", out Transform fingerA) || !bones.TryGetValue(h + "finger1", out Transform fingerB) || !bones.TryGetValue(h + "finger4", out Transform fingerC)) return false;
                trall.localScale = Vector3.one;

                Arm arm = new Arm();
                arm.side = sideName == "l" ? 1f : -1f;
                arm.hand = hand;
                // Half the distance between finger1 and finger4, at least 0.02, measured in the
                // clone's rest pose.
                arm.wristRadius = Mathf.Max(0.02f, (fingerB.position - fingerC.position).magnitude * 0.5f);
                Vector3 palm = (fingerA.position - hand.position).normalized;
                Vector3 across = (fingerB.position - fingerC.position).normalized;
                // The cross order is swapped for the right hand (side -1), mirroring the back
                // vector between the two hands.
                Vector3 back = arm.side > 0f ? Vector3.Cross(palm, across) : Vector3.Cross(across, palm);
                // handTurn undoes the finger/back frame and reapplies the bone rotation, so
                // LookRotation(fingers, palm) * handTurn later turns the bone to match a new
                // frame.
                arm.handTurn = Quaternion.Inverse(Quaternion.LookRotation(palm, back)) * hand.rotation;

                arm.knot = new GameObject("Knot" + sideName).transform;
                arm.knot.SetParent(transform, false);
                arm.knot.SetPositionAndRotation(hand.position, hand.rotation);
                // The trall bone moves under the knot and the hand bone moves to the container,
                // both keeping their world pose, so each can be positioned and scaled apart from
                // the clone's hierarchy.
                trall.SetParent(arm.knot, true);
                hand.SetParent(transform, true);

                arm.tube = NewTube();
                arm.points = new Vector3[(rings + 1) * sides];
                arm.normals = new Vector3[(rings + 1) * sides];
                GameObject carrier = new GameObject("Tube" + sideName);
                carrier.transform.SetParent(transform, false);
                carrier.layer = coat.gameObject.layer;
                carrier.AddComponent<MeshFilter>().sharedMesh = arm.tube;
                MeshRenderer renderer = carrier.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = coat.sharedMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                arms.Add(arm);
            }

            // Only the real body shows: the clone's other renderers are hidden.
            bool kept = false;
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
                // A renderer stays visible only if it is skinned and named like the coat; Build
                // fails when none qualifies.
                bool body = skin && r.name == coat.name;
                r.enabled = body;
                if (body)
                {
                    kept = true;
                    r.gameObject.SetActive(true);
                    skin.updateWhenOffscreen = true;
                    skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    skin.sharedMaterial = coat.sharedMaterial;
                }
            }
            return kept;
        }

        private static Mesh NewTube()
        {
            Mesh mesh = new Mesh { name = "NarutoSixPathsChakraArm" };
            // Marked dynamic because Tube rewrites vertices and normals every frame; positions
            // stay zero until the first Tube call.
            mesh.MarkDynamic();
            int count = (rings + 1) * sides;
            mesh.vertices = new Vector3[count];
            Vector2[] uv = new Vector2[count];
            for (int i = 0; i < count; i++) uv[i] = gold;
            mesh.uv = uv;
            // 150 vertices and rings * sides * 6 = 840 triangle indices: each pair of neighbouring
            // rings is joined by 10 quads of two triangles, with (side + 1) % sides closing the
            // seam.
            int[] triangles = new int[rings * sides * 6];
            int n = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                for (int side = 0; side < sides; side++)
                {
                    int a = ring * sides + side, b = ring * sides + (side + 1) % sides, c = a + sides, d = b + sides;
                    triangles[n++] = a; triangles[n++] = b; triangles[n++] = d;
                    triangles[n++] = a; triangles[n++] = d; triangles[n++] = c;
                }
            }
            mesh.triangles = triangles;
            return mesh;
        }

        private static float Smooth(float k)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(k));
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            if (driven)
            {
                if (!bodyObject)
                {
                    Destroy(gameObject);
                    return;
                }
                PlaceDriven();
                return;
            }
            // Undriven arms last 0.2 + 0.26 + 0.14 + 0.22 = 0.82 s, the end of Place's retract,
            // and are destroyed once age reaches that, or sooner when the body is gone.
            if (!bodyObject || age >= 0.81999993f)
            {
                Destroy(gameObject);
                return;
            }
            Place();
        }

        private void OnDestroy()
        {
            // Meshes made with new Mesh are not freed with the GameObject, so each tube is
            // destroyed here.
            foreach (Arm arm in arms)
            {
                if (arm.tube) Destroy(arm.tube);
            }
        }

        // Both hands, shoulders to the middle, palms to the sky.
        private void Place()
        {
            Vector3 top = chest ? chest.position : model.position + Vector3.up * 1.2f;
            Vector3 toward = center - top;
            toward.y = 0;
            // The arms face the horizontal direction to center, or the model's forward when center
            // is almost straight above or below the chest.
            Vector3 facing = toward.sqrMagnitude > 0.01f ? toward.normalized : model.forward;
            Vector3 side = Vector3.Cross(Vector3.up, facing);
            Vector3 meet = center + Vector3.up * meetHeight;
            Vector3 sky = (meet - top).normalized;
            // up is world up with its component along the chest-to-meet direction removed; when
            // almost nothing is left, facing is used.
            Vector3 up = (Vector3.up - sky * Vector3.Dot(Vector3.up, sky));
            up = up.sqrMagnitude > 0.01f ? up.normalized : facing;

            // Timeline: reach ends at 0.2 s, join at 0.46 s and hold at 0.6 s, and the retract
            // after it takes 0.22 s.
            const float reach = 0.2f;
            const float join = reach + 0.26f;
            const float held = join + 0.14f;

            foreach (Arm arm in arms)
            {
                Vector3 outward = side * -arm.side;
                Vector3 shoulder = top + outward * shoulderOut;
                Vector3 meetAt = meet + outward * (radius * sideShare);
                Vector3 holdAt = meet + outward * handGap;
                Vector3 wrist; float width; float size;
                if (age < reach)
                {
                    // Ease-out from shoulder to meetAt, spread radius * 0.7 from the middle: at
                    // age 0.1, k = 1 - 0.5^2 = 0.75 and width is 0.8125.
                    float k = 1f - Mathf.Pow(1f - age / reach, 2f);
                    wrist = Vector3.Lerp(shoulder, meetAt, k);
                    width = Mathf.Lerp(0.25f, 1f, k);
                }
                else if (age < join)
                {
                    // Ease-in from meetAt to holdAt, 0.7 units either side of the middle, at full
                    // width.
                    float k = (age - reach) / 0.26f;
                    wrist = Vector3.Lerp(meetAt, holdAt, k * k);
                    width = 1f;
                }
                else if (age < held)
                {
                    wrist = holdAt;
                    width = 1f;
                }
                else
                {
                    // Smoothstepped retract to the shoulder over 0.22 s, thinning width from 1 to
                    // 0.1, with k clamped to 1.
                    float k = Smooth((age - held) / 0.22f);
                    wrist = Vector3.Lerp(holdAt, shoulder, k);
                    width = Mathf.Lerp(1f, 0.1f, k);
                }
                float span = Mathf.Max(0.05f, (wrist - shoulder).magnitude);
                Vector3 bend = (shoulder + wrist) * 0.5f + (outward * bow + Vector3.up * rise) * span;
                // At full width, hands are drawn at 4.5 times the clone's size.
                size = 4.5f * width;
                Tube(arm, shoulder, bend, wrist, arm.wristRadius * 0.5f * 2f * size);
                // Fingers point mostly up (0.8) and partly outward (0.45); the palm normal leans
                // toward the meet point and along sky, then is made perpendicular to the fingers,
                // with sky used when that leaves almost nothing.
                Vector3 fingers = (up * fingersUp + outward * fingersOut).normalized;
                Vector3 palm = (meet - wrist).normalized + sky * palmAhead;
                palm -= fingers * Vector3.Dot(palm, fingers);
                if (palm.sqrMagnitude < 0.01f) palm = sky - fingers * Vector3.Dot(sky, fingers);
                Quaternion hand = Quaternion.LookRotation(fingers, palm.normalized) * arm.handTurn;
                arm.hand.SetPositionAndRotation(wrist, hand);
                arm.hand.localScale = Vector3.one * size;
                arm.knot.SetPositionAndRotation(wrist, hand);
                arm.knot.localScale = Vector3.one * (size * 0.02f);
            }
        }

        /// <summary>
        /// Fills the arm's vertex and normal arrays along a quadratic Bezier from from through bend
        /// to to, then uploads them to the mesh.
        /// </summary>
        private static void Tube(Arm arm, Vector3 from, Vector3 bend, Vector3 to, float thick)
        {
            Vector3 side0 = Vector3.zero;
            for (int ring = 0; ring <= rings; ring++)
            {
                int offset = ring - 12;
                // Rings 0 to 12 sample the curve at ring / 12; rings 13 and 14 stay at along = 1
                // and are moved past the wrist below.
                float along = Mathf.Min(1f, ring / 12f);
                float before = 1f - along;
                Vector3 center = from * (before * before) + bend * (2f * before * along) + to * (along * along);
                Vector3 tangent = ((bend - from) * before + (to - bend) * along).normalized;
                if (ring == 0)
                {
                    // The first ring's side vector comes from world up, or world right when the
                    // tangent is near vertical; later rings re-project the previous one onto the
                    // new tangent's plane, which keeps the tube from twisting between rings.
                    side0 = Vector3.Cross(Mathf.Abs(tangent.y) < 0.9f ? Vector3.up : Vector3.right, tangent);
                }
                side0 = (side0 - tangent * Vector3.Dot(side0, tangent)).normalized;
                Vector3 across = Vector3.Cross(tangent, side0);
                // Thickness grows from 40% at the shoulder to full at the wrist by the square root
                // of along: at along 0.25, the root is 0.5 and girth is 0.7 * thick.
                float girth = thick * Mathf.Lerp(girthAtBack, 1f, Mathf.Sqrt(along));
                if (offset > 0)
                {
                    // Ring 13 sits 0.55 * thick past the wrist at 75% girth, and ring 14 sits 0.8
                    // * thick past it at 5%, closing the tube's end to a near point.
                    center += tangent * (thick * (offset == 1 ? 0.55f : 0.8f));
                    girth *= offset == 1 ? 0.75f : 0.05f;
                }
                for (int side = 0; side < sides; side++)
                {
                    float turn = side * (Mathf.PI * 2f / sides);
                    Vector3 n = side0 * Mathf.Cos(turn) + across * Mathf.Sin(turn);
                    int i = ring * sides + side;
                    arm.points[i] = center + n * girth;
                    arm.normals[i] = n;
                }
            }
            arm.tube.vertices = arm.points;
            arm.tube.normals = arm.normals;
            // Bounds are recomputed because the vertices moved, so culling uses the new shape.
            arm.tube.RecalculateBounds();
        }
    }
}
