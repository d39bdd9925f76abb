/*
 * Defines the achievement that unlocks the Kurama variant and adds its text in English and two
 * Spanish locales. Tracking turns on only while the required body, looked up by name, is met, and
 * turns off when it is broken. While tracked, the server half checks every character death with
 * FormUnlock.Met and grants the achievement when that returns true.
 */
using NarutoSixPathsMod.Forms;
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.Achievements;
using Language = NarutoSixPathsMod.Modules.Language;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    /// <summary>
    /// The identifier and unlockable strings match the constants below; the unlockable name is the
    /// same one KuramaContent.Init creates for the Kurama choice.
    /// </summary>
    [RegisterAchievement("QuaneniaNarutoSixPathsKurama", "Skills.Quanenia.NarutoSixPaths.Kurama", null, 3u, typeof(ServerAchievement))]
    public class KuramaModeAchievement : BaseAchievement
    {
        public const string identifier = "QuaneniaNarutoSixPathsKurama";
        public const string unlockableIdentifier = "Skills.Quanenia.NarutoSixPaths.Kurama";

        /// <summary>
        /// Called from KuramaContent.Init; adds English text first, then the same two keys for each
        /// listed Spanish locale.
        /// </summary>
        public static void Tokens()
        {
            // Keys take the form ACHIEVEMENT_QUANENIANARUTOSIXPATHSKURAMA_NAME / _DESCRIPTION.
            string key = "ACHIEVEMENT_" + identifier.ToUpperInvariant();
            Language.Add(key + "_NAME", "Naruto (Six Paths): Kurama");
            Language.Add(key + "_DESCRIPTION",
                "As Naruto (Six Paths), defeat Mithrix in a run where you only cast your Ōgi with the gauge completely full. During the Mithrix fight itself, don't cast it at all.");
            foreach (string lang in new[] { "es-419", "es-ES" })
            {
                Language.Add(key + "_NAME", "Naruto (Seis Caminos): Kurama", lang);
                Language.Add(key + "_DESCRIPTION", "Con Naruto (Seis Caminos), derrota a Mithrix en una partida en la que solo lances tu Ōgi con la barra completamente llena. Durante la pelea contra Mithrix, no lo lances ninguna vez.", lang);
            }
        }
        public override BodyIndex LookUpRequiredBodyIndex() => BodyCatalog.FindBodyIndex("QuaneniaNarutoSixPathsBody");
        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // Turning server tracking on installs the ServerAchievement below; turning it off
            // uninstalls it.
            SetServerTracked(true);
        }
        public override void OnBodyRequirementBroken()
        {
            // Teardown runs in the reverse order of setup: tracking stops before the base class
            // handles the broken requirement.
            SetServerTracked(false);
            base.OnBodyRequirementBroken();
        }

        private class ServerAchievement : BaseServerAchievement
        {
            public override void OnInstall()
            {
                base.OnInstall();
                // Subscribed on install and removed on uninstall, so deaths are only checked while
                // the achievement is tracked.
                GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            }
            public override void OnUninstall()
            {
                GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
                base.OnUninstall();
            }
            private void OnCharacterDeath(DamageReport report)
            {
                // The decision rests entirely on FormUnlock.Met for this death and this
                // achievement's network user.
                if (FormUnlock.Met(report, base.networkUser)) Grant();
            }
        }
    }
}
