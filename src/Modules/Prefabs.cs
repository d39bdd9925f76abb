using System;
using System.Collections.Generic;
using EntityStates;
using NarutoSixPathsMod.Modules.Characters;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Builds the survivor's prefabs on the game's own: the body on Commando's with the bundle
    /// model swapped in, the display, the master, hit boxes and entity state machines.
    /// </summary>
    public static class Prefabs
    {
        internal static T Ensure<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            return component ? component : gameObject.AddComponent<T>();
        }

        private static void Append<T>(ref T[] array, T item)
        {
            T[] longer = new T[array == null ? 1 : array.Length + 1];
            array?.CopyTo(longer, 0);
            longer[longer.Length - 1] = item;
            array = longer;
        }

        /// <summary>
        /// Commando's body cloned under the survivor's name, with its stats from info and its
        /// model replaced by a copy of the bundle's, registered.
        /// </summary>
        public static GameObject CreateBodyPrefab(GameObject modelAsset, BodyInfo info)
        {
            GameObject prefab = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), info.bodyName, true);
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = info.bodyNameToken;
            body.subtitleNameToken = info.subtitleNameToken;
            body.portraitIcon = info.characterPortrait;
            body.bodyColor = info.bodyColor;
            body._defaultCrosshairPrefab = info.crosshair;
            body.preferredPodPrefab = info.podPrefab;
            // Per level: 30% of the base health, 20% of the base regen and damage.
            body.baseMaxHealth = info.maxHealth;
            body.levelMaxHealth = info.maxHealth * 0.3f;
            body.baseRegen = info.healthRegen;
            body.levelRegen = info.healthRegen * 0.2f;
            body.baseArmor = info.armor;
            body.baseDamage = info.damage;
            body.levelDamage = info.damage * 0.2f;
            body.baseMoveSpeed = info.moveSpeed;
            body.baseJumpCount = info.jumpCount;

            ModelLocator modelLocator = prefab.GetComponent<ModelLocator>();
            Transform oldModel = modelLocator.modelTransform;
            Transform modelBase = oldModel ? oldModel.parent : prefab.transform;
            // The clone is a prefab: its old model goes at once.
            if (oldModel) Object.DestroyImmediate(oldModel.gameObject, true);
            GameObject model = Object.Instantiate(modelAsset, modelBase, false);
            model.name = modelAsset.name;
            modelLocator.modelTransform = model.transform;
            CharacterDirection direction = prefab.GetComponent<CharacterDirection>();
            if (direction) direction.modelAnimator = model.GetComponent<Animator>();
            SetupHurtBoxes(prefab, model);

            Content.AddCharacterBodyPrefab(prefab);
            return prefab;
        }

        // The model's "MainHurtbox" child is its one hurt box and bullseye.
        private static void SetupHurtBoxes(GameObject prefab, GameObject model)
        {
            Transform main = Ensure<ChildLocator>(model).FindChild("MainHurtbox");
            if (!main)
            {
                Log.Error(model.name + " has no MainHurtbox");
                return;
            }
            HurtBoxGroup group = Ensure<HurtBoxGroup>(model);
            HurtBox hurtBox = Ensure<HurtBox>(main.gameObject);
            main.gameObject.layer = LayerIndex.entityPrecise.intVal;
            hurtBox.healthComponent = prefab.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            hurtBox.damageModifier = HurtBox.DamageModifier.Normal;
            hurtBox.hurtBoxGroup = group;
            hurtBox.indexInGroup = 0;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
        }

        /// <summary>
        /// The model's CharacterModel, its renderer infos found by child name. A body of null is
        /// a display model.
        /// </summary>
        public static CharacterModel SetupCharacterModel(GameObject model, CharacterBody body, CustomRendererInfo[] customInfos)
        {
            ChildLocator childLocator = Ensure<ChildLocator>(model);
            CharacterModel characterModel = Ensure<CharacterModel>(model);
            characterModel.body = body;
            characterModel.autoPopulateLightInfos = true;
            characterModel.invisibilityCount = 0;

            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (CustomRendererInfo info in customInfos)
            {
                Transform child = childLocator.FindChild(info.childName);
                Renderer renderer = child ? child.GetComponent<Renderer>() : null;
                if (!renderer)
                {
                    Log.Error(model.name + " has no renderer " + info.childName);
                    continue;
                }
                Material material = info.material ? info.material : renderer.sharedMaterial;
                if (material && !info.dontHotpoo) Materials.ConvertToHopoo(material);
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = material,
                    ignoreOverlays = info.ignoreOverlays,
                    defaultShadowCastingMode = ShadowCastingMode.On
                });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            return characterModel;
        }

        public static GameObject CreateDisplayPrefab(GameObject displayAsset, CustomRendererInfo[] customInfos)
        {
            GameObject display = PrefabAPI.InstantiateClone(displayAsset, displayAsset.name, false);
            SetupCharacterModel(display, null, customInfos);
            return display;
        }

        /// <summary>
        /// Commando's monster master (its BaseAI and AI state machine) with no skill drivers, for
        /// the given body, registered.
        /// </summary>
        public static GameObject CreateBlankMasterPrefab(GameObject bodyPrefab, string masterName)
        {
            GameObject master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster"), masterName, true);
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            foreach (RoR2.CharacterAI.AISkillDriver driver in master.GetComponents<RoR2.CharacterAI.AISkillDriver>())
            {
                Object.DestroyImmediate(driver, true);
            }
            Content.AddMasterPrefab(master);
            return master;
        }

        /// <summary>
        /// A hit box on each transform (on the projectile layer, as the game's are) gathered in a
        /// group the attacks find by name.
        /// </summary>
        public static void SetupHitBoxGroup(GameObject model, string groupName, params Transform[] hitBoxTransforms)
        {
            List<HitBox> hitBoxes = new List<HitBox>();
            foreach (Transform transform in hitBoxTransforms)
            {
                transform.gameObject.layer = LayerIndex.projectile.intVal;
                hitBoxes.Add(Ensure<HitBox>(transform.gameObject));
            }
            HitBoxGroup group = model.AddComponent<HitBoxGroup>();
            group.groupName = groupName;
            group.hitBoxes = hitBoxes.ToArray();
        }

        // The cloned body's machines go, and every list that named them is emptied.
        public static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
            {
                Object.DestroyImmediate(machine, true);
            }
            bodyPrefab.GetComponent<NetworkStateMachine>().stateMachines = Array.Empty<EntityStateMachine>();
            CharacterDeathBehavior death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (death) death.idleStateMachine = Array.Empty<EntityStateMachine>();
            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (hurt)
            {
                hurt.idleStateMachine = Array.Empty<EntityStateMachine>();
                hurt.targetStateMachine = null;
            }
        }

        /// <summary>
        /// The body's main machine: the one that dies and is stunned. Main state defaults to
        /// GenericCharacterMain, initial state to SpawnTeleporterState.
        /// </summary>
        public static void AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, mainStateType ?? typeof(GenericCharacterMain), initialStateType ?? typeof(SpawnTeleporterState));
            CharacterDeathBehavior death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (death) death.deathStateMachine = machine;
            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (hurt) hurt.targetStateMachine = machine;
        }

        /// <summary>
        /// A side machine (Idle by default) that stun and death may set idle.
        /// </summary>
        public static void AddEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType, bool addToHurt, bool addToDeath)
        {
            EntityStateMachine machine = AddMachine(bodyPrefab, machineName, mainStateType ?? typeof(Idle), initialStateType ?? typeof(Idle));
            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (addToHurt && hurt) Append(ref hurt.idleStateMachine, machine);
            CharacterDeathBehavior death = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (addToDeath && death) Append(ref death.idleStateMachine, machine);
        }

        private static EntityStateMachine AddMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(bodyPrefab, machineName);
            if (!machine) machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            machine.mainStateType = new SerializableEntityStateType(mainStateType);
            machine.initialStateType = new SerializableEntityStateType(initialStateType);
            NetworkStateMachine network = bodyPrefab.GetComponent<NetworkStateMachine>();
            Append(ref network.stateMachines, machine);
            return machine;
        }
    }
}
