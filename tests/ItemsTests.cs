/*
 * Gives the rival's two items to a player-team Commando and checks the orb throws, tail charges
 * and drop table from recorded damage, buffs and projectiles. Carrier spawns the holder and clears
 * the record. Foe adds targets with a million base health. Hit deals one 1-damage hit from the
 * carrier and then steps, so the items react. Special presses and releases the fourth skill across
 * one step. Ready orbs and lit tails are read as buff stacks.
 */
using System.Linq;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // The rival's two items on a Commando of the player's team (damage 12), given through its inventory.
    public class ItemsTests
    {
        static CharacterBody Carrier()
        {
            Game.Boot();
            Host.StartRun();
            CharacterBody carrier = Host.SpawnMonster("CommandoBody", Vector3.zero);
            // Both the master's team and the body's team are set to Player.
            carrier.master.teamIndex = carrier.teamComponent.teamIndex = TeamIndex.Player;
            Engine.Run(4.1f);   // past its spawn state
            Report.Clear();
            return carrier;
        }

        static CharacterBody Foe(string bodyName, Vector3 at)
        {
            CharacterBody foe = Host.SpawnMonster(bodyName, at);
            foe.baseMaxHealth = 1e6f;
            Engine.Step();
            return foe;
        }

        static void Hit(CharacterBody attacker, CharacterBody victim, float proc = 1f)
        {
            // The damage is only 1; what matters is the proc coefficient. The default of 1 lets
            // the items react, and 0 tests hits without proc.
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = attacker.gameObject, inflictor = attacker.gameObject, damage = 1f, procCoefficient = proc,
                position = victim.corePosition
            });
            Engine.Step();
        }

        static void Special(CharacterBody body)
        {
            // Held for one step and then released, so the skill sees a single press.
            body.inputBank.skill4.PushState(true);
            Engine.Step();
            body.inputBank.skill4.PushState(false);
        }

        static int Tails(CharacterBody body) => body.GetBuffCount(KuramaTailsItem.tailsBuff);
        static int Orbs(CharacterBody body) => body.GetBuffCount(GudodamaItem.readyBuff);

        [Fact]
        public void OrbsByStackThrowAtTheStruckOnceASecondAndEveryNinthAtThreeStacksIsTheGreatOne()
        {
            CharacterBody carrier = Carrier();
            CharacterBody golem = Foe("GolemBody", new Vector3(0f, 0f, 5f));
            Foe("LemurianBody", new Vector3(3f, 0f, 5f));   // 3 m from the golem
            Foe("CommandoBody", new Vector3(0f, 0f, 11f));   // 6 m from it (the carrier is never hit)
            carrier.master.inventory.GiveItem(SixPathsItems.gudodama);
            Engine.Step();
            // One stack gives 3 ready orbs.
            Assert.Equal(3, Orbs(carrier));

            Hit(carrier, golem);
            // The throw has not landed 0.2 s after the first hit.
            Engine.Run(0.2f);
            Assert.Empty(Game.Hits("LemurianBody"));
            Hit(carrier, golem);   // within the second: no throw
            Engine.Run(0.1f);
            Assert.Equal(new[] { 48f }, Game.Hits("LemurianBody"));   // 4 x 12
            // The throw spent one orb.
            Assert.Equal(2, Orbs(carrier));
            Engine.Run(2.5f);
            // The spent orb is back between 2.7 and 2.9 s later.
            Assert.Equal(2, Orbs(carrier));
            Engine.Run(0.2f);
            Assert.Equal(3, Orbs(carrier));

            carrier.master.inventory.GiveItem(SixPathsItems.gudodama);
            Engine.Step();
            // Stacks 1, 2 and 3 give 3, 5 and 9 ready orbs.
            Assert.Equal(5, Orbs(carrier));
            carrier.master.inventory.GiveItem(SixPathsItems.gudodama);
            Engine.Step();
            Assert.Equal(9, Orbs(carrier));
            for (int i = 0; i < 8; i++) { Hit(carrier, golem); Engine.Run(1f); }   // 5.5 x 12, the ninth 25 x 12
            // The first 48 comes from the earlier throw. Only the ninth throw reaches the Commando
            // 6 m away, so its blast covers more than the 3 m the others reach.
            Assert.Equal(new[] { 48f, 66f, 66f, 66f, 66f, 66f, 66f, 66f, 300f }, Game.Hits("LemurianBody"));
            Assert.Equal(new[] { 300f }, Game.Hits("CommandoBody"));
        }

        [Fact]
        public void EveryFourHitsLightATailAndTheSpecialSpendsThreeOrMoreOnTheBall()
        {
            CharacterBody carrier = Carrier();
            Foe("GolemBody", new Vector3(0f, 0f, 8f));   // armour 20: 100/120 of the damage
            CharacterBody lemurian = Foe("LemurianBody", new Vector3(-20f, 0f, 0f));
            carrier.master.inventory.GiveItem(SixPathsItems.kuramaTails);
            for (int i = 0; i < 12; i++) Hit(carrier, lemurian);
            // Twelve hits light three tails, one for every four hits.
            Assert.Equal(3, Tails(carrier));

            Special(carrier);
            Engine.Run(1f);
            Assert.Equal(new[] { "CommandoBody: NarutoSixPathsKuramaSmallBallProjectile" }, Report.Of("projectile"));
            // Three tails x 4 x the golem's armored share of 12 (10) gives 120, dealt by a single
            // small-ball projectile.
            Assert.Equal(new[] { 4f * 3 * 10 }, Game.Hits("GolemBody"));
            Assert.Equal(0, Tails(carrier));

            carrier.master.inventory.GiveItem(SixPathsItems.kuramaTails, 2);
            for (int i = 0; i < 40; i++) Hit(carrier, lemurian);
            // Forty hits would light ten tails, but nine show with three stacks.
            Assert.Equal(9, Tails(carrier));
            Engine.Run(9f);   // the special's cooldown
            Report.Clear();
            Special(carrier);
            Engine.Run(1f);
            // The larger ball entangles the golem.
            Assert.Contains("GolemBody: bdEntangle x1", Report.Of("buff"));
            Engine.Run(3f);
            float[] hits = Game.Hits("GolemBody");
            // First 5.5 x 9 tails x 10 = 495, then at least seven follow-up hits of 15 each.
            Assert.Equal(5.5f * 9 * 10, hits[0]);
            Assert.True(hits.Skip(1).Count(d => d == 1.5f * 10) >= 7);
            Assert.Equal(0, Tails(carrier));
        }

        [Fact]
        public void HitsWithoutProcAndTheItemsOwnBlastsNeitherThrowNorLightAndTwoTailsFireNothing()
        {
            CharacterBody carrier = Carrier();
            CharacterBody golem = Foe("GolemBody", new Vector3(0f, 0f, 5f));
            Foe("LemurianBody", new Vector3(3f, 0f, 5f));
            carrier.master.inventory.GiveItem(SixPathsItems.gudodama);
            carrier.master.inventory.GiveItem(SixPathsItems.kuramaTails);
            // Four hits without proc neither throw an orb nor light a tail.
            for (int i = 0; i < 4; i++) Hit(carrier, golem, 0f);
            Engine.Run(0.5f);
            Assert.Empty(Game.Hits("LemurianBody"));
            Assert.Equal(0, Tails(carrier));

            for (int i = 0; i < 7; i++) Hit(carrier, golem);   // one throw, its blast on both
            Engine.Run(0.5f);
            Assert.Equal(new[] { 48f }, Game.Hits("LemurianBody"));
            // Seven hits make one throw and light one tail; the throw's blast adds no tail.
            Assert.Equal(1, Tails(carrier));

            for (int i = 0; i < 4; i++) Hit(carrier, golem);
            Special(carrier);
            Engine.Run(1f);
            Assert.Empty(Report.Of("projectile"));
            // With only two tails lit, the special fires no projectile and both tails stay lit.
            Assert.Equal(2, Tails(carrier));
        }

        [Fact]
        public void TheRivalsTableDropsOneOfTheTwoItemsOfTheKizunaTier()
        {
            Game.Boot();
            Host.StartRun();
            // Forty draws from the boss reward RNG.
            PickupDef[] drops = Enumerable.Range(0, 40)
                .Select(_ => SixPathsItems.dropTable.GenerateDrop(Run.instance.bossRewardRng).pickupDef).ToArray();
            // Only the two items appear, sorted by name, and every drop is of the Kizuna tier.
            Assert.Equal(new[] { "Kurama's Tails", "Truth-Seeking Orbs" },
                drops.Select(d => Language.GetString(d.nameToken)).Distinct().OrderBy(n => n));
            Assert.All(drops, d => Assert.Equal(KizunaMod.Ichiraku.KizunaTier.def.tier, d.itemTier));
        }
    }
}
