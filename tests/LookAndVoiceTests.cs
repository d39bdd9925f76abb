/*
 * Tests his skins, the mastery unlock and his audio against live game objects. The skin tests
 * grant or earn the mastery, spawn him, and compare the active child parts on his body and on a
 * lobby mannequin built by Mannequin(). Masters() boots a fresh game and profile for each run and
 * ends it with a chosen win or loss, so its results do not depend on one another. The voice tests
 * read the recorded sound names and flip his config settings, each restored in a finally block so
 * later tests run with the defaults.
 */
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using RoR2.SurvivorMannequins;
using StandIn;
using UnityEngine;
using Xunit;
using Lines = NarutoSixPathsMod.Survivors.NarutoSixPaths.NarutoVoiceLines;
using StormVoice = NarutoSixPathsMod.Modules.StormVoice;

namespace NarutoSixPathsMod.Tests
{
    // His two skins and the mastery that unlocks the second; his voice, his sounds and their settings.
    public class LookAndVoiceTests
    {
        private const string Final = "QUANENIA_NARUTOSIXPATHS_SKIN_FINAL_NAME";
        private const string Mastery = "Skins.Quanenia.NarutoSixPaths.Mastery";
        /// <summary>
        /// Parts his default look shows. Final Fight hides them and shows FinalParts instead.
        /// </summary>
        private static readonly string[] Cloak = { "NarutoSixPathsBody", "NarutoSixPathsChakra", "NarutoSixPathsCoat", "NarutoSixPathsMark" };
        private static readonly string[] FinalParts = { "NarutoSixPathsFinalBody", "NarutoSixPathsFinalCloth", "NarutoSixPathsFinalMarkBlood" };
        /// <summary>
        /// Static so the extra difficulty is added to the catalog once, however many times the test
        /// runs in the process.
        /// </summary>
        private static DifficultyIndex inferno = DifficultyIndex.Invalid;

        // A setting of his config, by its section and key as the config file names them.
        private static ConfigEntry<T> Setting<T>(string key, T value) =>
            NarutoSixPathsPlugin.instance.Config.Bind("Voice", key, value);

        /// <summary>
        /// Sound entries whose names begin with the prefix. An entry may carry a suffix such as "
        /// at 0.5".
        /// </summary>
        private static string[] Sounds(string prefix) => Report.Of("sound").Where(s => s.StartsWith(prefix)).ToArray();

        /// <summary>
        /// Each part name is also the failure message, so a failing assert names the part.
        /// </summary>
        private static void Wears(Transform model, string[] shown, string[] hidden)
        {
            ChildLocator parts = model.GetComponent<ChildLocator>();
            Assert.All(shown, p => Assert.True(parts.FindChild(p).gameObject.activeSelf, p));
            Assert.All(hidden, p => Assert.False(parts.FindChild(p).gameObject.activeSelf, p));
        }

        // The lobby's slot for a player, showing his mannequin.
        private static Transform Mannequin(LocalUser user)
        {
            // The lobby user is tied to the given local user, which may be null for a slot that is
            // not the local player's.
            NetworkUser networkUser = new GameObject("LobbyUser").AddComponent<NetworkUser>();
            networkUser.localUser = user;
            SurvivorMannequinSlotController slot = new GameObject("Slot").AddComponent<SurvivorMannequinSlotController>();
            slot.networkUser = networkUser;
            slot.currentSurvivorDef = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab(Game.Body));
            // The mannequin built under the slot is taken as its first child.
            return slot.transform.GetChild(0);
        }

        [Fact]
        public void FinalFightPickedInTheLoadoutDressesHisBodyAndHisMannequin()
        {
            Game.Boot();
            // Granted before the run, so the Final Fight skin can be worn.
            Host.user.userProfile.GrantUnlockable(UnlockableCatalog.GetUnlockableDef(Mastery));
            Host.StartRun();
            SkinDef[] skins = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex(Game.Body));
            Assert.Equal(new[] { "DEFAULT_SKIN", Final }, skins.Select(s => s.nameToken));
            Assert.Equal("Final Fight", Language.GetString(Final));
            Assert.Equal(128f, skins[1].icon.rect.width);

            Transform model = Host.SpawnPlayer(Game.Body, Vector3.zero, Final).modelLocator.modelTransform;
            // One step so the skin is applied before its parts are checked.
            Engine.Step();
            Wears(model, FinalParts, Cloak);
            // Every base renderer of the model must sit under the model itself.
            Assert.All(model.GetComponent<CharacterModel>().baseRendererInfos, r => Assert.True(r.renderer.transform.IsChildOf(model)));
            Wears(Mannequin(Host.user), FinalParts, Cloak);

            // Spawned without naming a skin, he is back in his cloak, and the mannequin follows
            // the same look.
            model = Host.SpawnPlayer(Game.Body, Vector3.right * 3f).modelLocator.modelTransform;
            Engine.Step();
            Wears(model, Cloak, FinalParts);
            Wears(Mannequin(Host.user), Cloak, FinalParts);
        }


        // A run won (or lost) on that difficulty as him, with Final Fight picked, by a new profile: whether it
        // unlocked the skin, which was locked until then.
        private static bool Masters(DifficultyIndex difficulty, bool win)
        {
            Game.Boot();
            Host.user.userProfile = new UserProfile();
            AchievementManager.OnAchievementsChanged(Host.user.userProfile);
            Run run = Host.StartRun(difficulty);
            // Final Fight is asked for but still locked on the new profile, so he spawns in skin
            // index 0.
            Assert.Equal(0u, Host.SpawnPlayer(Game.Body, Vector3.zero, Final).skinIndex);
            Engine.Run(1f);
            GameEndingDef ending = ScriptableObject.CreateInstance<GameEndingDef>();
            ending.isWin = win;
            // After a second of play, the run ends at once with the chosen outcome.
            run.BeginGameOver(ending);
            return Host.user.userProfile.HasUnlockable(Mastery);
        }

        [Fact]
        public void WinningOnMonsoonOrInfernoAsHimUnlocksFinalFightAndNothingLessDoes()
        {
            // Added once and kept in the static field. A win on it earns the mastery just as a
            // Monsoon win does.
            if (inferno == DifficultyIndex.Invalid)
                inferno = DifficultyCatalog.AddDifficulty(new DifficultyDef(3.5f, "INFERNO_NAME", null, "INFERNO_DESCRIPTION", Color.red, "inferno", false));
            // Winning on Normal or losing on Monsoon (Hard) earns nothing, while winning on either
            // of the other two does. Each call starts from a new profile, so each result stands
            // alone.
            Assert.False(Masters(DifficultyIndex.Normal, true));
            Assert.False(Masters(DifficultyIndex.Hard, false));
            Assert.True(Masters(inferno, true));
            Assert.True(Masters(DifficultyIndex.Hard, true));
            Assert.Contains("Player: QuaneniaNarutoSixPathsClearGameMonsoon", Report.Of("achievement"));
            // Unlocked now, the Final Fight request gives skin index 1.
            Assert.Equal(1u, Host.SpawnPlayer(Game.Body, Vector3.right * 3f, Final).skinIndex);
        }

        /// <summary>
        /// Damage as a share of his full combined health. BypassArmor keeps armor from shrinking
        /// it, so 0.2 stays a fifth.
        /// </summary>
        private static void Hit(CharacterBody body, float share) =>
            body.healthComponent.TakeDamage(new DamageInfo { damage = share * body.healthComponent.fullCombinedHealth, position = body.corePosition, damageType = DamageType.BypassArmor });

        [Fact]
        public void AHeavyHitDrawsHisHurtLineAtTheSetVolumeAtMostEveryFourSeconds()
        {
            CharacterBody naruto = Game.Naruto();
            // Half volume, so each hurt entry ends in " at 0.5".
            Setting("Voice volume", 100f).Value = 50f;
            try
            {
                // A tenth of his health draws no line, but a fifth does. The fifth at 1 s plays,
                // the one at 2 s falls within four seconds and stays silent, and the one at 5.5 s,
                // 4.5 s after the first line, plays: two lines.
                Hit(naruto, 0.1f);
                Engine.Run(1f);
                Assert.Empty(Sounds("Play_NarutoSixPaths_Hurt"));
                Hit(naruto, 0.2f);
                Engine.Run(1f);
                Hit(naruto, 0.2f);
                Engine.Run(3.5f);
                Hit(naruto, 0.2f);
                Engine.Run(0.1f);
                Assert.Equal(2, Sounds("Play_NarutoSixPaths_Hurt").Length);
                Assert.All(Sounds("Play_NarutoSixPaths_Hurt"), s => Assert.EndsWith(" at 0.5", s));
            }
            finally { Setting("Voice volume", 100f).Value = 100f; }
        }

        [Fact]
        public void SaidInTurnTheLinesComeInOrderAndTheVoiceSwitchSilencesEveryLine()
        {
            CharacterBody naruto = Game.Naruto();
            // Four calls with a step between each: the three lobby lines come in order, then the
            // fourth wraps back to the first.
            for (int i = 0; i < 4; i++)
            {
                StormVoice.SayInTurn(naruto.gameObject, Lines.Lobby, "test", true);
                Engine.Step();
            }
            Assert.Equal(new[] { 0, 1, 2, 0 }.Select(i => "Play_NarutoSixPaths_Lobby_" + i), Report.Of("sound"));
            Report.Clear();
            // With this switch off, a line said in turn, a line said directly and a heavy hit all
            // stay silent.
            Setting("Storm voice lines", true).Value = false;
            try
            {
                StormVoice.SayInTurn(naruto.gameObject, Lines.Lobby, "test", true);
                StormVoice.Say(naruto.gameObject, Lines.Ogi, 1f, true);
                Hit(naruto, 0.5f);
                Engine.Run(1f);
            }
            finally { Setting("Storm voice lines", true).Value = true; }
            Assert.Empty(Report.Of("sound"));
        }

        [Fact]
        public void WithStormSoundEffectsOffHisBlowsSoundAsTheGamesOwn()
        {
            Game.Naruto();
            Host.Play("primary");
            // With the setting on, his primary plays his own staff swing.
            Assert.Contains(Report.Of("sound"), s => s.StartsWith("Play_NarutoSixPathsSfx_StaffSwing"));
            Setting("Storm sound effects", true).Value = false;
            try
            {
                // Spawned again with the setting off before he swings.
                Game.Naruto();
                Host.Play("primary");
            }
            finally { Setting("Storm sound effects", true).Value = true; }
            // The base game's sword swing plays instead, and none of his own effect sounds do.
            Assert.Contains("Play_merc_sword_swing", Report.Of("sound"));
            Assert.Empty(Sounds("Play_NarutoSixPathsSfx"));
        }

        [Fact]
        public void ShownInTheLobbyHisMannequinSaysOneLineOnlyForTheLocalPlayer()
        {
            Game.Boot();
            Host.StartRun();
            // A slot with no local user stays silent for a whole second.
            Mannequin(null);
            Engine.Run(1f);
            Assert.Empty(Report.Of("sound"));
            Mannequin(Host.user);
            // Even for the local player the line waits past 0.2 s. Within two more seconds exactly
            // one plays, either a lobby line or the BelieveIt line.
            Engine.Run(0.2f);
            Assert.Empty(Report.Of("sound"));
            Engine.Run(2f);
            Assert.Matches("^Play_NarutoSixPaths_(Lobby_.|BelieveIt_0)$", Assert.Single(Report.Of("sound")));
        }
    }
}
