/*
 * Holds the data a survivor body is built from and the base class that turns that data into
 * registered prefabs. Initialize records the singleton, loads the bundle named by assetBundleName,
 * then runs InitializeCharacter. InitializeCharacter reads bodyInfo and the renderer infos, builds
 * the body, model, display and item display rules through Prefabs, and adds a SurvivorDef to
 * Content. The other Initialize* steps are left to the subclass.
 */
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Modules.Characters
{
    /// <summary>
    /// What the survivor's body is built from: names, tokens, portrait, crosshair and stats.
    /// </summary>
    public class BodyInfo
    {
        public string bodyName;
        public string bodyNameToken;
        public string subtitleNameToken;
        public Texture characterPortrait;
        public Color bodyColor;
        public float sortPosition;
        public GameObject crosshair;
        public GameObject podPrefab;

        /// <summary>
        /// These are base values; CreateBodyPrefab adds growth per level from them. maxHealth 110
        /// gains 33 a level, healthRegen 1 gains 0.2 and damage 12 gains 2.4. Armor, move speed and
        /// jump count are set only as base values.
        /// </summary>
        public float maxHealth;
        public float healthRegen;
        public float armor;
        public float damage;
        public float moveSpeed;
        public int jumpCount;
    }

    /// <summary>
    /// A survivor: Initialize loads its bundle, then InitializeCharacter builds and registers the
    /// body (Commando's with the bundle model), the model's CharacterModel, the display and the
    /// survivor def. The subclass runs its Initialize* steps after base.InitializeCharacter.
    /// </summary>
    public abstract class SurvivorBase<T> where T : SurvivorBase<T>, new()
    {
        /// <summary>
        /// Typed as the subclass through the self-referencing constraint; null until Initialize
        /// runs.
        /// </summary>
        public static T instance { get; private set; }

        public abstract string assetBundleName { get; }
        public abstract string bodyName { get; }
        public abstract string masterName { get; }
        public abstract string modelPrefabName { get; }
        public abstract string displayPrefabName { get; }
        public abstract string survivorTokenPrefix { get; }

        public abstract BodyInfo bodyInfo { get; }
        public abstract CustomRendererInfo[] customRendererInfos { get; }
        public abstract ItemDisplaysBase itemDisplays { get; }
        public abstract UnlockableDef characterUnlockableDef { get; }

        /// <summary>
        /// The subclass supplies the storage. InitializeCharacter fills these, and Initialize fills
        /// assetBundle.
        /// </summary>
        public abstract GameObject bodyPrefab { get; protected set; }
        public abstract CharacterBody prefabCharacterBody { get; protected set; }
        public abstract GameObject characterModelObject { get; protected set; }
        public abstract CharacterModel prefabCharacterModel { get; protected set; }
        public abstract GameObject displayPrefab { get; protected set; }
        public abstract AssetBundle assetBundle { get; protected set; }

        public void Initialize()
        {
            instance = this as T;
            // InitializeCharacter loads the model and the display from this bundle, so the bundle
            // must be loaded first.
            assetBundle = Asset.LoadAssetBundle(assetBundleName);
            InitializeCharacter();
        }

        public virtual void InitializeCharacter()
        {
            BodyInfo info = bodyInfo;
            bodyPrefab = Prefabs.CreateBodyPrefab(assetBundle.LoadAsset<GameObject>(modelPrefabName), info);
            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            // CreateBodyPrefab put this model in place of Commando's, and the ModelLocator points
            // to it.
            characterModelObject = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;

            // Read once: each read of customRendererInfos loads and sets up the materials anew.
            CustomRendererInfo[] rendererInfos = customRendererInfos;
            prefabCharacterModel = Prefabs.SetupCharacterModel(characterModelObject, prefabCharacterBody, rendererInfos);
            displayPrefab = Prefabs.CreateDisplayPrefab(assetBundle.LoadAsset<GameObject>(displayPrefabName), rendererInfos);

            if (itemDisplays != null)
            {
                // The rule set is attached to the model before itemDisplays fills it in.
                ItemDisplayRuleSet ruleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                prefabCharacterModel.itemDisplayRuleSet = ruleSet;
                itemDisplays.SetItemDisplays(ruleSet);
            }

            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = info.bodyColor;
            // Replace removes every "Body" in the name: "QuaneniaNarutoSixPathsBody" gives
            // "QuaneniaNarutoSixPaths".
            survivorDef.cachedName = bodyName.Replace("Body", "");
            // Each token is the prefix plus a fixed suffix, with no separator between them, so a
            // prefix "ABC_" gives "ABC_NAME" and "ABC_OUTRO_FAILURE".
            survivorDef.displayNameToken = survivorTokenPrefix + "NAME";
            survivorDef.descriptionToken = survivorTokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = survivorTokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = survivorTokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = info.sortPosition;
            survivorDef.unlockableDef = characterUnlockableDef;
            Content.AddSurvivorDef(survivorDef);
        }

        public abstract void InitializeEntityStateMachines();
        public abstract void InitializeSkills();
        public abstract void InitializeSkins();
        public abstract void InitializeCharacterMaster();
    }
}
