/*
 * Drives Naruto's orb passive through the test host. Each test sets up with Game.Naruto() and
 * places monsters at fixed positions, so distance and armor decide who is hit and for how much. It
 * then uses scripted key presses, direct hits built by Deal, and frame steps. Afterwards it reads
 * the recorded damage, emitted effects, buff stacks, HUD widgets and animator speed. Deal calls
 * HealthComponent.TakeDamage directly, which lets a test pick the source, type, proc chain and
 * modded types that decide whether a hit counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using R2API;
using RoR2;
using RoR2.UI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // The Truth-Seeking Orbs passive, the pips HUD, the damage meter and the hit-stop.
    public class PassiveTests
    {
        [Fact]
        public void ThreeOwnHitsFireAVolleyOfOrbsAtTheNearestEnemiesThatStacksChakra()
        {
            CharacterBody naruto = Game.Naruto();
            Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 3f));
            CharacterBody next = Host.SpawnMonster("LemurianBody", new Vector3(4f, 0f, 8f));
            CharacterBody far = Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 40f));

            // Three primary presses fill the three-hit charge, and the one-second wait lets the
            // volley and its orbs land.
            Host.Play("primary", "primary", "primary", "wait:1");

            // three blows, then three orbs of 1.2 x damage, each raised 3% by the Chakra the ones before left
            Assert.Equal(new[] { 12f, 12f, 18f, 14.4f, 14.83f, 15.26f }, Game.Hits("LemurianBody"));
            // The raise is additive: 14.4 × 1.03 = 14.83 and 14.4 × 1.06 = 15.26, where a
            // compounded 1.0609 would round to 15.28. There is one burst effect per orb.
            Assert.Equal(3, Report.Of("effect").Count(e => e == "NarutoSixPathsOrbBurst"));
            // The second lemurian is about 8.9 units away and is reached, while the one 40 units
            // out is never hit.
            Assert.True(next.healthComponent.health < next.healthComponent.fullHealth);
            Assert.Equal(far.healthComponent.fullHealth, far.healthComponent.health);
            // One Chakra stack is left per orb fired.
            Assert.Equal(3, naruto.GetBuffCount(NarutoBuffs.bijuuBuff));
            Assert.Equal(4, OgiController.Gauge(naruto));   // 0.5 a blow, 1 an orb

            // After 40 seconds every Chakra stack has expired.
            Engine.Run(40f);
            Assert.Equal(0, naruto.GetBuffCount(NarutoBuffs.bijuuBuff));
        }

        [Fact]
        public void OnlyDirectUnchainedHitsOfHisOwnSkillsChargeTheOrbsAndBarrageHitsAThird()
        {
            CharacterBody naruto = Game.Naruto();
            CharacterBody golem = Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 20f));
            Engine.Step();
            Deal(naruto, golem, 1f, DamageSource.Primary);
            Deal(naruto, golem, 1f, DamageSource.Secondary);
            // Two counted hits leave two charge stacks; a third would fire the volley and clear
            // them.
            Assert.Equal(2, naruto.GetBuffCount(NarutoBuffs.orbBuff));

            // each of these would complete the charge if it counted
            Deal(naruto, golem, 1f, new DamageTypeCombo(DamageType.DoT, DamageTypeExtended.Generic, DamageSource.Primary));
            Deal(naruto, golem, 1f, DamageSource.NoneSpecified);
            Deal(naruto, golem, 1f, DamageSource.Primary, info => info.procChainMask.AddProc(ProcType.Missile));
            Deal(naruto, golem, 1f, DamageSource.Primary, info => info.AddModdedDamageType(NarutoDamage.orb));
            Deal(naruto, golem, 1f, DamageSource.Primary, info => info.AddModdedDamageType(NarutoDamage.ogi));
            // The exhausted buff only blocks charging while it lasts, so it is cleared before the
            // barrage hits.
            naruto.AddTimedBuff(KuramaContent.exhaustedBuff, 8f);
            Deal(naruto, golem, 1f, DamageSource.Primary);
            naruto.ClearTimedBuffs(KuramaContent.exhaustedBuff);
            Assert.Equal(2, naruto.GetBuffCount(NarutoBuffs.orbBuff));

            // Each barrage hit counts a third: two leave the stacks at two, and the third adds
            // one, completes the charge, fires and resets to zero.
            Deal(naruto, golem, 1f, DamageSource.Special, info => info.AddModdedDamageType(NarutoDamage.barrage));
            Deal(naruto, golem, 1f, DamageSource.Special, info => info.AddModdedDamageType(NarutoDamage.barrage));
            Assert.Equal(2, naruto.GetBuffCount(NarutoBuffs.orbBuff));
            Deal(naruto, golem, 1f, DamageSource.Special, info => info.AddModdedDamageType(NarutoDamage.barrage));
            Assert.Equal(0, naruto.GetBuffCount(NarutoBuffs.orbBuff));
            // The orb shot effect shows up only after one more step.
            Engine.Step();
            Assert.Contains("NarutoSixPathsOrbShot", Report.Of("effect"));
        }

        [Fact]
        public void ThePipsOnTheHudFollowTheOrbChargeAndTheChakraCount()
        {
            Game.Naruto();
            Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 3f));
            HUD hud = Host.hud;   // the game's HUD for the local player, its Awake running the hooks

            Host.Play("primary", "primary");
            // The widget hangs as PipHud under the first skill icon's image, holding three Image
            // pips and one text label.
            Transform widget = hud.skillIcons[0].iconImage.transform.Find("PipHud");
            Image[] pips = widget.GetComponentsInChildren<Image>();
            TextMeshProUGUI label = widget.GetComponentInChildren<TextMeshProUGUI>();
            Assert.Equal(new[] { "Pip0", "Pip1", "Pip2" }, pips.Select(p => p.name));
            // A lit pip takes the label's color, so two primaries light two of the three pips, and
            // the label stays empty while he holds no Chakra.
            Assert.Equal(2, pips.Count(p => p.color == label.color));
            Assert.Equal("", label.text);

            Host.Play("primary", "wait:1");
            // The third primary fires the volley: no pip stays lit and the label shows the three
            // Chakra stacks.
            Assert.Equal(0, pips.Count(p => p.color == label.color));
            Assert.Equal("×3", label.text);
        }

        [Fact]
        public void TheDamageMeterLogsEachSourceAtABossDeathAndAtTheStageEnd()
        {
            CharacterBody naruto = Game.Naruto();
            OrbStats.Report();   // the stage notes count from their last reading
            CharacterBody golem = Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 3f));
            golem.master.isBoss = true;
            Engine.Step();
            // At 45 HP the golem dies inside the volley: armor 20 keeps 100/120 of each hit, so
            // the blows land as 10, 10 and 15 (35), and the first orb's 14.4 lands as 12, more
            // than the 10 left.
            golem.healthComponent.health = 45f;

            Host.Play("primary", "primary", "primary", "wait:1");
            // Ending the stage writes the stage line and the orb notes after the boss line.
            Run.instance.AdvanceStage(null);

            string[] log = Report.Of("log").Where(l => l.Contains("[DamageMeter]")).ToArray();
            // The three lines are boss death, stage and orb notes. The meter logs the 47 dealt
            // although only 45 HP remained.
            Assert.Equal(3, log.Length);
            Assert.StartsWith("[NarutoSixPathsMod] [DamageMeter] Naruto (Six Paths) vs boss GOLEM_BODY_NAME (lv 1, 480 HP): 47 dmg", log[0]);
            Assert.Contains("\n    M1: 35 (74%", log[0]);
            Assert.Contains("\n    Gudodama: 12 (26%", log[0]);
            Assert.Contains("vs stage ?: 47 dmg", log[1]);
            Assert.Contains("\n    Gudodama: 12 (26%", log[1]);
            Assert.Contains("\n    gudodama: 3 orbs, bijuu chakra avg 2.0, most 3;", log[2]);
        }

        [Fact]
        public void AHeavyHitFreezesHisAnimatorForAMoment()
        {
            CharacterBody naruto = Game.Naruto();
            Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 3f));
            Animator animator = naruto.modelLocator.modelTransform.GetComponent<Animator>();
            var seen = new List<(float damage, float speed)>();
            Action<DamageDealtMessage> look = m => seen.Add((m.damage, animator.speed));
            // The handler samples the animator speed as each damage notification arrives; the
            // finally block removes it so the static event never reaches other tests.
            GlobalEventManager.onClientDamageNotified += look;
            try { Host.Play("special", "wait:2"); }   // the ninth blade on the same golem lands 4.03 x his damage
            finally { GlobalEventManager.onClientDamageNotified -= look; }

            // The ninth blade is 2.2 × (1 + 0.15 × 8) = 4.84 of his damage, and 100/120 for the
            // golem's armor gives 4.03. Only a hit at or over 4× should see speed 0, and every
            // other hit speed 1.
            Assert.Contains(seen, s => s.damage >= 4f * naruto.damage);
            Assert.All(seen, s => Assert.Equal(s.damage >= 4f * naruto.damage ? 0f : 1f, s.speed));
            // Once the two seconds are over the freeze has ended.
            Assert.Equal(1f, animator.speed);
        }

        [Fact]
        public void OnlyAHeavyUndoubledDirectHitFreezesAndOnceAFifthOfASecond()
        {
            CharacterBody naruto = Game.Naruto();
            CharacterBody golem = Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 20f));
            Engine.Step();
            Animator animator = naruto.modelLocator.modelTransform.GetComponent<Animator>();
            // the golem's armor takes a sixth: 70 lands as 58.3, over the 48 of four times his damage
            float Speed(float damage, DamageTypeCombo type, bool crit = false)
            {
                Deal(naruto, golem, damage, type, info => info.crit = crit);
                return animator.speed;
            }

            Assert.Equal(1f, Speed(40f, DamageSource.Primary, crit: true));   // 66.7, but 33.3 undoubled
            // A DoT hit of the same size never freezes.
            Assert.Equal(1f, Speed(70f, DamageType.DoT));
            Assert.Equal(0f, Speed(70f, DamageSource.Primary));
            // A tenth of a second later the animator runs again.
            Engine.Run(0.1f);
            Assert.Equal(1f, animator.speed);
            // A second heavy hit at 0.1 s does not freeze, but one at 0.25 s after the first does,
            // so there is at most one freeze a fifth of a second.
            Assert.Equal(1f, Speed(70f, DamageSource.Primary));
            Engine.Run(0.15f);
            Assert.Equal(0f, Speed(70f, DamageSource.Primary));
        }

        /// <summary>
        /// Builds one hit from attacker to victim at the victim's core position with proc
        /// coefficient 1, lets the caller adjust it, then applies it directly with no skill or
        /// projectile involved. DamageSource and DamageType arguments reach the parameter through
        /// DamageTypeCombo's implicit conversions.
        /// </summary>
        private static void Deal(CharacterBody attacker, CharacterBody victim, float damage, DamageTypeCombo type, Action<DamageInfo> also = null)
        {
            DamageInfo info = new DamageInfo
            {
                attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage, procCoefficient = 1f,
                position = victim.corePosition, damageType = type
            };
            // The tweak runs before TakeDamage so crit, proc mask and modded types are set when
            // the hit lands.
            also?.Invoke(info);
            victim.healthComponent.TakeDamage(info);
        }
    }
}
