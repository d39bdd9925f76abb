/*
 * Drives the rival boss fight through a run and checks each phase against what the game records:
 * states entered, damage dealt and console lines. Each test begins with Fight, which spawns a
 * Naruto with a million health and calls KizunaRivals.Fight. Time is then advanced with
 * Engine.Run, and the results are read back through the Game helpers, which parse Report entries.
 * Expected damage is built from the boss's damage stat times Armor's share, and is compared within
 * a small tolerance. Report.Clear comes before each check that must see only later events.
 */
using System.Linq;
using KizunaMod;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // The rival fight as the host starts it: KizunaRivals.Fight spawns the registered master 25 m out
    // from the arena center; here Naruto stands at the origin and the rival lands 5 m in front of him.
    public class BossTests
    {
        /// <summary>
        /// The body name under which the rival's states and hits are recorded; Moves and
        /// Game.Hits(Boss) filter on it.
        /// </summary>
        const string Boss = SixPathsBoss.BODY;
        /// <summary>
        /// The sage's pattern states; the second test passes if any one of them appears among the
        /// recorded moves.
        /// </summary>
        static readonly string[] sageMoves = { "SpBossOrbRain", "SpBossLava", "SpBossArms", "SpBossFlash" };

        // Naruto (made to last) and the rival, the entrance just begun.
        static CharacterBody Fight(out CharacterBody naruto)
        {
            // Game.Naruto starts a fresh run, plays out the intro and clears Report, so Moves
            // begins with the rival's entrance.
            naruto = Game.Naruto();
            // Raising base health changes nothing until RecalculateStats recomputes fullHealth;
            // health is then filled so the rival's blows cannot end long runs.
            naruto.baseMaxHealth = 1e6f;
            naruto.RecalculateStats();
            naruto.healthComponent.health = naruto.healthComponent.fullHealth;
            // Returns the rival's body at once, mid-entrance, which is what lets the first test
            // see him hidden.
            return KizunaRivals.Fight("SixPaths", new Vector3(0f, 0f, 30f), Vector3.forward);
        }

        /// <summary>
        /// BypassArmor keeps the blow from being cut by armor, so a recorded hit that differs from
        /// the amount comes from the victim's own rules. A null attacker deals an unowned blow.
        /// </summary>
        static void Strike(CharacterBody victim, CharacterBody by, float damage) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = by ? by.gameObject : null, damage = damage,
                damageType = DamageType.BypassArmor, position = victim.corePosition });

        // The share of a blow an armored body takes.
        static float Armor(CharacterBody body) => 100f / (100f + body.armor);

        /// <summary>
        /// The rival's Body-machine states since the last Report.Clear, in the order they were
        /// entered.
        /// </summary>
        static string[] Moves => Game.States(Boss, "Body");

        /// <summary>
        /// Matches names exactly, so spawned prefabs must be counted with their "(Clone)" suffix,
        /// as the pillar is.
        /// </summary>
        static int Named(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

        /// <summary>
        /// Sends one line to the game console; what it prints is read back through
        /// Report.Of("console") in the lab-command test.
        /// </summary>
        static void Cmd(string line) => RoR2.Console.instance.SubmitCmd(null, line);

        [Fact]
        public void TheRivalDropsInHiddenBehindARingOfOrbsAndLandsWithABlast()
        {
            CharacterBody boss = Fight(out CharacterBody naruto);
            // Half a second in, the entrance is still under way.
            Engine.Run(0.5f);
            Assert.True(boss.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.False(boss.modelLocator.modelTransform.gameObject.activeSelf);
            Assert.Equal(9, Named("NarutoSixPathsBossWarning"));
            Assert.Equal(9, Named("NarutoSixPathsBallOrb"));
            // At 1.5 s a single pillar has been spawned.
            Engine.Run(1f);
            Assert.Equal(1, Named("NarutoSixPathsPillar(Clone)"));

            // At 4.3 s the entrance is over. Later tests run to the same mark so they act on a
            // landed rival.
            Engine.Run(2.8f);
            Assert.Equal(new[] { "SpBossEntrance", "SpBossMain" }, Moves);
            Assert.False(boss.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.True(boss.modelLocator.modelTransform.gameObject.activeSelf);
            // Assert.Single shows the landing blast struck Naruto once. With armor 0 the share is
            // 1, so the blow is exactly 1.5 x the rival's damage.
            Assert.Equal(1.5f * boss.damage * Armor(naruto), Assert.Single(Game.Hits(Game.Body)), 0.01f);
        }

        [Fact]
        public void TheSageCombosInReachTurnsToHisPatternsAndAtSeventyPercentHidesInASphereWhoseOrbsFellHim()
        {
            CharacterBody boss = Fight(out CharacterBody naruto);
            // Twenty seconds let the rival finish a combo in reach and then start a pattern.
            Engine.Run(20f);
            Assert.Equal(new[] { "SpBossEntrance", "SpBossMain", "SpBossCombo" }, Moves.Take(3));
            // Skip(1) drops the landing blast. The next four hits are the combo at 1.6, 1.6, 2 and
            // 3.5 x damage after armor.
            Assert.Equal(new[] { 1.6f, 1.6f, 2f, 3.5f }.Select(c => c * boss.damage * Armor(naruto)), Game.Hits(Game.Body).Skip(1).Take(4), new Tolerance());
            Assert.Contains(Moves, sageMoves.Contains);

            // From full health, 31% leaves 69%, just under the 70% mark; for example, 1000 full
            // leaves 690.
            Strike(boss, naruto, 0.31f * boss.healthComponent.fullHealth);
            Engine.Run(8f);
            Assert.Equal("SpBossSphere", Moves.Last());
            SpSphereOrb[] orbs = Object.FindObjectsOfType<SpSphereOrb>();
            Assert.Equal(9, orbs.Length);
            // Cleared so that Hits(Boss) sees only the strike made inside the sphere.
            Report.Clear();
            Strike(boss, naruto, 100f);
            // The 100-damage strike leaves no damage record while he is in the sphere.
            Assert.Empty(Game.Hits(Boss));

            // Each orb is a body with its own health; a 1000-damage blow is used to break each
            // one.
            foreach (SpSphereOrb orb in orbs) Strike(orb.GetComponent<CharacterBody>(), naruto, 1000f);
            Engine.Run(0.1f);
            Assert.Equal("SpBossFallen", Moves.Last());
            Assert.True(boss.HasBuff(SixPathsBoss.downBuff));
            Strike(boss, naruto, 100f);
            // A 100-damage strike is recorded as 150 while downBuff is on him, so he takes 1.5 x
            // damage when fallen.
            Assert.Equal(new[] { 150f }, Game.Hits(Boss));
        }

        [Fact]
        public void OrbsLeftWhenTheChargeEndsLetTwoShurikensFlyWeakenedByEachOrbBrokenAndTheNextMarkRaisesTheNextSphere()
        {
            CharacterBody boss = Fight(out CharacterBody naruto);
            Engine.Run(4.3f);
            // From full, 66% leaves 34%, below both the 70% and the 35% marks.
            Strike(boss, naruto, 0.66f * boss.healthComponent.fullHealth);
            Engine.Run(1.5f);
            // Breaks four of the orbs and leaves the rest standing when the charge ends.
            foreach (SpSphereOrb orb in Object.FindObjectsOfType<SpSphereOrb>().Take(4)) Strike(orb.GetComponent<CharacterBody>(), naruto, 1000f);
            Report.Clear();
            Engine.Run(14f);
            // Not every orb was broken, so he never falls.
            Assert.DoesNotContain("SpBossFallen", Moves);
            // Each broken orb takes 11% off the shuriken's 8 x damage. Four broken gives 1 - 0.44
            // = 0.56, so each shuriken hits for 4.48 x damage before armor.
            float each = 8f * (1f - 0.11f * 4) * boss.damage * Armor(naruto);
            Assert.Equal(new[] { each, each }, Game.Hits(Game.Body).Take(2), new Tolerance());
            // past the 35% mark too: the second sphere follows the first
            Assert.Equal(new[] { "SpBossRest", "SpBossMain", "SpBossSphere" }, Moves);
        }

        /// <summary>
        /// The ledge's top face lies at the given height. At 0 it is on Naruto's level and the
        /// rival flashes; at 10 it is a level up and he leaps.
        /// </summary>
        [Theory]
        [InlineData(0f, "SpBossFlash")]
        [InlineData(10f, "SpBossLeap")]
        public void ApartTheSageFlashesToALevelTargetAndLeapsUpToOneOnAnotherLevel(float height, string move)
        {
            CharacterBody boss = Fight(out CharacterBody naruto);
            Engine.Run(4.3f);
            // Put on the world layer, the same layer as level geometry.
            GameObject ledge = new GameObject("Ledge") { layer = LayerIndex.world.intVal };
            // A 10 m box centred 5 m below the height has its top face exactly at that height, 60
            // m out along +z.
            ledge.transform.position = new Vector3(0f, height - 5f, 60f);
            ledge.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 10f);
            TeleportHelper.TeleportBody(naruto, new Vector3(0f, height, 60f));
            // 1.5 s is given for the rival to choose how to close the gap.
            Engine.Run(1.5f);
            Assert.Equal(move, Moves.Last());
            Engine.Run(3f);
            // Three seconds later he stands at the ledge's height, within half a metre.
            Assert.Equal(height, boss.footPosition.y, 0.5f);
        }

        [Fact]
        public void TheSageChasesWhoHurtHimMostOnceHisFourSecondsOnTheNearestPlayerAreUp()
        {
            CharacterBody boss = Fight(out CharacterBody naruto);
            // A second player-team body, 20 m to the side, that can become the target.
            CharacterBody ally = Host.SpawnMonster("LemurianBody", new Vector3(-20f, 0f, -10f));
            ally.teamComponent.teamIndex = TeamIndex.Player;
            SixPathsBossBrain brain = boss.GetComponent<SixPathsBossBrain>();
            Engine.Run(5f);
            // At 5 s, just past the entrance, he targets Naruto, the nearest player.
            Assert.Equal(naruto, brain.Target);
            // These 50 damage make the Lemurian his top damage dealer, since Naruto has not struck
            // him.
            Strike(boss, ally, 50f);
            Engine.Run(1f);
            // One second on he still holds Naruto.
            Assert.Equal(naruto, brain.Target);
            Engine.Run(4f);
            // By 10 s the hold on Naruto has lapsed and he turns to the ally.
            Assert.Equal(ally, brain.Target);
        }

        [Fact]
        public void HisLastSageHealthWakesKuramaWithNewHealthHisMovesAndTailsThatLightAndGoOut()
        {
            CharacterBody boss = Fight(out CharacterBody naruto);
            Engine.Run(4.3f);
            // The sage's full health is saved before the wake, because the Kurama health is
            // measured from it.
            float sage = boss.healthComponent.fullHealth;
            Strike(boss, naruto, 1e5f);
            // The huge blow stops at 1 health rather than killing him in his sage form.
            Assert.Equal(1f, boss.healthComponent.health, 0.01f);
            Engine.Run(6.2f);
            Assert.Equal(new[] { "SpBossWake", "SpBossMain" }, Moves.Skip(Moves.Length - 2));
            Assert.True(SixPathsBoss.IsKurama(boss));
            Assert.Equal(2, boss.GetComponent<KizunaRivalBoss>().phase);
            // Kurama wakes with 1.3 x the sage's full health; for example, 1000 becomes 1300.
            Assert.Equal(1.3f * sage, boss.healthComponent.health, 0.01f);
            Assert.Equal("Kurama", Language.GetString(boss.baseNameToken));

            Vector3 ahead = boss.characterDirection.forward;
            // Naruto is placed 15 m ahead and the ally 35 m ahead on the same line, so the claws
            // reach Naruto and only their wave reaches the ally.
            TeleportHelper.TeleportBody(naruto, boss.footPosition + ahead * 15f);
            CharacterBody ally = Host.SpawnMonster("LemurianBody", boss.footPosition + ahead * 35f);
            ally.teamComponent.teamIndex = TeamIndex.Player;
            Report.Clear();
            Engine.Run(5f);
            Assert.Equal("SpKurClaws", Moves.First());
            // The claws hit Naruto for 5 x damage after armor.
            Assert.Equal(5f * boss.damage * Armor(naruto), Game.Hits(Game.Body).First(), 0.01f);
            // the claws' wave runs on past their reach
            Assert.Equal(3f * boss.damage * Armor(ally), Game.Hits("LemurianBody").First(), 0.01f);

            // The tail hurtbox is looked up by name on the model, to be passed as the inflicted
            // hurtbox below.
            HurtBox tail = boss.modelLocator.modelTransform.GetComponentsInChildren<HurtBox>().First(b => b.name == "SpKuramaTailHurtBox");
            Engine.Run(6f);
            int lit = boss.GetBuffCount(KuramaContent.tailsBuff);
            // Six seconds light somewhere between 2 and 9 tails.
            Assert.InRange(lit, 2, 9);
            Report.Clear();
            // A blow of 2% of full health that lands on the tail hurtbox puts out one lit tail,
            // and the stagger follows within 0.1 s.
            boss.healthComponent.TakeDamage(new DamageInfo { attacker = naruto.gameObject, damage = 0.02f * boss.healthComponent.fullHealth,
                damageType = DamageType.BypassArmor, inflictedHurtbox = tail, position = boss.corePosition });
            Assert.Equal(lit - 1, boss.GetBuffCount(KuramaContent.tailsBuff));
            Engine.Run(0.1f);
            Assert.Contains("SpKurStagger", Moves);
        }

        [Fact]
        public void BeatenHeDiesFliesOffPaysByDifficultyDropsFromHisTableAndLevelsNarutosMastery()
        {
            // This test calls Game.Naruto directly instead of Fight, so Naruto keeps his normal
            // health.
            CharacterBody naruto = Game.Naruto();
            // Two stages cleared; the Step lets the run update before the fight begins.
            Run.instance.stageClearCount = 2;
            Engine.Step();
            CharacterBody boss = KizunaRivals.Fight("SixPaths", new Vector3(0f, 0f, 30f), Vector3.forward);
            Engine.Run(4.3f);
            // An unowned blow brings the sage down to 1 health; the 6.2 s that follow cover the
            // wake.
            Strike(boss, null, 1e5f);
            Engine.Run(6.2f);
            // Leaves Kurama at 1 health, so Naruto's 10-damage blow is the killing one.
            Strike(boss, null, boss.healthComponent.health - 1f);
            Strike(boss, naruto, 10f);

            // 200 x the difficulty coefficient, here 1.15 ^ 2 after two stages cleared
            Assert.Equal(264u, Host.player.money);
            // 200 x 1.3225 = 264.5. Both the money and the experience come out as 264.
            Assert.Equal(264u, boss.GetComponent<DeathRewards>().expReward);
            // Exactly one drop is recorded. Its text must be "ItemIndex." followed by the name of
            // an entry in the rival's table.
            string drop = Report.Of("drop").Single();
            Assert.Contains(SixPathsItems.dropTable.pickupEntries, e => drop == "ItemIndex." + e.pickupDef.name);
            Assert.Equal(1, OgiMastery.Of(naruto).level);
            Engine.Run(0.1f);
            Assert.Equal("SpBossDeath", Moves.Last());
            // 1.3 s into the death he is no longer Kurama.
            Engine.Run(1.3f);
            Assert.False(SixPathsBoss.IsKurama(boss));
            Engine.Run(4f);
            // After four more seconds the body object is destroyed, and Unity's overloaded bool
            // test on it gives false.
            Assert.False(boss);
        }

        [Fact]
        public void TheLabCommandsActOnTheLiveBossAndAnswerAWrongArgumentAsWritten()
        {
            CharacterBody boss = Fight(out CharacterBody naruto);
            Engine.Run(4.3f);
            Report.Clear();
            // A lowercase pattern name is accepted and answered as "Lava". The unknown name on the
            // next line gets the usage listing.
            Cmd("spboss_pattern lava");
            Cmd("spboss_pattern Rasengan");
            Engine.Run(3.2f);
            // Since the clear, the only state entered is the queued lava pattern.
            Assert.Equal("SpBossLava", Moves.Single());
            Assert.Equal(1, Named("NarutoSixPathsBossLava"));
            // The argument is a share of full health: 0.1 is recorded as 0.1 x fullHealth.
            Cmd("spboss_hurt 0.1");
            Assert.Equal(new[] { 0.1f * boss.healthComponent.fullHealth }, Game.Hits(Boss));
            // A non-integer fails with the console's own error message. The command "spboss_hurt
            // 1" that follows brings the sage down, and then the wake plays.
            Cmd("spboss_tails three");
            Cmd("spboss_hurt 1");
            Engine.Run(6.2f);
            Cmd("spboss_tails 3");
            Assert.Equal(3, boss.GetBuffCount(KuramaContent.tailsBuff));
            Cmd("spboss_tailhit 0.05");
            // A blow of 5% of full health on the tails puts out two of the three lit.
            Assert.Equal(1, boss.GetBuffCount(KuramaContent.tailsBuff));
            Cmd("spboss_orbs");
            Cmd("spboss_tailspots");
            Assert.Equal(new[]
            {
                "[NarutoSixPaths] the rival's next pattern: Lava",
                "[NarutoSixPaths] spboss_pattern <None|OrbRain|Lava|Arms|Flash|Sphere|Leap|Roar|Barrage|TailsBall|Clones|Sweep|Shuriken>",
                "[NarutoSixPaths] the rival hurt by 0.1",
                "Command \"spboss_tails\" failed: Argument 0 must be an integer.",
                "[NarutoSixPaths] the rival hurt by 1",
                "[NarutoSixPaths] Kurama's tails: 3",
            }, Report.Of("console").Take(6));
            // After the first six lines, only the mod's own lines are kept. The orb count is 0 in
            // the Kurama phase.
            string[] said = Report.Of("console").Skip(6).Where(t => t.StartsWith("[NarutoSixPaths]")).ToArray();
            Assert.Equal(new[] { "[NarutoSixPaths] a blow on Kurama's tails: 0.05", "[NarutoSixPaths] orbs broken: 0" }, said.Take(2));
            // The tail-spot listing writes 22 lines that mention "HurtBox at" and end in " on".
            Assert.Equal(22, said.Skip(2).Count(t => t.EndsWith(" on") && t.Contains("HurtBox at")));
        }

        /// <summary>
        /// Compares floats that are within 0.01 of each other; Assert.Equal uses it to compare the
        /// float sequences item by item.
        /// </summary>
        class Tolerance : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Mathf.Abs(a - b) < 0.01f;
            /// <summary>
            /// A constant hash means two values close enough to be equal can never disagree by
            /// hash.
            /// </summary>
            public int GetHashCode(float value) => 0;
        }
    }
}
