/*
 * Registers the plug-in as a content pack provider and fills one ContentPack from Content's lists.
 * The game calls LoadStaticContentAsync, then GenerateContentPackAsync, which copies that pack
 * into its output. Each step finishes at once and reports full progress.
 */
using System.Collections;
using RoR2.ContentManagement;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Hands what Content collected to the game's content loading. Initialize runs last in Awake,
    /// the lists are read when the game loads its content.
    /// </summary>
    public class ContentPacks : IContentPackProvider
    {
        private readonly ContentPack contentPack = new ContentPack();

        public string identifier => NarutoSixPathsPlugin.MODUID;

        public void Initialize()
        {
            // Hooks the event the game raises when it gathers providers, so this must run before
            // content loading starts.
            ContentManager.collectContentPackProviders += add => add(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // The plug-in's MODUID, which Program uses to find this pack among the loaded ones.
            contentPack.identifier = identifier;
            // ToArray takes a snapshot, so later additions to Content's lists stay out of the
            // pack.
            contentPack.bodyPrefabs.Add(Content.bodyPrefabs.ToArray());
            contentPack.masterPrefabs.Add(Content.masterPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(Content.projectilePrefabs.ToArray());
            contentPack.survivorDefs.Add(Content.survivorDefs.ToArray());
            contentPack.unlockableDefs.Add(Content.unlockableDefs.ToArray());
            contentPack.skillFamilies.Add(Content.skillFamilies.ToArray());
            contentPack.skillDefs.Add(Content.skillDefs.ToArray());
            contentPack.entityStateTypes.Add(Content.entityStates.ToArray());
            contentPack.buffDefs.Add(Content.buffDefs.ToArray());
            contentPack.itemDefs.Add(Content.itemDefs.ToArray());
            contentPack.effectDefs.Add(Content.effectDefs.ToArray());
            contentPack.networkSoundEventDefs.Add(Content.networkSoundEventDefs.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
