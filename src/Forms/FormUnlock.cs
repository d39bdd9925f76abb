/*
 * Decides, per player, whether a run still qualifies for an unlock. Server-side hooks set a shared
 * static flag when either boss body starts on a stage, and that flag is cleared at every stage and
 * run start. OnOgiCast marks a player's master as broken when an Ogi is cast short of full charge
 * or during that fight, using an OgiDiscipline component on the master. Met reads that mark once
 * the hurt Mithrix body dies.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Forms
{
    /*
     * Tracks, per player master, whether an Ogi was cast before it was fully
     * charged, or during the fight with Mithrix, in the current run.
     */
    public static class FormUnlock
    {
        /// <summary>
        /// Resolved on first use and then cached. A lookup that finds nothing leaves None and is
        /// retried on the next call.
        /// </summary>
        private static BodyIndex mithrix = BodyIndex.None;
        private static BodyIndex brother = BodyIndex.None;

        // Set once Mithrix has appeared on the current stage; reset on each new stage and run.
        private static bool mithrixFight;

        public static void Init()
        {
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            Stage.onServerStageBegin += _ => { mithrixFight = false; };
            Run.onRunStartGlobal += _ => { mithrixFight = false; };
        }

        private static void OnBodyStart(CharacterBody body)
        {
            // Once the flag is set, further body spawns are ignored until a stage or run reset
            // clears it.
            if (!NetworkServer.active || !body || mithrixFight)
            {
                return;
            }

            if (brother == BodyIndex.None)
            {
                brother = BodyCatalog.FindBodyIndex("BrotherBody");
            }

            if (mithrix == BodyIndex.None)
            {
                mithrix = BodyCatalog.FindBodyIndex("BrotherHurtBody");
            }

            if (body.bodyIndex != BodyIndex.None && (body.bodyIndex == brother || body.bodyIndex == mithrix))
            {
                mithrixFight = true;
                Log.Info("[FormUnlock] the fight with Mithrix has begun: no Ogi from now on");
            }
        }

        public static void OnOgiCast(CharacterBody body, float spent, float max)
        {
            CharacterMaster master = body ? body.master : null;
            if (!NetworkServer.active || !master || !master.playerCharacterMasterController)
            {
                return;
            }
            // Full charge means within 0.01 of max. For example, spent 99.995 of 100 is not below
            // 99.99, so it counts as full and is ignored outside the fight.
            if (!(spent < max - 0.01f) && !mithrixFight)
            {
                return;
            }

            OgiDiscipline discipline = master.GetComponent<OgiDiscipline>();
            if (!discipline)
            {
                discipline = master.gameObject.AddComponent<OgiDiscipline>();
            }

            // Only the first offence is logged; the flag itself just stays set.
            if (!discipline.broken)
            {
                Log.Info($"[FormUnlock] {master.name}: Ogi cast {(mithrixFight ? "in the fight with Mithrix" : $"at {spent:0}/{max:0}")}: no unlock this run");
            }
            discipline.broken = true;
        }

        public static bool IsMithrixDefeated(DamageReport report)
        {
            if (report == null || report.victimBodyIndex == BodyIndex.None)
            {
                return false;
            }
            if (mithrix == BodyIndex.None)
            {
                mithrix = BodyCatalog.FindBodyIndex("BrotherHurtBody");
            }
            // Only the "BrotherHurtBody" index counts as the kill, not "BrotherBody".
            return mithrix != BodyIndex.None && report.victimBodyIndex == mithrix;
        }

        public static bool Met(DamageReport report, NetworkUser user)
        {
            CharacterMaster master = user ? user.master : null;
            if (!master || !IsMithrixDefeated(report))
            {
                return false;
            }
            OgiDiscipline discipline = master.GetComponent<OgiDiscipline>();
            // A player who never cast an early Ogi has no component, and that also qualifies.
            return !discipline || !discipline.broken;
        }
    }

    public class OgiDiscipline : MonoBehaviour
    {
        public bool broken;
    }
}
