/*
 * Spawns a giant model behind a character body and drives it for one charge. Begin adds or reuses
 * the component, fades out any earlier giant, creates the model and two large shuriken, and starts
 * the form animation timed to the charge. Each LateUpdate advances age, switches to the hold pose
 * at 85% of the charge unless Throw ran first, places the giant behind the feet along the flat
 * aim, keeps each shuriken over its hand bones and fades the model in. Release hands a shuriken
 * out so Clear no longer destroys it. A repeat Begin, End or destroying the component runs Clear,
 * which fades the model out in place and drops any camera override.
 */
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    // Ashura's transformation: the giant rises behind the body and
    // raises both hands with the two largest shurikens between them;
    // when it is cleared it fades away where it is.
    public class AshuraAvatar : MonoBehaviour
    {
        /// <summary>
        /// Prefix joined to "r hand" or "l hand" and an optional suffix to match the hand bone
        /// names in FindHands.
        /// </summary>
        const string bones = "5nrv01t0 ";
        /// <summary>
        /// Seconds for the rise from below and the fade-in, and also the blend-in time of the
        /// camera override.
        /// </summary>
        const float riseTime = 0.35f;
        /// <summary>
        /// Metres below its final height that the giant starts, multiplied by scale and eased away
        /// over riseTime in Place.
        /// </summary>
        const float riseFrom = 4f;
        /// <summary>
        /// Length in seconds assumed for the Form clip when Begin sets its playback speed.
        /// </summary>
        const float formLength = 1.5f;
        /// <summary>
        /// Place pitches the giant by half the aim's pitch, limited to tiltMost degrees either way.
        /// </summary>
        const float tiltShare = 0.5f;
        const float tiltMost = 18f;
        static readonly int intensityId = Shader.PropertyToID("_Intensity");

        // The shurikens start with the form and follow the hands,
        // growing as he draws them out.
        const float shurikenLift = 0.9f;

        CharacterBody body;
        /// <summary>
        /// The spawned giant; null means no form is active and LateUpdate does nothing.
        /// </summary>
        GameObject avatar;
        Animator animator;
        /// <summary>
        /// Index 0 holds the bone with no suffix, 1 the " f" bone and 2 the " b" bone; bones that
        /// are not found stay null and Between skips them.
        /// </summary>
        readonly Transform[] rightHands = new Transform[3];
        readonly Transform[] leftHands = new Transform[3];
        /// <summary>
        /// Owned here until Release hands one out; Clear destroys whatever is still held.
        /// </summary>
        GameObject rightShuriken;
        GameObject leftShuriken;
        Renderer[] renderers;
        MaterialPropertyBlock block;
        float age;
        float chargeFor;
        /// <summary>
        /// held records that the switch to Hold has happened; thrown blocks that switch once Throw
        /// has run.
        /// </summary>
        bool held;
        bool thrown;
        float scale = 1f;
        public float shurikenSize = 1f;

        /// <summary>
        /// cameraDrawn stops a second override from being added and tells Clear there is one to
        /// remove.
        /// </summary>
        CameraTargetParams cameraParams;
        CameraTargetParams.CameraParamsOverrideHandle cameraHandle;
        bool cameraDrawn;

        public static AshuraAvatar Of(GameObject bodyObject)
        {
            if (!bodyObject) return null;
            return bodyObject.GetComponent<AshuraAvatar>();
        }

        /// <summary>
        /// Reusing an existing component makes a repeat cast replace the old giant, which Clear
        /// fades over 0.15 s before the fields are reset.
        /// </summary>
        public static AshuraAvatar Begin(GameObject bodyObject, float chargeDuration,
            bool ownCamera, float size = 1f)
        {
            AshuraAvatar avatar =
                bodyObject.GetComponent<AshuraAvatar>();
            if (!avatar)
            {
                avatar = bodyObject.AddComponent<AshuraAvatar>();
            }
            avatar.Clear(0.15f);
            avatar.body = bodyObject.GetComponent<CharacterBody>();
            avatar.age = 0f;
            // Flooring the charge at 0.3 s keeps the animator speed below finite.
            avatar.chargeFor = Mathf.Max(0.3f, chargeDuration);
            avatar.held = avatar.thrown = false;
            avatar.scale = Mathf.Max(0.1f, size);
            avatar.shurikenSize = 1f;
            // Without the prefab no giant is spawned, so LateUpdate returns at once and only the
            // camera step applies.
            if (NarutoAssets.ashuraPrefab)
            {
                avatar.avatar = Object.Instantiate(
                    NarutoAssets.ashuraPrefab);
                avatar.avatar.transform.localScale *= avatar.scale;
                avatar.animator = avatar.avatar
                    .GetComponentInChildren<Animator>();
                avatar.renderers = avatar.avatar
                    .GetComponentsInChildren<Renderer>(true);
                avatar.block = new MaterialPropertyBlock();
                avatar.FindHands();
                if (avatar.animator)
                {
                    // Makes the Form clip end at 85% of the charge, the moment LateUpdate cuts to
                    // Hold: with chargeFor 1 s the speed is 1.5 / 0.85 ≈ 1.76.
                    avatar.animator.speed = formLength /
                        (avatar.chargeFor * 0.85f);
                    avatar.animator.Play("Form", 0, 0f);
                }
                // Placing it and setting intensity 0 before the first frame keeps the giant from
                // showing at the prefab's position or at full strength.
                avatar.Place();
                avatar.Fade(0f);
                avatar.rightShuriken = avatar.Grow(
                    NarutoAssets.giantShurikenGoldPrefab);
                avatar.leftShuriken = avatar.Grow(
                    NarutoAssets.giantShurikenDarkPrefab);
                avatar.Carry();
            }
            if (ownCamera) avatar.DrawCameraBack(bodyObject);
            return avatar;
        }

        public static void End(GameObject bodyObject, float seconds)
        {
            AshuraAvatar avatar = Of(bodyObject);
            if (avatar) avatar.Clear(seconds);
        }

        /// <summary>
        /// Scans every child, inactive ones included; if a name occurs twice, the later match wins.
        /// </summary>
        void FindHands()
        {
            Transform[] all = avatar.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    string suffix = k == 0 ? "" : k == 1 ? " f" : " b";
                    if (all[i].name == bones + "r hand" + suffix)
                        rightHands[k] = all[i];
                    else if (all[i].name == bones + "l hand" + suffix)
                        leftHands[k] = all[i];
                }
            }
        }

        /// <summary>
        /// Scales a new shuriken like the giant and gives it a GrowIn over 90% of the charge; a
        /// null prefab yields null, which Carry and Release tolerate.
        /// </summary>
        GameObject Grow(GameObject prefab)
        {
            if (!prefab) return null;
            GameObject shuriken = Object.Instantiate(prefab);
            shuriken.transform.localScale *= scale;
            GrowIn.AddTo(shuriken, chargeFor * 0.9f);
            return shuriken;
        }

        /// <summary>
        /// Averages the hand bones that were found and raises the result by shurikenLift × scale:
        /// bones at heights 10 and 12 with scale 1 give 11.9. With no bone found the fallback is
        /// returned without the lift.
        /// </summary>
        Vector3 Between(Transform[] hands, Vector3 fallback)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < hands.Length; i++)
            {
                if (!hands[i]) continue;
                sum += hands[i].position;
                count++;
            }
            if (count <= 0) return fallback;
            return sum / count + Vector3.up * shurikenLift * scale;
        }

        /// <summary>
        /// A point 5 m above the body's core and side metres to its right, or to its left when
        /// negative; the component's own position when there is no body.
        /// </summary>
        Vector3 Fallback(float side)
        {
            if (!body) return transform.position;
            return body.corePosition + Vector3.up * 5f +
                body.transform.right * side;
        }

        void Carry()
        {
            if (rightShuriken)
                rightShuriken.transform.position = Between(rightHands,
                    Fallback(3f));
            if (leftShuriken)
                leftShuriken.transform.position = Between(leftHands,
                    Fallback(-3f));
        }

        /// <summary>
        /// Setting thrown stops LateUpdate from cutting to Hold later, and the speed returns to 1
        /// after the Form speed-up.
        /// </summary>
        public void Throw()
        {
            thrown = true;
            if (animator)
            {
                animator.speed = 1f;
                animator.CrossFadeInFixedTime("Throw", 0.03f);
            }
        }

        // Hands the giant over to a projectile of its own.
        public GameObject Release(bool left)
        {
            // The slot is emptied before the null check, so it is empty afterwards either way and
            // Clear will not destroy a shuriken handed out here.
            GameObject shuriken = left ? leftShuriken : rightShuriken;
            if (left) leftShuriken = null;
            else rightShuriken = null;
            if (!shuriken) return null;
            GrowIn growing = shuriken.GetComponent<GrowIn>();
            if (growing)
            {
                growing.Finish();
                Object.Destroy(growing);
            }
            return shuriken;
        }

        void DrawCameraBack(GameObject bodyObject)
        {
            // Copies the current camera data, moves the camera to (7.5, 4.5, -18) and requests
            // that at priority 0.7, blended in over riseTime. Nothing happens without camera
            // params or while an override is already held.
            cameraParams = bodyObject.GetComponent<CameraTargetParams>();
            if (!cameraParams || !cameraParams.cameraParams ||
                cameraDrawn) return;
            CharacterCameraParamsData data = cameraParams.cameraParams.data;
            data.idealLocalCameraPos =
                new Vector3(7.5f, 4.5f, -18f);
            CameraTargetParams.CameraParamsOverrideRequest request =
                new CameraTargetParams.CameraParamsOverrideRequest
            {
                cameraParamsData = data,
                priority = 0.7f
            };
            cameraHandle = cameraParams.AddParamsOverride(request, riseTime);
            cameraDrawn = true;
        }

        /// <summary>
        /// Hands the giant to SceneryFade for the given seconds instead of destroying it, then
        /// drops the references so LateUpdate stops. Shurikens still held are destroyed outright,
        /// and the camera override blends back out over 0.6 s.
        /// </summary>
        void Clear(float seconds)
        {
            if (avatar) SceneryFade.Begin(avatar, seconds);
            avatar = null;
            animator = null;
            if (rightShuriken) Object.Destroy(rightShuriken);
            if (leftShuriken) Object.Destroy(leftShuriken);
            rightShuriken = leftShuriken = null;
            for (int i = 0; i < 3; i++)
            {
                rightHands[i] = leftHands[i] = null;
            }
            if (cameraDrawn && cameraParams)
                cameraParams.RemoveParamsOverride(cameraHandle, 0.6f);
            cameraDrawn = false;
        }

        void LateUpdate()
        {
            if (!avatar) return;
            age += Time.deltaTime;
            // Cuts to Hold once, at 85% of the charge, where the sped-up Form clip ends.
            if (!held && !thrown && animator &&
                age >= chargeFor * 0.85f)
            {
                held = true;
                animator.speed = 1f;
                animator.CrossFadeInFixedTime("Hold", 0.1f);
            }
            Place();
            Carry();
            // While shurikenSize is under 0.999, each shuriken that still has a GrowIn has its
            // scale multiplied by that size, floored at 0.05, on every frame.
            if (shurikenSize < 0.999f)
            {
                GameObject[] grown = new[]
                {
                    rightShuriken, leftShuriken
                };
                for (int i = 0; i < grown.Length; i++)
                {
                    if (!grown[i] ||
                        !grown[i].GetComponent<GrowIn>()) continue;
                    grown[i].transform.localScale *=
                        Mathf.Max(0.05f, shurikenSize);
                }
            }
            // Running the fade until 0.45 s, past the 0.35 s riseTime, leaves frames in which the
            // clamped intensity is 1.
            if (age <= 0.45f)
                Fade(Mathf.Clamp01(age / riseTime));
        }

        void Place()
        {
            if (!body) return;
            // Uses the aim when the body has an input bank, otherwise the body's forward.
            Vector3 aim = body.inputBank ? body.inputBank.aimDirection
                : body.transform.forward;
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            // Aiming straight up or down leaves no horizontal part, so the body's forward takes
            // its place.
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized
                : body.transform.forward;
            // Pitch is half the aim's elevation with the sign flipped, within ±18°: aim.y 0.5 is
            // 30° up and gives -15°; straight down would give 45° and is clamped to 18°.
            float uptilt = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(aim.y,
                -1f, 1f)) * Mathf.Rad2Deg * tiltShare,
                -tiltMost, tiltMost);
            float risen = Mathf.Clamp01(age / riseTime);
            // Quadratic ease: at scale 1 the giant starts 4 m low, is 1 m low halfway through
            // riseTime and is level from 0.35 s on.
            float rise = riseFrom * scale * (1f - risen) * (1f - risen);
            // Stands the giant 4.5 × scale metres behind the feet along the flat aim and faces it
            // the same way.
            avatar.transform.SetPositionAndRotation(
                body.footPosition - flat * 4.5f * scale - Vector3.up * rise,
                Quaternion.LookRotation(flat) * Quaternion.Euler(uptilt, 0f,
                    0f));
        }

        /// <summary>
        /// Particle and line renderers are skipped, so only the remaining renderers get the
        /// intensity; before Begin finds renderers, nothing happens.
        /// </summary>
        void Fade(float intensity)
        {
            if (renderers == null) return;
            block.SetFloat(intensityId, intensity);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer one = renderers[i];
                if (one && !(one is ParticleSystemRenderer) &&
                    !(one is LineRenderer)) one.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Removing the component fades the giant out instead of leaving it in the scene.
        /// </summary>
        void OnDestroy()
        {
            Clear(0.2f);
        }
    }
}
