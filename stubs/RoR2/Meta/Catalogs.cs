// Stand-in for the game's catalogs (the game can't be had here): filled from the loaded content packs by
// ContentManager.LoadContentPacks, each assigning the indices the game assigns.
using System;
using System.Collections.Generic;
using RoR2.Audio;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = new GameObject[0];
        private static CharacterBody[] bodyPrefabBodyComponents = new CharacterBody[0];
        private static readonly Dictionary<string, BodyIndex> nameToIndexMap = new Dictionary<string, BodyIndex>();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = (GameObject[])newBodyPrefabs.Clone();
            Array.Sort(bodyPrefabs, (a, b) => string.CompareOrdinal(a.name, b.name));
            bodyPrefabBodyComponents = new CharacterBody[bodyPrefabs.Length];
            nameToIndexMap.Clear();
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                bodyPrefabBodyComponents[i] = bodyPrefabs[i].GetComponent<CharacterBody>();
                bodyPrefabBodyComponents[i].bodyIndex = (BodyIndex)i;
                nameToIndexMap[bodyPrefabs[i].name] = (BodyIndex)i;
                nameToIndexMap[bodyPrefabs[i].name + "(Clone)"] = (BodyIndex)i;
            }
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (uint)bodyIndex < (uint)bodyPrefabs.Length ? bodyPrefabs[(int)bodyIndex] : null;

        public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;

        public static BodyIndex FindBodyIndex(string bodyName) =>
            bodyName != null && nameToIndexMap.TryGetValue(bodyName, out BodyIndex index) ? index : BodyIndex.None;

        public static BodyIndex FindBodyIndex(GameObject bodyObject) => FindBodyIndex(bodyObject ? bodyObject.GetComponent<CharacterBody>() : null);

        public static BodyIndex FindBodyIndex(CharacterBody characterBody) => characterBody ? characterBody.bodyIndex : BodyIndex.None;

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));

        // The skins of the body's model (its ModelSkinController), in loadout order.
        public static SkinDef[] GetBodySkins(BodyIndex bodyIndex)
        {
            Transform model = GetBodyPrefab(bodyIndex)?.GetComponent<ModelLocator>()?.modelTransform;
            ModelSkinController controller = model ? model.GetComponent<ModelSkinController>() : null;
            return controller ? controller.skins : new SkinDef[0];
        }
    }

    public static class MasterCatalog
    {
        public struct MasterIndex
        {
            public readonly int i;

            public MasterIndex(int i) { this.i = i; }
        }

        private static GameObject[] masterPrefabs = new GameObject[0];

        public static void SetEntries(GameObject[] newMasterPrefabs)
        {
            masterPrefabs = (GameObject[])newMasterPrefabs.Clone();
            Array.Sort(masterPrefabs, (a, b) => string.CompareOrdinal(a.name, b.name));
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex) => (uint)masterIndex.i < (uint)masterPrefabs.Length ? masterPrefabs[masterIndex.i] : null;

        public static MasterIndex FindMasterIndex(string masterName) => new MasterIndex(Array.FindIndex(masterPrefabs, m => m.name == masterName));

        public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = new SurvivorDef[0];

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;

        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs)
        {
            survivorDefs = (SurvivorDef[])newSurvivorDefs.Clone();
            for (int i = 0; i < survivorDefs.Length; i++) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
        }

        public static SurvivorDef FindSurvivorDefFromBody(GameObject characterBodyPrefab) =>
            characterBodyPrefab ? Array.Find(survivorDefs, d => d.bodyPrefab == characterBodyPrefab) : null;
    }

    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];

        public static void SetBuffDefs(BuffDef[] newBuffDefs)
        {
            buffDefs = (BuffDef[])newBuffDefs.Clone();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex) => (uint)buffIndex < (uint)buffDefs.Length ? buffDefs[(int)buffIndex] : null;
    }

    public static class ItemTierCatalog
    {
        private static ItemTierDef[] itemTierDefs = new ItemTierDef[0];

        public static void SetItemTierDefs(ItemTierDef[] newItemTierDefs)
        {
            itemTierDefs = (ItemTierDef[])newItemTierDefs.Clone();
            int next = (int)ItemTier.AssignedAtRuntime + 1;
            foreach (ItemTierDef def in itemTierDefs) if (def.tier == ItemTier.AssignedAtRuntime) def.tier = (ItemTier)next++;
        }

        public static ItemTierDef GetItemTierDef(ItemTier itemTier) => Array.Find(itemTierDefs, d => d.tier == itemTier);
    }

    public static class ItemCatalog
    {
        private static ItemDef[] itemDefs = new ItemDef[0];

        public static IEnumerable<ItemDef> allItemDefs => itemDefs;

        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            itemDefs = (ItemDef[])newItemDefs.Clone();
            Array.Sort(itemDefs, (a, b) => string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < itemDefs.Length; i++) itemDefs[i].itemIndex = (ItemIndex)i;
        }
    }

    public static class SkillCatalog
    {
        private static SkillDef[] skillDefs = new SkillDef[0];
        private static SkillFamily[] skillFamilies = new SkillFamily[0];

        public static void SetSkillDefs(SkillDef[] newSkillDefs)
        {
            skillDefs = (SkillDef[])newSkillDefs.Clone();
            for (int i = 0; i < skillDefs.Length; i++) skillDefs[i].skillIndex = i;
        }

        public static void SetSkillFamilies(SkillFamily[] newSkillFamilies)
        {
            skillFamilies = (SkillFamily[])newSkillFamilies.Clone();
            for (int i = 0; i < skillFamilies.Length; i++) skillFamilies[i].catalogIndex = i;
        }
    }

    public enum EntityStateIndex
    {
    }

    public static class EntityStateCatalog
    {
        private static Type[] stateIndexToType = new Type[0];
        private static readonly Dictionary<Type, EntityStateIndex> stateTypeToIndex = new Dictionary<Type, EntityStateIndex>();

        public static void SetStateTypes(Type[] newStateTypes)
        {
            stateIndexToType = (Type[])newStateTypes.Clone();
            stateTypeToIndex.Clear();
            for (int i = 0; i < stateIndexToType.Length; i++) stateTypeToIndex[stateIndexToType[i]] = (EntityStateIndex)i;
        }
    }

    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = new GameObject[0];

        public static void SetProjectilePrefabs(GameObject[] newProjectilePrefabs)
        {
            projectilePrefabs = (GameObject[])newProjectilePrefabs.Clone();
            Array.Sort(projectilePrefabs, (a, b) => string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < projectilePrefabs.Length; i++)
            {
                ProjectileController controller = projectilePrefabs[i].GetComponent<ProjectileController>();
                if (controller) controller.catalogIndex = i;
            }
        }
    }

    public static class EffectCatalog
    {
        private static EffectDef[] entries = new EffectDef[0];

        public static void SetEntries(EffectDef[] newEntries)
        {
            entries = (EffectDef[])newEntries.Clone();
            Array.Sort(entries, (a, b) => string.CompareOrdinal(a.prefab ? a.prefab.name : "", b.prefab ? b.prefab.name : ""));
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i].index = (EffectIndex)i;
                EffectComponent component = entries[i].prefab ? entries[i].prefab.GetComponent<EffectComponent>() : null;
                if (component) component.effectIndex = (EffectIndex)i;
            }
        }

        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            int i = effectPrefab ? Array.FindIndex(entries, e => e.prefab == effectPrefab) : -1;
            return i < 0 ? EffectIndex.Invalid : (EffectIndex)i;
        }
    }

    public static class UnlockableCatalog
    {
        private static UnlockableDef[] unlockableDefs = new UnlockableDef[0];
        private static readonly Dictionary<string, UnlockableDef> nameToDefTable = new Dictionary<string, UnlockableDef>();

        public static void SetUnlockableDefs(UnlockableDef[] newUnlockableDefs)
        {
            unlockableDefs = (UnlockableDef[])newUnlockableDefs.Clone();
            nameToDefTable.Clear();
            for (int i = 0; i < unlockableDefs.Length; i++)
            {
                UnlockableDef def = unlockableDefs[i];
                def.index = (UnlockableIndex)i;
                if (string.IsNullOrEmpty(def.cachedName)) def.cachedName = def.name;
                nameToDefTable[def.cachedName] = def;
            }
        }

        public static UnlockableDef GetUnlockableDef(string name) => name != null && nameToDefTable.TryGetValue(name, out UnlockableDef def) ? def : null;
    }

    public static class PickupCatalog
    {
        private static PickupDef[] entries = new PickupDef[0];

        /// <summary>
        /// In this stub only items become pickups, with pickup indices in item order. The game's
        /// catalog also holds pickups for equipment, artifacts and other kinds such as lunar coins.
        /// </summary>
        public static void Init()
        {
            List<PickupDef> list = new List<PickupDef>();
            foreach (ItemDef item in ItemCatalog.allItemDefs)
            {
                list.Add(new PickupDef
                {
                    pickupIndex = new PickupIndex(list.Count),
                    internalName = "ItemIndex." + item.name,
                    itemIndex = item.itemIndex,
                    itemTier = item.tier,
                    nameToken = item.nameToken,
                    displayPrefab = item.pickupModelPrefab,
                    iconSprite = item.pickupIconSprite
                });
            }
            entries = list.ToArray();
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => (uint)pickupIndex.value < (uint)entries.Length ? entries[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            PickupDef def = Array.Find(entries, e => e.itemIndex == itemIndex && itemIndex != ItemIndex.None);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }
    }

    public static class SceneCatalog
    {
        private static SceneDef[] indexToSceneDef = new SceneDef[0];

        public static SceneDef mostRecentSceneDef { get; set; }

        public static void SetSceneDefs(SceneDef[] newSceneDefs)
        {
            indexToSceneDef = (SceneDef[])newSceneDefs.Clone();
            for (int i = 0; i < indexToSceneDef.Length; i++) indexToSceneDef[i].sceneDefIndex = (SceneIndex)i;
        }
    }

    public static class DifficultyCatalog
    {
        private static readonly List<DifficultyDef> difficultyDefs = new List<DifficultyDef>
        {
            new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", null, "DIFFICULTY_EASY_DESCRIPTION", new Color(0.61f, 0.8f, 0.88f), "dz", false),
            new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", null, "DIFFICULTY_NORMAL_DESCRIPTION", new Color(0.9f, 0.85f, 0.54f), "rs", false),
            new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", null, "DIFFICULTY_HARD_DESCRIPTION", new Color(0.79f, 0.34f, 0.29f), "mn", true),
        };

        static DifficultyCatalog()
        {
            for (int i = 1; i <= 8; i++)
                difficultyDefs.Add(new DifficultyDef(3f, $"ECLIPSE_{i}_NAME", null, $"ECLIPSE_{i}_DESCRIPTION", new Color(0.49f, 0.19f, 0.83f), "e" + i, true));
            string[] names = { "Drizzle", "Rainstorm", "Monsoon", "Eclipse 1", "Eclipse 2", "Eclipse 3", "Eclipse 4", "Eclipse 5", "Eclipse 6", "Eclipse 7", "Eclipse 8" };
            for (int i = 0; i < names.Length; i++) Language.english.SetStringByToken(difficultyDefs[i].nameToken, names[i]);
        }

        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) =>
            (uint)difficultyIndex < (uint)difficultyDefs.Count ? difficultyDefs[(int)difficultyIndex] : null;

        // Stand-in only: where a mod difficulty (R2API's DifficultyAPI) takes the next index, as an Inferno does.
        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef)
        {
            difficultyDefs.Add(difficultyDef);
            return (DifficultyIndex)(difficultyDefs.Count - 1);
        }
    }
}

namespace RoR2.Audio
{
    public static class NetworkSoundEventCatalog
    {
        private static NetworkSoundEventDef[] entries = new NetworkSoundEventDef[0];

        public static void SetNetworkSoundEventDefs(NetworkSoundEventDef[] newEntries)
        {
            entries = (NetworkSoundEventDef[])newEntries.Clone();
            for (int i = 0; i < entries.Length; i++) entries[i].index = (NetworkSoundEventIndex)i;
        }

        public static NetworkSoundEventDef GetNetworkSoundEventDef(NetworkSoundEventIndex index) => (uint)index < (uint)entries.Length ? entries[(int)index] : null;

        public static string GetEventNameFromNetworkSoundEventIndex(NetworkSoundEventIndex index) => GetNetworkSoundEventDef(index)?.eventName ?? "";
    }
}
