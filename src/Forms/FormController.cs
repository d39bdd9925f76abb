using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using HG.BlendableTypes;
using KizunaMod;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Ogi;

namespace NarutoSixPathsMod.Forms
{
    /// <summary>
    /// One per body. It shows the form on the model and swaps skills everywhere, drains the gauge
    /// on the server, reads the key on the local user, and starts bots' forms.
    /// </summary>
    public class FormController : MonoBehaviour
    {
        /// <summary>
        /// A press within 0.6 s of the form showing does not end it, so one press cannot enter and
        /// leave.
        /// </summary>
        private const float minimumFormAge = 0.6f;
        /// <summary>
        /// How long the local showing may run ahead of the buff, or linger after leaving. If the
        /// buff never arrives within 1.5 s, Refresh takes the form back off.
        /// </summary>
        private const float pendingTime = 1.5f;
        /// <summary>
        /// Used both as the camera override's priority and as its blend time in seconds.
        /// </summary>
        private const float cameraBlend = 0.5f;

        public FormDefinition definition;

        private CharacterBody body;
        private EntityStateMachine bodyMachine;
        private EntityStateMachine weaponMachine;
        private Transform model;
        private Animator animator;
        private bool shown;
        private float shownAt;
        /// <summary>
        /// -1 means no window is open, since Time.time is never below it.
        /// </summary>
        private float pendingUntil = -1f;
        private float leavingUntil = -1f;
        // the phase whose skills and model are showing, so the form changes when damage does
        private int shownPhase;
        // each slot's stock and recharge, kept for the set that is not showing
        private readonly SkillState[] ownSkills = new SkillState[4];
        private readonly SkillState[] formSkills = new SkillState[4];
        // the skills that were swapped in, so the swap back outs exactly what went in
        private SkillDef[] overriddenWith;
        private bool cameraOverridden;
        private CameraTargetParams.CameraParamsOverrideHandle cameraHandle;
        private GameObject aura;
        private Vector3 modelScale = Vector3.one;
        /// <summary>
        /// Which way SwapSkills last went, so a repeated call in the same direction does nothing.
        /// </summary>
        private bool overridden;

        private static readonly Dictionary<string, List<FormDefinition>> definitions = new Dictionary<string, List<FormDefinition>>();

        public static void Register(FormDefinition definition)
        {
            if (!definitions.TryGetValue(definition.bodyName, out List<FormDefinition> list))
            {
                list = new List<FormDefinition>();
                definitions[definition.bodyName] = list;

                string bodyName = definition.bodyName;
                // The lobby panel is registered once per body, on its first definition. The body
                // name is captured on its own so later definitions share it. With no matching
                // form, the panel falls back to the Ogi rows.
                KizunaSkillList.Register(bodyName, () =>
                    LobbyChoice(bodyName) is FormDefinition form
                        ? LobbyRows(form)
                        : OgiController.LobbyRows(bodyName));
            }

            list.Add(definition);
        }

        // the form the lobby pick chose, so the panel shows what the player will load with
        private static FormDefinition LobbyChoice(string bodyName)
        {
            if (!definitions.TryGetValue(bodyName, out List<FormDefinition> list) || list.Count == 0) return null;

            SkillDef picked = FormChoice.LobbyPick(bodyName);
            if (!picked) return null;

            return list.Find(form => form.choice && form.choice == picked);
        }

        // a key row for the form and for each phase with its own name, each followed by that phase's skills
        private static IEnumerable<KizunaSkillList.Row> LobbyRows(FormDefinition definition)
        {
            if (definition == null) yield break;

            ConfigEntry<KeyboardShortcut> key = definition.key;
            // Without a key config, the panel labels the form with X.
            string label = Config.KeyLabel(key == null ? "X" : key.Value.MainKey.ToString(), true);

            // Without phaseSkills there is one pass, which uses the base skill set.
            int phases = definition.phaseSkills != null ? definition.phaseSkills.Length : 1;
            for (int phase = 0; phase < phases; phase++)
            {
                // each phase carries its own name and description
                Sprite icon = definition.phaseIcons != null && phase < definition.phaseIcons.Length && definition.phaseIcons[phase]
                    ? definition.phaseIcons[phase]
                    : definition.icon;
                string nameToken = definition.phaseNameTokens != null && phase < definition.phaseNameTokens.Length && definition.phaseNameTokens[phase] != null
                    ? definition.phaseNameTokens[phase]
                    : definition.nameToken;
                string descriptionToken = definition.phaseDescriptionTokens != null && phase < definition.phaseDescriptionTokens.Length && definition.phaseDescriptionTokens[phase] != null
                    ? definition.phaseDescriptionTokens[phase]
                    : definition.descriptionToken;

                // later phases are written out only where they carry a name of their own
                if (phase == 0 || nameToken != definition.nameToken)
                    yield return KizunaSkillList.Key(icon, nameToken, descriptionToken, definition.color, label);

                SkillDef[] skills = definition.Skills(phase);
                for (int i = 0; i < skills.Length; i++)
                {
                    SkillDef def = skills[i];
                    // Empty slots in a phase's set are left out of the panel.
                    if (!def) continue;

                    yield return KizunaSkillList.Skill(def, definition.color);
                }
            }
        }

        public static FormDefinition DefinitionOf(CharacterBody body)
        {
            if (!body || body.bodyIndex == BodyIndex.None) return null;

            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);
            if (bodyName == null || !definitions.TryGetValue(bodyName, out List<FormDefinition> list) || list.Count == 0) return null;

            // the form the player picked on the character screen, not any one there could be
            SkillDef chosen = FormChoice.Picked(body);
            // No pick means no form, even when definitions exist for the body.
            if (!chosen) return null;

            for (int i = 0; i < list.Count; i++)
            {
                // A definition without a choice never matches. If two share one choice, the first
                // registered wins.
                if (list[i].choice && list[i].choice == chosen) return list[i];
            }

            return null;
        }

        // whether the form is showing on the character, which can run ahead of the buff
        public static bool Shown(CharacterBody body)
        {
            FormController controller = body ? body.GetComponent<FormController>() : null;
            return controller && controller.shown;
        }

        public static bool Transformed(CharacterBody body)
        {
            FormDefinition definition = DefinitionOf(body);
            // Goes by the buff alone. Shown goes by the model, and the two differ during the
            // pending and leaving windows.
            return definition != null && definition.formBuff && body.HasBuff(definition.formBuff);
        }

        public static bool CanEnter(CharacterBody body)
        {
            FormDefinition definition = DefinitionOf(body);
            if (definition == null || !body.healthComponent || !body.healthComponent.alive) return false;
            // Checking the showing as well as the buff keeps a second request from going out while
            // the buff is still on its way.
            if (body.HasBuff(definition.formBuff) || Shown(body)) return false;
            // Counts gaugeBuff stacks. With the default threshold of 25, that is 25 stacks.
            return body.GetBuffCount(definition.gaugeBuff) >= definition.enterThreshold;
        }

        public static void RequestEnter(CharacterBody body)
        {
            FormDefinition definition = DefinitionOf(body);
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            if (definition == null || definition.enterState == null || !machine) return;

            // Entering is sent at PrioritySkill and leaving at Skill, so entering can cut into
            // states that leaving waits out.
            machine.SetInterruptState(definition.enterState(), InterruptPriority.PrioritySkill);
        }

        public static void RequestExit(CharacterBody body)
        {
            FormDefinition definition = DefinitionOf(body);
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            if (definition == null || definition.exitState == null || !machine) return;

            machine.SetInterruptState(definition.exitState(), InterruptPriority.Skill);
        }

        // the toggle shows the form on the character at once, the buff gets there a few frames later
        // over the wire, so the showing follows the key through the delay
        public static void ShowNow(GameObject bodyObject, bool on)
        {
            FormController controller = bodyObject ? bodyObject.GetComponent<FormController>() : null;
            if (!controller) return;

            if (on)
            {
                // Each direction closes the other's window, so a quick second press is not undone
                // by the first one's timer.
                controller.pendingUntil = Time.time + pendingTime;
                controller.leavingUntil = -1f;
            }
            else
            {
                controller.leavingUntil = Time.time + pendingTime;
                controller.pendingUntil = -1f;
            }

            // track it immediately, the buff change reaches here a few frames later
            controller.Refresh();
        }

        public static void ServerEnter(CharacterBody body)
        {
            FormDefinition definition = DefinitionOf(body);
            // Server only. It does nothing when the buff is already on, so repeated calls add one
            // buff at most.
            if (!NetworkServer.active || definition == null || body.HasBuff(definition.formBuff)) return;

            body.AddBuff(definition.formBuff);
            definition.onServerEnter?.Invoke(body);
        }

        public static void ServerExit(CharacterBody body)
        {
            FormDefinition definition = DefinitionOf(body);
            if (!NetworkServer.active || definition == null || !body.HasBuff(definition.formBuff)) return;

            // The buff comes off before any callback, so the callbacks see the body already out of
            // the form.
            body.RemoveBuff(definition.formBuff);
            OgiGauge gauge = OgiGauge.Of(body);

            // dying spends the rest as usual, so it reads the leftover before anything drops it
            bool alive = body.healthComponent && body.healthComponent.alive;
            definition.onServerExit?.Invoke(body);
            // Values at or under 0.01 count as empty, so float residue from the drain is not
            // treated as leftover.
            if (gauge && gauge.value <= 0.01f && alive) definition.onServerRanDry?.Invoke(body);

            if (gauge && gauge.value > 0.01f && alive)
            {
                // With 40 left of a 100 gauge, fraction is 0.4. The gauge is zeroed before the
                // callback, so the leftover is handed out once.
                float fraction = Mathf.Clamp01(gauge.value / definition.gaugeMax);
                gauge.value = 0f;
                definition.onServerLeftover?.Invoke(body, fraction);
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            // Resolved in Start, once the body has its index and skills. This overwrites anything
            // assigned to the public field.
            definition = DefinitionOf(body);
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            model = body.modelLocator ? body.modelLocator.modelTransform : null;

            if (model)
            {
                animator = model.GetComponent<Animator>();
                // The scale is taken once, so the form's scale always multiplies the original and
                // never compounds.
                modelScale = model.localScale;
            }
        }

        private void Update()
        {
            if (definition == null || !body) return;

            Refresh();

            // the model and the skills roll over when the damage does
            if (shown && definition.phaseOf != null && definition.Phase(body) != shownPhase) ChangePhase(definition.Phase(body));

            if (animator && definition.animatorParameter != null)
                animator.SetFloat(definition.animatorParameter, shown ? AnimatorValue() : 0f);

            // Only the body's own local user starts or ends the form by key. Everything above also
            // runs on other clients.
            if (!body.hasEffectiveAuthority || !KeyPressed()) return;

            if (shown)
            {
                if (Time.time - shownAt >= minimumFormAge) RequestExit(body);
            }
            else if (CanEnter(body))
            {
                RequestEnter(body);
            }
        }

        // the buff arrives a moment after the form asks for it, so the pending window covers the gap
        private void Refresh()
        {
            if (definition == null || !body) return;

            bool has = body.HasBuff(definition.formBuff);
            if (has) pendingUntil = -1f;
            else leavingUntil = -1f;

            // Example: with no buff and pendingUntil 1 s ahead, the form shows. With the buff on
            // but leavingUntil ahead, it stays hidden.
            bool wanted = (has || Time.time < pendingUntil) && Time.time >= leavingUntil;
            if (wanted != shown) Show(wanted);
        }

        // the drain and the gauge belong to the server, the client only shows the buffs as they arrive
        private void FixedUpdate()
        {
            if (!NetworkServer.active || definition == null || !body) return;

            OgiGauge gauge = OgiGauge.Of(body);
            if (!gauge) return;

            bool has = body.HasBuff(definition.formBuff);
            if (has)
            {
                // At the default 5 per second, a full 100 gauge lasts 20 seconds, whatever the
                // fixed step.
                gauge.value = Mathf.Max(0f, gauge.value - definition.drainPerSecond * Time.fixedDeltaTime);
                // has stays true for the rest of this tick, so a bot cannot re-enter in the same
                // step.
                if (gauge.value <= 0f) ServerExit(body);
            }

            // a bot forms on the gauge alone, one already in combat, with an enemy in sight
            CharacterMaster master = body.master;
            // Bots wait for a full gauge, not enterThreshold, and only from the main body state,
            // so their own skills are not cut into.
            if (!has
                && master && !master.playerCharacterMasterController
                && gauge.value >= definition.gaugeMax
                && !body.outOfCombat && body.hasEffectiveAuthority
                && CanEnter(body) && bodyMachine && bodyMachine.IsInMainState())
            {
                BaseAI ai = master.GetComponent<BaseAI>();
                if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject) RequestEnter(body);
            }
        }

        private float AnimatorValue()
        {
            return definition.animatorValueOf != null ? definition.animatorValueOf(body) : 1f;
        }

        // the phase the damage turned to while a form is up, the model and the skills rolling over to
        // the next one in line
        private void ChangePhase(int phase)
        {
            // take off the old phase's skills, then put the new phase's in
            SwapSkills(false);
            // Going off uses overriddenWith, so the old phase's skills come out before shownPhase
            // moves on.
            shownPhase = phase;
            SwapSkills(true);

            ChildLocator children = model ? model.GetComponent<ChildLocator>() : null;
            if (children)
            {
                string[] skin = definition.formSkinRenderers?.Invoke(body);
                // Only the form's parts are reset here, because the normal parts stay hidden while
                // the form shows.
                foreach (string name in definition.formRenderers)
                    SetActive(children, name, skin == null || Array.IndexOf(skin, name) >= 0);
            }

            // Off then on re-reads cameraOf for the new phase.
            UpdateCamera(false);
            UpdateCamera(true);
            definition.onPhaseChanged?.Invoke(body, model, phase);

            // the skill swap ends what the old skill was mid-cast on
            if (body.hasEffectiveAuthority) EndFormStates();
        }

        private void Show(bool on)
        {
            shown = on;
            // Reset both ways, so minimumFormAge also counts from a drop.
            shownAt = Time.time;
            // The phase is fixed before SwapSkills, which picks its set from shownPhase.
            if (on) shownPhase = definition.Phase(body);

            ChildLocator children = model ? model.GetComponent<ChildLocator>() : null;

            // with the form on, the form's parts show in place of the normal ones, back when it drops
            if (children)
            {
                string[] skin = definition.formSkinRenderers?.Invoke(body);
                foreach (string name in definition.formRenderers)
                    SetActive(children, name, on && (skin == null || Array.IndexOf(skin, name) >= 0));

                string[] normal = definition.skinRenderers?.Invoke(body);
                foreach (string name in definition.normalRenderers)
                    SetActive(children, name, !on && (normal == null || Array.IndexOf(normal, name) >= 0));
            }

            if (model) model.localScale = on ? modelScale * definition.modelScale : modelScale;

            if (animator && definition.animatorParameter != null)
                animator.SetFloat(definition.animatorParameter, on ? AnimatorValue() : 0f);

            // Skills go back before EndFormStates, so the states restart under the normal skills.
            SwapSkills(on);
            UpdateCamera(on);
            UpdateAura(on, children);
            definition.onVisuals?.Invoke(body, model, on);

            // the weapon skill is still mid-cast when the form goes, so it is ended rather than
            // left to run out under the wrong skills
            if (!on && body.hasEffectiveAuthority) EndFormStates();
        }

        private static void SetActive(ChildLocator children, string name, bool active)
        {
            Transform child = children.FindChild(name);
            if (child) child.gameObject.SetActive(active);
        }

        // the form's skills go in as contextual overrides, the character's normal skills are
        // only kept, so they come straight back
        private void SwapSkills(bool on)
        {
            SkillLocator locator = body.skillLocator;
            // Applying the same direction twice would save the override's stock as the character's
            // own.
            if (!locator || overridden == on) return;
            overridden = on;

            GenericSkill[] slots = { locator.primary, locator.secondary, locator.utility, locator.special };

            // Going off removes exactly what went on. Skills(shownPhase) is used only when nothing
            // was recorded.
            SkillDef[] source = on ? definition.Skills(shownPhase) : overriddenWith ?? definition.Skills(shownPhase);
            overriddenWith = on ? source : null;

            for (int i = 0; i < slots.Length; i++)
            {
                GenericSkill slot = slots[i];
                SkillDef skill = source[i];
                if (!slot || !skill) continue;

                if (on)
                {
                    ownSkills[i] = Save(slot);
                    slot.SetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Contextual);
                    // On the first showing formSkills is unsaved, so the form's skills keep the
                    // stock they come with.
                    Restore(slot, formSkills[i]);
                }
                else
                {
                    formSkills[i] = Save(slot);
                    // Unsetting needs the same skill that was set, or the override stays on.
                    slot.UnsetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Contextual);
                    Restore(slot, ownSkills[i]);
                }
            }
        }

        // taking a skill off the slot drops its stock and recharge, so each is kept and given back
        // after what time passed
        private static SkillState Save(GenericSkill skill)
        {
            return new SkillState { saved = true, stock = skill.stock, stopwatch = skill.rechargeStopwatch, time = Time.time };
        }

        private static void Restore(GenericSkill skill, SkillState state)
        {
            if (!state.saved) return;

            int maxStock = skill.maxStock;
            // The saved stock is capped to the slot's current maximum.
            int stock = Mathf.Min(state.stock, maxStock);
            // Time spent away counts as recharge. Example: interval 4 s, stopwatch 1, 10 s away,
            // stock 0 of 3 gives stock 2 and stopwatch 3.
            float stopwatch = state.stopwatch + (Time.time - state.time);

            float interval = skill.finalRechargeInterval;
            // A rechargeStock of 0 is taken as 1, so the loop always advances.
            int refill = Mathf.Max(1, skill.rechargeStock);
            // A zero interval skips the loop, which would otherwise never end.
            if (interval > 0f)
            {
                while (stock < maxStock && stopwatch >= interval)
                {
                    stopwatch -= interval;
                    stock = Mathf.Min(maxStock, stock + refill);
                }
            }

            // A full slot starts its next recharge from zero.
            if (stock >= maxStock) stopwatch = 0f;

            skill.stock = stock;
            skill.rechargeStopwatch = stopwatch;
        }

        // a skill takes a pose at the time it begins, so coming off it mid-cast leaves the
        // wrong one standing until something else changes it
        private void EndFormStates()
        {
            foreach (EntityStateMachine machine in new[] { bodyMachine, weaponMachine })
            {
                if (!machine) continue;
                // Only states marked IFormState are ended. Anything else keeps running.
                if (machine.state is IFormState) machine.SetNextStateToMain();
            }
        }

        // the form moves the camera to its own position and pivot height, as an override on the
        // body's own params
        private void UpdateCamera(bool on)
        {
            CameraTargetParams targetParams = GetComponent<CameraTargetParams>();
            // A zero cameraPosition with no cameraOf means the form leaves the camera alone.
            if (!targetParams || definition.cameraPosition == Vector3.zero && definition.cameraOf == null) return;

            // only the local user drives the shared camera
            if (on && !cameraOverridden && body.hasEffectiveAuthority && targetParams.cameraParams)
            {
                CharacterCameraParamsData data = targetParams.cameraParams.data;

                (Vector3 position, float pivot) = definition.cameraOf != null
                    ? definition.cameraOf(body)
                    : (definition.cameraPosition, definition.cameraPivotOffset);

                data.idealLocalCameraPos = position;
                data.pivotVerticalOffset = pivot;

                cameraHandle = targetParams.AddParamsOverride(
                    new CameraTargetParams.CameraParamsOverrideRequest
                    {
                        cameraParamsData = data,
                        priority = cameraBlend
                    },
                    cameraBlend);

                cameraOverridden = true;
            }
            else if (!on && cameraOverridden)
            {
                targetParams.RemoveParamsOverride(cameraHandle, cameraBlend);
                cameraOverridden = false;
            }
        }

        // the aura stays out for a second once the form goes, so the smoke can thin out
        // instead of the whole thing vanishing with the buff
        private void UpdateAura(bool on, ChildLocator children)
        {
            if (on && !aura && definition.auraPrefab)
            {
                Transform parent = children ? children.FindChild(definition.auraChild) : null;
                // Without the named child, the aura sits on the body's own transform.
                aura = Instantiate(definition.auraPrefab, parent ? parent : transform);
                aura.transform.localPosition = Vector3.zero;
                aura.transform.localRotation = Quaternion.identity;
            }
            else if (!on && aura)
            {
                foreach (ParticleSystem particles in aura.GetComponentsInChildren<ParticleSystem>())
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);

                // The field is cleared at once, so a new showing makes a fresh aura while the old
                // one fades.
                Destroy(aura, 1f);
                aura = null;
            }
        }

        private bool KeyPressed()
        {
            if (definition.key == null) return false;

            CharacterMaster master = body.master;
            PlayerCharacterMasterController player = master ? master.playerCharacterMasterController : null;
            LocalUser user = player && player.networkUser ? player.networkUser.localUser : null;
            // A body with no local user, such as a bot or a remote player, never reads a key.
            if (user == null) return false;

            // Either the configured key or the pad's d-pad input counts.
            if (!Config.GetKeyPressed(definition.key.Value) && !Config.DPadPressed(user, true)) return false;

            // not while a menu has something selected, and not while paused
            if (user.eventSystem && user.eventSystem.currentSelectedGameObject) return false;

            return !PauseManager.PauseScreenIsOpen();
        }

        private void OnDestroy()
        {
            if (aura) Destroy(aura);

            if (cameraOverridden && body)
            {
                CameraTargetParams targetParams = GetComponent<CameraTargetParams>();
                // Removed with no blend, since the body is going away.
                if (targetParams) targetParams.RemoveParamsOverride(cameraHandle, 0f);
            }
        }

        /// <summary>
        /// A default value has saved false, so Restore leaves the slot as it is.
        /// </summary>
        private struct SkillState
        {
            public bool saved;
            public int stock;
            public float stopwatch;
            public float time;
        }
    }
}
