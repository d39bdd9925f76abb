/*
 * Defines the mastery achievement for NarutoSixPathsBody with the required difficulty coefficient
 * set to 3. It also creates, on first request, the unlockable it grants, with name and description
 * text in English and two Spanish locales.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Modules.Achievements;
using System;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    [RegisterAchievement(identifier, unlockableIdentifier, null, 10, null)]
    public class NarutoMastery : BaseMasteryAchievement
    {
        public const string identifier = "QuaneniaNarutoSixPathsClearGameMonsoon";
        public const string unlockableIdentifier = "Skins.Quanenia.NarutoSixPaths.Mastery";

        public override string RequiredCharacterBody => "NarutoSixPathsBody";

        public override float RequiredDifficultyCoefficient => 3;

        private static UnlockableDef unlockable;

        public static UnlockableDef Unlockable(string skinNameToken, Sprite icon)
        {
            // The unlockable is built once and cached. Later calls return it and ignore their
            // arguments.
            if (unlockable) return unlockable;

            unlockable = Content.CreateAndAddUnlockbleDef(unlockableIdentifier, skinNameToken, icon);

            // Tokens are ACHIEVEMENT_ plus the upper-cased identifier, e.g.
            // ACHIEVEMENT_QUANENIANARUTOSIXPATHSCLEARGAMEMONSOON_NAME. English is added without a
            // language argument, and the same two keys are added again for each Spanish locale.
            string token = "ACHIEVEMENT_" + identifier.ToUpperInvariant();
            Modules.Language.Add(token + "_NAME", "Naruto (Six Paths): Mastery");
            Modules.Language.Add(token + "_DESCRIPTION", "As Naruto (Six Paths), beat the game or obliterate on Monsoon.");
            foreach (string language in new[] { "es-419", "es-ES" })
            {
                Modules.Language.Add(token + "_NAME", "Naruto (Seis Caminos): Maestría", language);
                Modules.Language.Add(token + "_DESCRIPTION", "Con Naruto (Seis Caminos), completa el juego o destrúyete en Monzón.", language);
            }
            return unlockable;
        }
    }
}
