/*
 * Plays Naruto's body in fresh runs and checks his intro, flight, wall-run, death and AI bot from
 * the recorded states, effects, sounds and damage. Spawned leaves the body at the start of its
 * intro, while Game.Naruto runs past the intro. Hold sets button flags on the host controller;
 * together with standInMove and standInAim, these steer the player. Hurts tests whether a blow
 * currently registers at all.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using StandIn;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // The survivor on the field: his intro, flight and wall-run, his death, and the AI master's bot.
    public class FieldTests
    {
        /// <summary>
        /// Unlike Game.Naruto, this runs no time and clears nothing, so the intro's effects and
        /// sounds stay on record.
        /// </summary>
        private static CharacterBody Spawned()
        {
            Game.Boot();
            Host.StartRun();
            return Host.SpawnPlayer(Game.Body, Vector3.zero);
        }

        private static void Hold(Buttons button, bool down)
        {
            // The buttons are bit flags: OR presses one and AND NOT releases it, leaving the other
            // held buttons as they are.
            if (down) Host.controller.standInButtons |= button;
            else Host.controller.standInButtons &= ~button;
        }

        private static bool Hurts(CharacterBody body)
        {
            // Counts damage records before and after an unowned 1-damage blow. It returns true
            // only if a new record appears, so an invincible body returns false.
            int before = Report.Of("damage").Count();
            body.healthComponent.TakeDamage(new DamageInfo { damage = 1f, position = body.corePosition });
            return Report.Of("damage").Count() > before;
        }

        [Fact]
        public void SpawnedAloneHePlaysHisIntroHiddenAndInvincibleThenTurnsToMain()
        {
            CharacterBody naruto = Spawned();
            CharacterModel model = naruto.modelLocator.modelTransform.GetComponent<CharacterModel>();
            // At 2.5 s the intro is still playing.
            Engine.Run(2.5f);
            Assert.True(model.invisibilityCount > 0);
            Assert.False(Hurts(naruto));
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "NarutoSixPathsKurama(Clone)");

            Transform orb = model.GetComponent<ChildLocator>().FindChild("Gudodama1");
            // The orb named Gudodama1 is scaled almost to nothing during the intro and is back at
            // scale 1 once it ends.
            Assert.True(orb.localScale.x < 0.01f);
            Engine.Run(4f);
            Assert.Equal(new[] { "NarutoIntro", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
            // The full ordered list of effects spawned during the intro, including repeats.
            Assert.Equal(new[] { "NarutoSixPathsDashEnd", "NarutoSixPathsHitSpark", "NarutoSixPathsAwaken", "NarutoSixPathsDashEnd", "NarutoSixPathsAwaken" },
                Report.Of("effect"));
            Assert.Contains("Play_NarutoSixPaths_Intro_0", Report.Of("sound"));
            Assert.Equal(0, model.invisibilityCount);
            Assert.Equal(1f, orb.localScale.x);
            Assert.True(Hurts(naruto));
        }

        [Fact]
        public void MovingAfterTheSkipMarkEndsTheIntroEarly()
        {
            Spawned();
            Host.controller.standInMove = Vector3.forward;
            // Moving from the start does not cut the intro before 4.3 s, but 0.3 s more ends it.
            Engine.Run(4.3f);
            Assert.Equal(new[] { "NarutoIntro" }, Game.States(Game.Body, "Body"));
            Engine.Run(0.3f);
            Assert.Equal(new[] { "NarutoIntro", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
        }

        [Fact]
        public void HoldingJumpHeFliesWithoutGravityAndLandsFromHighUpUnhurt()
        {
            CharacterBody naruto = Game.Naruto();
            Hold(Buttons.Jump, true);
            Engine.Run(1f);
            // The hover height is sampled after a second of holding jump. A second later it must
            // match to two decimal places.
            float hover = naruto.footPosition.y;
            Engine.Run(1f);
            Assert.Equal(new[] { "Flying" }, Game.States(Game.Body, "Flight"));
            Assert.True(hover > 2f);
            Assert.Equal(hover, naruto.footPosition.y, 2);

            // Aiming 45 degrees up while moving forward climbs past 40 m in three seconds.
            Host.controller.standInAim = new Vector3(0f, 1f, 1f).normalized;
            Host.controller.standInMove = Vector3.forward;
            Engine.Run(3f);
            Assert.True(naruto.footPosition.y > 40f);
            Hold(Buttons.Jump, false);
            Host.controller.standInMove = Vector3.zero;
            // Releasing jump drops the flight machine to Idle within 0.2 s.
            Engine.Run(0.2f);
            Assert.Equal(new[] { "Flying", "Idle" }, Game.States(Game.Body, "Flight"));
            Engine.Run(3f);
            Assert.True(naruto.characterMotor.isGrounded);
            Assert.Empty(Report.Of("damage"));
            // IgnoreFallDamage stays cleared, so the unhurt landing does not come from that body
            // flag.
            Assert.Equal(CharacterBody.BodyFlags.None, naruto.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage);
        }

        [Fact]
        public void JumpingAtTheWallWithJumpHeldHeRunsUpIt()
        {
            CharacterBody naruto = Game.Naruto();
            // Half a second of running toward +x before jump is held.
            Host.controller.standInMove = Vector3.right;
            Engine.Run(0.5f);
            Hold(Buttons.Jump, true);
            Engine.Run(1f);
            Vector3 low = naruto.footPosition;
            Engine.Run(0.5f);
            // The climb speed is move speed x sprint multiplier x 1.25. For example, 10 x 1.5 x
            // 1.25 = 18.75 m/s gives about 9.4 m over the half-second.
            float climb = naruto.moveSpeed * naruto.sprintingSpeedMultiplier * 1.25f;
            Assert.Equal(low.y + climb * 0.5f, naruto.footPosition.y, 1);
            // He stays between x = 5 and x = 6 while climbing, with gravity off and no flight
            // state entered.
            Assert.InRange(naruto.footPosition.x, 5f, 6f);
            Assert.False(naruto.characterMotor.useGravity);
            Assert.Empty(Game.States(Game.Body, "Flight"));
        }

        [Fact]
        public void OnDeathHeFallsAsARagdollAndSaysHisDeathLineOnce()
        {
            CharacterBody naruto = Game.Naruto();
            Transform model = naruto.modelLocator.modelTransform;
            // A 100000-damage blow kills him.
            naruto.healthComponent.TakeDamage(new DamageInfo { damage = 1e5f, position = naruto.corePosition });
            Engine.Run(0.5f);
            Assert.Equal(new[] { "DeathState" }, Game.States(Game.Body, "Body"));
            Transform[] bones = model.GetComponent<RagdollController>().bones;
            Assert.Equal(11, bones.Length);
            // Every one of the 11 bones has live physics: its rigidbody is no longer kinematic and
            // its collider is enabled.
            Assert.All(bones, b => Assert.False(b.GetComponent<Rigidbody>().isKinematic));
            Assert.All(bones, b => Assert.True(b.GetComponent<Collider>().enabled));
            // Assert.Single with a value requires exactly one matching sound; other sounds may
            // also be recorded.
            Assert.Single(Report.Of("sound"), "Play_NarutoSixPaths_Death_0");
        }

        [Fact]
        public void TheBotUsesSpecialSecondaryUtilityThenChasesToThePrimary()
        {
            Game.Boot();
            Host.StartRun();
            CharacterBody golem = Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 20f));
            // godMode keeps the golem alive for the full eight seconds of the bot's attacks.
            golem.healthComponent.godMode = true;
            CharacterMaster master = Object.Instantiate(MasterCatalog.FindMasterPrefab("QuaneniaNarutoSixPathsMonsterMaster")).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            CharacterBody bot = master.SpawnBody(Vector3.zero, Quaternion.identity);
            // Teleporting sets the bot at the origin, 20 m from the golem.
            TeleportHelper.TeleportBody(bot, Vector3.zero);
            Engine.Run(8f);
            // Keeps this body's state lines except Idle, cuts each down to the state name after ":
            // ", and keeps the first occurrence of each in order.
            string[] used = Report.Of("state").Where(t => t.StartsWith(Game.Body + "/") && !t.EndsWith("Idle"))
                .Select(t => t.Substring(t.IndexOf(": ") + 2)).Distinct().ToArray();
            Assert.Equal(new[] { "SpawnTeleporterState", "NarutoSixPathsMain", "BijuuBarrage", "RasenShurikenThrow", "ChakraGrip", "NarutoPrimary" }, used.Take(6));
            // At the end the bot stands within 5 m of the golem.
            Assert.InRange((golem.corePosition - bot.corePosition).magnitude, 0f, 5f);
            // The skill driver the AI chose last.
            Assert.Equal("Use Primary Taijutsu", master.GetComponent<BaseAI>().skillDriverEvaluation.customName);
        }
    }
}
