/*
 * Defines the mastery achievement for this survivor's body at difficulty coefficient 3. It builds
 * the skin unlockable once, along with English and Spanish name and description strings.
 */
using System;
using R2API;
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    [RegisterAchievement(identifier, unlockableIdentifier, null, 10u, null)]
    public class NarutoMastery : Modules.Achievements.BaseMasteryAchievement
    {
        public const string identifier = "QuaneniaNarutoSixPathsClearGameMonsoon";
        public const string unlockableIdentifier = "Skins.Quanenia.NarutoSixPaths.Mastery";

        public static UnlockableDef Unlockable(string skinNameToken, Sprite icon)
        {
            // Cached after the first call. Later calls return the same def and ignore their
            // arguments.
            if (unlockable)
            {
                return unlockable;
            }
            unlockable = Modules.Content.CreateAndAddUnlockbleDef(unlockableIdentifier, skinNameToken, icon);

            // For example, "ACHIEVEMENT_QUANENIANARUTOSIXPATHSCLEARGAMEMONSOON_NAME".
            string name = "ACHIEVEMENT_" + identifier.ToUpperInvariant();
            Modules.Language.Add(name + "_NAME", "Naruto (Six Paths): Mastery");
            Modules.Language.Add(name + "_DESCRIPTION", "As Naruto (Six Paths), beat the game or obliterate on Monsoon.");
            // The same Spanish text is added for both the Latin American and the Spain locales.
            foreach (string language in new[] { "es-419", "es-ES" })
            {
                Modules.Language.Add(name + "_NAME", "Naruto (Seis Caminos): Maestría", language);
                Modules.Language.Add(name + "_DESCRIPTION", "Con Naruto (Seis Caminos), completa el juego o destrúyete en Monzón.", language);
            }
            return unlockable;
        }

        public override string RequiredCharacterBody => "QuaneniaNarutoSixPathsBody";
        public override float RequiredDifficultyCoefficient => 3;

        /// <summary>
        /// Null until Unlockable first runs.
        /// </summary>
        private static UnlockableDef unlockable;
    }
}
