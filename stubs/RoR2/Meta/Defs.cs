// Stand-in for the game's definition assets (the game can't be had here): survivors, unlockables, items and
// their tiers, item display rules, expansions, scenes, difficulties and game endings. Plain holders of values;
// the catalogs assign their indices.
using System;
using UnityEngine;

namespace RoR2.ExpansionManagement
{
    /// <summary>
    /// ExpansionDef here keeps only its two tokens; the game's also holds its icon and required
    /// entitlement, among others.
    /// </summary>
    public class ExpansionDef : ScriptableObject
    {
        public string nameToken;
        public string descriptionToken;
    }
}

namespace RoR2
{
    public enum SurvivorIndex
    {
        None = -1
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
    }

    public enum UnlockableIndex
    {
        None = -1
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public Sprite achievementIcon;
        public UnlockableIndex index { get; set; } = UnlockableIndex.None;
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime
    }

    public enum ItemTag
    {
        Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, AIBlacklist, Scrap, WorldUnique,
        LowHealth, HoldoutZoneRelated, InteractableRelated, ObliterationRelated, OnStageBeginEffect, CannotSteal,
        CannotCopy
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier _tier = ItemTier.AssignedAtRuntime;
        public bool isDroppable = true;
        public bool canScrap = true;

        public ItemTier tier { get => _tier; set => _tier = value; }
    }

    public class ItemDef : ScriptableObject
    {
        public ItemTier deprecatedTier = ItemTier.NoTier;
        public ItemTierDef _itemTierDef;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;
        public bool hidden;
        public bool canRemove = true;
        public ItemTag[] tags = new ItemTag[0];
        public ExpansionManagement.ExpansionDef requiredExpansion;

        public ItemIndex itemIndex { get; set; } = ItemIndex.None;

        public ItemTier tier
        {
            get => _itemTierDef ? _itemTierDef.tier : deprecatedTier;
            set
            {
                deprecatedTier = value;
                _itemTierDef = ItemTierCatalog.GetItemTierDef(value);
            }
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        /// <summary>
        /// The group has no fields in this stub; the game's pairs a key asset with the display
        /// rules for it.
        /// </summary>
        [Serializable]
        public struct KeyAssetRuleGroup
        {
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public enum SceneIndex
    {
        Invalid = -1
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string baseSceneNameOverride;
        public SceneIndex sceneDefIndex { get; set; } = SceneIndex.Invalid;

        public string baseSceneName => string.IsNullOrEmpty(baseSceneNameOverride) ? cachedName : baseSceneNameOverride;
    }

    public enum DifficultyIndex
    {
        Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8
    }

    public class DifficultyDef
    {
        public readonly float scalingValue;
        public readonly string nameToken;
        public readonly string iconPath;
        public readonly string descriptionToken;
        public readonly Color color;
        public readonly string serverTag;
        public readonly bool countsAsHardMode;

        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue;
            this.nameToken = nameToken;
            this.iconPath = iconPath;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.serverTag = serverTag;
            this.countsAsHardMode = countsAsHardMode;
        }
    }

    public class GameEndingDef : ScriptableObject
    {
        public string cachedName;
        public bool isWin;
    }
}
