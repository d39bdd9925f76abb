/*
 * Turns an animated model into a ragdoll by adding physics to a fixed table of named bones. Setup
 * indexes the model's transforms by name and borrows a physics material from the stock Commando
 * ragdoll. It then walks the table in order, giving each found bone a kinematic rigidbody, a
 * disabled capsule or sphere collider, and a joint to its parent's body. The finished bone list is
 * handed to the model's RagdollController. The three helpers choose the collider axis from the
 * direction to the next bone and pick a swing axis perpendicular to it.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    public static class Ragdoll
    {
        /// <summary>
        /// One ragdoll segment: bone and parent names, the bone that marks its far end, a
        /// world-space radius, mass, and swing and twist joint limits in degrees.
        /// </summary>
        struct Part
        {
            public string bone, parent, end;
            public float radius, mass, swing, twist;

            public Part(string bone, string parent, string end, float radius, float mass, float swing, float twist)
            {
                this.bone = bone;
                this.parent = parent;
                this.end = end;
                this.radius = radius;
                this.mass = mass;
                this.swing = swing;
                this.twist = twist;
            }
        }

        /// <summary>
        /// Prefix shared by every bone name in the table; it must match the model's transform names
        /// exactly or the part is skipped.
        /// </summary>
        const string P = "5nrt00t0 ";

        /// <summary>
        /// Parents are listed before their children, which is needed because a joint can only
        /// connect to a parent body already created earlier in the loop.
        /// </summary>
        static readonly Part[] parts =
        {
            new Part(P + "pelvis", null, P + "spine", 0.13f, 12f, 0f, 0f),
            new Part(P + "spine1", P + "pelvis", P + "neck", 0.14f, 10f, 25f, 20f),
            new Part(P + "head", P + "spine1", null, 0.11f, 4f, 35f, 30f),

            new Part(P + "l upperarm", P + "spine1", P + "l forearm", 0.05f, 2.5f, 70f, 30f),
            new Part(P + "l forearm", P + "l upperarm", P + "l hand", 0.045f, 1.5f, 60f, 15f),
            new Part(P + "r upperarm", P + "spine1", P + "r forearm", 0.05f, 2.5f, 70f, 30f),
            new Part(P + "r forearm", P + "r upperarm", P + "r hand", 0.045f, 1.5f, 60f, 15f),

            new Part(P + "l thigh", P + "pelvis", P + "l calf", 0.075f, 6f, 50f, 20f),
            new Part(P + "l calf", P + "l thigh", P + "l foot", 0.06f, 3.5f, 60f, 10f),
            new Part(P + "r thigh", P + "pelvis", P + "r calf", 0.075f, 6f, 50f, 20f),
            new Part(P + "r calf", P + "r thigh", P + "r foot", 0.06f, 3.5f, 60f, 10f),
        };

        public static void Setup(GameObject model)
        {
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            // Inactive children are included, and the first transform found with a given name
            // wins, so duplicate names later in the hierarchy are ignored.
            foreach (Transform transform in model.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(transform.name)) bones[transform.name] = transform;

            PhysicMaterial material = null;
            GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            RagdollController commandoRagdoll = commando ? commando.GetComponentInChildren<RagdollController>() : null;
            // The material stays null unless the Commando prefab, its RagdollController and that
            // controller's second bone with a collider all exist.
            if (commandoRagdoll && commandoRagdoll.bones != null && commandoRagdoll.bones.Length > 1 && commandoRagdoll.bones[1])
            {
                Collider collider = commandoRagdoll.bones[1].GetComponent<Collider>();
                if (collider) material = collider.sharedMaterial;
            }

            List<Transform> ragdollBones = new List<Transform>();
            Dictionary<string, Rigidbody> bodies = new Dictionary<string, Rigidbody>();

            foreach (Part part in parts)
            {
                if (!bones.TryGetValue(part.bone, out Transform transform))
                {
                    Log.Error("no " + part.bone + " bone on " + model.name + ": the ragdoll will be missing it");
                    continue;
                }

                transform.gameObject.layer = LayerIndex.ragdoll.intVal;

                Rigidbody rigidbody = transform.gameObject.AddComponent<Rigidbody>();
                rigidbody.mass = part.mass;
                // Kinematic, so physics does not move the bone until the ragdoll takes over.
                rigidbody.isKinematic = true;
                bodies[part.bone] = rigidbody;

                // Converts the world-space radius into the bone's local units, e.g. 0.05 on a bone
                // scaled 0.01 gives 5; the Max guards against a zero scale.
                float radius = part.radius / Mathf.Max(0.0001f, transform.lossyScale.x);
                Collider collider;
                Vector3 direction;

                // Without an end bone the part is an extremity: cap it with a sphere.
                if (part.end != null && bones.TryGetValue(part.end, out Transform child))
                {
                    // The capsule runs along whichever local axis points most toward the end bone.
                    // E.g. toChild (0, 0.3, 0.02) with radius 0.05 gives axis Y, center (0, 0.15,
                    // 0.01) and height 0.4. The two extra radii let the rounded caps reach both
                    // ends.
                    Vector3 toChild = transform.InverseTransformPoint(child.position);
                    int axis = DominantAxis(toChild);
                    direction = AxisVector(axis) * Mathf.Sign(toChild[axis]);

                    CapsuleCollider capsule = transform.gameObject.AddComponent<CapsuleCollider>();
                    capsule.direction = axis;
                    capsule.center = toChild * 0.5f;
                    capsule.radius = radius;
                    capsule.height = Mathf.Abs(toChild[axis]) + 2f * radius;
                    collider = capsule;
                }
                else
                {
                    SphereCollider sphere = transform.gameObject.AddComponent<SphereCollider>();
                    // Shifts the sphere up by the radius in world space so it sits above the
                    // bone's origin, and uses world up in local space as the joint axis.
                    sphere.center = transform.InverseTransformPoint(transform.position + Vector3.up * part.radius);
                    sphere.radius = radius;
                    direction = transform.InverseTransformDirection(Vector3.up).normalized;
                    collider = sphere;
                }

                collider.sharedMaterial = material;
                // Disabled so the colliders do nothing while the character is animated.
                collider.enabled = false;

                // The root part and any part whose parent bone was missing get no joint and move
                // freely.
                if (part.parent != null && bodies.TryGetValue(part.parent, out Rigidbody parent))
                {
                    CharacterJoint joint = transform.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = parent;
                    joint.axis = direction;
                    joint.swingAxis = Perpendicular(direction);
                    // Twist is symmetric at plus or minus part.twist, and both swing axes share
                    // the same limit.
                    joint.lowTwistLimit = new SoftJointLimit { limit = -part.twist };
                    joint.highTwistLimit = new SoftJointLimit { limit = part.twist };
                    joint.swing1Limit = new SoftJointLimit { limit = part.swing };
                    joint.swing2Limit = new SoftJointLimit { limit = part.swing };
                    joint.enableProjection = true;
                }

                // The list keeps table order with missing bones left out.
                ragdollBones.Add(transform);
            }

            RagdollController controller = model.GetComponent<RagdollController>();
            // An existing controller is reused, but its bone list is replaced outright.
            if (!controller) controller = model.AddComponent<RagdollController>();
            controller.bones = ragdollBones.ToArray();

            AimAnimator aimAnimator = model.GetComponent<AimAnimator>();
            // An AimAnimator on the model is the only component listed for disabling; without one
            // the list is empty.
            controller.componentsToDisableOnRagdoll = aimAnimator ? new MonoBehaviour[] { aimAnimator } : new MonoBehaviour[0];
        }

        /// <summary>
        /// Returns the index of the largest absolute component; ties favour x, then y, e.g. (0.2,
        /// -0.2, 0.1) gives 0.
        /// </summary>
        static int DominantAxis(Vector3 vector)
        {
            float x = Mathf.Abs(vector.x), y = Mathf.Abs(vector.y), z = Mathf.Abs(vector.z);
            if (x >= y && x >= z) return 0;
            return y >= z ? 1 : 2;
        }

        static Vector3 AxisVector(int index)
        {
            // Any index other than 0 or 1 maps to forward.
            switch (index)
            {
                case 0: return Vector3.right;
                case 1: return Vector3.up;
                default: return Vector3.forward;
            }
        }

        static Vector3 Perpendicular(Vector3 axis)
        {
            // Up is used as the helper unless the axis is nearly parallel to it (|dot| at least
            // 0.9), when the cross product would be near zero.
            Vector3 helper = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) < 0.9f ? Vector3.up : Vector3.right;
            return Vector3.Cross(axis, helper).normalized;
        }
    }
}
