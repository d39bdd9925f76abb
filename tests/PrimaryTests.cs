/*
 * Drives Naruto's primary through the engine one frame at a time and checks the weapon-machine
 * states, per-hit damage and side effects it produces. Each test starts a fresh run through the
 * local Naruto helper, whose zero crit keeps damage predictable. Press waits in Ready until the
 * Weapon machine accepts any interrupt, then holds Skill1 for one frame. PrimaryHits listens to
 * server damage only while its action runs and keeps the Primary-sourced hits on one victim.
 * State, effect and buff checks read the record that Game.Naruto cleared at spawn.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // The primary "Six Paths Taijutsu" pressed by the player: ground combo, air chain, hammer dive.
    public class PrimaryTests
    {
        private static EntityStateMachine Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");

        // Naruto as Game.Naruto gives him, without his 1% crit chance, so every hit deals its plain damage.
        private static CharacterBody Naruto()
        {
            CharacterBody naruto = Game.Naruto();
            naruto.baseCrit = 0f;
            // Marking stats dirty makes the body recompute its crit from the new base rather than
            // keep the cached value.
            naruto.MarkAllStatsDirty();
            return naruto;
        }

        // Lets frames pass until the weapon machine takes any skill: a swing's early-exit point, or idle.
        private static void Ready(CharacterBody body)
        {
            // The 300-frame cap stops a machine that never becomes interruptible from hanging the
            // test; the loop usually ends at the first frame that accepts InterruptPriority.Any.
            for (int f = 0; f < 300 && !Weapon(body).CanInterruptState(InterruptPriority.Any); f++) Engine.Step();
        }

        // A one-frame press of the primary as soon as it can be taken.
        private static void Press(CharacterBody body)
        {
            Ready(body);
            Host.Hold(Buttons.Skill1, 0f);
            Engine.Step();
        }

        // The damage the primary's own hits dealt to the victim while playing, in order (the orbs' blasts left out).
        private static float[] PrimaryHits(CharacterBody victim, System.Action play)
        {
            List<float> hits = new List<float>();
            System.Action<DamageReport> add = r =>
            {
                // The bitwise test keeps any hit whose damage source carries the Primary flag.
                // Rounding to hundredths turns, for example, 9.996 into 10 so exact comparisons
                // hold.
                if (r.victimBody == victim && (r.damageInfo.damageType.damageSource & DamageSource.Primary) != 0)
                    hits.Add(Mathf.Round(r.damageDealt * 100f) / 100f);
            };
            GlobalEventManager.onServerDamageDealt += add;
            // The finally block removes the handler even if play throws, so it cannot record hits
            // in later tests in the same booted process.
            try { play(); }
            finally { GlobalEventManager.onServerDamageDealt -= add; }
            return hits.ToArray();
        }

        [Fact]
        public void FivePressesRunTheStaffBlowsAndTheFinisherWhoseKillFlingsTheCorpse()
        {
            CharacterBody naruto = Naruto();
            CharacterBody golem = Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 3f));
            CharacterBody lemurian = null;
            Vector3 flung = Vector3.zero;

            // Golem armor 20: a coefficient of 1 deals 12 × 100 / 120 = 10.
            float[] hits = PrimaryHits(golem, () =>
            {
                // Each press takes one combo step, recorded as a NarutoPrimary entry followed by a
                // StaffBlow.
                for (int i = 0; i < 4; i++) Press(naruto);
                // Before the finisher, a nearly dead Lemurian steps in where only the arm reaches.
                Ready(naruto);
                lemurian = Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 9.5f));
                Engine.Step();
                lemurian.healthComponent.health = 1f;
                Press(naruto);
                // Steps at most 60 frames and stops on the kill, so the velocity is read before
                // later frames can change it.
                for (int f = 0; f < 60 && lemurian.healthComponent.alive; f++) Engine.Step();
                flung = lemurian.characterMotor.velocity;
                Engine.Run(1f);
            });

            Assert.Equal(new[] { "NarutoPrimary", "StaffBlow", "NarutoPrimary", "StaffBlow", "NarutoPrimary", "StaffBlow",
                "NarutoPrimary", "StaffBlow", "NarutoPrimary", "ArmFinisher", "Idle" }, Game.States(Game.Body, "Weapon"));
            // Each value is 12 × coefficient × 100 / 120, so 26 means a coefficient of 2.6 and 35
            // means 3.5.
            Assert.Equal(new[] { 10f, 10f, 15f, 11f, 16f, 26f, 13f, 13f, 35f }, hits);
            Assert.Contains("NarutoSixPathsCloneFlash", Report.Of("effect"));
            // Five presses, so five records of the Slowed buff on Naruto.
            Assert.Equal(5, Report.Of("buff").Count(t => t == Game.Body + ": NarutoSixPathsSlowed x1"));
            // The golem started at z = 3, so this requires a push of more than 5 cm along the aim.
            Assert.True(golem.footPosition.z > 3.05f, "pushed: " + golem.footPosition);
            // The killing blow's 800 forward gives the corpse 8 m/s; the fling's 2000 adds 20.
            Assert.False(lemurian.healthComponent.alive);
            Assert.True(flung.z > 20f, "flung: " + flung);
        }

        [Fact]
        public void TheComboStepGoesOnAfterAShortPauseAndStartsOverAfterTheGrace()
        {
            CharacterBody naruto = Naruto();
            CharacterBody golem = Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 3f));

            float[] hits = PrimaryHits(golem, () =>
            {
                Press(naruto);
                Ready(naruto);
                Engine.Run(0.3f);
                Press(naruto);
                Ready(naruto);
                Engine.Run(1f);
                Press(naruto);
                Engine.Run(1f);
            });

            // Step 0 (1.0 twice), step 1 (1.5) within the 0.6 s grace, step 0 again past it.
            Assert.Equal(new[] { 10f, 10f, 15f, 10f, 10f }, hits);
        }

        [Fact]
        public void PressesInTheAirRunTheThreeAirBlowsLungingAndHoldingTheFall()
        {
            CharacterBody naruto = Naruto();
            CharacterBody golem = Host.SpawnMonster("GolemBody", new Vector3(0f, 0f, 7f));
            float slowest = 0f;

            float[] hits = PrimaryHits(golem, () =>
            {
                // Holding jump for 0.1 s gets Naruto off the ground before the presses, so they
                // run the air chain.
                Host.Hold(Buttons.Jump, 0f);
                Engine.Run(0.1f);
                for (int i = 0; i < 3; i++) Press(naruto);
                // slowest starts at 0 and Min keeps the most negative vertical speed seen while
                // any AirStaff is active.
                while (Weapon(naruto).state is Survivors.NarutoSixPaths.SkillStates.AirStaff)
                {
                    slowest = Mathf.Min(slowest, naruto.characterMotor.velocity.y);
                    Engine.Step();
                }
            });

            Assert.Equal(new[] { "NarutoPrimary", "AirStaff", "NarutoPrimary", "AirStaff", "NarutoPrimary", "AirStaff", "Idle" },
                Game.States(Game.Body, "Weapon"));
            // Blows 0, 1, 2: 1.0; 1.0 and 1.0; 1.0 and 1.5 (armor 20: 12 becomes 10).
            Assert.Equal(new[] { 10f, 10f, 10f, 10f, 15f }, hits);
            // The golem stands at z = 7, so a foot position past 4 shows the blows carried Naruto
            // forward.
            Assert.True(naruto.footPosition.z > 4f, "lunged: " + naruto.footPosition);
            // The 0.01 margin allows for rounding around a fall speed of 2.
            Assert.True(slowest >= -2.01f, "fell at " + slowest);
        }

        [Fact]
        public void PressingInTheAirAimingDownDivesWithTheHammerAndBlastsTheEnemiesBelow()
        {
            CharacterBody naruto = Naruto();
            CharacterBody[] near = { Host.SpawnMonster("LemurianBody", new Vector3(3.5f, 0f, 1.5f)), Host.SpawnMonster("LemurianBody", new Vector3(-3f, 0f, 2.5f)) };
            CharacterBody far = Host.SpawnMonster("LemurianBody", new Vector3(0f, 0f, 9f));
            Host.Hold(Buttons.Jump, 0f);
            Engine.Run(0.2f);
            // Aims 45° down and forward.
            Host.controller.standInAim = new Vector3(0f, -1f, 1f).normalized;

            Press(naruto);
            Engine.Run(1.5f);

            Assert.Equal(new[] { "NarutoPrimary", "Idle" }, Game.States(Game.Body, "Weapon"));
            // The dive runs on the Body machine, while the Weapon machine only passes through
            // NarutoPrimary.
            Assert.Equal(new[] { "ChakraHammer", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
            // Both near Lemurians lie within about 3.9 m horizontally and must keep 80 − 39.6 =
            // 40.4 health, to two decimals.
            Assert.All(near, l => Assert.Equal(80f - 39.6f, l.healthComponent.health, 2));
            // At 9 m ahead, this Lemurian is outside the blast and keeps all 80 health.
            Assert.Equal(80f, far.healthComponent.health);
            Assert.True(naruto.characterMotor.isGrounded && naruto.footPosition.z > 0.5f, "dove to " + naruto.footPosition);
        }
    }
}
