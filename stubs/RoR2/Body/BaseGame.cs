// Stand-in for the base game's own content (the game can't be had here): RoR2Content (the game's
// content pack provider) and DLC2Content with the buffs the sources use, and StandIn.BaseGame, which builds in code
// the game's prefabs the sources clone or spawn (the Commando body, some enemy bodies, the final boss,
// and masters), kept as inert assets under StandIn.Engine.AssetRoot.
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class RoR2Content : IContentPackProvider
    {
        public static class Buffs
        {
            /// <summary>
            /// Only these buffs and DLC2Content's DisableAllSkills exist in this stub, none with an
            /// icon set, unlike the game's RoR2Content.Buffs, which holds many more.
            /// </summary>
            public static readonly BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", false, false);
            public static readonly BuffDef Immune = Make("bdImmune", false, false);
            public static readonly BuffDef Entangle = Make("bdEntangle", false, true);
            public static readonly BuffDef AffixRed = Make("bdEliteFire", false, false, ScriptableObject.CreateInstance<EliteDef>());

            internal static BuffDef[] all => new[] { HiddenInvincibility, Immune, Entangle, AffixRed, DLC2Content.Buffs.DisableAllSkills };

            internal static BuffDef Make(string name, bool canStack, bool isDebuff, EliteDef eliteDef = null)
            {
                BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
                buffDef.name = name;
                buffDef.canStack = canStack;
                buffDef.isDebuff = isDebuff;
                buffDef.eliteDef = eliteDef;
                return buffDef;
            }
        }

        public string identifier => "RoR2.BaseContent";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            args.output.identifier = identifier;
            // The content pack here gets only the few bodies, masters, skills, families and buffs
            // built in this stub, and no items or equipment, unlike the game's base content pack.
            args.output.bodyPrefabs.Add(StandIn.BaseGame.bodyPrefabs);
            args.output.masterPrefabs.Add(StandIn.BaseGame.masterPrefabs);
            args.output.skillDefs.Add(StandIn.BaseGame.skillDefs);
            args.output.skillFamilies.Add(StandIn.BaseGame.skillFamilies);
            args.output.buffDefs.Add(Buffs.all);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            yield break;
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef DisableAllSkills = RoR2Content.Buffs.Make("bdDisableAllSkills", false, true);
        }
    }
}

namespace StandIn
{
    // Stand-in only: the base game's prefabs, built once on first use. GetPrefab takes a prefab name,
    // a resources path or an Addressables key ("CommandoBody", "Prefabs/CharacterBodies/CommandoBody",
    // "RoR2/Base/Commando/CommandoBody.prefab").
    public static class BaseGame
    {
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static readonly List<SkillDef> skills = new List<SkillDef>();
        private static readonly List<SkillFamily> families = new List<SkillFamily>();

        public static GameObject[] bodyPrefabs { get; }
        public static GameObject[] masterPrefabs { get; }
        public static SkillDef[] skillDefs => skills.ToArray();
        public static SkillFamily[] skillFamilies => families.ToArray();

        static BaseGame()
        {
            // The game's project settings: its gravity is 30 down.
            Physics.gravity = new Vector3(0f, -30f, 0f);
            bodyPrefabs = new[]
            {
                Body("CommandoBody", 110f, 12f, 7f, 0f, 0.5f, 1.82f, 100f, false),
                Body("LemurianBody", 80f, 11f, 8f, 0f, 1f, 2.5f, 100f, false),
                Body("BeetleBody", 80f, 12f, 6f, 0f, 0.8f, 1.5f, 80f, false),
                Body("GolemBody", 480f, 20f, 6f, 20f, 1.5f, 5.5f, 300f, false),
                Body("BrotherHurtBody", 1400f, 16f, 15f, 20f, 0.8f, 3.5f, 900f, true)
            };
            masterPrefabs = new[]
            {
                Master("CommandoMonsterMaster", false),
                Master("CommandoMaster", true)
            };
        }

        public static GameObject GetPrefab(string key)
        {
            string name = key.Substring(key.LastIndexOf('/') + 1);
            if (name.EndsWith(".prefab"))
            {
                name = name.Substring(0, name.Length - ".prefab".Length);
            }
            return prefabs.TryGetValue(name, out GameObject prefab) ? prefab : BaseProjectiles.Get(name);
        }

        internal static GameObject Asset(string name, Transform parent, int layer = 0)
        {
            GameObject gameObject = new GameObject(name) { layer = layer };
            gameObject.transform.SetParent(parent ? parent : Engine.AssetRoot.transform, false);
            return gameObject;
        }

        // The model's hurtbox group with the one hurtbox on the given object, the body's main bullseye.
        internal static HurtBoxGroup MainHurtBox(GameObject prefab, GameObject model, GameObject hurtBoxObject)
        {
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            HurtBox hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = prefab.GetComponent<HealthComponent>();
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            hurtBox.indexInGroup = 0;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            return group;
        }

        private static GameObject Body(string name, float health, float damage, float speed, float armor, float radius, float height, float mass, bool champion)
        {
            GameObject prefab = Asset(name, null);
            prefabs[name] = prefab;
            prefab.AddComponent<NetworkIdentity>();
            CharacterBody body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = name.Substring(0, name.Length - "Body".Length).Replace("Hurt", "").ToUpperInvariant() + "_BODY_NAME";
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed;
            body.baseArmor = armor;
            body.isChampion = champion;
            body.bodyFlags = champion ? CharacterBody.BodyFlags.IgnoreFallDamage : CharacterBody.BodyFlags.None;
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<HealthComponent>();
            CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            prefab.AddComponent<KinematicCharacterMotor>().Capsule = capsule;
            prefab.AddComponent<CharacterMotor>().mass = mass;
            prefab.AddComponent<InputBankTest>();

            Transform modelBase = Asset("ModelBase", prefab.transform).transform;
            modelBase.localPosition = new Vector3(0f, -height * 0.5f, 0f);
            // The model object gets no mesh or renderer, unlike the game's character prefabs,
            // which carry their own meshes, so nothing of these bodies is drawn.
            GameObject model = Asset("mdl" + name.Substring(0, name.Length - "Body".Length), modelBase);
            Animator animator = model.AddComponent<Animator>();
            model.AddComponent<ChildLocator>();
            model.AddComponent<CharacterModel>().body = body;
            model.AddComponent<AimAnimator>();
            GameObject hurtBoxObject = Asset("MainHurtbox", model.transform, LayerIndex.entityPrecise.intVal);
            hurtBoxObject.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
            CapsuleCollider hurtCapsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            hurtCapsule.radius = radius;
            hurtCapsule.height = height;
            MainHurtBox(prefab, model, hurtBoxObject).bullseyeCount = 1;
            foreach (string child in new[] { "Chest", "Head", "MuzzleLeft", "MuzzleRight" })
            {
                Asset(child, model.transform).transform.localPosition = new Vector3(0f, height * 0.7f, 0f);
            }

            CharacterDirection direction = prefab.AddComponent<CharacterDirection>();
            direction.targetTransform = modelBase;
            direction.modelAnimator = animator;
            direction.turnSpeed = 720f;
            ModelLocator modelLocator = prefab.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase;
            prefab.AddComponent<CameraTargetParams>();

            EntityStateMachine bodyMachine = Machine(prefab, "Body", typeof(GenericCharacterMain), name == "CommandoBody" ? typeof(SpawnTeleporterState) : typeof(GenericCharacterMain));
            EntityStateMachine weaponMachine = Machine(prefab, "Weapon", typeof(Idle), typeof(Idle));
            prefab.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            SkillLocator skillLocator = prefab.AddComponent<SkillLocator>();
            // Every body here gets the same four cooldowns, 1, 3, 4 and 9 seconds, unlike the
            // game, where each character's skills have their own.
            skillLocator.primary = Skill(prefab, name, "Primary", 1f);
            skillLocator.secondary = Skill(prefab, name, "Secondary", 3f);
            skillLocator.utility = Skill(prefab, name, "Utility", 4f);
            skillLocator.special = Skill(prefab, name, "Special", 9f);
            CharacterDeathBehavior death = prefab.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(name == "CommandoBody" ? typeof(EntityStates.Commando.DeathState) : typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };
            SetStateOnHurt setStateOnHurt = prefab.AddComponent<SetStateOnHurt>();
            setStateOnHurt.targetStateMachine = bodyMachine;
            setStateOnHurt.idleStateMachine = new[] { weaponMachine };
            setStateOnHurt.canBeHitStunned = false;
            return prefab;
        }

        private static EntityStateMachine Machine(GameObject prefab, string customName, System.Type main, System.Type initial)
        {
            EntityStateMachine machine = prefab.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.mainStateType = new SerializableEntityStateType(main);
            machine.initialStateType = new SerializableEntityStateType(initial);
            return machine;
        }

        // A slot whose only variant is a placeholder skill (it runs Idle on the Weapon machine).
        private static GenericSkill Skill(GameObject prefab, string bodyName, string slotName, float cooldown)
        {
            SkillDef skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skillDef.name = skillDef.skillName = bodyName + slotName;
            skillDef.activationState = new SerializableEntityStateType(typeof(Idle));
            skillDef.activationStateMachineName = "Weapon";
            skillDef.baseRechargeInterval = cooldown;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyName + slotName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skillDef } };
            skills.Add(skillDef);
            families.Add(family);
            GenericSkill skill = prefab.AddComponent<GenericSkill>();
            skill.skillName = slotName;
            skill._skillFamily = family;
            return skill;
        }

        private static GameObject Master(string name, bool player)
        {
            GameObject prefab = Asset(name, null);
            prefabs[name] = prefab;
            prefab.AddComponent<NetworkIdentity>();
            CharacterMaster master = prefab.AddComponent<CharacterMaster>();
            master.bodyPrefab = prefabs["CommandoBody"];
            master.teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
            prefab.AddComponent<Inventory>();
            prefab.AddComponent<MinionOwnership>();
            if (player)
            {
                prefab.AddComponent<PlayerCharacterMasterController>();
            }
            else
            {
                // The monster master gets BaseAI but no AISkillDriver components, unlike the
                // game's monster masters, so its EvaluateSkillDrivers finds nothing and Drive
                // leaves the body standing still with no skill pressed.
                prefab.AddComponent<BaseAI>();
            }
            return prefab;
        }
    }
}
