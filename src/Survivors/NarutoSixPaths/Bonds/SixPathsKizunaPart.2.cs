/*
 * Common base for Naruto's Kizuna combo parts. On entry it caches the model animator and flares
 * the chakra shell for the combo's duration, or 3 s without a combo. While floating is set, Update
 * feeds the animator grounded values. Subclasses use the helpers for arrival, temporary orb
 * copies, authority-only blasts, shakes, effects and shuriken. OnExit returns any taken orbs,
 * clears floating and blends both override layers back to empty.
 */
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using KizunaMod;
using RoR2;
using System;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    public abstract class SixPathsKizunaPart : KizunaPart
    {
        /// <summary>
        /// One slot for each child "Gudodama1" to "Gudodama9". Slots stay null for children that
        /// are not found.
        /// </summary>
        protected readonly GameObject[] orbs = new GameObject[9];
        protected bool floating;
        /// <summary>
        /// Pairs TakeOrbs with ReturnOrbs, so repeated calls neither duplicate copies nor restore
        /// the real orbs twice.
        /// </summary>
        private bool orbsTaken;
        private Animator animator;

        public override void OnEnter()
        {
            base.OnEnter();
            animator = GetModelAnimator();
            ChakraShell.Flare(gameObject, combo != null ? combo.duration : 3f);
        }

        public override void Update()
        {
            base.Update();
            if (floating && animator)
            {
                animator.SetBool("isGrounded", true);
                animator.SetFloat("upSpeed", 0f);
            }
        }

        public static bool Going(CharacterBody body)
        {
            EntityStateMachine machine = body
                ? EntityStateMachine.FindByCustomName(body.gameObject, "Body") : null;
            // True only while the "Body" state machine is running a part derived from this class.
            return machine && machine.state is SixPathsKizunaPart;
        }

        protected static void Flare(Vector3 at, float scale)
        {
            if (NarutoAssets.dashEndEffect)
                EffectManager.SpawnEffect(NarutoAssets.dashEndEffect,
                    new EffectData { origin = at, scale = scale }, false);
        }

        protected Vector3 Arrive(Vector3 feet, float lift = 0f)
        {
            Flare(characterBody.corePosition, 1.2f);
            Vector3 at = Appear(feet) + Vector3.up * lift;

            // With a positive lift, the body floats and the authority teleports it up. With zero
            // lift, only the position from Appear is returned.
            if (lift > 0f)
            {
                floating = true;
                if (isAuthority) TeleportHelper.TeleportBody(characterBody, at);
            }

            Flare(at + Vector3.up, 1.3f);
            Util.PlaySound(NarutoSounds.cloneAppear, gameObject);
            return at;
        }

        protected void TakeOrbs(float size)
        {
            if (orbsTaken) return;
            orbsTaken = true;

            ChildLocator childLocator = GetModelChildLocator();
            for (int i = 0; i < orbs.Length; i++)
            {
                Transform orb = childLocator ? childLocator.FindChild("Gudodama" + (i + 1)) : null;
                if (!orb) continue;
                GameObject copy = UnityEngine.Object.Instantiate(orb.gameObject, orb.position, orb.rotation);
                // Each copy is sized to the orb parent's world scale times size, and every
                // renderer in it is forced on so the copy shows.
                copy.transform.localScale = (orb.parent ? orb.parent.lossyScale : Vector3.one) * size;
                foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = true;
                orbs[i] = copy;
            }
            OrbsVisual.Away(gameObject, true);

            Util.PlaySound(NarutoSounds.orbShot, gameObject);
        }

        protected void ReturnOrbs()
        {
            if (!orbsTaken) return;
            orbsTaken = false;

            for (int i = 0; i < orbs.Length; i++)
            {
                if (orbs[i]) Destroy(orbs[i]);
                orbs[i] = null;
            }
            OrbsVisual.Away(gameObject, false);
        }

        protected void Strike(Vector3 at, float radius, float coefficient, float force = 0f,
            float proc = 1f, bool stun = false)
        {
            // Only the authority fires blasts. Base damage is damageStat times coefficient; for
            // example, 12 × 4 gives 48.
            if (!isAuthority) return;
            DamageTypeCombo damageType = DamageTypeCombo.GenericSpecial;
            if (stun) damageType.damageType |= DamageType.Stun1s;
            BlastAttack blast = FinalBlast(damageType);
            blast.position = at;
            blast.radius = radius;
            blast.baseDamage = damageStat * coefficient;
            blast.baseForce = force;
            blast.procCoefficient = proc;
            blast.Fire();
        }

        protected void FinalStrike(float lift = 2500f)
        {
            if (!isAuthority) return;
            DamageTypeCombo damageType = DamageTypeCombo.GenericSpecial;
            damageType.damageType |= DamageType.Stun1s;
            BlastAttack blast = FinalBlast(damageType);
            blast.baseForce = 1500f;
            // Only the force and an upward bonus force are set here, 2500 by default. The rest of
            // the blast comes from FinalBlast.
            blast.bonusForce = Vector3.up * lift;
            blast.Fire();
        }

        protected static void Shake(Vector3 at, float amplitude, float seconds, float reach)
        {
            ShakeEmitter.CreateSimpleShakeEmitter(at,
                new Wave { amplitude = amplitude, frequency = 22f }, seconds, reach, true);
        }

        protected static void Spawn(GameObject effect, Vector3 at, float scale)
        {
            if (effect)
                EffectManager.SpawnEffect(effect, new EffectData { origin = at, scale = scale }, false);
        }

        protected static GameObject Shuriken(GameObject prefab, Vector3 at, float size, float growTime)
        {
            if (!prefab) return null;
            GameObject shuriken = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // Multiplies the prefab's own scale, and hides its "Gather" child when it has one.
            shuriken.transform.localScale *= size;
            Transform gather = shuriken.transform.Find("Gather");
            if (gather) gather.gameObject.SetActive(false);
            if (growTime > 0f) GrowIn.AddTo(shuriken, growTime);
            return shuriken;
        }

        public override void OnExit()
        {
            // Orbs are restored before the layers are reset and the base exits, so ending a combo
            // early still returns them.
            ReturnOrbs();
            floating = false;
            PlayCrossfade("Gesture, Override", "BufferEmpty", 0.2f);
            PlayCrossfade("FullBody, Override", "BufferEmpty", 0.3f);
            base.OnExit();
        }
    }
}
