// Stand-in for Risk of Rain 2's monster AI (the game can't be had here): BaseAI on a master finds
// the nearest living enemy, picks the first of its AISkillDrivers (in the order they sit on the
// master) whose conditions hold, and drives its body's input bank: moving straight at the target
// (no navigation mesh here), aiming, and pressing the driver's skill.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType
        {
            /// <summary>
            /// Only CurrentEnemy exists here, while the game's enum has more target types;
            /// EvaluateSkillDrivers skips any driver whose moveTargetType is not CurrentEnemy.
            /// </summary>
            CurrentEnemy
        }

        public enum MovementType
        {
            Stop,
            ChaseMoveTarget,
            StrafeMovetarget,
            FleeMoveTarget
        }

        public enum AimType
        {
            None,
            AtMoveTarget,
            AtCurrentEnemy,
            /// <summary>
            /// This stub has no leader to aim at: Drive aims AtCurrentLeader at the current enemy,
            /// as it does every aim type but None and MoveDirection, unlike the game, where it aims
            /// at the leader.
            /// </summary>
            AtCurrentLeader,
            MoveDirection
        }

        public enum ButtonPressType
        {
            Hold,
            Abstain,
            TapContinuous
        }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public bool requireSkillReady;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public bool selectionRequiresOnGround;
        public bool selectionRequiresAimTarget;
        public int maxTimesSelected = -1;
        public TargetType moveTargetType;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimTargetLoS;
        public bool activationRequiresAimConfirmation;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtMoveTarget;
        public ButtonPressType buttonPressType;
        public bool shouldSprint;
        public bool noRepeat;

        public int timesSelected { get; set; }
    }

    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            private GameObject _gameObject;

            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }
            public HurtBox bestHurtBox { get; set; }
            public bool hasLoS { get; set; }

            public GameObject gameObject
            {
                get => _gameObject;
                set
                {
                    _gameObject = value;
                    characterBody = value ? value.GetComponent<CharacterBody>() : null;
                    healthComponent = characterBody ? characterBody.healthComponent : null;
                    bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
                }
            }

            public Vector3 position => characterBody ? characterBody.corePosition : _gameObject.transform.position;
        }

        private const float driverUpdatePeriod = 0.2f;

        public bool fullVision;
        public bool neverRetaliateFriendlies;
        public float enemyAttentionDuration = 5f;
        public float aimVectorDampTime = 0.2f;
        public float aimVectorMaxSpeed = 180f;

        public readonly Target currentEnemy = new Target();
        public float enemyAttention { get; set; }
        public CharacterMaster master { get; private set; }
        public CharacterBody body { get; private set; }
        public AISkillDriver skillDriverEvaluation { get; private set; }

        private AISkillDriver[] skillDrivers;
        private float driverTimer;
        private Vector3 aim;
        private bool tap;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
        }

        private void FixedUpdate()
        {
            body = master ? master.GetBody() : null;
            InputBankTest bank = body ? body.inputBank : null;
            if (!bank || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }
            float deltaTime = Time.fixedDeltaTime;
            enemyAttention -= deltaTime;
            if (!IsAlive(currentEnemy) || enemyAttention <= 0f)
            {
                currentEnemy.gameObject = FindNearestEnemy();
                enemyAttention = enemyAttentionDuration;
            }
            currentEnemy.hasLoS = IsAlive(currentEnemy) && HasLoS(currentEnemy.position);
            driverTimer -= deltaTime;
            if (driverTimer <= 0f)
            {
                driverTimer = driverUpdatePeriod;
                AISkillDriver chosen = EvaluateSkillDrivers();
                if (chosen && chosen != skillDriverEvaluation)
                {
                    chosen.timesSelected++;
                }
                skillDriverEvaluation = chosen;
            }
            Drive(bank, skillDriverEvaluation, deltaTime);
        }

        private static bool IsAlive(Target target)
        {
            return target.gameObject && target.healthComponent && target.healthComponent.alive;
        }

        private GameObject FindNearestEnemy()
        {
            TeamMask enemies = TeamMask.GetEnemyTeams(master.teamIndex);
            GameObject best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.teamComponent || !enemies.HasTeam(other.teamComponent.teamIndex)
                    || !other.healthComponent || !other.healthComponent.alive)
                {
                    continue;
                }
                float distance = (other.corePosition - body.corePosition).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = other.gameObject;
                }
            }
            return best;
        }

        private bool HasLoS(Vector3 point)
        {
            return !Physics.Linecast(body.aimOrigin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        private AISkillDriver EvaluateSkillDrivers()
        {
            foreach (AISkillDriver driver in skillDrivers)
            {
                if (!driver || !driver.enabled || (driver.noRepeat && driver == skillDriverEvaluation)
                    || (driver.maxTimesSelected >= 0 && driver.timesSelected >= driver.maxTimesSelected))
                {
                    continue;
                }
                GenericSkill skill = body.skillLocator ? body.skillLocator.GetSkill(driver.skillSlot) : null;
                if (driver.requireSkillReady && (!skill || !skill.IsReady()))
                {
                    continue;
                }
                if (driver.selectionRequiresOnGround && !(body.characterMotor && body.characterMotor.isGrounded))
                {
                    continue;
                }
                if (driver.moveTargetType != AISkillDriver.TargetType.CurrentEnemy || !IsAlive(currentEnemy))
                {
                    continue;
                }
                float distance = (currentEnemy.position - body.corePosition).magnitude;
                if (distance < driver.minDistance || distance > driver.maxDistance
                    || ((driver.selectionRequiresTargetLoS || driver.selectionRequiresAimTarget) && !currentEnemy.hasLoS))
                {
                    continue;
                }
                return driver;
            }
            return null;
        }

        private void Drive(InputBankTest bank, AISkillDriver driver, float deltaTime)
        {
            bool hasTarget = driver && IsAlive(currentEnemy);
            Vector3 toTarget = hasTarget ? currentEnemy.position - body.corePosition : Vector3.zero;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
            Vector3 move = Vector3.zero;
            if (hasTarget && flat.sqrMagnitude > 0.01f)
            {
                if (driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget)
                {
                    move = flat.normalized * driver.moveInputScale;
                }
                else if (driver.movementType == AISkillDriver.MovementType.FleeMoveTarget)
                {
                    move = -flat.normalized * driver.moveInputScale;
                }
                else if (driver.movementType == AISkillDriver.MovementType.StrafeMovetarget)
                {
                    move = Vector3.Cross(Vector3.up, flat.normalized) * driver.moveInputScale;
                }
            }
            bank.moveVector = move;
            Vector3 wantAim = bank.aimDirection;
            if (hasTarget && driver.aimType != AISkillDriver.AimType.None && toTarget.sqrMagnitude > 0.0001f)
            {
                wantAim = driver.aimType == AISkillDriver.AimType.MoveDirection && move != Vector3.zero ? move : toTarget;
            }
            // aimVectorDampTime is ignored in this stub, whereas the game damps the aim with it;
            // here the aim turns at a steady aimVectorMaxSpeed degrees per second, so at the
            // default 180 a 90-degree turn takes 0.5 s.
            aim = aim == Vector3.zero ? wantAim.normalized : Vector3.RotateTowards(aim, wantAim.normalized, aimVectorMaxSpeed * Mathf.Deg2Rad * deltaTime, 0f);
            bank.aimDirection = aim;
            bool press = hasTarget && driver.skillSlot != SkillSlot.None && driver.buttonPressType != AISkillDriver.ButtonPressType.Abstain
                && (!driver.activationRequiresTargetLoS || currentEnemy.hasLoS)
                && (!driver.activationRequiresAimTargetLoS || currentEnemy.hasLoS)
                && (!driver.activationRequiresAimConfirmation || Vector3.Angle(aim, toTarget) < 10f);
            if (press && driver.buttonPressType == AISkillDriver.ButtonPressType.TapContinuous)
            {
                tap = !tap;
                press = tap;
            }
            SkillSlot slot = press ? driver.skillSlot : SkillSlot.None;
            bank.skill1.PushState(slot == SkillSlot.Primary);
            bank.skill2.PushState(slot == SkillSlot.Secondary);
            bank.skill3.PushState(slot == SkillSlot.Utility);
            bank.skill4.PushState(slot == SkillSlot.Special);
            bank.sprint.PushState(driver && driver.shouldSprint);
            // This stub never presses jump, unlike the game's BaseAI, which jumps where its
            // navigation path needs it.
            bank.jump.PushState(false);
        }
    }
}
