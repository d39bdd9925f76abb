// Stand-in for Risk of Rain 2's CharacterBody (the game can't be had here): base stats with level
// growth and buff effects worked out by RecalculateStats (through the On.RoR2.CharacterBody hook),
// buffs with counts and timers, combat and aim timers, and the body's parts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public enum BuffIndex
    {
        None = -1
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public EliteDef eliteDef;

        public bool isElite => eliteDef;
    }

    public class CharacterBody : NetworkBehaviour, IOnTakeDamageServerReceiver
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1,
            ImmuneToExecutes = 32,
            IgnoreKnockback = 32768
        }

        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }

        private struct TimedBuff
        {
            public BuffIndex buffIndex;
            public float timer;
        }

        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyInventoryChangedGlobal;
        public event Action<GenericSkill> onSkillActivatedServer;

        public string baseNameToken;
        public string subtitleNameToken;
        public BodyIndex bodyIndex = BodyIndex.None;
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public Color bodyColor = Color.clear;
        public GameObject _defaultCrosshairPrefab;
        public GameObject preferredPodPrefab;
        public SerializableEntityStateType preferredInitialStateType;
        public HullClassification hullClassification;
        public Transform aimOriginTransform;
        public Transform coreTransform;
        public uint skinIndex;
        public bool isChampion;

        public float baseMaxHealth = 100f;
        public float baseRegen = 1f;
        public float baseMaxShield;
        public float baseMoveSpeed = 7f;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public float levelMaxHealth = 30f;
        public float levelRegen = 0.2f;
        public float levelMaxShield;
        public float levelMoveSpeed;
        public float levelJumpPower;
        public float levelDamage = 2.4f;
        public float levelAttackSpeed;
        public float levelCrit;
        public float levelArmor;

        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float regen { get; set; }
        public float maxShield { get; set; }
        public float moveSpeed { get; set; }
        public float acceleration { get; set; }
        public float jumpPower { get; set; }
        public float maxJumpHeight { get; set; }
        public int maxJumpCount { get; set; }
        public float damage { get; set; }
        public float attackSpeed { get; set; }
        public float crit { get; set; }
        public float armor { get; set; }

        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private bool statsDirty = true;
        private bool sprinting;
        private float aimTimer;
        private float outOfCombatStopwatch = float.PositiveInfinity;
        private float outOfDangerStopwatch = float.PositiveInfinity;
        private GameObject _masterObject;

        public CharacterMaster master { get; private set; }
        public Inventory inventory { get; private set; }
        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        public HurtBoxGroup hurtBoxGroup { get; private set; }
        public HurtBox mainHurtBox { get; private set; }
        public float radius { get; private set; }

        public GameObject masterObject
        {
            get => _masterObject;
            set
            {
                _masterObject = value;
                master = value ? value.GetComponent<CharacterMaster>() : null;
                inventory = master ? master.inventory : null;
                statsDirty = true;
            }
        }

        public bool isSprinting
        {
            get => sprinting;
            set
            {
                if (sprinting != value)
                {
                    sprinting = value;
                    statsDirty = true;
                }
            }
        }

        public bool hasEffectiveAuthority => Util.HasEffectiveAuthority(gameObject);
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public bool isBoss => master && master.isBoss;
        public bool isElite { get; private set; }
        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        public bool shouldAim => aimTimer > 0f && !isSprinting;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        public Vector3 footPosition
        {
            get
            {
                Vector3 position = transform.position;
                if (characterMotor)
                {
                    position.y -= characterMotor.capsuleHeight * 0.5f - characterMotor.capsuleCenter.y;
                }
                return position;
            }
        }

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            rigidbody = GetComponent<Rigidbody>();
            Transform model = modelLocator ? modelLocator.modelTransform : null;
            hurtBoxGroup = model ? model.GetComponent<HurtBoxGroup>() : null;
            mainHurtBox = hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;
            Collider collider = GetComponent<Collider>();
            radius = collider is CapsuleCollider capsule ? capsule.radius : collider is SphereCollider sphere ? sphere.radius : 1f;
        }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void Start()
        {
            if (master)
            {
                skillLocator?.ApplyLoadoutServer(master.loadout, bodyIndex);
                if (inventory)
                {
                    inventory.onInventoryChanged += OnInventoryChanged;
                }
            }
            RecalculateStats();
            master?.OnBodyStart(this);
            onBodyStartGlobal?.Invoke(this);
            if (inventory)
            {
                OnInventoryChanged();
            }
        }

        private void OnDestroy()
        {
            if (inventory)
            {
                inventory.onInventoryChanged -= OnInventoryChanged;
            }
        }

        private void OnInventoryChanged()
        {
            statsDirty = true;
            onBodyInventoryChangedGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            float deltaTime = Time.fixedDeltaTime;
            outOfCombatStopwatch += deltaTime;
            outOfDangerStopwatch += deltaTime;
            aimTimer = Mathf.Max(aimTimer - deltaTime, 0f);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timedBuff = timedBuffs[i];
                timedBuff.timer -= deltaTime;
                timedBuffs[i] = timedBuff;
                if (timedBuff.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(timedBuff.buffIndex);
                }
            }
            if (statsDirty)
            {
                RecalculateStats();
            }
        }

        public void MarkAllStatsDirty()
        {
            statsDirty = true;
        }

        public void SetAimTimer(float duration)
        {
            aimTimer = duration;
        }

        public void RecalculateStats()
        {
            On.RoR2.CharacterBody.InvokeRecalculateStats(this);
        }

        /// <summary>
        /// Stats here come only from base and level values, sprinting and Entangle; unlike the
        /// game's RecalculateStats, it reads no items from the inventory and no other buffs, so
        /// only hooks such as RecalculateStatsAPI change them further.
        /// </summary>
        internal void RecalculateStatsOrig()
        {
            statsDirty = false;
            if (teamComponent && master)
            {
                level = TeamManager.instance.GetTeamLevel(teamComponent.teamIndex);
            }
            float growth = level - 1f;
            float oldMaxHealth = maxHealth;
            float oldMaxShield = maxShield;
            maxHealth = baseMaxHealth + levelMaxHealth * growth;
            maxShield = baseMaxShield + levelMaxShield * growth;
            regen = baseRegen + levelRegen * growth;
            float speed = baseMoveSpeed + levelMoveSpeed * growth;
            if (isSprinting)
            {
                speed *= sprintingSpeedMultiplier;
            }
            if (HasBuff(RoR2Content.Buffs.Entangle))
            {
                speed = 0f;
            }
            moveSpeed = speed;
            acceleration = baseMoveSpeed > 0f && moveSpeed > 0f ? moveSpeed / baseMoveSpeed * baseAcceleration : baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * growth;
            maxJumpHeight = jumpPower * jumpPower / (2f * -Physics.gravity.y);
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * growth;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * growth;
            crit = baseCrit + levelCrit * growth;
            armor = baseArmor + levelArmor * growth;
            if (skillLocator)
            {
                foreach (GenericSkill skill in skillLocator.allSkills)
                {
                    skill.RecalculateMaxStock();
                }
            }
            if (healthComponent && NetworkServer.active)
            {
                if (maxHealth > oldMaxHealth)
                {
                    healthComponent.health += maxHealth - oldMaxHealth;
                }
                if (maxShield > oldMaxShield)
                {
                    healthComponent.shield += maxShield - oldMaxShield;
                }
                healthComponent.health = Mathf.Min(healthComponent.health, healthComponent.fullHealth);
                healthComponent.shield = Mathf.Min(healthComponent.shield, healthComponent.fullShield);
            }
        }

        public void OnTakeDamageServer(DamageReport damageReport)
        {
            if (damageReport.damageDealt > 0f)
            {
                outOfDangerStopwatch = 0f;
                outOfCombatStopwatch = 0f;
            }
        }

        public void OnSkillActivated(GenericSkill skill)
        {
            if (skill.isCombatSkill)
            {
                outOfCombatStopwatch = 0f;
            }
            if (NetworkServer.active)
            {
                onSkillActivatedServer?.Invoke(skill);
            }
        }

        public bool RollCrit()
        {
            return master && Util.CheckRoll(crit, master);
        }

        public T AddItemBehavior<T>(int stack) where T : ItemBehavior
        {
            T behavior = GetComponent<T>();
            if (stack > 0)
            {
                if (!behavior)
                {
                    behavior = gameObject.AddComponent<T>();
                    behavior.body = this;
                }
                behavior.stack = stack;
                return behavior;
            }
            if (behavior)
            {
                Destroy(behavior);
            }
            return null;
        }

        public string GetDisplayName()
        {
            return Language.GetString(baseNameToken);
        }

        public void SetBodyStateToPreferredInitialState()
        {
            Type stateType = preferredInitialStateType.stateType;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (stateType != null && stateType != typeof(Uninitialized) && machine)
            {
                machine.SetNextState(EntityStateMachine.InstantiateState(stateType));
            }
        }

        public int GetBuffCount(BuffIndex buffIndex)
        {
            return buffs.TryGetValue(buffIndex, out int count) ? count : 0;
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        }

        public bool HasBuff(BuffIndex buffIndex)
        {
            return GetBuffCount(buffIndex) > 0;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return buffDef && HasBuff(buffDef.buffIndex);
        }

        public void SetBuffCount(BuffIndex buffIndex, int newCount)
        {
            if (buffIndex == BuffIndex.None || GetBuffCount(buffIndex) == newCount)
            {
                return;
            }
            buffs[buffIndex] = newCount;
            statsDirty = true;
            BuffDef buffDef = BuffCatalog.GetBuffDef(buffIndex);
            if (buffDef && buffDef.isElite)
            {
                isElite = false;
                foreach (KeyValuePair<BuffIndex, int> pair in buffs)
                {
                    isElite |= pair.Value > 0 && BuffCatalog.GetBuffDef(pair.Key).isElite;
                }
            }
            // Each buff change is also logged to StandIn.Report, which the game's CharacterBody
            // does not do.
            StandIn.Report.Add("buff", $"{Util.CleanName(gameObject)}: {(buffDef ? buffDef.name : buffIndex.ToString())} x{newCount}");
        }

        /// <summary>
        /// This stub makes no server check, so buffs can be added anywhere; in the game, AddBuff is
        /// server-only and warns when called on a client.
        /// </summary>
        public void AddBuff(BuffIndex buffIndex)
        {
            if (buffIndex == BuffIndex.None)
            {
                return;
            }
            BuffDef buffDef = BuffCatalog.GetBuffDef(buffIndex);
            if (buffDef && !buffDef.canStack && HasBuff(buffIndex))
            {
                return;
            }
            SetBuffCount(buffIndex, GetBuffCount(buffIndex) + 1);
        }

        public void AddBuff(BuffDef buffDef)
        {
            AddBuff(buffDef ? buffDef.buffIndex : BuffIndex.None);
        }

        public void RemoveBuff(BuffIndex buffIndex)
        {
            if (HasBuff(buffIndex))
            {
                SetBuffCount(buffIndex, GetBuffCount(buffIndex) - 1);
            }
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            RemoveBuff(buffDef ? buffDef.buffIndex : BuffIndex.None);
        }

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None)
            {
                return;
            }
            BuffIndex buffIndex = buffDef.buffIndex;
            if (!buffDef.canStack)
            {
                int found = timedBuffs.FindIndex(t => t.buffIndex == buffIndex);
                if (found >= 0)
                {
                    timedBuffs[found] = new TimedBuff { buffIndex = buffIndex, timer = Mathf.Max(timedBuffs[found].timer, duration) };
                    return;
                }
                if (HasBuff(buffIndex))
                {
                    return;
                }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffIndex, timer = duration });
            AddBuff(buffIndex);
        }

        public void ClearTimedBuffs(BuffIndex buffIndex)
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].buffIndex == buffIndex)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buffIndex);
                }
            }
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            ClearTimedBuffs(buffDef ? buffDef.buffIndex : BuffIndex.None);
        }
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;

        /// <summary>
        /// Built by hand here, unlike the game's MonoMod-generated On hooks: the chain is rebuilt
        /// from the current subscribers on every call, with the last-subscribed hook outermost, so
        /// it runs first and its orig call reaches each earlier hook in turn and finally
        /// RecalculateStatsOrig.
        /// </summary>
        internal static void InvokeRecalculateStats(global::RoR2.CharacterBody self)
        {
            orig_RecalculateStats call = body => body.RecalculateStatsOrig();
            if (RecalculateStats != null)
            {
                foreach (hook_RecalculateStats hook in RecalculateStats.GetInvocationList())
                {
                    orig_RecalculateStats inner = call;
                    call = body => hook(inner, body);
                }
            }
            call(self);
        }
    }
}
