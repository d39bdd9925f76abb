/*
 * Drives a gauge-powered special ability, called Ogi, for bodies whose names were registered with
 * a definition. A static registry maps body name to OgiDefinition, and Register also adds the
 * ability's row to KizunaSkillList. On the server, FixedUpdate floors the master's OgiGauge value
 * into a buff stack count, which is what Gauge, CanCast and the HUD read on every peer. It also
 * lets AI masters cast at a full gauge. On the peer with authority, Update turns a key press into
 * either Again() on a running IOgiState or a new cast through the named state machine.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KizunaMod;
using NarutoSixPathsMod.Modules;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Ogi
{
    public class OgiController : MonoBehaviour
    {
        public OgiDefinition definition;
        CharacterBody body;
        EntityStateMachine machine;
        EntityStateMachine bodyMachine;
        static readonly Dictionary<string, OgiDefinition> definitions = new Dictionary<string, OgiDefinition>();

        public static void Register(OgiDefinition definition)
        {
            // A second definition for the same body name replaces the first; the key label falls
            // back to "X" when no key config is set.
            definitions[definition.bodyName] = definition;
            KizunaSkillList.Register(definition.bodyName, () => new KizunaSkillList.Row[]
            {
                KizunaSkillList.Key(definition.icon, definition.nameToken, definition.descriptionToken, definition.color, Config.KeyLabel(definition.key != null ? definition.key.Value.MainKey.ToString() : "X")),
            });
        }

        public static IEnumerable<KizunaSkillList.Row> LobbyRows(string bodyName)
        {
            // Yields nothing for an unregistered body and exactly one row otherwise.
            if (!definitions.TryGetValue(bodyName, out OgiDefinition d)) yield break;
            yield return KizunaSkillList.Key(d.icon, d.nameToken, d.descriptionToken, d.color, Config.KeyLabel(d.key != null ? d.key.Value.MainKey.ToString() : "X"));
        }

        /// <summary>
        /// True whenever the body has any form definition, so both player input and AI casting skip
        /// it.
        /// </summary>
        public static bool StandsDown(CharacterBody body) => Forms.FormController.DefinitionOf(body) != null;

        public static OgiDefinition DefinitionOf(CharacterBody body)
        {
            // A missing body or one without a body index has no definition.
            if (!body || body.bodyIndex == BodyIndex.None) return null;
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            return name != null && definitions.TryGetValue(name, out OgiDefinition d) ? d : null;
        }

        public static int Gauge(CharacterBody body)
        {
            OgiDefinition d = DefinitionOf(body);
            return d != null && d.gaugeBuff != null ? body.GetBuffCount(d.gaugeBuff) : 0;
        }

        /// <summary>
        /// Maps the gauge linearly from powerFloor to gaugeMax onto 0..1. With the defaults 25 and
        /// 100, a gauge of 50 gives 25/75 ≈ 0.33, a gauge of 25 or less gives 0, and 100 gives 1.
        /// Max(1, …) keeps the divisor at least 1.
        /// </summary>
        public static float Power(CharacterBody body, float gauge)
        {
            OgiDefinition d = DefinitionOf(body);
            return d == null ? 0 : Mathf.Clamp01((gauge - d.powerFloor) / Mathf.Max(1, d.gaugeMax - d.powerFloor));
        }

        public static bool Busy(CharacterBody body)
        {
            OgiController c = body ? body.GetComponent<OgiController>() : null;
            // Busy only while the Ogi machine's current state implements IOgiState.
            return c && c.machine && c.machine.state is IOgiState;
        }

        public static bool CanCast(CharacterBody body)
        {
            OgiDefinition d = DefinitionOf(body);
            // Reads the buff count rather than OgiGauge, so it can be evaluated on clients as well
            // as the server.
            return d != null && body.healthComponent && body.healthComponent.alive && !Busy(body)
                && body.GetBuffCount(d.gaugeBuff) >= d.castThreshold;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        void Start()
        {
            definition = DefinitionOf(body);
            // With no definition the controller stays inert, because Update and FixedUpdate both
            // return early.
            if (definition != null) machine = EntityStateMachine.FindByCustomName(gameObject, definition.machineName);
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        void Update()
        {
            if (definition == null || !body || !body.hasEffectiveAuthority) return;
            if (StandsDown(body)) return;
            if (!KeyPressed()) return;

            if (machine)
            {
                // A press while a cast state holds the machine goes to that state's Again()
                // instead of starting a new cast.
                IOgiState state = machine.state as IOgiState;
                if (state != null)
                {
                    state.Again();
                    return;
                }
            }
            if (CanCast(body)) Cast();
        }

        void Cast()
        {
            if (definition.castState == null || !machine) return;
            // castState is a factory, so each cast gets a fresh state, interrupting at the
            // definition's priority.
            machine.SetInterruptState(definition.castState(), definition.priority);
        }

        // Server only: mirrors the gauge into the buff count. The AI casts at a full gauge
        // when it has an enemy to aim at.

        void FixedUpdate()
        {
            if (!NetworkServer.active || definition == null || !body) return;
            OgiGauge gauge = OgiGauge.Of(body);
            if (!gauge) return;

            // Floored, so a gauge of 49.9 shows 49 stacks and stays below the default cast
            // threshold of 50.
            int count = Mathf.FloorToInt(gauge.value);
            if (body.GetBuffCount(definition.gaugeBuff) != count)
                body.SetBuffCount(definition.gaugeBuff.buffIndex, count);

            CharacterMaster master = body.master;
            // AI casts only when the master is not a player and the gauge is at gaugeMax. The body
            // must be in combat, have no form, have authority, pass CanCast, and have its Body
            // machine in its main state.
            if (master && !master.playerCharacterMasterController && gauge.value >= definition.gaugeMax
                && !body.outOfCombat && !StandsDown(body) && body.hasEffectiveAuthority && CanCast(body)
                && bodyMachine && bodyMachine.IsInMainState())
            {
                BaseAI ai = master.GetComponent<BaseAI>();
                if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject) Cast();
            }
        }

        // The key or the d-pad, with no UI element selected and the pause screen closed.
        bool KeyPressed()
        {
            // With no key config nothing counts as pressed, not even the d-pad.
            if (definition.key == null) return false;
            CharacterMaster master = body.master;
            PlayerCharacterMasterController pc = master ? master.playerCharacterMasterController : null;
            LocalUser user = pc && pc.networkUser ? pc.networkUser.localUser : null;
            // AI bodies and remote players have no local user, so they never read input here.
            if (user == null) return false;
            if (!Config.GetKeyPressed(definition.key.Value) && !Config.DPadPressed(user)) return false;
            if (user.eventSystem && user.eventSystem.currentSelectedGameObject) return false;
            return !PauseManager.PauseScreenIsOpen();
        }
    }
}
