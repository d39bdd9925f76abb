using System.Collections.Generic;
using EntityStates;
using KizunaMod;
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Ogi
{
    // Drives the blast of a body that has an Ogi definition registered for its body name: the cast key for players,
    // an automatic cast at a full gauge for AI, and the gauge buff mirrored from the banked charge.
    public class OgiController : MonoBehaviour
    {
        /// <summary>
        /// Keyed by body name; registering the same name again replaces the earlier definition.
        /// </summary>
        static readonly Dictionary<string, OgiDefinition> definitions = new Dictionary<string, OgiDefinition>();

        public static void Register(OgiDefinition definition)
        {
            definitions[definition.bodyName] = definition;
            // Adds the blast to the shared skill list; the key label falls back to "X" for a body
            // without a cast key.
            KizunaSkillList.Register(definition.bodyName, () => new[]
            {
                KizunaSkillList.Key(definition.icon, definition.nameToken, definition.descriptionToken,
                    definition.color, Config.KeyLabel(definition.key != null ? definition.key.Value.MainKey.ToString() : "X", true))
            });
        }

        public static OgiDefinition DefinitionOf(CharacterBody body)
        {
            // A missing body, or one without a catalog index, has no definition.
            if (!body || body.bodyIndex == BodyIndex.None) return null;
            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            OgiDefinition definition;
            return bodyName != null && definitions.TryGetValue(bodyName, out definition) ? definition : null;
        }

        // The banked charge as shown by the gauge buff.
        public static int Gauge(CharacterBody body)
        {
            OgiDefinition definition = DefinitionOf(body);
            // Read from the buff rather than the gauge, so it works on clients too; it is the
            // whole-number part of the banked charge.
            return definition != null && definition.gaugeBuff ? body.GetBuffCount(definition.gaugeBuff) : 0;
        }

        // How charged a blast is right now: 0 at the cast floor, 1 at full.
        public static float Power(CharacterBody body, float gauge)
        {
            OgiDefinition definition = DefinitionOf(body);
            // Example with the defaults (floor 25, max 100): gauge 62.5 gives (62.5 - 25) / 75 =
            // 0.5, and anything at or below 25 gives 0. Max(1, ...) keeps the divisor positive
            // when gaugeMax is not above powerFloor.
            return definition == null ? 0f : Mathf.Clamp01((gauge - definition.powerFloor) / Mathf.Max(1f, definition.gaugeMax - definition.powerFloor));
        }

        // True while the blast's machine is in one of the blast's own states.
        public static bool Busy(CharacterBody body)
        {
            OgiController controller = body ? body.GetComponent<OgiController>() : null;
            return controller && controller.machine && controller.machine.state is IOgiState;
        }

        public static bool CanCast(CharacterBody body)
        {
            OgiDefinition definition = DefinitionOf(body);
            // Checks the mirrored buff, so a banked 49.9 reads as 49 and misses a threshold of 50.
            return definition != null && body.healthComponent && body.healthComponent.alive && !Busy(body) &&
                   body.GetBuffCount(definition.gaugeBuff) >= definition.castThreshold;
        }

        public OgiDefinition definition;
        CharacterBody body;
        EntityStateMachine machine;      // the machine the blast runs on
        EntityStateMachine bodyMachine;  // the body's Body machine

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        void Start()
        {
            // A body whose name was never registered keeps a null definition, and the controller
            // then does nothing.
            definition = DefinitionOf(body);
            if (definition != null)
            {
                machine = EntityStateMachine.FindByCustomName(gameObject, definition.machineName);
            }
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        void Update()
        {
            // Only the side with authority over the body reads the key.
            if (definition == null || !body || !body.hasEffectiveAuthority || !KeyPressed())
            {
                return;
            }
            // A press during a running blast goes to that state's Again instead of starting a new
            // cast.
            if (machine && machine.state is IOgiState state)
            {
                state.Again();
            }
            else if (CanCast(body))
            {
                Cast();
            }
        }

        void Cast()
        {
            if (definition.castState == null || !machine)
            {
                return;
            }
            // Goes through the machine's interrupt rules at the definition's priority, so a state
            // that resists that priority keeps running.
            machine.SetInterruptState(definition.castState(), definition.priority);
        }

        // Server side. Mirrors the banked gauge into the buff, and lets an AI master cast at a full gauge
        // while it has an enemy.
        void FixedUpdate()
        {
            if (!NetworkServer.active || definition == null || !body)
            {
                return;
            }
            OgiGauge gauge = OgiGauge.Of(body);
            if (!gauge) return;

            // Floored: the buff only counts whole points.
            int banked = Mathf.FloorToInt(gauge.value);
            // Written only on change, so the buff is not resent every tick.
            if (body.GetBuffCount(definition.gaugeBuff) != banked)
            {
                body.SetBuffCount(definition.gaugeBuff.buffIndex, banked);
            }

            CharacterMaster master = body.master;
            // AI casts only when the gauge is full, not just past the threshold, only in combat,
            // and only while its Body machine is in its main state.
            if (master && !master.playerCharacterMasterController && gauge.value >= definition.gaugeMax &&
                !body.outOfCombat && body.hasEffectiveAuthority && CanCast(body) && bodyMachine && bodyMachine.IsInMainState())
            {
                BaseAI ai = master.GetComponent<BaseAI>();
                if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject)
                {
                    Cast();
                }
            }
        }

        // The cast key or the controller's d-pad. Ignored while a UI element is selected or the pause screen is open.
        bool KeyPressed()
        {
            if (definition.key == null) return false;
            CharacterMaster master = body.master;
            PlayerCharacterMasterController player = master ? master.playerCharacterMasterController : null;
            LocalUser user = player && player.networkUser ? player.networkUser.localUser : null;
            if (user == null) return false;
            // Either the configured key or the controller's d-pad counts as a press.
            if (!Config.GetKeyPressed(definition.key.Value) && !Config.DPadPressed(user, true)) return false;
            if (user.eventSystem && user.eventSystem.currentSelectedGameObject) return false;
            return !PauseManager.PauseScreenIsOpen();
        }
    }
}
