/*
 * Presses each non-primary skill through the test host against monsters at fixed positions. It
 * checks projectiles, positions, entity states, buffs, signals and per-hit damage. Expected damage
 * is coefficient × his 12 base damage, times Armor20 for golems and the BrotherHurt boss, rounded
 * by Cents to match the record.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // The secondary, the two utilities and the special, each from a key press.
    public class SkillsTests
    {
        /// <summary>
        /// Damage kept through 20 armor is 100 / (100 + 20), so 12 becomes 10.
        /// </summary>
        private const float Armor20 = 100f / 120f;

        // Damage as the record writes it, to the cent.
        private static float[] Cents(params float[] damage) => damage.Select(d => (float)System.Math.Round(d, 2)).ToArray();

        [Fact]
        public void RasenShurikenBurstsOnTheFirstEnemyGrindsAndPullsThenIgnites()
        {
            Game.Naruto();
            Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 20f));
            CharacterBody beside = Host.SpawnMonster("LemurianBody", new Vector3(3f, 0f, 22f));

            // The wait lets the shuriken fly the 20 units and burst; by then the lemurian spawned
            // at x 3, z 22 must have moved toward it.
            Host.Play("secondary", "wait:0.8");
            Assert.Equal(new[] { Game.Body + ": NarutoSixPathsShurikenProjectile" }, Report.Of("projectile"));
            Assert.True(beside.footPosition.x < 2.9f && beside.footPosition.z < 21.9f, "pulled toward the burst");
            Host.Play("wait:1");

            float[] hits = Game.Hits("GolemBody");
            // There are six grind ticks of 0.6 × 12 × 100/120 = 6 and one burst of 2.5 × 12 ×
            // 100/120 = 25.
            Assert.Equal(6, hits.Count(h => h == Cents(0.6f * 12f * Armor20)[0]));
            Assert.Equal(1, hits.Count(h => h == Cents(2.5f * 12f * Armor20)[0]));
            // Then it burns.
            Assert.Contains(Cents(0.2f * 12f * Armor20)[0], hits);
            // A secondary's hits: they charge the orbs.
            Assert.Contains(Report.Of("buff"), t => t.StartsWith(Game.Body + ": NarutoSixPathsOrbHits"));
        }

        [Fact]
        public void RasenShurikenBurstsOnAWallOrAtItsRange()
        {
            Game.Naruto();
            Host.SpawnMonster("GolemBody", new Vector3(3f, 0f, 5f));
            // Neither golem sits on the flight line: the first is 5 units off the +x aim, the
            // second 5 units to the side and 55 out.
            Host.Play("aim:1,0,0", "secondary", "wait:0.5");
            Assert.NotEmpty(Game.Hits("GolemBody"));

            Game.Naruto();
            Host.SpawnMonster("GolemBody", new Vector3(5f, 0f, 55f));
            Host.Play("secondary", "wait:1");
            Assert.NotEmpty(Game.Hits("GolemBody"));
        }

        [Fact]
        public void ChakraGripEntanglesAndPullsWhatIsInReachThenStunsItWithABlast()
        {
            Game.Naruto("NarutoSixPathsChakraGrip");
            CharacterBody aimed = Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 20f));
            CharacterBody aside = Host.SpawnMonster("LemurianBody", new Vector3(8f, 0f, 25f));
            CharacterBody boss = Host.SpawnMonster("BrotherHurtBody", new Vector3(-4f, 0f, 22f));
            CharacterBody far = Host.SpawnMonster("LemurianBody", new Vector3(-12f, 0f, 30f));

            // A zero-second hold is a single press. At 0.25 s everything within reach of the aimed
            // point is entangled, including the lemurian about 9.4 units off, but not the one
            // about 15.6 off, and nothing is damaged yet.
            Host.Hold(Host.Button("utility"), 0f);
            Engine.Run(0.25f);
            Assert.Equal(new[] { true, true, true, false }, new[] { aimed, aside, boss, far }.Select(b => b.HasBuff(RoR2Content.Buffs.Entangle)));
            Assert.Empty(Report.Of("damage"));
            Engine.Run(0.4f);

            // The pull leaves the side lemurian 2 to 2.6 units from the aimed point, while the
            // boss stays where it stood.
            Vector3 gap = aside.footPosition - new Vector3(0f, 0f, 20f);
            Assert.InRange(new Vector2(gap.x, gap.z).magnitude, 2f, 2.6f);
            Assert.Equal(new Vector3(-4f, 0f, 22f), boss.footPosition);
            // Lemurians take the full 3.2 × 12 = 38.4, and the boss takes 3.2 × 12 × 100/120 = 32.
            Assert.Equal(new[] { 38.4f, 38.4f }, Game.Hits("LemurianBody"));
            Assert.Equal(Cents(3.2f * 12f * Armor20), Game.Hits("BrotherHurtBody"));
            Assert.Equal(2, Game.States("LemurianBody", "Body").Count(s => s == "StunState"));
        }

        [Fact]
        public void GoldenFlashPickedInTheLoadoutDashesAlongTheAimHittingWhatItPasses()
        {
            CharacterBody naruto = Game.Naruto("NarutoSixPathsGoldenFlash");
            Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 10f));

            Host.Hold(Host.Button("utility"), 0f);
            // After 0.35 s the dash is over and he is back in the main state, about 18 units along
            // the forward aim, having hit the lemurian once for 1.5 × 12 = 18.
            Engine.Run(0.35f);

            Assert.Equal(new[] { "GoldenFlash", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
            Assert.InRange(naruto.footPosition.z, 17.5f, 19f);
            Assert.InRange(naruto.footPosition.x, -0.1f, 0.1f);
            Assert.Equal(new[] { 1.5f * 12f }, Game.Hits("LemurianBody"));
        }

        [Fact]
        public void BijuuBarrageHomesNineBladesOnTheTargetEachHarderAndStunsAndSignals()
        {
            CharacterBody naruto = Game.Naruto();
            Survivors.NarutoSixPaths.Components.Gudodama.Grant(naruto, 10);
            Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 20f));
            List<KizunaMod.Kizuna.Signal> signals = new List<KizunaMod.Kizuna.Signal>();
            // Collects each Barrage signal; Single() requires exactly one, sent with him as
            // source.
            KizunaMod.Kizuna.On("NarutoSixPaths.Barrage", signals.Add);

            Host.Play("special", "wait:1.8");

            Assert.Equal(new[] { "BijuuBarrage", "Idle" }, Game.States(Game.Body, "Barrage"));
            // Blade k lands 2.2 × (1 + 0.15k) × 1.3 × 12 × 100/120: 28.6 for the first and 62.92
            // for the ninth.
            Assert.Equal(Cents(Enumerable.Range(0, 9).Select(k => 2.2f * (1f + 0.15f * k) * 1.3f * 12f * Armor20).ToArray()), Game.Hits("GolemBody").Take(9));
            Assert.Contains("StunState", Game.States("GolemBody", "Body"));
            Assert.Equal(naruto, signals.Single().source);
        }

        [Fact]
        public void BijuuBarrageRampsPerTargetAndTurnsToTheNextFoeWhenTheFocusDies()
        {
            Game.Naruto();
            Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 20f));
            Host.SpawnMonster("GolemBody", new Vector3(9f, 0f, 28f));

            Host.Play("special", "wait:1.8");

            // The lemurian takes 2.2 × 12 = 26.4, then 15% more each time (30.36, 34.32), and
            // dies. The golem's ramp starts over at 2.2 × 12 × 100/120 = 22, then 25.3.
            Assert.Equal(new[] { 26.4f, 30.36f, 34.32f }, Game.Hits("LemurianBody"));
            Assert.Equal(new[] { 22f, 25.3f }, Game.Hits("GolemBody").Take(2));
        }
    }
}
