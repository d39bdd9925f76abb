/*
 * Plays a survivor's spawn intro: the body is hidden and held still, a facing with room for a
 * second figure is picked, and once the screen is clear a timed sequence of guest models,
 * animations, effects, sounds and shakes runs against showTime. FixedUpdate fires each beat once
 * through its own flag, while Update drives the scripted camera and the orb gathering from the
 * same start time on the frame clock. When KizunaEntrance reports a companion awaited, the solo
 * show is skipped and Together waits for a shared scene, falling back to the solo show after 8
 * seconds. OnExit undoes the hiding, orbs, aim animator, camera and buff however the state ends.
 */
using System.Linq;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using EntityStates;
using KizunaMod;
using NarutoSixPathsMod.Modules;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.SkillStates
{
    public class NarutoIntro : BaseState
    {
        /// <summary>
        /// Upper bound on waiting for IntroCamera.ScreenClear; after 6 seconds of fixedAge the show
        /// or the ready signal starts anyway.
        /// </summary>
        private const float maxWait = 6f;
        private const float kuramaFistAt = 1.9f;
        /// <summary>
        /// Beat times in seconds of showTime, in firing order: Kurama fist 1.9, Naruto fist about
        /// 2.27, bump about 2.77, fade about 3.52, pillar about 3.72, change about 4.12, gather
        /// about 4.22, flare about 4.77, end about 5.87.
        /// </summary>
        private const float bumpAt = 0.83f / 0.3f;
        private const float narutoFistAt = 0.68f / 0.3f;
        private const float fistGap = 0.08f;
        private const float kuramaDistance = 7f;
        private const float fadeAt = 1.055f / 0.3f;
        private const float fadeTime = 0.95f;
        private const float pillarAt = 1.115f / 0.3f;
        private const float changeAt = 1.235f / 0.3f;
        private const float gatherAt = 1.265f / 0.3f;
        private const float gatherTime = 0.5f;
        private const float ringRadius = 3f;
        private const float orbSize = 1.5f;
        private const float flareAt = 1.43f / 0.3f;
        private const float duration = 1.76f / 0.3f;
        /// <summary>
        /// From here on, input may end the show early and the minimum interrupt priority drops from
        /// Death to Skill.
        /// </summary>
        private const float skipAfter = 4.416667f;

        private CharacterModel characterModel;
        private AimAnimator aimAnimator;
        private IntroCamera introCamera;
        private Vector3 feet;
        private Vector3 forward;
        private bool hidden;

        // the scripted show
        private bool showing;
        private float showStart;
        private GameObject kurama;
        private GameObject normal;
        private Vector3 kuramaPlace;
        private Vector3 contact;
        private float kuramaAhead;
        /// <summary>
        /// Nine orbs, each flying from its slot on a ring in orbFrom to the place OrbsVisual
        /// reports for the same index.
        /// </summary>
        private readonly GameObject[] orbs = new GameObject[9];
        private readonly Vector3[] orbFrom = new Vector3[9];
        /// <summary>
        /// Fallback scale, used when the model has no usable GudodamaBall1 child.
        /// </summary>
        private float orbScale = 0.17f;
        private Mesh orbMesh;
        private Material orbMaterial;
        /// <summary>
        /// One-shot flags, one per beat, so each beat fires on the first tick its time is reached
        /// and never again.
        /// </summary>
        private bool kuramaFist, narutoFist, bumped, fading, pillar, changed, gathered, flared;
        /// <summary>
        /// Measured on the fixed clock; Update uses age with the same showStart.
        /// </summary>
        private float showTime => fixedAge - showStart;

        // with a companion, the shared scene plays in KizunaMod
        private bool together;
        /// <summary>
        /// readyTold marks the Ready call, filmed marks that a shared scene was seen, readyAt
        /// starts the 8 second fallback.
        /// </summary>
        private bool readyTold;
        private bool filmed;
        private float readyAt;

        public override void OnEnter()
        {
            base.OnEnter();
            Transform model = GetModelTransform();

            feet = characterBody.footPosition;
            // Snaps feet to the ground up to 30 units below; casting from 1 unit up still finds
            // ground the feet have sunk into.
            if (Physics.Raycast(feet + Vector3.up, Vector3.down, out RaycastHit down, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                feet = down.point;
            }
            // Flattened to the horizontal; a near-vertical or zero direction falls back to world
            // forward.
            forward = characterDirection ? characterDirection.forward : transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;

            // Must run before the orb ring and Place, since both build on the chosen forward.
            Face();

            // the body begins unseen; it is revealed later
            characterModel = model ? model.GetComponent<CharacterModel>() : null;
            if (characterModel)
            {
                // Counted invisibility; Reveal removes exactly this one increment.
                characterModel.invisibilityCount++;
                hidden = true;
            }

            Transform orbBall = FindModelChild("GudodamaBall1");
            MeshFilter ball = orbBall ? orbBall.GetComponent<MeshFilter>() : null;
            MeshRenderer ballRenderer = orbBall ? orbBall.GetComponent<MeshRenderer>() : null;
            if (ball && ballRenderer)
            {
                orbMesh = ball.sharedMesh;
                orbMaterial = ballRenderer.sharedMaterial;
                // Orbs copy the ball's world scale, clamped to at least 0.05.
                orbScale = Mathf.Max(0.05f, orbBall.lossyScale.x);
            }
            // Paired with Away(gameObject, false) once gathering ends or on exit.
            OrbsVisual.Away(gameObject, true);
            for (int i = 0; i < orbFrom.Length; i++)
            {
                // Nine slots 40 degrees apart, 3 units out and 1.4 up from feet, starting straight
                // ahead along forward.
                float angle = 360f * i / orbFrom.Length;
                orbFrom[i] = feet + Vector3.up * 1.4f + Quaternion.AngleAxis(angle, Vector3.up) * forward * ringRadius;
            }

            aimAnimator = GetAimAnimator();
            if (aimAnimator)
            {
                aimAnimator.enabled = false;
            }

            // Needs the final forward, and sets kuramaAhead, which the first two shots below use.
            Place();

            // Shots are keyed by time, from 0 to duration, and are played by Update with the show
            // clock.
            introCamera = new IntroCamera(gameObject, feet, forward, new IntroCamera.Shot[]
            {
                new IntroCamera.Shot(0f, 170f, kuramaAhead + 10f, 1.6f, 7.5f, 60f, kuramaAhead),
                new IntroCamera.Shot(kuramaFistAt, 176f, kuramaAhead + 5.5f, 1.4f, 7f, 58f, kuramaAhead),
                new IntroCamera.Shot(2.6666667f, 96f, 5.6f, 1.3f, 1.5f, 52f, 1.2f),
                new IntroCamera.Shot(fadeAt, 88f, 5f, 1.25f, 1.45f, 50f, 1f),
                new IntroCamera.Shot(changeAt, 28f, 6.2f, 1f, 1.6f, 56f, 0f),
                new IntroCamera.Shot(flareAt, -6f, 4.6f, 1.2f, 1.5f, 46f, 0f),
                new IntroCamera.Shot(5.266667f, -70f, 5f, 1.5f, 1.5f, 52f, 0f),
                new IntroCamera.Shot(duration, -176f, 6.2f, 1.7f, 1.6f, 55f, 0f),
            });

            // Server-side only; the matching removal is in OnExit.
            if (NetworkServer.active)
            {
                characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            if (isAuthority && characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
            }

            // Decides between the shared-scene path in Together and the solo show.
            together = KizunaEntrance.Awaited(characterBody);
        }

        /// <summary>
        /// Scores 12 headings 30 degrees apart, tried in order 0, -30, +30, -60, +60 up to -180,
        /// and keeps the cheapest as forward.
        /// </summary>
        private void Face()
        {
            Vector3 best = forward;
            float bestScore = float.MaxValue;
            for (int i = 0; i < 12; i++)
            {
                // Integer division pairs the steps: i=3 gives 2*30*-1 = -60, i=4 gives +60, i=11
                // gives -180.
                float offset = ((i + 1) / 2) * 30f * (i % 2 == 0 ? 1f : -1f);
                Vector3 dir = Quaternion.AngleAxis(offset, Vector3.up) * forward;
                Vector3 there = feet + dir * kuramaDistance;
                // Turning costs at most 0.3 (at 180 degrees), so a straight heading wins over a
                // turned one on equally good ground.
                float score = Mathf.Abs(offset) / 180f * 0.3f;
                if (Physics.Raycast(there + Vector3.up * 8f, Vector3.down, out RaycastHit down, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // Ground height difference 7 units out; no ground within 20 below the point 8
                    // up costs a flat 6.
                    score += Mathf.Abs(down.point.y - feet.y);
                }
                else
                {
                    score += 6f;
                }
                if (Physics.Linecast(feet + Vector3.up * 1.5f, there + Vector3.up * 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // A wall between the two chest-height points costs 4. With strict < a tie
                    // keeps the earlier, smaller turn; flat open ground ahead scores 0 and wins.
                    score += 4f;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    best = dir;
                }
            }
            forward = best;
            if (isAuthority && characterDirection)
            {
                characterDirection.forward = forward;
            }
        }

        /// <summary>
        /// Puts Kurama so its knuckles end fistGap in front of Naruto's, using the "Knuckles" local
        /// positions of both prefabs or the defaults here.
        /// </summary>
        private void Place()
        {
            Vector3 here = new Vector3(0.1f, 1.3f, 0.52f);
            Vector3 there = new Vector3(1.65f, 1.3f, 6.8f);
            Transform mine = NarutoAssets.normalPrefab ? NarutoAssets.normalPrefab.transform.Find("Knuckles") : null;
            if (mine) here = mine.localPosition;
            Transform theirs = NarutoAssets.kuramaPrefab ? NarutoAssets.kuramaPrefab.transform.Find("Knuckles") : null;
            if (theirs) there = theirs.localPosition;

            Quaternion face = Quaternion.LookRotation(forward);
            Quaternion inward = Quaternion.LookRotation(-forward);
            contact = feet + face * here;
            // Kurama faces -forward, so its knuckle offset is rotated by inward and subtracted.
            // With defaults and forward +z: contact is feet+(0.1,1.3,0.52), inward*there is
            // (-1.65,1.3,-6.8), giving kuramaPlace feet+(1.75,0,7.4) after y is flattened and
            // kuramaAhead 7.4.
            kuramaPlace = contact + forward * fistGap - inward * there;
            kuramaPlace.y = feet.y;
            kuramaAhead = Vector3.Dot(kuramaPlace - feet, forward);
            // Nudges the effect point slightly forward into the gap between the fists.
            contact += forward * 0.04f;
        }

        public override void Update()
        {
            base.Update();
            // The shared scene handles the camera on this path.
            if (together)
            {
                return;
            }
            // Before the show starts t stays 0, so the camera holds its first shot while waiting
            // for a clear screen.
            float t = showing ? age - showStart : 0f;
            introCamera.Update(t);
            if (showing)
            {
                MoveOrbs(t);
            }
        }

        private void MoveOrbs(float t)
        {
            // Runs from gatherAt until gathered is set; before that orbs are not created at all.
            if (gathered || t < gatherAt)
            {
                return;
            }
            // Mathf.SmoothStep clamps, so k eases from 0 to 1 over the 0.5 seconds and then holds
            // at 1.
            float k = Mathf.SmoothStep(0f, 1f, (t - gatherAt) / gatherTime);
            for (int i = 0; i < orbs.Length; i++)
            {
                if (!orbs[i])
                {
                    // Orbs are built lazily; without the ball's mesh or material they are skipped
                    // and nothing shows.
                    if (orbMesh == null || orbMaterial == null)
                    {
                        continue;
                    }
                    orbs[i] = MakeOrb();
                }
                Transform tr = orbs[i].transform;
                Vector3 to = OrbsVisual.Place(gameObject, i, feet + Vector3.up * 1.2f);
                Vector3 at = Vector3.Lerp(orbFrom[i], to, k);
                Vector3 pivot = new Vector3(feet.x, at.y, feet.z);
                // Swings the lerped point around a vertical axis through the feet by sin(k*pi)*70
                // degrees: 0 at both ends and 70 at k=0.5, so each orb curves in rather than
                // flying straight.
                tr.position = pivot + Quaternion.AngleAxis((Mathf.Sin(k * Mathf.PI) * 70f), Vector3.up) * (at - pivot);
                // Shrinks from orbSize times the base scale to the base scale as the orbs arrive.
                tr.localScale = Vector3.one * (orbScale * Mathf.Lerp(orbSize, 1f, k));
            }
            // At about 4.72 seconds the flying copies are removed and OrbsVisual is told to show
            // its own orbs again.
            if (t >= gatherAt + gatherTime)
            {
                gathered = true;
                ClearOrbs();
                OrbsVisual.Away(gameObject, false);
            }
        }

        private GameObject MakeOrb()
        {
            GameObject orb = new GameObject("NarutoSixPathsIntroOrb");
            orb.transform.localScale = Vector3.one * (orbScale * orbSize);
            orb.AddComponent<MeshFilter>().sharedMesh = orbMesh;
            MeshRenderer renderer = orb.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = orbMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The trail starts about as wide as the orb and tapers to nothing, fading from warm
            // yellow to transparent orange.
            if (NarutoAssets.arcMaterial)
            {
                TrailRenderer trail = orb.AddComponent<TrailRenderer>();
                trail.sharedMaterial = NarutoAssets.arcMaterial;
                trail.time = 0.16f;
                trail.minVertexDistance = 0.1f;
                trail.widthMultiplier = orbScale * orbSize * 0.9f;
                trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                trail.startColor = new Color(1f, 0.82f, 0.35f, 0.8f);
                trail.endColor = new Color(1f, 0.5f, 0.1f, 0f);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return orb;
        }

        private void ClearOrbs()
        {
            for (int i = 0; i < orbs.Length; i++)
            {
                if (orbs[i])
                {
                    Destroy(orbs[i]);
                }
                // Entries are cleared to null even when already destroyed, so the array holds no
                // dead references.
                orbs[i] = null;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Authority cancels input motion and any upward or horizontal speed; Min keeps only
            // downward velocity, so an airborne body still falls.
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
            }
            if (together)
            {
                Together();
                return;
            }
            if (!showing)
            {
                // Starts when the screen is clear or after maxWait; showStart is captured so
                // showTime begins at 0.
                if (!IntroCamera.ScreenClear() && fixedAge < maxWait)
                {
                    return;
                }
                showing = true;
                showStart = fixedAge;
                MakeGuests();
            }
            float t = showTime;

            // Thresholds use >=, so a long tick that passes several beat times fires all of them
            // at once, in this order.
            if (!kuramaFist && t >= kuramaFistAt)
            {
                kuramaFist = true;
                Play(kurama, "Fist", 0.2f);
                Util.PlaySound(NarutoSounds.armSwing, gameObject);
            }
            if (!narutoFist && t >= narutoFistAt)
            {
                narutoFist = true;
                Play(normal, "Fist", 0.1f);
            }
            if (!bumped && t >= bumpAt)
            {
                bumped = true;
                if (NarutoAssets.dashEndEffect)
                {
                    // Effects are spawned with transmit false, so each instance running this state
                    // spawns its own copy locally.
                    EffectManager.SpawnEffect(NarutoAssets.dashEndEffect, new EffectData
                    {
                        origin = contact,
                        scale = 1.8f
                    }, false);
                }
                if (NarutoAssets.hitSparkEffect)
                {
                    EffectManager.SpawnEffect(NarutoAssets.hitSparkEffect, new EffectData
                    {
                        origin = contact,
                        scale = 1.0f
                    }, false);
                }
                Util.PlaySound(NarutoSounds.armHit, gameObject);
                ShakeEmitter.CreateSimpleShakeEmitter(contact, new Wave
                {
                    amplitude = 2.2f,
                    frequency = 20f,
                    cycleOffset = 0f
                }, 0.3f, 30f, true);
            }
            if (!fading && t >= fadeAt)
            {
                fading = true;
                FadeKurama(fadeTime);
                Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            }
            if (!pillar && t >= pillarAt)
            {
                pillar = true;
                if (NarutoAssets.pillarPrefab)
                {
                    // The pillar object is destroyed after 3 seconds.
                    Destroy(Instantiate(NarutoAssets.pillarPrefab, feet, Quaternion.identity), 3f);
                }
                Util.PlaySound(NarutoSounds.ogiCast, gameObject);
                ShakeEmitter.CreateSimpleShakeEmitter(feet, new Wave
                {
                    amplitude = 1.2f,
                    frequency = 14f,
                    cycleOffset = 0f
                }, 0.8f, 30f, true);
            }
            if (!changed && t >= changeAt)
            {
                changed = true;
                // Swaps the normal guest for the real body; see Change.
                Change();
                Util.PlaySound(NarutoSounds.cloneAppear, gameObject);
                StormVoice.Say(gameObject, NarutoVoiceLines.Intro, 1f, true);
            }
            if (!flared && t >= flareAt)
            {
                flared = true;
                PlayCrossfade("FullBody, Override", "Awaken", "Roll.playbackRate", 0.5f, 0.1f);
                if (NarutoAssets.awakenEffect)
                {
                    EffectManager.SpawnEffect(NarutoAssets.awakenEffect, new EffectData
                    {
                        origin = feet + Vector3.up,
                        scale = 3.5f
                    }, false);
                }
                Util.PlaySound(NarutoSounds.dash, gameObject);
                ShakeEmitter.CreateSimpleShakeEmitter(feet, new Wave
                {
                    amplitude = 2.5f,
                    frequency = 22f,
                    cycleOffset = 0f
                }, 0.3f, 25f, true);
            }

            // Only the authority decides when the state ends.
            if (!isAuthority)
            {
                return;
            }
            // Ends at duration, or after skipAfter when WantsToGo sees input.
            if (t >= duration || (t >= skipAfter && WantsToGo()))
            {
                outer.SetNextStateToMain();
            }
        }

        private void Together()
        {
            KizunaEntranceScene scene = KizunaEntrance.Scene(characterBody);
            // While the shared scene exists this state only reveals the body and waits.
            if (scene)
            {
                // the shared scene is playing: reveal once
                if (!filmed)
                {
                    filmed = true;
                    Reveal();
                }
                // a player may leave the scene early
                if (isAuthority && characterBody.isPlayerControlled && scene.time >= 3.6999998f && WantsToGo())
                {
                    outer.SetNextStateToMain();
                }
                return;
            }
            // The scene was seen and is gone, so the intro is over.
            if (filmed)
            {
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }
                return;
            }
            if (!readyTold)
            {
                // Same clear-screen wait as the solo path before signalling readiness.
                if (!IntroCamera.ScreenClear() && fixedAge < maxWait)
                {
                    return;
                }
                readyTold = true;
                readyAt = fixedAge;
                KizunaEntrance.Ready(characterBody);
            }
            else if (fixedAge - readyAt > 8f)
            {
                // no shared scene came; play alone
                together = false;
            }
        }

        private void MakeGuests()
        {
            if (NarutoAssets.kuramaPrefab)
            {
                // Kurama faces back toward Naruto so the two fists meet at contact.
                kurama = Instantiate(NarutoAssets.kuramaPrefab, kuramaPlace, Quaternion.LookRotation(-forward));
            }
            if (NarutoAssets.normalPrefab)
            {
                normal = Instantiate(NarutoAssets.normalPrefab, feet, Quaternion.LookRotation(forward));
            }
        }

        /// <summary>
        /// No-op when the guest or its child Animator is missing.
        /// </summary>
        private static void Play(GameObject guest, string state, float blend)
        {
            Animator animator = guest ? guest.GetComponentInChildren<Animator>() : null;
            if (animator)
            {
                animator.CrossFadeInFixedTime(state, blend);
            }
        }

        private void FadeKurama(float seconds)
        {
            if (kurama)
            {
                SceneryFade.Begin(kurama, seconds);
            }
            // The reference is dropped once fading has begun, so the 0.3 second fade in OnExit
            // does nothing if this already ran.
            kurama = null;
        }

        private void Change()
        {
            if (normal)
            {
                Destroy(normal);
            }
            normal = null;
            Reveal();
            ChakraShell.Flare(gameObject, 1.75f);
            if (NarutoAssets.awakenEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.awakenEffect, new EffectData
                {
                    origin = feet + Vector3.up,
                    scale = 2.2f
                }, false);
            }
            if (NarutoAssets.dashEndEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.dashEndEffect, new EffectData
                {
                    origin = feet + Vector3.up * 0.1f,
                    scale = 2.4f
                }, false);
            }
        }

        /// <summary>
        /// The hidden flag lets Change, Together and OnExit all call this while the invisibility
        /// count drops only once.
        /// </summary>
        private void Reveal()
        {
            if (!hidden)
            {
                return;
            }
            hidden = false;
            if (characterModel)
            {
                characterModel.invisibilityCount--;
            }
        }

        private bool WantsToGo()
        {
            if (!inputBank)
            {
                return false;
            }
            // A move vector longer than 0.2 (squared 0.04), or any jump, sprint or skill button
            // held, counts as wanting to leave.
            return inputBank.moveVector.sqrMagnitude > 0.04f
                   || inputBank.jump.down || inputBank.sprint.down
                   || inputBank.skill1.down || inputBank.skill2.down
                   || inputBank.skill3.down || inputBank.skill4.down;
        }

        public override void OnExit()
        {
            // A Kurama still present when the state ends fades over 0.3 seconds instead of the
            // full fadeTime.
            FadeKurama(0.3f);
            if (normal)
            {
                Destroy(normal);
            }
            Reveal();
            ClearOrbs();
            OrbsVisual.Away(gameObject, false);
            if (aimAnimator)
            {
                aimAnimator.enabled = true;
            }
            // The camera is handed back over 0.6 seconds.
            introCamera.Release(0.6f);
            if (NetworkServer.active)
            {
                characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            // Clears the full-body override layer so the Awaken pose does not stay after the
            // state.
            PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until skipAfter into the show, or while waiting to start, only Death priority can
            // interrupt; afterwards Skill priority can.
            return showing && showTime >= skipAfter ? InterruptPriority.Skill : InterruptPriority.Death;
        }
    }
}
