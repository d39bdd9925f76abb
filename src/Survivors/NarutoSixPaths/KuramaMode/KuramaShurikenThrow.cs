/*
 * Throws one large shuriken projectile partway through an attack-speed-scaled animation. A visual
 * copy is spawned 2.5 units above the right hand on entry and follows it until the throw moment,
 * or until OnExit if the state ends first. The projectile starts from that same point above the
 * hand and flies toward the crosshair target.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Forms;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    // The giant golden shuriken, hurled a long way ("Shuriken Jutsu").
    public class KuramaShurikenThrow : BaseSkillState, IFormState
    {
        private float duration;
        private bool thrown;
        private GameObject held;

        public override void OnEnter()
        {
            base.OnEnter();
            // E.g. at attack speed 2 the throw takes half of shurikenThrowDuration, and the throw
            // moment moves with it.
            duration = KuramaStaticValues.shurikenThrowDuration / attackSpeedStat;
            StartAimMode(duration + 0.6f, false);
            PlayCrossfade("FullBody, Override", "KurThrow", "Roll.playbackRate", duration, 0.08f);
            NarutoSixPathsMod.Modules.StormVoice.SayInTurn(gameObject, NarutoVoiceLines.KuramaJutsu, "shuriken", true);
            Util.PlaySound(NarutoSounds.rasenganForm, gameObject);
            // The slow lasts exactly the throw; it is added on the server only.
            if (NetworkServer.active) characterBody.AddTimedBuff(NarutoBuffs.slowedBuff, duration);

            Transform hand = FindModelChild("KuramaHandR");
            if (hand && NarutoAssets.giantShurikenGoldPrefab)
            {
                held = Object.Instantiate(NarutoAssets.giantShurikenGoldPrefab, hand.position + Vector3.up * 2.5f, Quaternion.identity);
                held.transform.localScale *= KuramaStaticValues.shurikenScale;
                held.AddComponent<FollowAbove>().Set(hand, 2.5f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // At the shurikenThrowAt fraction the held copy disappears and the real projectile
            // replaces it.
            if (!thrown && fixedAge >= duration * KuramaStaticValues.shurikenThrowAt)
            {
                thrown = true;
                if (held) Object.Destroy(held);
                Util.PlaySound(NarutoSounds.shurikenThrow, gameObject);
                if (isAuthority) Throw();
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        private void Throw()
        {
            if (!KuramaContent.shurikenProjectile) return;
            Transform hand = FindModelChild("KuramaHandR");
            Vector3 origin = (hand ? hand.position : characterBody.corePosition) + Vector3.up * 2.5f;
            Ray aim = GetAimRay();
            // Aims at the first bullet hit within shurikenRange, else the point at that range
            // along the aim.
            Vector3 aimPoint = Physics.Raycast(aim, out RaycastHit hit, KuramaStaticValues.shurikenRange, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore) ? hit.point : aim.GetPoint(KuramaStaticValues.shurikenRange);
            Vector3 dir = (aimPoint - origin).normalized;
            // Passes damageStat unscaled as the damage and zero force.
            ProjectileManager.instance.FireProjectile(KuramaContent.shurikenProjectile, origin, Util.QuaternionSafeLookRotation(dir), gameObject, damageStat, 0f, RollCrit());
        }

        public override void OnExit()
        {
            // Clears the held copy if the state ends before the throw destroyed it.
            if (held) Object.Destroy(held);
            base.OnExit();
        }

        /// <summary>
        /// Anything can interrupt once the shuriken is out.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => thrown ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
    }
}
