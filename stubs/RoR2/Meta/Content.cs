// Stand-in for RoR2.ContentManagement (the game can't be had here): content pack providers, content packs
// and the loading that asks every provider (the game's own first), then fills the catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Audio;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        /// <summary>
        /// ReportProgress drops its value in this stub, here and in the other two args classes; the
        /// game's args record it as load progress.
        /// </summary>
        public void ReportProgress(float progress) { }
    }

    public class GetContentPackAsyncArgs
    {
        public readonly ContentPack output;

        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }

        public void ReportProgress(float progress) { }
    }

    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

    public class NamedAssetCollection<TAsset> : IEnumerable<TAsset>
    {
        private readonly List<TAsset> assets = new List<TAsset>();
        private readonly Dictionary<string, TAsset> byName = new Dictionary<string, TAsset>();
        private readonly Func<TAsset, string> nameProvider;

        public NamedAssetCollection(Func<TAsset, string> nameProvider) { this.nameProvider = nameProvider; }

        public int Count => assets.Count;

        public void Add(TAsset[] newAssets)
        {
            foreach (TAsset asset in newAssets)
            {
                string name = nameProvider(asset);
                if (assets.Contains(asset)) throw new ArgumentException($"Asset {name} is already registered!");
                if (byName.ContainsKey(name)) throw new ArgumentException($"Asset name {name} is already registered!");
                assets.Add(asset);
                byName[name] = asset;
            }
        }

        public void CopyFrom(NamedAssetCollection<TAsset> other)
        {
            assets.Clear();
            byName.Clear();
            Add(other.assets.ToArray());
        }

        public IEnumerator<TAsset> GetEnumerator() => assets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    /// <summary>
    /// Only these asset collections exist here; the game's ContentPack has more, such as
    /// equipmentDefs and artifactDefs, so content of those kinds has nowhere to go.
    /// </summary>
    public class ContentPack
    {
        private static string Named(UnityEngine.Object o) => o.name;

        public string identifier;
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(Named);
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>(Named);
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>(Named);
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>(Named);
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>(Named);
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>(Named);
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>(d => d.cachedName);
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>(Named);
        public NamedAssetCollection<ItemTierDef> itemTierDefs = new NamedAssetCollection<ItemTierDef>(Named);
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>(Named);
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>(u => u.cachedName);
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>(d => d.cachedName);
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>(e => e.prefab ? e.prefab.name : "");
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>(d => d.eventName);
        public NamedAssetCollection<GameEndingDef> gameEndingDefs = new NamedAssetCollection<GameEndingDef>(d => d.cachedName);
        public NamedAssetCollection<ExpansionDef> expansionDefs = new NamedAssetCollection<ExpansionDef>(Named);
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>(t => t.FullName);

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.sceneDefs.CopyFrom(src.sceneDefs);
            dest.itemDefs.CopyFrom(src.itemDefs);
            dest.itemTierDefs.CopyFrom(src.itemTierDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.networkSoundEventDefs.CopyFrom(src.networkSoundEventDefs);
            dest.gameEndingDefs.CopyFrom(src.gameEndingDefs);
            dest.expansionDefs.CopyFrom(src.expansionDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();

        // Asks the game's own provider, then every collected one, as the game does at start; then fills the catalogs.
        public static void LoadContentPacks()
        {
            List<IContentPackProvider> providers = new List<IContentPackProvider> { new RoR2Content() };
            collectContentPackProviders?.Invoke(providers.Add);
            // Each stage finishes in this call, one provider after another, with Run driving every
            // coroutine to its end before the next starts, unlike the game, whose load runs over
            // frames while reporting progress.
            foreach (IContentPackProvider provider in providers) Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            allLoadedContentPacks.Clear();
            foreach (IContentPackProvider provider in providers)
            {
                ContentPack pack = new ContentPack();
                Run(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                pack.identifier = pack.identifier ?? provider.identifier;
                allLoadedContentPacks.Add(pack);
            }
            foreach (IContentPackProvider provider in providers) Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            T[] All<T>(Func<ContentPack, NamedAssetCollection<T>> of)
            {
                List<T> list = new List<T>();
                foreach (ContentPack pack in allLoadedContentPacks) list.AddRange(of(pack));
                return list.ToArray();
            }
            // expansionDefs and gameEndingDefs are gathered into the packs but handed to no
            // catalog here.
            ItemTierCatalog.SetItemTierDefs(All(p => p.itemTierDefs));
            ItemCatalog.SetItemDefs(All(p => p.itemDefs));
            BodyCatalog.SetBodyPrefabs(All(p => p.bodyPrefabs));
            MasterCatalog.SetEntries(All(p => p.masterPrefabs));
            SurvivorCatalog.SetSurvivorDefs(All(p => p.survivorDefs));
            BuffCatalog.SetBuffDefs(All(p => p.buffDefs));
            SkillCatalog.SetSkillDefs(All(p => p.skillDefs));
            SkillCatalog.SetSkillFamilies(All(p => p.skillFamilies));
            EntityStateCatalog.SetStateTypes(All(p => p.entityStateTypes));
            ProjectileCatalog.SetProjectilePrefabs(All(p => p.projectilePrefabs));
            EffectCatalog.SetEntries(All(p => p.effectDefs));
            UnlockableCatalog.SetUnlockableDefs(All(p => p.unlockableDefs));
            NetworkSoundEventCatalog.SetNetworkSoundEventDefs(All(p => p.networkSoundEventDefs));
            PickupCatalog.Init();
            SceneCatalog.SetSceneDefs(All(p => p.sceneDefs));
        }

        // Runs a provider's coroutine to its end, nested coroutines included.
        private static void Run(IEnumerator routine)
        {
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                // Yielded values that are not IEnumerator, such as an AsyncOperation or
                // WaitForSeconds, are not waited on: the next MoveNext follows at once, unlike a
                // Unity coroutine, which waits for them.
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }
    }
}
