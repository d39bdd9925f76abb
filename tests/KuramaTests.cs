/*
 * Tests the Kurama form from the unlock through each of its skills. Each test gets a rebooted game
 * and a new profile. Kurama() grants the unlock and spawns Naruto with the Kurama pick and a full
 * gauge, and InForm() goes on to press X and aim him at a Golem. Results are read from the
 * recorded state names of each state machine, the damage numbers landed on each body kind, and his
 * buffs, skill names and shown child parts. The order matters: the unlock must be granted before
 * the spawn, or the pick comes out as the Ogi choice.
 */
using System;
using System.Linq;
using NarutoSixPathsMod.Forms;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // The Kurama form: its unlock, the loadout pick, entering and leaving, its skills and tails.
    public class KuramaTests : IDisposable
    {
        // Each test on a profile of its own, so no unlock or Kurama pick reaches another test.
        public KuramaTests() => Fresh();

        /// <summary>
        /// Runs after each test too, so nothing a test unlocked stays on the profile afterwards.
        /// </summary>
        public void Dispose() => Fresh();

        /// <summary>
        /// Reboots the game, then swaps in an empty profile and reports that profile to the
        /// achievement manager. The report follows the swap so that it names the new profile, not
        /// the old one.
        /// </summary>
        private static void Fresh()
        {
            Game.Boot();
            Host.user.userProfile = new UserProfile();
            AchievementManager.OnAchievementsChanged(Host.user.userProfile);
        }

        // Naruto with Kurama unlocked and picked, his Ogi gauge full.
        private static CharacterBody Kurama()
        {
            // Granted before the spawn: spawning with the Kurama pick while it is still locked
            // yields the Ogi choice, as the loadout test checks.
            Host.user.userProfile.GrantUnlockable(KuramaContent.unlockable);
            CharacterBody naruto = Game.Naruto("NarutoSixPathsChoiceKurama");
            // The drain tests count from this 100. At 5 a second it lasts about 20 s.
            OgiGauge.Of(naruto).value = 100f;
            Engine.Run(0.1f);
            return naruto;
        }

        /// <summary>
        /// Skill names of primary, secondary, utility and special, in that order, so one assert can
        /// check a whole kit swap.
        /// </summary>
        private static string[] Slots(CharacterBody body) =>
            new[] { body.skillLocator.primary, body.skillLocator.secondary, body.skillLocator.utility, body.skillLocator.special }.Select(s => s.skillDef.skillName).ToArray();

        [Fact]
        public void KillingTheFinalBossWithOgiDisciplineUnlocksKurama()
        {
            // A cast at 60 before the fight unlocks nothing, and a full-gauge cast during the
            // fight unlocks nothing either. Only a full-gauge cast before the boss spawns,
            // followed by the kill, grants the unlock.
            Assert.Empty(BossRun(60f, false));
            Assert.Empty(BossRun(100f, true));
            Assert.Equal(new[] { "Player: Skills.Quanenia.NarutoSixPaths.Kurama" }, BossRun(100f, false));
            // Raised once across the three runs: the two runs that fail raise nothing.
            Assert.Equal(new[] { "Player: QuaneniaNarutoSixPathsKurama" }, Report.Of("achievement"));
        }

        // A run in which Naruto casts his Ogi at that gauge, before or during the final boss fight, and then kills the boss: what it unlocked.
        private static string[] BossRun(float gauge, bool inFight)
        {
            CharacterBody naruto = Game.Naruto();
            // Spawned 40 m ahead, either before the cast or, when not in the fight, only after the
            // cast and its 3 s wait.
            Func<CharacterBody> boss = () => Host.SpawnMonster("BrotherHurtBody", new Vector3(0f, 0f, 40f));
            CharacterBody brother = inFight ? boss() : null;
            OgiGauge.Of(naruto).value = gauge;
            // The 0.1 s wait lets the spawn settle before X. The 3 s wait lets the cast play out
            // before the boss appears in the before-the-fight case.
            Host.Play("wait:0.1", "key:X", "wait:3");
            brother = brother ?? boss();
            Engine.Run(0.1f);
            // A 1e5 hit with Naruto as attacker, so the kill is credited to him.
            brother.healthComponent.TakeDamage(new DamageInfo { damage = 1e5f, attacker = naruto.gameObject, position = brother.corePosition });
            Engine.Run(0.5f);
            // Every run does cast Ashura, so an empty unlock list comes from the gauge or the
            // timing, not from a missing cast.
            Assert.Equal("AshuraShuriken", Game.States(Game.Body, "Ogi")[0]);
            Assert.Contains("BrotherHurtBody", Report.Of("death"));
            return Report.Of("unlock").ToArray();
        }

        [Fact]
        public void OnceUnlockedTheLoadoutPicksKuramaAndTheOgiStandsDown()
        {
            // Single: his body has exactly one slot of the transformation family.
            GenericSkill slot = BodyCatalog.FindBodyPrefab(Game.Body).GetComponents<GenericSkill>().Single(s => s.skillFamily.name == Game.Body + "TransformationFamily");
            Assert.False(slot.hideInCharacterSelect);
            // Ogi carries no unlockable, hence nothing after the slash. Kurama is gated by the
            // unlock that BossRun earns.
            Assert.Equal(new[] { "NarutoSixPathsChoiceOgi/", "NarutoSixPathsChoiceKurama/Skills.Quanenia.NarutoSixPaths.Kurama" },
                slot.skillFamily.variants.Select(v => v.skillDef.skillName + "/" + (v.unlockableDef ? v.unlockableDef.cachedName : "")));

            // Spawned with the Kurama pick but before the unlock, he gets the Ogi choice.
            Assert.Equal(KuramaContent.ogiChoice, FormChoice.Picked(Game.Naruto("NarutoSixPathsChoiceKurama")));
            CharacterBody naruto = Kurama();
            Assert.Equal(KuramaContent.choice, FormChoice.Picked(naruto));
            // With Kurama picked, X enters the form, and the Ogi state machine never starts.
            Host.Play("key:X", "wait:2");
            Assert.Empty(Game.States(Game.Body, "Ogi"));
            Assert.Equal(new[] { "KuramaEnter", "KuramaRoar", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
        }

        [Fact]
        public void TheOgiKeyEntersKuramaWithARoarAndLeavesWithTheLeftoverAsChakra()
        {
            CharacterBody naruto = Kurama();
            // One Lemurian within the roar's 16 m, one past it.
            Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 12f));
            Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 24f));
            GenericSkill secondary = naruto.skillLocator.secondary;
            // Aimed along x, away from the Lemurians on the z axis, the secondary is used once so
            // its stock stands at 1. Leaving the form must hand that stock back unchanged.
            Host.Play("aim:1,0,0", "secondary", "aim:0,0,1");
            Assert.Equal(new[] { "NarutoSixPathsTaijutsu", "NarutoSixPathsRasenShuriken", "NarutoSixPathsChakraGrip", "NarutoSixPathsBijuuBarrage" }, Slots(naruto));
            Assert.Equal(1, secondary.stock);
            ChildLocator parts = naruto.modelLocator.modelTransform.GetComponent<ChildLocator>();
            Func<string, bool> shown = name => parts.FindChild(name).gameObject.activeSelf;
            // Cleared so that the hits counted below come only from the roar.
            Report.Clear();

            Host.Play("key:X", "wait:1.5");
            Assert.Equal(new[] { "KuramaEnter", "KuramaRoar", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
            // A single hit of 48, four times his base damage of 12, so the Lemurian at 24 m is not
            // struck.
            Assert.Equal(new[] { 48f }, Game.Hits("LemurianBody"));
            Assert.Contains("StunState", Game.States("LemurianBody", "Body"));
            Assert.True(naruto.HasBuff(KuramaContent.formBuff));
            Assert.True(shown("NarutoSixPathsKurama") && !shown("NarutoSixPathsBody"));
            Assert.Equal(new[] { "NarutoSixPathsKuramaClaws", "NarutoSixPathsKuramaBarrage", "NarutoSixPathsKuramaCharge", "NarutoSixPathsKuramaClones" }, Slots(naruto));
            // Against his 12 armor and 7.5 speed after leaving, the form adds 60 armor and a
            // quarter more speed.
            Assert.Equal((72f, 7.5f * 1.25f), (naruto.armor, naruto.moveSpeed));
            float gauge = OgiGauge.Of(naruto).value;
            Engine.Run(1f);
            // In form the gauge drains 5 a second.
            Assert.Equal(gauge - 5f, OgiGauge.Of(naruto).value, 2);

            // Leaving: the leftover gauge, 85 of 100, is 21 Chakra points at 0.04 of a gauge each.
            int chakra = Gudodama.Chakra(naruto);
            Host.Play("key:X", "wait:1");
            // Skip(3) passes over the three entry states.
            Assert.Equal(new[] { "KuramaExit", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body").Skip(3));
            // 85 / 4 = 21.25, and only whole Chakra points are paid, so 21. The gauge is emptied
            // either way.
            Assert.Equal((0f, 21), (OgiGauge.Of(naruto).value, Gudodama.Chakra(naruto) - chakra));
            Assert.False(naruto.HasBuff(KuramaContent.formBuff));
            Assert.True(!shown("NarutoSixPathsKurama") && shown("NarutoSixPathsBody"));
            Assert.Equal("NarutoSixPathsRasenShuriken", Slots(naruto)[1]);
            // Stock, armor and speed all return to their values from before the form.
            Assert.Equal((1, 12f, 7.5f), (secondary.stock, naruto.armor, naruto.moveSpeed));
        }

        [Fact]
        public void RunningDryEndsTheFormWithEightSecondsExhausted()
        {
            CharacterBody naruto = Kurama();
            // At 5 a second the full gauge lasts about 20 s, so at 19 s the form still holds and
            // 1.5 s later it has run out.
            Host.Play("key:X", "wait:19");
            Assert.True(naruto.HasBuff(KuramaContent.formBuff));
            int chakra = Gudodama.Chakra(naruto);
            Engine.Run(1.5f);
            Assert.False(naruto.HasBuff(KuramaContent.formBuff));
            Assert.True(naruto.HasBuff(KuramaContent.exhaustedBuff));
            // Running dry leaves no leftover gauge, so no Chakra is paid, unlike leaving with X.
            Assert.Equal(chakra, Gudodama.Chakra(naruto));
            Assert.Equal("NarutoSixPathsTaijutsu", Slots(naruto)[0]);
            // At 27.5 s, about eight seconds after the gauge ran out near 20 s, the exhaustion has
            // worn off.
            Engine.Run(7f);
            Assert.False(naruto.HasBuff(KuramaContent.exhaustedBuff));
        }

        // Kurama with a Golem standing there, aimed at, the record cleared. The hits on it are 12 damage times each
        // coefficient, a sixth off for its 20 armor; the Truth-Seeking Orbs' hits come between.
        private static CharacterBody InForm(Vector3 golem)
        {
            CharacterBody naruto = Kurama();
            // Two seconds let the entry and the roar finish before the Golem appears, so the roar
            // never reaches it.
            Host.Play("key:X", "wait:2");
            CharacterBody target = Host.SpawnMonster("GolemBody", golem);
            // The Golem gets a moment before its hurt box is read for the aim.
            Engine.Run(0.1f);
            Host.controller.standInAim = (target.mainHurtBox.transform.position - naruto.inputBank.aimOrigin).normalized;
            Report.Clear();
            return naruto;
        }

        /// <summary>
        /// Keeps only hits whose value is in the list, which drops the Orbs' hits between the
        /// blows. A listed value still matches every hit of that size, as 22 does twice.
        /// </summary>
        private static float[] Hits(params float[] of) => Game.Hits("GolemBody").Where(of.Contains).ToArray();

        [Fact]
        public void ClawsComboFourStepsEndingInANineTimesBallAndGrowATailEveryFiveHits()
        {
            CharacterBody naruto = InForm(new Vector3(0f, 0f, 8f));
            // Held long enough for the four-step combo, then half a second for the ball to land.
            Host.Play("hold:primary:3.4", "wait:0.5");
            Assert.Equal(new[] { "KuramaClaw", "KuramaClaw", "KuramaClaw", "KuramaClaw" }, Game.States(Game.Body, "Weapon").Take(4));
            // 3; 2.2, 2.2, 3.6; 2.8, 3.2; the ball 9
            Assert.Equal(new[] { 30f, 22f, 22f, 36f, 28f, 32f, 90f }, Hits(30f, 22f, 36f, 28f, 32f, 90f).Take(7));
            // The ball is the only projectile fired. Worked through: 3 × 12 = 36, less a sixth (20
            // / 120) for the armor, is 30, and the ball's 9 × 12 = 108 less a sixth is 90.
            Assert.Equal(new[] { Game.Body + ": NarutoSixPathsKuramaSmallBallProjectile" }, Report.Of("projectile"));
            // Seven hits at proc 1 are 1.4 tails; the Orbs' hits add none.
            Assert.Equal(1, naruto.GetBuffCount(KuramaContent.tailsBuff));
        }

        [Fact]
        public void BarrageThrowsThreeBallsOrHeldTheGiantShuriken()
        {
            InForm(new Vector3(0f, 0f, 8f));
            // A tap, then (the cooldown over) a hold.
            Host.Play("secondary", "wait:6", "hold:secondary:1");
            // Idle between the two casts shows the tap's barrage ended before the hold began a
            // second barrage that turned into the shuriken throw.
            Assert.Equal(new[] { "KuramaBarrage", "Idle", "KuramaBarrage", "KuramaShurikenThrow" }, Game.States(Game.Body, "Weapon").Take(4));
            // Three balls at coefficient 3 each, 36 less a sixth. The shuriken's own hit is not
            // checked.
            Assert.Equal(new[] { 30f, 30f, 30f }, Hits(30f));
            string ball = "NarutoSixPathsKuramaSmallBallProjectile";
            // Projectile entries read the owner, a colon and a space, then the name, so Split
            // keeps the name.
            Assert.Equal(new[] { ball, ball, ball, "NarutoSixPathsKuramaShurikenProjectile" }, Report.Of("projectile").Select(p => p.Split(": ")[1]));
        }

        [Fact]
        public void ChargeRunsIntoASlamOnTheSecondPress()
        {
            InForm(new Vector3(0f, 0f, 8f));
            // The second press, past a quarter second of the run, brings the slam.
            Host.Play("utility", "wait:0.2", "utility", "wait:1");
            // The first press starts the charge and the run. The slam comes only with the second
            // press, and then he returns to the main state.
            Assert.Equal(new[] { "KuramaChargeStart", "KuramaCharging", "KuramaSlam", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
            // 35 and 60 are coefficients 3.5 and 6 on 12 damage, less a sixth. No Orb hit lands in
            // this window, since the hits here are not filtered.
            Assert.Equal(new[] { 35f, 60f }, Game.Hits("GolemBody"));
        }

        [Fact]
        public void ClonesBeamWithTwoShadowClonesAndFinishScaledByTheTailsTheySpend()
        {
            CharacterBody naruto = InForm(new Vector3(-8f, 0f, 0f));
            // One tail given directly, without landing blows.
            KuramaTails.Add(naruto, 1f);
            // Worked through: 1.1 × 12 less a sixth is 11, and one tail's 20% makes 13.2. Eight
            // ticks from each of three casters are 24 hits, and the finish's 60 becomes 72.
            Host.Play("special", "wait:2.5");
            // Two clones, each flashing as it appears and as it vanishes.
            Assert.Equal(4, Report.Of("effect").Count(e => e == "NarutoSixPathsCloneFlash"));
            // One tail: +20%. Eight beam ticks of 1.1 from Naruto and each clone, then the finish of 6.
            Assert.Equal(Enumerable.Repeat(13.2f, 24).Append(72f), Hits(13.2f, 72f));
            // The finish spends every tail.
            Assert.Equal(0, naruto.GetBuffCount(KuramaContent.tailsBuff));
        }
    }
}
