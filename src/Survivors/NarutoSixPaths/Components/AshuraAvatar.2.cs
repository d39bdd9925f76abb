/*
 * Spawns a visual avatar prefab behind a character body and two shuriken prefabs that ride in its
 * hands, then keeps them placed every frame until they are thrown or faded out. Begin attaches or
 * reuses the component, clears any earlier avatar, spawns the avatar and shurikens, and can push a
 * camera override. LateUpdate ages the avatar and switches the animator from Form to Hold at 85
 * percent of the charge. It then snaps the avatar behind the body, moves each shuriken to its
 * hands, and fades it in over the rise. Release hands a shuriken to the caller. Clear, reached
 * from Begin, End and OnDestroy, fades the avatar, destroys any shuriken still held and drops the
 * camera override.
 */
namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    using HG;
    using RoR2;
    using UnityEngine;

    // A six armed avatar that rises up behind the body, holds two giant shurikens while the charge runs, then throws
    // them and fades away. Visual only, no damage of its own.
    public class AshuraAvatar : MonoBehaviour
    {
        /// <summary>
        /// Prefix joined with "r hand" or "l hand" and a suffix in FindHands, which needs an exact
        /// name match. A bone whose name differs in any character is never found.
        /// </summary>
        private const string bones = "5nrv01t0 ";
        /// <summary>
        /// Seconds of the rise. Place uses it for the sink, LateUpdate for the fade-in, and the
        /// camera override blends in over it.
        /// </summary>
        private const float riseTime = 0.35f;
        /// <summary>
        /// Metres the avatar starts below its resting spot. Place eases it up on a squared curve.
        /// </summary>
        private const float riseFrom = 4f;
        private const float formLength = 1.5f;
        /// <summary>
        /// Share of the aim's elevation turned into pitch, with the sign flipped and the result
        /// capped at tiltMost degrees.
        /// </summary>
        private const float tiltShare = 0.5f;
        private const float tiltMost = 18f;
        /// <summary>
        /// Used twice: as the height added above the hands' average in Between, and as the share of
        /// the charge that GrowIn is given for each shuriken.
        /// </summary>
        private const float shurikenLift = 0.9f;
        private static readonly int intensityId = Shader.PropertyToID("_Intensity");

        /// <summary>
        /// Three bones per side: index 0 is the plain name, 1 ends in " f" and 2 ends in " b". An
        /// entry stays null when its bone is missing.
        /// </summary>
        private readonly Transform[] rightHands = new Transform[3];
        private readonly Transform[] leftHands = new Transform[3];

        private CharacterBody body;
        private GameObject avatar;
        private Animator animator;
        private GameObject rightShuriken;
        private GameObject leftShuriken;
        private Renderer[] renderers;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Seconds since Begin. It only advances while an avatar exists.
        /// </summary>
        private float age;
        private float chargeFor;
        /// <summary>
        /// held is set once when Form gives way to Hold. thrown stops that switch after Throw.
        /// </summary>
        private bool held;
        private bool thrown;
        private CameraTargetParams cameraParams;
        private CameraTargetParams.CameraParamsOverrideHandle cameraHandle;
        private bool cameraDrawn;

        /// <summary>
        /// Returns null for a null or destroyed body object, and when the body has no component.
        /// </summary>
        public static AshuraAvatar Of(GameObject bodyObject)
        {
            return bodyObject ? bodyObject.GetComponent<AshuraAvatar>() : null;
        }

        /// <summary>
        /// Reuses any component already on the body, and Clear(0.15f) first fades out an earlier
        /// avatar and drops its camera override, so repeated calls do not stack. Without the avatar
        /// prefab nothing spawns and LateUpdate returns at once, but the camera can still be drawn
        /// back.
        /// </summary>
        public static AshuraAvatar Begin(GameObject bodyObject, float chargeDuration, bool ownCamera)
        {
            AshuraAvatar avatar = bodyObject.GetComponent<AshuraAvatar>();
            if (!avatar)
            {
                avatar = bodyObject.AddComponent<AshuraAvatar>();
            }
            avatar.Clear(0.15f);
            avatar.body = bodyObject.GetComponent<CharacterBody>();
            avatar.age = 0f;
            // Her charge, clamped off zero.
            avatar.chargeFor = Mathf.Max(0.3f, chargeDuration);
            avatar.held = false;
            avatar.thrown = false;
            if (NarutoAssets.ashuraPrefab)
            {
                avatar.avatar = Object.Instantiate(NarutoAssets.ashuraPrefab);
                avatar.animator = avatar.avatar.GetComponentInChildren<Animator>();
                avatar.renderers = avatar.avatar.GetComponentsInChildren<Renderer>(true);
                avatar.block = new MaterialPropertyBlock();
                avatar.FindHands();
                if (avatar.animator)
                {
                    // Form plays out over most of the charge.
                    avatar.animator.speed = formLength / (avatar.chargeFor * 0.85f);
                    // With chargeFor 2 the speed is 1.5 / 1.7, about 0.88, and LateUpdate swaps to
                    // Hold at age 1.7. The 0.3 floor keeps the speed at about 5.9 or less.
                    avatar.animator.Play("Form", 0, 0f);
                }
                // Placed and set to zero intensity before its first frame, so it never shows at
                // full intensity at the spawn point.
                avatar.Place();
                avatar.Fade(0f);
                // The right hand gets the gold prefab and the left the dark one. A missing prefab
                // leaves that side null.
                avatar.rightShuriken = avatar.Grow(NarutoAssets.giantShurikenGoldPrefab);
                avatar.leftShuriken = avatar.Grow(NarutoAssets.giantShurikenDarkPrefab);
                avatar.Carry();
            }
            // Draw the camera back while the avatar is up.
            if (ownCamera)
            {
                avatar.DrawCameraBack(bodyObject);
            }
            return avatar;
        }

        public static void End(GameObject bodyObject, float seconds)
        {
            AshuraAvatar avatar = Of(bodyObject);
            if (avatar)
            {
                avatar.Clear(seconds);
            }
        }

        /// <summary>
        /// Tests every descendant, inactive ones included, against all six names. A later child
        /// with the same name overwrites an earlier match.
        /// </summary>
        private void FindHands()
        {
            foreach (Transform child in this.avatar.GetComponentsInChildren<Transform>(true))
            {
                for (int i = 0; i < 3; i++)
                {
                    string suffix = i == 0 ? "" : i == 1 ? " f" : " b";
                    if (child.name == bones + "r hand" + suffix)
                    {
                        this.rightHands[i] = child;
                    }
                    else if (child.name == bones + "l hand" + suffix)
                    {
                        this.leftHands[i] = child;
                    }
                }
            }
        }

        /// <summary>
        /// GrowIn runs over chargeFor times 0.9, for example 1.8 seconds on a 2 second charge.
        /// </summary>
        private GameObject Grow(GameObject prefab)
        {
            if (!prefab)
            {
                return null;
            }
            GameObject shuriken = Object.Instantiate(prefab);
            GrowIn.AddTo(shuriken, this.chargeFor * shurikenLift);
            return shuriken;
        }

        /// <summary>
        /// Example: hands at heights 10 and 12 give a point at 11.9. With no live hand the fallback
        /// comes back as it is, without the lift.
        /// </summary>
        private Vector3 Between(Transform[] hands, Vector3 fallback)
        {
            Vector3 centre = Vector3.zero;
            int used = 0;
            foreach (Transform hand in hands)
            {
                if (hand)
                {
                    centre += hand.position;
                    used++;
                }
            }
            return used <= 0 ? fallback : centre / used + Vector3.up * shurikenLift;
        }

        /// <summary>
        /// side is metres along the body's right, 3 for the right shuriken and -3 for the left, 5
        /// metres above the core. Without a body it is the component's own position.
        /// </summary>
        private Vector3 Fallback(float side)
        {
            return this.body ? this.body.corePosition + Vector3.up * 5f + this.body.transform.right * side : this.transform.position;
        }

        private void Carry()
        {
            if (this.rightShuriken)
            {
                this.rightShuriken.transform.position = this.Between(this.rightHands, this.Fallback(3f));
            }
            if (this.leftShuriken)
            {
                this.leftShuriken.transform.position = this.Between(this.leftHands, this.Fallback(-3f));
            }
        }

        /// <summary>
        /// Blocks the Hold switch in LateUpdate. The shurikens stay in the hands until Release
        /// takes them.
        /// </summary>
        public void Throw()
        {
            this.thrown = true;
            if (this.animator)
            {
                this.animator.speed = 1f;
                this.animator.CrossFadeInFixedTime("Throw", 0.03f);
            }
        }

        /// <summary>
        /// The field is cleared first, so neither Carry nor Clear touches this shuriken again and
        /// the caller owns it from here. A second call for the same side returns null.
        /// </summary>
        public GameObject Release(bool left)
        {
            GameObject shuriken = left ? this.leftShuriken : this.rightShuriken;
            if (left)
            {
                this.leftShuriken = null;
            }
            else
            {
                this.rightShuriken = null;
            }
            if (!shuriken)
            {
                return null;
            }
            // GrowIn is finished and removed, so the returned object no longer carries it.
            GrowIn grow = shuriken.GetComponent<GrowIn>();
            if (grow)
            {
                grow.Finish();
                Object.Destroy(grow);
            }
            return shuriken;
        }

        // A camera override on the body's camera params, drawn back and up over the rise.
        private void DrawCameraBack(GameObject bodyObject)
        {
            this.cameraParams = bodyObject.GetComponent<CameraTargetParams>();
            // cameraDrawn stops a second override while one is held. Clear resets it, so the next
            // Begin can add a new one.
            if (!this.cameraParams || !this.cameraParams.cameraParams || this.cameraDrawn)
            {
                return;
            }
            CharacterCameraParamsData data = this.cameraParams.cameraParams.data;
            data.idealLocalCameraPos = new Vector3(7.5f, 4.5f, -18f);
            // Blends in over riseTime at priority 0.7. The handle is kept so Clear can remove this
            // override.
            this.cameraHandle = this.cameraParams.AddParamsOverride(
                new CameraTargetParams.CameraParamsOverrideRequest
                {
                    cameraParamsData = data,
                    priority = 0.7f,
                },
                riseTime);
            this.cameraDrawn = true;
        }

        private void Clear(float seconds)
        {
            // The avatar is handed to SceneryFade and the reference dropped, so LateUpdate returns
            // from the next frame on.
            if (this.avatar)
            {
                SceneryFade.Begin(this.avatar, seconds);
            }
            this.avatar = null;
            this.animator = null;
            if (this.rightShuriken)
            {
                Object.Destroy(this.rightShuriken);
            }
            if (this.leftShuriken)
            {
                Object.Destroy(this.leftShuriken);
            }
            this.rightShuriken = this.leftShuriken = null;
            for (int i = 0; i < 3; i++)
            {
                this.rightHands[i] = this.leftHands[i] = null;
            }
            if (this.cameraDrawn && this.cameraParams)
            {
                // The override blends out over 0.6 seconds.
                this.cameraParams.RemoveParamsOverride(this.cameraHandle, 0.6f);
            }
            this.cameraDrawn = false;
        }

        private void LateUpdate()
        {
            if (!this.avatar)
            {
                return;
            }
            this.age += Time.deltaTime;
            // Runs once, at 85 percent of the charge, and is skipped when there is no animator or
            // Throw came first.
            if (!this.held && !this.thrown && this.animator && this.age >= this.chargeFor * 0.85f)
            {
                // Form has played out: hold the giants there until the throw.
                this.held = true;
                this.animator.speed = 1f;
                this.animator.CrossFadeInFixedTime("Hold", 0.1f);
            }
            this.Place();
            this.Carry();
            // The window runs past riseTime, so at normal frame rates the last value written is
            // full intensity 1.
            if (this.age <= 0.45f)
            {
                this.Fade(Mathf.Clamp01(this.age / riseTime));
            }
        }

        // Behind her on the flat aim, sunk by what is left of the rise, tilted by half her aim's elevation and
        // clamped; snapped to the body every frame.
        private void Place()
        {
            if (!this.body)
            {
                return;
            }
            Vector3 aim = this.body.inputBank ? this.body.inputBank.aimDirection : this.body.transform.forward;
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            // An aim close to vertical has no usable flat part, so the body's forward is used
            // instead.
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : this.body.transform.forward;
            float elevation = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
            float tilt = Mathf.Clamp(-elevation * tiltShare, -tiltMost, tiltMost);
            // Example: at age 0.175, t is 0.5 and the sink is 4 × 0.25 = 1 metre. Aiming 30
            // degrees up gives a tilt of -15, and 60 degrees up is capped at -18.
            float t = Mathf.Clamp01(this.age / riseTime);
            float sink = riseFrom * (1f - t) * (1f - t);
            // The avatar is placed 4.5 metres behind the feet along the flat aim.
            this.avatar.transform.SetPositionAndRotation(
                this.body.footPosition - flat * 4.5f - Vector3.up * sink,
                Quaternion.LookRotation(flat) * Quaternion.Euler(tilt, 0f, 0f));
        }

        private void Fade(float intensity)
        {
            if (this.renderers == null)
            {
                return;
            }
            this.block.SetFloat(intensityId, intensity);
            foreach (Renderer renderer in this.renderers)
            {
                // Particle and line renderers keep their own values.
                if (renderer && !(renderer is ParticleSystemRenderer) && !(renderer is LineRenderer))
                {
                    renderer.SetPropertyBlock(this.block);
                }
            }
        }

        private void OnDestroy()
        {
            // Even when the body is destroyed, its avatar still fades over 0.2 seconds and the
            // camera override is released.
            this.Clear(0.2f);
        }
    }
}
