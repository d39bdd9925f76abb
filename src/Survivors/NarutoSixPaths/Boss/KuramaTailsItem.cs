/*
 * Registers a buff and an item behavior for a tails counter. The behavior turns Hit calls into
 * tails, mirrors the count onto the buff, and on the server listens for skill use. When the
 * special is used with enough tails, it spends them on a projectile scaled by tails and stack.
 * With three or more stacks and nine tails, it also schedules a stun and a Burning object at the
 * aimed point, and Burning fires its own blasts until burnTime runs out.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // Four hits build a tail (max 9). With at least three tails, the special spends them all on a Tailed
    // Beast Ball. Its damage and width grow with the tails, and its damage grows with the item's stack.
    //
    // At three or more stacks, a nine-tailed ball does not stop at the enemy. Once it reaches the aimed
    // point, foes there are stunned and the ground burns for a few seconds.
    public static class KuramaTailsItem
    {
        public static BuffDef tailsBuff;

        public static void Init(AssetBundle bundle)
        {
            Sprite icon = bundle.LoadAsset<Sprite>("texNarutoSixPathsKuramaTailsIcon");
            // Falls back to the passive icon when the tails icon is absent.
            if (!icon) icon = bundle.LoadAsset<Sprite>("texNarutoSixPathsPassiveIcon");
            tailsBuff = Modules.Content.CreateAndAddBuff("NarutoSixPathsKuramaTailsItem", icon, new Color(1f, 0.55f, 0.15f));
        }

        public class Behavior : CharacterBody.ItemBehavior
        {
            int hits;
            int tails;
            bool listening;

            void Start()
            {
                // Only the server subscribes. listening records this so OnDestroy unsubscribes
                // only what was subscribed.
                if (!NetworkServer.active || !body) return;
                body.onSkillActivatedServer += OnSkillActivated;
                listening = true;
            }

            void OnDestroy()
            {
                if (!listening || !body) return;
                body.onSkillActivatedServer -= OnSkillActivated;
                // On the server the tails buff is cleared when the behavior goes away.
                if (NetworkServer.active && tailsBuff) body.SetBuffCount(tailsBuff.buffIndex, 0);
            }

            void Sync()
            {
                // The buff is written only when its count differs from tails.
                if (body && tailsBuff && body.GetBuffCount(tailsBuff) != tails) body.SetBuffCount(tailsBuff.buffIndex, tails);
            }

            public void Hit()
            {
                // At 9 tails further hits are ignored and not counted.
                if (tails >= most) return;
                hits++;
                // Every 4 hits add a tail, so 36 hits reach the cap of 9.
                if (hits < hitsPerTail) return;
                hits = 0;
                tails++;
                Sync();
                Util.PlaySound(KuramaMode.KuramaSounds.tails, gameObject);
            }

            void OnSkillActivated(GenericSkill skill)
            {
                SkillLocator locator = body.skillLocator;
                // Only the special spends tails, and only with at least 3.
                if (!locator || skill != locator.special || tails < least) return;
                if (!KuramaMode.KuramaContent.smallBallProjectile) return;
                // The count is captured before tails and hits are reset and the buff is synced.
                int tailsNow = tails;
                tails = 0;
                hits = 0;
                Sync();

                InputBankTest ibt = body.inputBank;
                // Without an input bank the ball flies from the body's core along its facing.
                Ray aim = ibt ? new Ray(ibt.aimOrigin, ibt.aimDirection) : new Ray(body.corePosition, body.transform.forward);
                // reach is 4 + 1 per tail, so 9 tails give 13. It is passed in the force field and
                // used below for the stun circle and burn radius.
                float reach = baseRadius + radiusPerTail * tailsNow;
                bool crit = body.RollCrit();
                // Damage is body.damage × perTail[stack clamped 1..3 − 1] × tails. Stack 1 with 5
                // tails gives 20×, and stack 2 with 5 tails gives 27.5×.
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = KuramaMode.KuramaContent.smallBallProjectile,
                    position = aim.origin,
                    rotation = Util.QuaternionSafeLookRotation(aim.direction),
                    owner = gameObject,
                    damage = body.damage * perTail[Mathf.Clamp(stack, 1, 3) - 1] * tailsNow,
                    force = reach,
                    crit = crit,
                    damageColorIndex = DamageColorIndex.Item,
                });
                Util.PlaySound(KuramaMode.KuramaSounds.ballThrow, gameObject);

                // The aftermath applies only with 3+ stacks and a full 9 tails.
                if (stack < 3 || tailsNow < most) return;
                // The mark is the first world or entity hit within 140 units, or else the point
                // 140 along the aim.
                Vector3 mark = aim.GetPoint(140f);
                if (Physics.Raycast(aim, out RaycastHit hit, 140f, LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                        QueryTriggerInteraction.Ignore)) mark = hit.point;
                // The delay assumes a travel speed of 75, so a 140 unit mark waits about 1.87 s.
                float wait = Vector3.Distance(aim.origin, mark) / 75f;
                CharacterBody owner = body;
                SpStrike.After(wait, () =>
                {
                    // The callback does nothing if the owner or its team is gone by then.
                    if (!owner || !owner.teamComponent) return;
                    // Foes inside the reach circle at the mark are stunned for 2 s.
                    foreach (CharacterBody foe in SpStrike.Foes(owner.teamComponent.teamIndex))
                        if (SpStrike.InCircle(mark, reach, foe, reach, reach)) SpStrike.Stun(foe, stun);
                    Burning.Begin(owner, mark, reach);
                });
            }
        }

        // Burning ground left where a full ball lands. It hurts foes at a fixed interval until its time runs out.
        class Burning : MonoBehaviour
        {
            public static void Begin(CharacterBody owner, Vector3 at, float reach)
            {
                Burning b = new GameObject("NarutoSixPathsKuramaTailsBurning").AddComponent<Burning>();
                b.owner = owner;
                // The burn centre is snapped to the ground near the mark.
                b.at = SpStrike.Ground(at, 3f, 10f);
                b.reach = reach;
                // The visual lasts the same burnTime as the damage.
                SpVfx.Lava(b.at, reach, burnTime);
            }

            CharacterBody owner;
            Vector3 at;
            float reach;
            float age;
            float next;

            void FixedUpdate()
            {
                // next starts at 0, so the first blast fires on the first step. Blasts then come
                // every 0.5 s, about eight over the 4 s life.
                age += Time.fixedDeltaTime;
                // The object removes itself once its time is up or its owner or team is gone.
                if (age >= burnTime || !owner || !owner.teamComponent) { Destroy(gameObject); return; }
                if (age < next) return;
                next = age + burnEvery;
                // firing is raised around the blast and lowered in finally, so it resets even if
                // Fire throws.
                SixPathsItems.firing = true;
                try
                {
                    new BlastAttack
                    {
                        // Flat 1.5 × owner damage across the whole radius, with no crit and no
                        // falloff.
                        attacker = owner.gameObject,
                        inflictor = owner.gameObject,
                        teamIndex = owner.teamComponent.teamIndex,
                        position = at,
                        radius = reach,
                        baseDamage = owner.damage * burnDamage,
                        procCoefficient = 0.2f,
                        crit = false,
                        falloffModel = BlastAttack.FalloffModel.None,
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                        damageColorIndex = DamageColorIndex.Item,
                        damageType = DamageType.Generic,
                    }.Fire();
                }
                finally { SixPathsItems.firing = false; }
            }
        }

        private const float stun = 2f;
        private const float burnTime = 4f;
        private const float burnEvery = 0.5f;
        private const float burnDamage = 1.5f;
        const int hitsPerTail = 4;
        const int most = 9;
        const int least = 3;
        const float baseRadius = 4f;
        const float radiusPerTail = 1f;
        /// <summary>
        /// Indexed by stack − 1 after clamping, so stacks above 3 use the 5.5 entry.
        /// </summary>
        static readonly float[] perTail = { 4f, 5.5f, 5.5f };
    }
}
