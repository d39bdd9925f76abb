/*
 * Tests his Ogi gauge and its mastery. Hits, landed orbs and kills fill the gauge, and X casts
 * Ashura at 60 or 75 but not at 49.5. A bot casts on its own once in a fight, the cast cloaks
 * Kizuna allies, and damage dealt builds mastery levels. The helpers deal damage directly, with
 * Naruto or a minion as attacker and a step after each hit, so gauge, experience and buffs can be
 * read at once. Lend adds a fraction of 100 to the gauge: 0.3 twice reads 30, then 60.
 */
using System.Linq;
using KizunaMod;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using RoR2;
using RoR2.UI;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    public class OgiTests
    {
        static float Gauge(CharacterBody body) => OgiGauge.Of(body).value;

        // A monster that can take the whole test's damage.
        static CharacterBody Target(string bodyName, Vector3 at)
        {
            CharacterBody target = Host.SpawnMonster(bodyName, at);
            // A million base health, given a step to take hold, so the test's damage never kills
            // it and every hit keeps counting.
            target.baseMaxHealth = 1e6f;
            Engine.Step();
            return target;
        }

        static void Hit(CharacterBody attacker, CharacterBody victim, float damage, float proc = 0f, DamageTypeCombo type = default)
        {
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = damage, procCoefficient = proc,
                damageType = type, position = victim.corePosition
            });
            // A step so the hit's effect on gauge, experience and buffs is in place before the
            // caller reads them.
            Engine.Step();
        }

        static void Kill(CharacterBody naruto, string bodyName, bool boss = false)
        {
            // Spawned 20 m off to the side, away from the test's other targets.
            CharacterBody victim = Host.SpawnMonster(bodyName, new Vector3(-20f, 0f, 0f));
            // For a Golem, the boss flag alone decides between 3 and 25.
            victim.master.isBoss = boss;
            Engine.Step();
            // A million damage, with Naruto as attacker, so the kill is his.
            Hit(naruto, victim, 1e6f);
        }

        [Fact]
        public void HisHitsAndLandedOrbsFillTheGaugeAndItsBuff()
        {
            CharacterBody naruto = Game.Naruto();
            Target("GolemBody", new Vector3(0f, 0f, 3f));
            Host.Play("primary", "primary", "primary", "primary", "primary", "wait:2");

            // Each Orb burst is one landed Orb, and every other hit on the Golem is one of his
            // blows.
            int orbs = Report.Of("effect").Count(e => e == "NarutoSixPathsOrbBurst");
            int blows = Game.Hits("GolemBody").Length - orbs;
            Assert.True(blows >= 5 && orbs >= 1);
            // Half a point per blow and one per landed Orb: 5 blows and 2 Orbs read 4.5.
            Assert.Equal(0.5f * blows + orbs, Gauge(naruto), 3);
            // The buff's stacks follow the gauge rounded down.
            Assert.Equal(Mathf.FloorToInt(Gauge(naruto)), naruto.GetBuffCount(OgiController.DefinitionOf(naruto).gaugeBuff));
        }

        [Fact]
        public void KillsGiveThreeTenOrTwentyFiveScaledByMasteryUpToTheCap()
        {
            CharacterBody naruto = Game.Naruto();
            // A skill's hit at proc 0.6 gives 0.5 × 0.6 = 0.3.
            Hit(naruto, Target("GolemBody", new Vector3(0f, 0f, 3f)), 10f, 0.6f, DamageTypeCombo.GenericPrimary);
            Assert.Equal(0.3f, Gauge(naruto), 3);
            Hit(naruto, Target("GolemBody", new Vector3(0f, 0f, 3f)), 10f, 1f);   // no skill's hit
            Assert.Equal(0.3f, Gauge(naruto), 3);

            // Kills give 3 for a Lemurian and 10 for the same body as an elite. A Golem flagged as
            // boss gives 25, and the final boss gives 25 even without the flag.
            Kill(naruto, "LemurianBody");
            CharacterBody elite = Host.SpawnMonster("LemurianBody", new Vector3(-20f, 0f, 0f));
            elite.AddBuff(RoR2Content.Buffs.AffixRed);
            Engine.Step();
            Hit(naruto, elite, 1e6f);
            Kill(naruto, "GolemBody", boss: true);
            Kill(naruto, "BrotherHurtBody");
            Assert.Equal(0.3f + 3f + 10f + 25f + 25f, Gauge(naruto), 3);

            // Eight mastery levels raise a kill's 3 to 3.3.
            OgiMastery.AddLevels(naruto, 8);
            Engine.Step();
            Kill(naruto, "LemurianBody");
            Assert.Equal(63.3f + 3f * 1.1f, Gauge(naruto), 3);

            // Filled to the top, so the boss kill's 25 is lost past the cap of 100, which the
            // controller reports as a whole 100.
            OgiGauge.Lend(naruto, 1f);
            Kill(naruto, "GolemBody", boss: true);
            Assert.Equal(100f, Gauge(naruto));
            Assert.Equal(100, OgiController.Gauge(naruto));
        }

        [Fact]
        public void TheKeyCastsAshuraWhoseTwoShurikensBurstOnTheAimedTarget()
        {
            CharacterBody naruto = Game.Naruto();
            Target("LemurianBody", new Vector3(0f, 0f, 20f));
            Target("CommandoBody", new Vector3(-18f, 0f, 20f));
            Target("BeetleBody", new Vector3(-21f, 0f, 20f));
            // Read before the cast, so the Ashura buff's +100 can be checked on its own.
            float armor = naruto.armor;
            OgiGauge.Lend(naruto, 0.75f);
            Host.Play("wait:0.1", "key:X");

            // Casting at 75 spends the whole gauge.
            Assert.Equal(0f, Gauge(naruto));
            Assert.True(naruto.HasBuff(NarutoBuffs.ashuraBuff));
            Assert.Equal(armor + 100f, naruto.armor);
            Assert.True(AshuraAvatar.Of(naruto.gameObject));
            // Three seconds for both shurikens to be thrown and burst.
            Host.Play("wait:3");

            Assert.Equal(new[] { "AshuraShuriken", "AshuraThrow", "Idle" }, Game.States(Game.Body, "Ogi"));
            // power = (75 - 25) / 75: lerp(6, 22, power) = 16.67 times his damage of 12, in lerp(14, 22, power) = 19.3 m
            Assert.Equal(new[] { 200f, 200f }, Game.Hits("LemurianBody"));
            // The Commando stands 18 m from the Lemurian, inside the 19.3 m burst, so the first
            // shuriken hits it. The Beetle, at 21 m, is outside both bursts.
            Assert.Equal(new[] { 200f }, Game.Hits("CommandoBody"));   // the first burst throws it out of the second
            Assert.Empty(Game.Hits("BeetleBody"));
        }

        [Fact]
        public void BelowHalfTheKeyCastsNothingAndABotCastsAtAFullGaugeInCombat()
        {
            CharacterBody naruto = Game.Naruto();
            CharacterBody bot = Host.SpawnMonster(Game.Body, new Vector3(0f, 0f, 10f), ai: true);
            // 49.5 falls just short: X does nothing and the gauge is left as it was.
            OgiGauge.Lend(naruto, 0.495f);
            Host.Play("wait:5", "key:X");
            Assert.DoesNotContain("AshuraShuriken", Game.States(Game.Body, "Ogi"));
            Assert.Equal(49.5f, Gauge(naruto), 3);

            // at a full gauge the player waits for his key, the bot for a fight
            OgiGauge.Lend(naruto, 1f);
            // The bot, another body of his kind, gets a full gauge too.
            OgiGauge.Lend(bot, 1f);
            Host.Play("wait:1");
            Assert.DoesNotContain("AshuraShuriken", Game.States(Game.Body, "Ogi"));
            // A small hit from Naruto puts the bot in a fight, and within 0.1 s it casts.
            Hit(naruto, bot, 1f);
            Host.Play("wait:0.1");
            Assert.Contains("AshuraShuriken", Game.States(Game.Body, "Ogi"));
            // The Ogi states are read for his body name, which the bot shares. The gauges show who
            // cast: the bot spent its gauge, while Naruto, who never pressed X, keeps his 100.
            Assert.Equal(0f, Gauge(bot));
            Assert.Equal(100f, Gauge(naruto));
        }

        [Fact]
        public void TheCastCloaksKizunaAlliesAndRaisesItsSignal()
        {
            CharacterBody naruto = Game.Naruto();
            // Registers the Commando body with Kizuna so an ally of that kind can take the gift.
            Kizuna.RegisterCharacter("CommandoBody", body => false, null);
            CharacterBody ally = Host.SpawnMonster("CommandoBody", new Vector3(-5f, 0f, 0f));
            // On the player team, so it counts as his ally.
            ally.teamComponent.teamIndex = TeamIndex.Player;
            Engine.Step();
            CharacterBody cast = null;
            Kizuna.On("NarutoSixPaths.Ogi", signal => cast = signal.source);
            float damage = ally.damage, armor = ally.armor;
            OgiGauge.Lend(naruto, 1f);
            Host.Play("wait:0.1", "key:X");

            Assert.Equal(naruto, cast);
            // The cloak's stacks are the base bonus plus one per Chakra point Naruto holds.
            Assert.Equal(SixPathsGift.baseBonus + Gudodama.Chakra(naruto), ally.GetBuffCount(SixPathsGift.cloakBuff));
            // The cloak gives 20% more damage and 40 armor, and the Kizuna report shows a 15 s
            // gift.
            Assert.Equal(damage * 1.2f, ally.damage, 3);
            Assert.Equal(armor + 40f, ally.armor);
            Assert.Contains("gift QuaneniaNarutoSixPathsBody -> CommandoBody 15s", Report.Of("kizuna"));
        }

        [Fact]
        public void DamageByHimAndHisMinionsRaisesHisMasteryLevelAndItsBuff()
        {
            CharacterBody naruto = Game.Naruto();
            CharacterBody target = Target("LemurianBody", new Vector3(0f, 0f, 3f));
            CharacterBody minion = Host.SpawnMonster("CommandoBody", new Vector3(-3f, 0f, 0f));
            // Owned by the player, so the minion's damage counts toward his mastery.
            minion.master.minionOwnership.SetOwner(Host.player);
            float damage = naruto.damage;
            Host.Play("primary");
            Hit(minion, target, 100f);
            OgiMastery mastery = OgiMastery.Of(naruto);
            // Experience is 5% of all damage on the Lemurian, from his primary and the minion's
            // 100 alike.
            float experience = 0.05f * Game.Hits("LemurianBody").Sum();
            Assert.Equal(experience, mastery.experience, 3);

            // 2500 × 0.05 = 125 is exactly the cost of level 1, so the level rises and the
            // experience ends where it was.
            Hit(naruto, target, 2500f);
            Assert.Equal(1, mastery.level);
            Assert.Equal(experience, mastery.experience, 3);
            // The level buff and the 4% damage show only after a further step.
            Engine.Step();
            Assert.Equal(1, naruto.GetBuffCount(OgiMastery.levelBuff));
            Assert.Equal(damage * 1.04f, naruto.damage, 3);
        }

        [Fact]
        public void MasteryCountsNoSelfHitsNorOverkillAndStopsAtForty()
        {
            CharacterBody naruto = Game.Naruto();
            CharacterBody minion = Host.SpawnMonster("CommandoBody", new Vector3(-3f, 0f, 0f));
            minion.master.minionOwnership.SetOwner(Host.player);
            Engine.Step();
            // Neither his own hit on himself nor his minion's hit on him counts.
            Hit(naruto, naruto, 10f);
            Hit(minion, naruto, 10f);
            OgiMastery mastery = OgiMastery.Of(naruto);
            Assert.Equal(0f, mastery.experience);

            CharacterBody lemurian = Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 3f));
            Engine.Step();
            // Overkill is cut to the Lemurian's full health: the experience is 5% of that, not of
            // a million.
            Hit(naruto, lemurian, 1e6f);
            Assert.Equal(0.05f * lemurian.healthComponent.fullCombinedHealth, mastery.experience, 3);

            // Fifty levels are asked for, but the level stops at 40, and a 1e5 hit at the cap adds
            // no experience.
            OgiMastery.AddLevels(naruto, 50);
            Hit(naruto, Target("GolemBody", new Vector3(0f, 0f, 3f)), 1e5f);
            Assert.Equal(40, mastery.level);
            Assert.Equal(0.05f * lemurian.healthComponent.fullCombinedHealth, mastery.experience, 3);
        }

        [Fact]
        public void TheHudSlotShowsTheFillAReadyFlashTheKeyAndTheMasteryTooltip()
        {
            CharacterBody naruto = Game.Naruto();
            HUD hud = Host.hud;   // as the camera rig makes it for its user
            OgiGauge.Lend(naruto, 0.3f);
            // Two steps for the HUD to show the slot.
            Engine.Step(2);
            Transform slot = hud.GetComponentsInChildren<Transform>(true).Single(t => t.name == "OgiSlot");
            string Text(string name) => slot.Find(name).GetComponent<TextMeshProUGUI>().text;
            // its 64-high picture three quarters of a row above the row's top
            Assert.Equal(32f + 48f + 32f, slot.position.y - hud.skillIcons[3].transform.position.y);
            // The cooldown text shows the gauge as a whole number.
            Assert.Equal("30", Text("CooldownText"));
            Assert.Equal("X / D-Pad Up", Text("SkillKeyText"));
            // At 30 there is no ready flash.
            Assert.False(slot.Find("FlashPanel").gameObject.activeSelf);

            OgiGauge.Lend(naruto, 0.3f);
            // Three mastery levels append Lv3 to the key text.
            OgiMastery.AddLevels(naruto, 3);
            Engine.Step(2);
            Assert.Equal("60", Text("CooldownText"));
            Assert.Equal("X / D-Pad Up  Lv3", Text("SkillKeyText"));
            // At 60 the slot flashes ready and plays the game's cooldown-refresh sound.
            Assert.True(slot.Find("FlashPanel").gameObject.activeSelf);
            Assert.True(slot.Find("IsReadyPanel").gameObject.activeSelf);
            Assert.Contains("Play_UI_cooldownRefresh", Report.Of("sound"));
            TooltipProvider tooltip = slot.GetComponent<TooltipProvider>();
            Assert.Equal("Ogi: Six Paths Ultra-Big Ball Rasen-Shuriken", tooltip.titleText);
            // The tooltip body is his description, a blank line, then the mastery line. Level 3 of
            // 40 gives 12% damage, 4% per level, and 4% faster filling.
            Assert.StartsWith(Language.GetString(OgiController.DefinitionOf(naruto).descriptionToken) + "\n\n<style=cIsUtility>Mastery 3/40</style>: "
                + "<style=cIsDamage>+12% damage</style> in your whole kit and the gauge fills 4% faster.", tooltip.bodyText);
        }
    }
}
