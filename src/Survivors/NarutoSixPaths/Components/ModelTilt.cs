using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    // Leans the body's model about a pivot above its feet, easing toward a target attitude set from
    // outside, bends the neck and head along with the lean, and can hold the model in a slow
    // floating bob. Runs late so it applies on top of the animated pose.
    [DefaultExecutionOrder(10000)]
    public class ModelTilt : MonoBehaviour
    {
        const float pivotHeight = 0.9f;
        const float easeRate = 14f;
        const float maxPitch = 80f;

        Transform restParent;
        bool tilted;
        Quaternion target = Quaternion.identity;
        Quaternion current = Quaternion.identity;

        /// <summary>Eases toward <paramref name="pitch"/> degrees forward reckoned from upright —
        /// positive leans the head forward, negative tips the top back.</summary>
        public static void Set(GameObject bodyObject, float pitch)
        {
            var locator = bodyObject ? bodyObject.GetComponent<RoR2.ModelLocator>() : null;
            var tilt = locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<ModelTilt>() : null;
            if (tilt)
            {
                // The forward lean is capped at 80° and the backward lean at -80°.
                tilt.target = Quaternion.Euler(Mathf.Clamp(pitch, -maxPitch, maxPitch), 0f, 0f);
            }
        }

        /// <summary>The forward pitch that points the body the way <paramref name="direction"/> points.</summary>
        public static float PitchOf(Vector3 direction)
        {
            return direction.sqrMagnitude < 0.0001f
                ? 0f
                : -Mathf.Asin(Mathf.Clamp(direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        const float flyShort = 10f;
        const float flyAside = 0.3f;
        // Shares of the lean passed on to the neck and head, bent about the model's right axis.
        const float lookNeck = 0.3f;
        const float lookHead = 0.42f;
        const string neckBone = "5nrt00t0 neck";
        const string headBone = "5nrt00t0 head";
        Transform neck;
        Transform head;
        Quaternion neckWritten;
        Quaternion neckBefore;
        Quaternion headWritten;
        Quaternion headBefore;
        bool looking;

        /// <summary>Swings the model's up axis toward <paramref name="direction"/> by
        /// <paramref name="share"/> of the way — 1 aims it along the direction, 0 leaves the rest
        /// attitude.</summary>
        public static void Along(GameObject bodyObject, Vector3 direction, float share = 1f)
        {
            var locator = bodyObject ? bodyObject.GetComponent<RoR2.ModelLocator>() : null;
            var tilt = locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<ModelTilt>() : null;
            if (!tilt)
            {
                return;
            }
            if (share <= 0.001f || direction.sqrMagnitude < 0.0001f || !tilt.restParent)
            {
                tilt.target = Quaternion.identity;
                return;
            }
            // The first flyShort degrees away from straight up are ignored, and directions off to
            // the side swing the model less, down to flyAside of the full swing.
            var local = Quaternion.Inverse(tilt.restParent.rotation) * direction.normalized;
            var aim = Mathf.Max(0f, Vector3.Angle(Vector3.up, local) - flyShort);
            var flat = new Vector3(local.x, 0f, local.z);
            if (flat.sqrMagnitude > 0.0001f)
            {
                // Straight ahead (+Z) gives the full swing; straight sideways gives flyAside plus
                // 0.7 of the way up to full, about 0.79; the swing bottoms out at flyAside only
                // toward the back.
                aim *= Mathf.Lerp(1f, Mathf.Lerp(flyAside, 1f, flat.normalized.z + 0.7f), flat.magnitude);
            }
            var axis = Vector3.Cross(Vector3.up, local);
            tilt.target = Quaternion.AngleAxis(aim * Mathf.Clamp01(share),
                axis.sqrMagnitude > 0.0001f ? axis.normalized : Vector3.right);
        }

        void Awake()
        {
            restParent = transform.parent;
            // Found once by name.
            foreach (var bone in GetComponentsInChildren<Transform>(true))
            {
                if (bone.name == neckBone)
                {
                    neck = bone;
                }
                else if (bone.name == headBone)
                {
                    head = bone;
                }
            }
        }

        /// <summary>Bends the neck and head by shares of <paramref name="forward"/> degrees about the
        /// model's right axis. The bend written last time is undone first, unless something else has
        /// since written the bone; values under 1 leave the bones as they are.</summary>
        void Look(float forward)
        {
            if (!neck || !head)
            {
                return;
            }
            if (looking)
            {
                // A bone is restored only if it still holds exactly what was written here, so an
                // animator's new pose for this frame is not overwritten.
                if (Quaternion.Angle(neck.localRotation, neckWritten) < 0.01f)
                {
                    neck.localRotation = neckBefore;
                }
                if (Quaternion.Angle(head.localRotation, headWritten) < 0.01f)
                {
                    head.localRotation = headBefore;
                }
                looking = false;
            }
            // Under 1 degree, or backward, the bones are left as they are.
            if (forward < 1f)
            {
                return;
            }
            neckBefore = neck.localRotation;
            headBefore = head.localRotation;
            var axis = transform.right;
            // The bend is applied in world space about the model's right axis, on top of the
            // current pose.
            neck.rotation = Quaternion.AngleAxis(-forward * lookNeck, axis) * neck.rotation;
            head.rotation = Quaternion.AngleAxis(-forward * lookHead, axis) * head.rotation;
            neckWritten = neck.localRotation;
            headWritten = head.localRotation;
            looking = true;
        }

        const float floatHeight = 0.07f;
        const float floatRate = 2.6f;
        const float floatEase = 0.25f;
        bool floating;
        float floated;

        /// <summary>Turns the slow floating bob of the body's model on or off; it eases in and out
        /// over <c>floatEase</c> seconds.</summary>
        public static void Float(GameObject bodyObject, bool on)
        {
            var locator = bodyObject ? bodyObject.GetComponent<RoR2.ModelLocator>() : null;
            var tilt = locator && locator.modelTransform
                ? locator.modelTransform.GetComponent<ModelTilt>() : null;
            if (tilt)
            {
                tilt.floating = on;
            }
        }

        void LateUpdate()
        {
            // The rest frame is the model's parent captured in Awake; without it there is nothing
            // to tilt against, so the component switches itself off.
            if (!restParent)
            {
                enabled = false;
                return;
            }
            var targetUpright = Quaternion.Angle(target, Quaternion.identity) < 0.1f;
            floated = Mathf.MoveTowards(floated, floating ? 1f : 0f, Time.deltaTime / floatEase);
            if (!tilted && targetUpright && floated <= 0f)
            {
                // Nothing to turn: leave the animator pose completely untouched until a tilt is at
                // least asked for, apart from handing back whatever the head-look wrote last frame.
                Look(0f);
                return;
            }
            // Frame-rate independent easing: about 1 - e^(-14/60) ≈ 21% of the way each frame at
            // 60 fps.
            current = Quaternion.Slerp(current, target, 1f - Mathf.Exp(-easeRate * Time.deltaTime));
            if (targetUpright && floated <= 0f && Quaternion.Angle(current, Quaternion.identity) < 0.5f)
            {
                // Settled: snap back to an exactly untouched model.
                current = Quaternion.identity;
                tilted = false;
                Look(0f);
                return;
            }
            tilted = true;
            // A rotation about a point above the feet, not about the model's origin.
            var pivot = Vector3.up * pivotHeight;
            // The bob, taken in the model's own (tilted) frame.
            var bob = Vector3.up * (Mathf.Sin(Time.time * floatRate) * floatHeight * floated);
            restParent.GetPositionAndRotation(out var origin, out var rotation);
            // Turning by current about the pivot: the origin moves by pivot - current·pivot, so
            // the point at pivot height stays put while the model rotates around it.
            transform.SetPositionAndRotation(origin + rotation * (pivot - current * pivot + bob),
                rotation * current);
            // What the swing left the model's up axis pointing along — forward 0° is straight up,
            // positive drops the axis toward +Z, and arctan2 hands back the signed bend itself.
            var along = current * Vector3.up;
            // An up axis leaned 30° toward +Z gives atan2(0.5, 0.87) = 30°.
            Look(Mathf.Atan2(along.z, along.y) * Mathf.Rad2Deg);
        }
    }
}
