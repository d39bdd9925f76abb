/*
 * Collects the plug-in's content in static lists until the content pack provider copies them out.
 * Typed Add methods and Create* helpers feed those lists through one shared duplicate check.
 * CreateAndAddEffectDef instead returns the def already made for a prefab. Anything added after
 * ContentPacks.LoadStaticContentAsync has copied the lists never reaches the game.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// A network sound event the plug-in registers: tests false like any Unity object when it is
    /// missing, and carries the index the catalog gives it.
    /// </summary>
    public class NetworkSounds : NetworkSoundEventDef
    {
    }

    /// <summary>
    /// Everything the plug-in registers, kept until ContentPacks hands it to the game. Each item
    /// goes in once, however many times it is added.
    /// </summary>
    public static class Content
    {
        /// <summary>
        /// These lists are internal so ContentPacks can read them; code outside the assembly goes
        /// through the Add methods.
        /// </summary>
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        internal static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<Type> entityStates = new List<Type>();
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        internal static readonly List<EffectDef> effectDefs = new List<EffectDef>();
        /// <summary>
        /// Only CreateAndAddNetworkSounds fills this list, and only CreateAndAddEffectDef fills
        /// effectDefs; neither list has a plain Add method.
        /// </summary>
        internal static readonly List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        private static void Add<T>(List<T> list, T item)
        {
            // Contains compares with Equals, so the same object added twice is kept once, while
            // two separate objects with one name both stay. Each check scans the whole list.
            if (!list.Contains(item)) list.Add(item);
        }

        public static void AddCharacterBodyPrefab(GameObject prefab) => Add(bodyPrefabs, prefab);
        public static void AddMasterPrefab(GameObject prefab) => Add(masterPrefabs, prefab);
        public static void AddProjectilePrefab(GameObject prefab) => Add(projectilePrefabs, prefab);
        public static void AddSurvivorDef(SurvivorDef survivorDef) => Add(survivorDefs, survivorDef);
        public static void AddUnlockableDef(UnlockableDef unlockableDef) => Add(unlockableDefs, unlockableDef);
        public static void AddSkillFamily(SkillFamily skillFamily) => Add(skillFamilies, skillFamily);
        public static void AddSkillDef(SkillDef skillDef) => Add(skillDefs, skillDef);
        public static void AddEntityState(Type entityState) => Add(entityStates, entityState);
        public static void AddBuffDef(BuffDef buffDef) => Add(buffDefs, buffDef);
        public static void AddItemDef(ItemDef itemDef) => Add(itemDefs, itemDef);

        public static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack = false, bool isDebuff = false)
        {
            // Each call makes a new BuffDef, so two calls with one name register two buffs.
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.iconSprite = buffIcon;
            AddBuffDef(buffDef);
            return buffDef;
        }

        public static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // The lookup goes by prefab, not by def, so Asset.LoadEffect can run twice on one
            // prefab and still yield a single EffectDef.
            EffectDef effectDef = effectDefs.Find(def => def.prefab == effectPrefab);
            if (effectDef == null) effectDefs.Add(effectDef = new EffectDef(effectPrefab));
            return effectDef;
        }

        // "Unlockble" is the name the callers use.
        public static UnlockableDef CreateAndAddUnlockbleDef(string identifier, string nameToken, Sprite achievementIcon)
        {
            // Like CreateAndAddBuff, this makes a new def on every call.
            UnlockableDef unlockableDef = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockableDef.cachedName = identifier;
            unlockableDef.nameToken = nameToken;
            unlockableDef.achievementIcon = achievementIcon;
            AddUnlockableDef(unlockableDef);
            return unlockableDef;
        }

        public static NetworkSounds CreateAndAddNetworkSounds(string eventName)
        {
            // A new def on each call, so the duplicate check can't catch a second call for the
            // same event name.
            NetworkSounds sound = ScriptableObject.CreateInstance<NetworkSounds>();
            sound.name = eventName;
            sound.eventName = eventName;
            Add(networkSoundEventDefs, sound);
            return sound;
        }
    }
}
