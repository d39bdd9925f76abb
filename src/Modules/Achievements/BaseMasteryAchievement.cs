/*
 * Grants a mastery unlock when a run is won on a hard enough difficulty while playing the required
 * body. Meeting the body requirement subscribes a game-over handler. Breaking it unsubscribes,
 * unless the local user's current body is an alternate form, so transforming keeps the handler
 * alive. At game over the handler checks that the run really ended, that the body, original body
 * or an alternate form matches, and that the difficulty qualifies.
 */
using RoR2;
using RoR2.Achievements;
using System;
using UnityEngine;

namespace NarutoSixPathsMod.Modules.Achievements
{
    public abstract class BaseMasteryAchievement : BaseAchievement
    {
        public abstract string RequiredCharacterBody { get; }
        public abstract float RequiredDifficultyCoefficient { get; }

        // Stat-tracking forms that stand in for this character; holding one must not
        // count as leaving the body or drop the mastery progression
        public virtual string[] AlternateFormBodies => Array.Empty<string>();

        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex(RequiredCharacterBody);
        }

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Removing before adding keeps a single subscription when the requirement is met more
            // than once.
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        public override void OnBodyRequirementBroken()
        {
            if (localUser != null && localUser.cachedBody && IsAlternateForm(localUser.cachedBody.bodyIndex))
            {
                // Transformed into an alternate form: keep tracking until the next game over
                return;
            }
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnBodyRequirementBroken();
        }

        bool IsAlternateForm(BodyIndex bodyIndex)
        {
            foreach (string alternate in AlternateFormBodies)
            {
                // An unknown alternate name resolves to BodyIndex.None, so this check stops a body
                // with no index from matching it.
                if (bodyIndex != BodyIndex.None && bodyIndex == BodyCatalog.FindBodyIndex(alternate))
                {
                    return true;
                }
            }
            return false;
        }

        void OnClientGameOverGlobal(Run run, RunReport runReport)
        {
            if (!runReport.gameEnding)
            {
                return;
            }
            RunReport.PlayerInfo playerInfo = localUser != null ? runReport.FindPlayerInfo(localUser) : null;
            // A missing player entry, as with no local user, counts as having played the body.
            bool playedBase = playerInfo == null
                || playerInfo.bodyIndex == requiredBodyIndex
                || playerInfo.originalBodyIndex == requiredBodyIndex
                || IsAlternateForm(playerInfo.bodyIndex);
            if (!playedBase)
            {
                return;
            }
            if (runReport.gameEnding.isWin)
            {
                DifficultyIndex difficultyIndex = runReport.ruleBook.FindDifficulty();
                DifficultyDef difficultyDef = DifficultyCatalog.GetDifficultyDef(difficultyIndex);
                // Qualifies on a hard-mode difficulty scaling at least the required coefficient,
                // the INFERNO_NAME token, or Eclipse 1 to 8; e.g. requiring 3, hard mode scaling
                // 3.5 grants.
                if (difficultyDef != null
                    && ((difficultyDef.countsAsHardMode && difficultyDef.scalingValue >= RequiredDifficultyCoefficient)
                        || difficultyDef.nameToken == "INFERNO_NAME"
                        || (difficultyIndex >= DifficultyIndex.Eclipse1 && difficultyIndex <= DifficultyIndex.Eclipse8)))
                {
                    Grant();
                }
            }
        }
    }
}
