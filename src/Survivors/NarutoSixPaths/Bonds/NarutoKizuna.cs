/*
 * Connects this survivor to the Kizuna bond system by registering its body with a charge-ready
 * test and effect, a mastery hook, its combo parts (added as entity states too), handlers for
 * partner signals, a shared effect and a place provider. Partner handlers find this survivor's
 * bonded bodies through Narutos and hand them orbs, gauge or bursts, often only within a range.
 * The public methods are entry points other survivor code calls to raise this survivor's own
 * signals. Two static dictionaries throttle volleys per body and genjutsu per target, and both are
 * emptied whenever a server stage begins.
 */
using System.Collections.Generic;
using KizunaMod;
using KizunaMod.Bonds;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    internal static class NarutoKizuna
    {
        private const float cloneRange = 60f;
        private const int chakraPerClone = 2;
        private const float kumiteShare = 0.5f;
        private const float finisherVolleyInterval = 0.5f;
        private const float arrivalVolleyInterval = 1f;
        private const float swallowsRange = 30f;
        private const int swallowOrbs = 3;
        private const int mirrorOrb     = 0;
        private const float ogiRange = 40f;
        private const float ogiShare = 0.5f;
        private const float genjutsuStun = 1.5f;
        private const float genjutsuBossHold = 0.5f;
        private const float genjutsuInterval = 8f;

        /// <summary>
        /// Last Time.fixedTime each body fired a called volley, read and written by CalledVolley to
        /// throttle it per body.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> lastCalledVolley = new();
        /// <summary>
        /// Last Time.fixedTime each target was held by Genjutsu, keyed by health component so the 8
        /// second cooldown is per enemy rather than per caster.
        /// </summary>
        private static readonly Dictionary<HealthComponent, float> lastGenjutsu = new();

        public static void Init()
        {
            // The body counts as charged when ashuraBuff exists and is on it, or when
            // FormController.Shown reports true; the charge effect may be null if the awaken asset
            // failed to load.
            Kizuna.RegisterCharacter("QuaneniaNarutoSixPathsBody", body =>
                (NarutoBuffs.ashuraBuff && body.HasBuff(NarutoBuffs.ashuraBuff))
                || Forms.FormController.Shown(body), CreateChargeEffect());

            KizunaRivals.RegisterMastery("QuaneniaNarutoSixPathsBody", true, OgiMastery.AddLevels);

            Kizuna.RegisterPart<IndraAshuraNaruto>("IndraAshura", "QuaneniaNarutoSixPathsBody");
            Kizuna.RegisterPart<NineBeastsNaruto>("NineBeasts", "QuaneniaNarutoSixPathsBody");
            Kizuna.RegisterPart<KuramaKumiteNaruto>("KuramaKumite", "QuaneniaNarutoSixPathsBody");
            Kizuna.RegisterPart<WindAndFireNaruto>("WindAndFire", "QuaneniaNarutoSixPathsBody");
            Kizuna.RegisterPart<EclipseNaruto>("Eclipse", "QuaneniaNarutoSixPathsBody");
            Kizuna.RegisterPart<YinYangNaruto>("YinYang", "QuaneniaNarutoSixPathsBody");
            Content.AddEntityState(typeof(IndraAshuraNaruto));
            Content.AddEntityState(typeof(NineBeastsNaruto));
            Content.AddEntityState(typeof(KuramaKumiteNaruto));
            Content.AddEntityState(typeof(WindAndFireNaruto));
            Content.AddEntityState(typeof(EclipseNaruto));
            Content.AddEntityState(typeof(YinYangNaruto));
            Kizuna.RegisterPart<TruthReflectedNaruto>("TruthReflected", "QuaneniaNarutoSixPathsBody");
            Content.AddEntityState(typeof(TruthReflectedNaruto));
            Kizuna.RegisterPart<TruthCleaverNaruto>("TruthCleaver", "QuaneniaNarutoSixPathsBody");
            Content.AddEntityState(typeof(TruthCleaverNaruto));

            Kizuna.On("SasukeRinnegan.Ogi", OnRinneganOgi);
            Kizuna.On("SasukeRinnegan.SusanooBlow", OnSusanooBlow);
            Kizuna.On("NarutoShippuden.CloneGone", OnCloneGone);
            Kizuna.On("NarutoSage.KumiteHit", OnKumiteHit);
            Kizuna.On("SasukeShippuden.FinisherHit", signal => CalledVolley(signal, finisherVolleyInterval));
            Kizuna.On("Minato.Arrived", signal => CalledVolley(signal, arrivalVolleyInterval));
            Kizuna.Share("NarutoSixPaths.OrbBurst", NarutoAssets.orbBurstEffect);
            // Drops the previous stage's entries so stale keys and old timestamps do not carry
            // into the new stage.
            Stage.onServerStageBegin += _ => { lastCalledVolley.Clear(); lastGenjutsu.Clear(); };
            SixPathsValley.Register();
            Kizuna.On("Haku.Swallows", OnHakuSwallows);
            Kizuna.RegisterPlaces("NarutoSixPaths.MirrorOrb", naruto =>
            {
                // AnyPair is checked first, so with no pairing of these two body names, or no
                // valid body, the provider returns an empty list.
                if (!Kizuna.AnyPair("QuaneniaNarutoSixPathsBody", "HakuBody") || !naruto) return new List<Vector3>();
                return new List<Vector3> { OrbsVisual.Place(naruto.gameObject, mirrorOrb, naruto.corePosition + Vector3.up) };
            });
        }

        private static void OnHakuSwallows(Kizuna.Signal signal)
        {
            if (!signal.source) return;
            foreach (var naruto in Narutos(signal.source))
            {
                // Squared distances avoid a square root: 30 m becomes 900, so a partner 25 m away
                // (625) receives orbs and one 35 m away (1225) is skipped.
                if ((naruto.corePosition - signal.source.corePosition).sqrMagnitude > swallowsRange * swallowsRange) continue;
                Gudodama.Lend(naruto, swallowOrbs);
                Kizuna.Thread(signal.source, naruto);
            }
        }

        /// <summary>
        /// Clones the awaken effect as a non-networked prefab, parented to the referenced transform
        /// but not moved to it, with scale fixed at one and the lifetime set to 1.2 s when a
        /// DestroyOnTimer is present.
        /// </summary>
        private static GameObject CreateChargeEffect()
        {
            if (!NarutoAssets.awakenEffect) return null;
            var effect = PrefabAPI.InstantiateClone(NarutoAssets.awakenEffect, "KizunaChargeNarutoSixPaths", false);
            var ec = effect.GetComponent<EffectComponent>();
            ec.parentToReferencedTransform = true;
            ec.positionAtReferencedTransform = false;
            ec.applyScale = false;
            effect.transform.localScale = Vector3.one;
            var timer = effect.GetComponent<DestroyOnTimer>();
            if (timer) timer.duration = 1.2f;
            Content.CreateAndAddEffectDef(effect);
            return effect;
        }

        private static List<CharacterBody> Narutos(CharacterBody partner) => Kizuna.Partners(partner, "QuaneniaNarutoSixPathsBody");

        private static void OnRinneganOgi(Kizuna.Signal signal)
        {
            if (!signal.source) return;
            foreach (var naruto in Narutos(signal.source))
            {
                // Only partners within 40 m (1600 squared) get half an ogi gauge lent, a flare and
                // a thread to the source.
                if ((naruto.corePosition - signal.source.corePosition).sqrMagnitude > ogiRange * ogiRange) continue;
                OgiGauge.Lend(naruto, ogiShare);
                Kizuna.Flare(naruto);
                Kizuna.Thread(signal.source, naruto);
            }
        }

        public static void OgiCast(CharacterBody naruto)
        {
            // The cloak is applied before the signal is raised, so handlers of NarutoSixPaths.Ogi
            // run after the buff is already on the receivers.
            SixPathsGift.Cloak(naruto);
            Kizuna.Raise("NarutoSixPaths.Ogi", naruto, naruto ? naruto.corePosition : Vector3.zero);
        }

        private static void OnSusanooBlow(Kizuna.Signal signal)
        {
            // Every bonded body gets one orb per blow, with no range check and no check on the
            // source.
            foreach (CharacterBody naruto in Narutos(signal.source))
                Gudodama.Grant(naruto, 1);
        }

        private static void OnCloneGone(Kizuna.Signal signal)
        {
            foreach (var naruto in Narutos(signal.source))
            {
                // Distance is measured to the signal's point rather than to the source's body, so
                // a clone that vanished within 60 m of a partner counts even if its owner is
                // farther away.
                if ((naruto.corePosition - signal.point).sqrMagnitude > cloneRange * cloneRange) continue;
                Gudodama.Grant(naruto, chakraPerClone);
                Kizuna.Thread(signal.source, naruto);
            }
        }

        private static void OnKumiteHit(Kizuna.Signal signal)
        {
            var struck = signal.other ? signal.other.healthComponent : null;
            if (!struck) return;
            // Each partner's fill uses the struck target's health component and a share of 0.5.
            foreach (var naruto in Narutos(signal.source))
                Gudodama.Fill(naruto, kumiteShare, struck);
        }

        /// <summary>
        /// Throttles per partner body: with a 0.5 s interval, a volley at fixedTime 10.0 blocks
        /// another until 10.5, so a signal at 10.3 is skipped for that body while other partners
        /// can still fire.
        /// </summary>
        private static void CalledVolley(Kizuna.Signal signal, float interval)
        {
            var hc = signal.other ? signal.other.healthComponent : null;
            if (!hc || !hc.alive) return;
            foreach (var naruto in Narutos(signal.source))
            {
                // The timestamp is stored only after the interval has passed, so skipped signals
                // do not push the next allowed time back.
                if (lastCalledVolley.TryGetValue(naruto, out var last) && Time.fixedTime - last < interval) continue;
                lastCalledVolley[naruto] = Time.fixedTime;
                Gudodama.Burst(naruto, hc);
                Kizuna.Thread(signal.source, naruto);
            }
        }

        private static void Genjutsu(CharacterBody naruto, CharacterBody enemy)
        {
            var hc = enemy ? enemy.healthComponent : null;
            // Runs only against a living enemy that the Mangekyou mark check accepts, and only
            // when this body has at least one SasukeMangekyouBody partner.
            if (!hc || !hc.alive || !Kizuna.Check("SasukeMangekyou.Marked", enemy)) return;
            var sasukeKizunaBodies = Kizuna.Partners(naruto, "SasukeMangekyouBody");
            if (sasukeKizunaBodies.Count == 0) return;
            if (lastGenjutsu.TryGetValue(hc, out var last) && Time.fixedTime - last < genjutsuInterval) return;
            lastGenjutsu[hc] = Time.fixedTime;

            var stun = enemy.GetComponent<SetStateOnHurt>();
            // Stunnable targets are stunned for 1.5 s; others, such as targets whose
            // SetStateOnHurt cannot stun or is missing, get Entangle for only 0.5 s instead.
            if (stun && stun.canBeStunned) stun.SetStun(genjutsuStun);
            else enemy.AddTimedBuff(RoR2Content.Buffs.Entangle, genjutsuBossHold);
            // The thread is drawn from the first Mangekyou partner in the list to the enemy.
            Kizuna.Thread(sasukeKizunaBodies[0], enemy);
        }

        public static void VolleyLeft(CharacterBody naruto, int orbs)
        {
            Kizuna.Raise("NarutoSixPaths.Volley",
                new Kizuna.Signal { source = naruto, point = naruto ? naruto.corePosition : Vector3.zero, value = orbs });
        }

        public static void OrbLanded(CharacterBody naruto, Vector3 point) => Kizuna.Raise("NarutoSixPaths.OrbLanded", naruto, point);

        public static void BarrageCast(CharacterBody naruto) => Kizuna.Raise("NarutoSixPaths.Barrage", naruto, naruto ? naruto.corePosition : Vector3.zero);

        public static void OnHit(DamageReport report)
        {
            var damageInfo = report.damageInfo;
            // Ignores hits on dead or missing victims, hits between members of the same team and
            // damage-over-time ticks, so only direct hits raise signals.
            if (!report.victim || !report.victim.alive || report.attackerTeamIndex == report.victimTeamIndex) return;
            if ((damageInfo.damageType.damageType & DamageType.DoT) != 0) return;

            var signal = new Kizuna.Signal { source = report.attackerBody, other = report.victimBody, point = report.victimBody.corePosition };

            // Orb hits raise OrbStruck and try the genjutsu hold, then return so they are never
            // also counted as shuriken hits.
            if (NarutoDamage.IsOrb(damageInfo))
            {
                Kizuna.Raise("NarutoSixPaths.OrbStruck", signal);
                Genjutsu(report.attackerBody, report.victimBody);
                return;
            }

            // A hit counts as the survivor's own secondary only when it comes from the secondary
            // source with an empty proc chain, which excludes procs triggered off that attack.
            var mine = (damageInfo.damageType.damageSource & DamageSource.Secondary) != 0
                       && damageInfo.procChainMask.Equals(default(ProcChainMask));
            if (damageInfo.procCoefficient > 0f && (mine || NarutoDamage.IsBarrage(damageInfo)))
            {
                // The proc coefficient is passed as the signal value, and hits with a coefficient
                // of zero raise nothing.
                signal.value = damageInfo.procCoefficient;
                Kizuna.Raise("NarutoSixPaths.ShurikenHit", signal);
            }
        }
    }
}
