/*
 * Plays the phase-two opening as four steps in order, Rising, Diving, Emerging and Roaring, with
 * stepAt marking when each began. OnEnter checks whether the current arena has a pool, then works
 * out the landing point giant and a flat facing, clears the lava pools, buffs and guard on the
 * server, and starts the transform cinematic. Dive plans a leap to giant, Emerge shows the
 * transformed look and sets the buff, and Roar stops the cinematic. At the roar the server either
 * spreads the players in front of the boss in a pool arena or knocks nearby foes back elsewhere.
 * Finish hands the fight to phase two, and OnExit makes sure the berserk buff ends up on.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using KizunaMod;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // The opening of phase two: the boss rises, dives to the giant's spot, transforms
    // and roars. In the pool arena the players are then placed in front of it;
    // elsewhere they are knocked back.
    public class SpBossWake : SpBossState
    {
        enum Step { Rising, Diving, Emerging, Roaring }

        Step step;
        float stepAt;
        Vector3 from;
        Vector3 high;
        Vector3 giant;
        Vector3 facing;
        KizunaLeap dive;
        /// <summary>
        /// Set when the arena exists with a poolRadius above zero; it decides the landing point,
        /// the camera and the roar's effect on players.
        /// </summary>
        bool pool;
        bool roared;
        /// <summary>
        /// Roaring keeps ticking after Finish, so this flag makes Finish run only once.
        /// </summary>
        bool finished;
        /// <summary>
        /// Starts at 0, so the first seal effect appears on the first tick.
        /// </summary>
        float nextSeal;

        public override void OnEnter()
        {
            base.OnEnter();
            var arena = KizunaArena.current;
            pool = arena != null && arena.poolRadius > 0f;

            from = characterBody.footPosition;
            high = from + Vector3.up * SixPathsBossValues.wakeRiseHeight;
            // In a pool, giant is homeAhead along poolFacing from poolGiant; elsewhere it is 10
            // ahead of the start.
            giant = pool
                ? SpStrike.Ground(arena.poolGiant + arena.poolFacing * SixPathsBossValues.homeAhead, 10f, 30f)
                : SpStrike.Ground(from + Forward * 10f, 6f, 30f);
            facing = pool ? arena.poolFacing : Forward;
            facing.y = 0f;
            // The facing is flattened, then normalized; if it is shorter than 0.1, world forward
            // is used instead.
            facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;

            step = Step.Rising;
            Play("FlyHover", 1.7f, 0.1f, "OgiCast");
            Say(NarutoVoiceLines.KuramaReady, 1f, true);
            Util.PlaySound(NarutoSounds.ogiCast, gameObject);
            ChakraShell.Flare(gameObject, 2.6f);

            if (isAuthority && characterMotor)
                characterMotor.Motor.ForceUnground(0.2f);
            if (NetworkServer.active)
            {
                // The lava pools are cleared before the transform.
                SpLavaPool.ClearAll();
                SixPathsBoss.Set(characterBody, SixPathsBoss.sphereBuff, false);
                SixPathsBoss.Set(characterBody, SixPathsBoss.downBuff, false);
                var kb = GetComponent<KizunaRivalBoss>();
                if (kb) kb.SetGuard(-1f, SpVfx.gold);
            }

            KizunaBossCinematic.Play(characterBody, KizunaBossCinematic.Kind.Transform, 4.2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // stepAt is 0 until Dive, so during Rising since equals fixedAge.
            float since = fixedAge - stepAt;
            switch (step)
            {
                case Step.Rising:
                    PlaceFeet(Vector3.Lerp(from, high, Mathf.SmoothStep(0f, 1f, since / SixPathsBossValues.wakeRise)));
                    // Spawns a seal effect at the left palm every 0.3 s while rising, falling back
                    // to 2 above the core.
                    if (fixedAge >= nextSeal)
                    {
                        nextSeal = fixedAge + 0.3f;
                        Fx(NarutoAssets.awakenEffect, ChildAt("PalmL", characterBody.corePosition + Vector3.up * 2f), 2f, false);
                    }
                    if (since >= SixPathsBossValues.wakeRise) Dive();
                    break;

                case Step.Diving:
                {
                    // Clamps the progress so the last tick lands exactly at dive.At(1).
                    float t = Mathf.Clamp01(since / dive.Duration);
                    PlaceFeet(dive.At(t));
                    if (t >= 1f) Emerge();
                    break;
                }

                case Step.Emerging:
                    PlaceFeet(giant);
                    if (since >= SixPathsBossValues.wakeEmerge) Roar();
                    break;

                case Step.Roaring:
                    Hold();
                    if (!finished && since >= 2.44f) Finish();
                    break;
            }
        }

        void Dive()
        {
            step = Step.Diving;
            stepAt = fixedAge;
            dive = KizunaLeap.Plan(characterBody.footPosition, giant, 45f, 1.2f, 1.8f, 6f);
            Face(giant);
            Play("DiveFall", dive.Duration, 0.05f, "DashFly");
            Say(NarutoVoiceLines.Dive, 1f, false);
            Util.PlaySound(NarutoSounds.dash, gameObject);
            // In a pool, the cinematic restarts to cover the dive, the emergence and 0.5 s more,
            // framed ahead of and above giant.
            if (pool)
                KizunaBossCinematic.Play(characterBody, KizunaBossCinematic.Kind.Transform,
                    dive.Duration + SixPathsBossValues.wakeEmerge + 0.5f,
                    giant + facing * SixPathsBossValues.wakeCameraAhead + Vector3.up * SixPathsBossValues.wakeCameraUp);
        }

        void Emerge()
        {
            step = Step.Emerging;
            stepAt = fixedAge;
            PlaceFeet(giant);
            // Snaps the body to face the arena's facing at once.
            if (characterDirection)
                characterDirection.forward = facing;
            SixPathsBossLook.ShowNow(gameObject, true);
            if (NetworkServer.active)
                SixPathsBoss.Set(characterBody, SixPathsBoss.kuramaBuff, true);
            Play("KurEnter", 1.4f, 0.05f, "BufferEmpty");
            KuramaFx.Burst(characterBody, 12f, true);
            Fx(NarutoAssets.hammerBurstEffect, giant, 12f, false);
            Util.PlaySound(KuramaSounds.transform, gameObject);
            Say(NarutoVoiceLines.KuramaAwaken, 1f, true);
            KizunaArena.current?.Tremble(3.4f);
        }

        void Roar()
        {
            step = Step.Roaring;
            stepAt = fixedAge;
            roared = true;
            Play("KurRoar", 2.4f, 0.08f, "BufferEmpty");
            Say(NarutoVoiceLines.KuramaRoar, 1f, true);
            Util.PlaySound(KuramaSounds.stomp, gameObject);
            KuramaFx.Burst(characterBody, 16f, false);

            KizunaBossCinematic.Stop(characterBody);

            if (NetworkServer.active)
            {
                // In the pool the players are spread over an arc in front of the
                // giant; elsewhere everyone nearby is knocked back.
                if (pool) Move();
                else
                    SpStrike.Hit(characterBody,
                        body => SpStrike.InCircle(giant, 25f, body, 15f, 8f),
                        0f, SpStrike.Away(giant, 3000f, 900f),
                        DamageTypeCombo.Generic, 0f, null);
                SpStrike.Shake(giant, 4f, 0.8f, 150f);
            }
        }

        void Move()
        {
            var arena = KizunaArena.current;
            var team = Team;
            var players = new List<CharacterBody>();
            // Collects foe bodies that are player-controlled or that are minions of a
            // player-controlled master.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!SpStrike.Foe(body, team)) continue;
                var master = body.master;
                var owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                if (body.isPlayerControlled || (owner && owner.playerCharacterMasterController))
                    players.Add(body);
            }

            for (int i = 0; i < players.Count; i++)
            {
                // Spreads players evenly from −poolSpreadAngle to +poolSpreadAngle; for example, 3
                // players at 30 degrees get −30, 0 and 30, and a single player gets 0.
                float angle = players.Count > 1 ? Mathf.Lerp(-SixPathsBossValues.poolSpreadAngle, SixPathsBossValues.poolSpreadAngle, (float)i / (players.Count - 1)) : 0f;
                var to = SpStrike.Ground(giant + Quaternion.AngleAxis(angle, Vector3.up) * facing * SixPathsBossValues.poolSpread, 15f, 30f);
                // Bodies with a motor are thrown through the arena; bodies without one are
                // teleported.
                if (players[i].characterMotor) arena.Throw(players[i], to);
                else TeleportHelper.TeleportBody(players[i], to);
            }

            // The duel point is placed 1.4 times farther out than the players.
            arena.MoveDuel(SpStrike.Ground(giant + facing * SixPathsBossValues.poolSpread * 1.4f, 15f, 30f));
            Log.Info($"the Six Paths rival's Kurama: {players.Count} thrown to the pool");
        }

        // Hands the fight over to phase two and returns to the main state.
        void Finish()
        {
            finished = true;
            if (NetworkServer.active)
            {
                // Only the server switches the rival component to phase two; only the authority
                // changes state.
                var kb = GetComponent<KizunaRivalBoss>();
                if (kb) kb.PhaseTwo();
            }
            if (isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            KizunaBossCinematic.Stop(characterBody);
            // An early exit still turns the berserk buff on.
            if (!roared && NetworkServer.active)
                SixPathsBoss.Set(characterBody, SixPathsBoss.kuramaBuff, true);
            Release(0.2f);
            base.OnExit();
        }

        /// <summary>
        /// The Death priority keeps lower-priority states from interrupting the transformation.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
