/*
 * Boots the plug-in and checks that the survivor's content is registered. The body prefab must sit
 * in the mod's content pack and match its survivor def, and the first four skill slots must hold
 * the expected families and variants. The pack must also carry the skill defs, entity states, a
 * buff, the projectile and an effect the catalog knows, and two language tokens must resolve.
 */
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingThePlugInRegistersTheSurvivorAndItsContent()
        {
            Game.Boot();
            // Single() fails if no pack, or more than one, carries the mod's identifier.
            ContentPack pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == NarutoSixPathsPlugin.MODUID);

            UnityEngine.GameObject body = BodyCatalog.FindBodyPrefab(Game.Body);
            Assert.Contains(body, pack.bodyPrefabs);
            Assert.Equal(body, SurvivorCatalog.FindSurvivorDefFromBody(body).bodyPrefab);
            // Each slot reads as its family name plus its variants' skill names joined by slashes;
            // only the utility lists two, with Chakra Grip first.
            string[] families = body.GetComponents<GenericSkill>()
                .Select(s => s.skillFamily.name + ":" + string.Join("/", s.skillFamily.variants.Select(v => v.skillDef.skillName))).ToArray();
            Assert.Equal(new[]
            {
                Game.Body + "PrimaryFamily:NarutoSixPathsTaijutsu",
                Game.Body + "SecondaryFamily:NarutoSixPathsRasenShuriken",
                Game.Body + "UtilityFamily:NarutoSixPathsChakraGrip/NarutoSixPathsGoldenFlash",
                Game.Body + "SpecialFamily:NarutoSixPathsBijuuBarrage",
            }, families.Take(4));
            // Every variant of every slot must have its skill def in the pack, not only the four
            // checked above.
            Assert.All(body.GetComponents<GenericSkill>().SelectMany(s => s.skillFamily.variants), v => Assert.Contains(v.skillDef, pack.skillDefs));

            Assert.Contains(typeof(Survivors.NarutoSixPaths.SkillStates.NarutoSixPathsMain), pack.entityStateTypes);
            Assert.Contains(typeof(Survivors.NarutoSixPaths.SkillStates.BijuuBarrage), pack.entityStateTypes);
            Assert.Contains(Survivors.NarutoSixPaths.NarutoBuffs.orbBuff, pack.buffDefs);
            Assert.Contains(Survivors.NarutoSixPaths.NarutoAssets.shurikenProjectile, pack.projectilePrefabs);
            Assert.NotEqual(EffectIndex.Invalid, EffectCatalog.FindEffectIndexFromPrefab(Survivors.NarutoSixPaths.NarutoAssets.orbBurstEffect));
            Assert.Equal("Naruto (Six Paths)", Language.GetString("QUANENIA_NARUTOSIXPATHS_NAME"));
            Assert.Equal("Golden Flash", Language.GetString("QUANENIA_NARUTOSIXPATHS_UTILITY_DASH_NAME"));
        }
    }
}
