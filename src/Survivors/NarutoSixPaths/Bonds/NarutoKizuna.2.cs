/*
 * Wires Six Paths Naruto into the Kizuna bond system. Init registers the character, which counts
 * as ready only while it has the Ashura buff, along with its six combo parts and their entity
 * states. It also subscribes to partner signals that feed Gudodama grants, fills and bursts, and
 * hooks damage processing so that orb hits on marked targets become crits. The public helpers
 * raise Naruto's own signals for partners to react to. lastCalledVolley throttles called bursts
 * per Naruto and is cleared whenever a server stage begins.
 */
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using KizunaMod;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds
{
    internal static class NarutoKizuna
    {
        /// <summary>
        /// Clone deaths grant chakraPerClone only to Narutos within this range. The check compares
        /// squared distances against 3600.
        /// </summary>
        private const float cloneRange = 60f;
        private const int chakraPerClone = 2;

        private const float kumiteShare = 0.5f;

        private const float finisherVolleyInterval = 0.5f;

        private const float arrivalVolleyInterval = 1f;

        /// <summary>
        /// Holds the fixedTime of each Naruto's last called burst. It is cleared at every server
        /// stage start, so bodies from earlier stages are not kept.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> lastCalledVolley = new Dictionary<CharacterBody, float>();

        public static void Init()
        {
            Kizuna.RegisterCharacter("NarutoSixPathsBody",
                body => NarutoBuffs.ashuraBuff && body.HasBuff(NarutoBuffs.ashuraBuff),
                CreateChargeEffect());

            Kizuna.RegisterPart<IndraAshuraNaruto>("IndraAshura", "NarutoSixPathsBody");
            Kizuna.RegisterPart<NineBeastsNaruto>("NineBeasts", "NarutoSixPathsBody");
            Kizuna.RegisterPart<KuramaKumiteNaruto>("KuramaKumite", "NarutoSixPathsBody");
            Kizuna.RegisterPart<WindAndFireNaruto>("WindAndFire", "NarutoSixPathsBody");
            Kizuna.RegisterPart<EclipseNaruto>("Eclipse", "NarutoSixPathsBody");
            Kizuna.RegisterPart<YinYangNaruto>("YinYang", "NarutoSixPathsBody");

            Content.AddEntityState(typeof(IndraAshuraNaruto));
            Content.AddEntityState(typeof(NineBeastsNaruto));
            Content.AddEntityState(typeof(KuramaKumiteNaruto));
            Content.AddEntityState(typeof(WindAndFireNaruto));
            Content.AddEntityState(typeof(EclipseNaruto));
            Content.AddEntityState(typeof(YinYangNaruto));

            Kizuna.On("SasukeRinnegan.SusanooBlow", OnSusanooBlow);
            Kizuna.On("NarutoShippuden.CloneGone", OnCloneGone);
            Kizuna.On("NarutoSage.KumiteHit", OnKumiteHit);
            Kizuna.On("SasukeShippuden.FinisherHit", signal => CalledVolley(signal, finisherVolleyInterval));
            Kizuna.On("Minato.Arrived", signal => CalledVolley(signal, arrivalVolleyInterval));
            On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;

            Stage.onServerStageBegin += _ => lastCalledVolley.Clear();
        }

        /// <summary>
        /// Builds the charge effect by cloning awakenEffect without network registration. The clone
        /// is parented to the referenced transform but not moved onto it, is not scaled by effect
        /// data, and is given a 1.2 s lifetime when it has a DestroyOnTimer. It returns null when
        /// awakenEffect is absent.
        /// </summary>
        private static GameObject CreateChargeEffect()
        {
            if (!NarutoAssets.awakenEffect) return null;
            GameObject effect = PrefabAPI.InstantiateClone(
                NarutoAssets.awakenEffect, "KizunaChargeNarutoSixPaths", false);
            EffectComponent component = effect.GetComponent<EffectComponent>();
            component.parentToReferencedTransform = true;
            component.positionAtReferencedTransform = false;
            component.applyScale = false;
            effect.transform.localScale = Vector3.one;

            DestroyOnTimer timer = effect.GetComponent<DestroyOnTimer>();
            if (timer) timer.duration = 1.2f;

            Content.CreateAndAddEffectDef(effect);
            return effect;
        }

        private static List<CharacterBody> Narutos(CharacterBody partner)
            => Kizuna.Partners(partner, "NarutoSixPathsBody");

        private static void OnSusanooBlow(Kizuna.Signal signal)
        {
            foreach (CharacterBody naruto in Narutos(signal.source))
                Gudodama.Grant(naruto, 1);
        }

        private static void OnCloneGone(Kizuna.Signal signal)
        {
            foreach (CharacterBody naruto in Narutos(signal.source))
            {
                // Squared distance avoids a square root. For example, a clone 61 units away gives
                // 3721, which exceeds 3600, so it is skipped.
                if ((naruto.corePosition - signal.point).sqrMagnitude > cloneRange * cloneRange) continue;
                Gudodama.Grant(naruto, chakraPerClone);
            }
        }

        private static void OnKumiteHit(Kizuna.Signal signal)
        {
            HealthComponent victim = signal.other ? signal.other.healthComponent : null;
            // Fill needs the victim's health component, so signals without a victim grant nothing.
            if (!victim) return;
            foreach (CharacterBody naruto in Narutos(signal.source))
                Gudodama.Fill(naruto, kumiteShare, victim);
        }

        /// <summary>
        /// Bursts Gudodama at the signal's target, at most once per interval for each Naruto. For
        /// example, with the 0.5 s finisher interval, signals at fixedTime 10.0, 10.3 and 10.6
        /// burst at 10.0, skip 10.3, and burst at 10.6. Dead or missing targets return before the
        /// throttle, so they never use up the window.
        /// </summary>
        private static void CalledVolley(Kizuna.Signal signal, float interval)
        {
            HealthComponent target = signal.other ? signal.other.healthComponent : null;
            if (!target || !target.alive) return;
            foreach (CharacterBody naruto in Narutos(signal.source))
            {
                if (lastCalledVolley.TryGetValue(naruto, out float at)
                    && Time.fixedTime - at < interval) continue;
                lastCalledVolley[naruto] = Time.fixedTime;
                Gudodama.Burst(naruto, target);
            }
        }

        private static void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig,
            HealthComponent self, DamageInfo damageInfo)
        {
            // Runs only on the server. A non-crit orb hit on a body marked
            // "SasukeMangekyou.Marked", from an attacker with at least one SasukeMangekyouBody
            // partner, is made critical. This has to happen before orig runs for the crit to take
            // effect.
            if (NetworkServer.active && self && self.body && damageInfo != null && !damageInfo.crit
                && damageInfo.attacker && NarutoDamage.IsOrb(damageInfo)
                && Kizuna.Check("SasukeMangekyou.Marked", self.body)
                && Kizuna.Partners(damageInfo.attacker.GetComponent<CharacterBody>(),
                    "SasukeMangekyouBody").Count > 0)
                damageInfo.crit = true;

            orig(self, damageInfo);
        }

        public static void VolleyLeft(CharacterBody naruto, int orbs)
        {
            // The signal's value carries the orb count. A null Naruto yields a zero point.
            Kizuna.Raise("NarutoSixPaths.Volley", new Kizuna.Signal
            {
                source = naruto,
                point = naruto ? naruto.corePosition : Vector3.zero,
                value = orbs
            });
        }

        public static void OrbLanded(CharacterBody naruto, Vector3 point)
            => Kizuna.Raise("NarutoSixPaths.OrbLanded", naruto, point);

        public static void BarrageCast(CharacterBody naruto)
            => Kizuna.Raise("NarutoSixPaths.Barrage", naruto, naruto ? naruto.corePosition : Vector3.zero);

        public static void OnHit(DamageReport report)
        {
            DamageInfo damageInfo = report.damageInfo;
            // Skips dead or missing victims, same-team hits, and any damage type with that bit
            // set.
            if (!report.victim || !report.victim.alive || report.attackerTeamIndex == report.victimTeamIndex
                || ((int)damageInfo.damageType.damageType & 67108864) != 0) return;

            Kizuna.Signal signal = new Kizuna.Signal
            {
                source = report.attackerBody,
                other = report.victimBody,
                point = report.victimBody.corePosition
            };
            // Orb hits raise only OrbStruck and never count as shuriken hits.
            if (NarutoDamage.IsOrb(damageInfo))
            {
                Kizuna.Raise("NarutoSixPaths.OrbStruck", signal);
                return;
            }

            // A secondary-source hit counts only with an empty proc chain, so item procs spawned
            // from it do not re-raise the signal. Barrage hits always qualify, provided their proc
            // coefficient is above zero. The coefficient is passed on as the signal value.
            bool secondary = (damageInfo.damageType.damageSource & DamageSource.Secondary) != 0
                && damageInfo.procChainMask.Equals(default(ProcChainMask));
            if (damageInfo.procCoefficient > 0f && (secondary || NarutoDamage.IsBarrage(damageInfo)))
            {
                signal.value = damageInfo.procCoefficient;
                Kizuna.Raise("NarutoSixPaths.ShurikenHit", signal);
            }
        }
    }
}
