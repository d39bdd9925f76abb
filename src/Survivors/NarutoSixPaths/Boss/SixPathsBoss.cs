/*
 * Builds the Six Paths rival boss from a clone of the player's Naruto body and wires it into the
 * game. Init has to run first: it creates the hidden buffs, tokens and helper content, then the
 * body, then a master built on that body, and registers the master as a rival. Two global hooks
 * send every server damage report on the boss to its brain and tails, and give it extra armor and
 * damage while the Kurama buff is on. SpBossGuard reads the sphere and down buffs to reject or
 * raise incoming damage and to set the rival's pace. SixPathsBossLook turns the same Kurama buff,
 * or a short ShowNow window, into the visible Kurama form on every machine. Dev console commands
 * are put into the game console's catalog by reflection once the game has loaded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KizunaMod;
using NarutoSixPathsMod.Forms;
using NarutoSixPathsMod.Modules;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    /// <summary>
    /// The Six Paths rival boss: a giant copy of the player body with its own brain, guard,
    /// look and tails, a Kurama second phase, rewards, tokens and dev console commands.
    /// </summary>
    public static class SixPathsBoss
    {
        /// <summary>
        /// BODY and MASTER name the cloned prefabs, and TOKEN prefixes every language key that
        /// AddTokens adds and that the body and its rival faces point at.
        /// </summary>
        public const string BODY = "QuaneniaNarutoSixPathsBossBody";
        public const string MASTER = "QuaneniaNarutoSixPathsBossMaster";
        internal const string TOKEN = "QUANENIA_NARUTOSIXPATHS_BOSS_";

        /// <summary>
        /// Both are null until Init has run CreateBody and CreateMaster.
        /// </summary>
        public static GameObject bodyPrefab;
        public static GameObject masterPrefab;

        /// <summary>Kurama is out: more armor and damage (OnGetStatCoefficients, SixPathsBossLook).</summary>
        public static BuffDef kuramaBuff;
        /// <summary>His sphere up: incoming damage is rejected (SpBossGuard).</summary>
        public static BuffDef sphereBuff;
        /// <summary>The window: he takes more damage (SpBossGuard).</summary>
        public static BuffDef downBuff;
        /// <summary>How many Truth-Seeking Orbs are broken (the count).</summary>
        public static BuffDef orbsBuff;
        /// <summary>How many of his shadow Kurama stand (the count).</summary>
        public static BuffDef clonesBuff;

        /// <summary>
        /// The order matters here: CreateMaster builds its master around bodyPrefab, and
        /// KizunaRivals.Register receives masterPrefab, so body, master and registration must come
        /// in this sequence.
        /// </summary>
        public static void Init(GameObject narutoBodyPrefab, AssetBundle bundle)
        {
            // hidden: no row of status icons over the boss
            kuramaBuff = Hidden("NarutoSixPathsBossKurama", new Color(1f, 0.55f, 0.1f), false);
            // The first three buffs do not stack because they only need to be on or off through
            // Set, while the orbs and shadows buffs stack so that Count can store a number in
            // them.
            sphereBuff = Hidden("NarutoSixPathsBossSphere", new Color(0.2f, 0.2f, 0.25f), false);
            downBuff = Hidden("NarutoSixPathsBossDown", new Color(0.6f, 0.4f, 0.2f), false);
            orbsBuff = Hidden("NarutoSixPathsBossOrbsBroken", new Color(0.2f, 0.2f, 0.25f), true);
            clonesBuff = Hidden("NarutoSixPathsBossShadows", new Color(0.8f, 0.1f, 0.1f), true);

            // Tokens and the strike, effect and orb content are set up before the body, which
            // refers to some of them by name.
            AddTokens();
            SpStrike.Init();
            SpVfx.Init(bundle);
            SpSphereOrb.CreatePrefab();

            CreateBody(narutoBodyPrefab);
            CreateMaster();
            AddStates();

            // The stat hook gives the Kurama phase its armor and damage, and the damage hook
            // forwards each server hit on the boss to its brain and tails.
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            // The body index is only known once the body catalog exists. Until then it stays None,
            // and IsBoss returns false for every body.
            RoR2Application.onLoad += () => bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
            // Each server stage start clears every SpLavaPool so that pools from the previous
            // stage do not remain.
            Stage.onServerStageBegin += _ => SpLavaPool.ClearAll();
            // Command registration is put off until load as well, and it gives up with a warning
            // if the console or its catalog cannot be found at that point.
            RoR2Application.onLoad += RegisterCommands;

            // registered as a rival boss
            KizunaRivals.Register("SixPaths", true, masterPrefab);
        }

        /// <summary>
        /// Puts his lab commands (the ConCommand methods below) into the vanilla console's
        /// command catalog, skipping any name already there.
        /// </summary>
        private static void RegisterCommands()
        {
            // The whole reflection pass sits inside a try block, so a failure here only logs a
            // warning and does not break the mod's loading.
            try
            {
                Console console = Console.instance;
                // The console's private command dictionary and its nested ConCommand entry type
                // are looked up by name through reflection.
                FieldInfo fieldInfo = typeof(Console).GetField("concommandCatalog", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                System.Type nested = typeof(Console).GetNestedType("ConCommand", BindingFlags.NonPublic | BindingFlags.Public);
                // The catalog stays null if there is no console instance or no such field, and in
                // that case nothing is registered.
                IDictionary catalog = console && fieldInfo != null ? fieldInfo.GetValue(console) as IDictionary : null;
                if (catalog == null || nested == null)
                {
                    Log.Warning("the Six Paths rival: no console catalog to put his lab commands in");
                    return;
                }
                int added = 0;
                // Every static method of this class, public or private, is scanned, but only those
                // tagged with ConCommandAttribute are used. A name that is already in the catalog
                // (compared in lower case) is skipped, so an existing command is never replaced.
                foreach (MethodInfo method in typeof(SixPathsBoss).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    ConCommandAttribute attribute = (ConCommandAttribute)System.Attribute.GetCustomAttribute(method, typeof(ConCommandAttribute));
                    if (attribute == null || catalog.Contains(attribute.commandName.ToLowerInvariant()))
                    {
                        continue;
                    }
                    // An entry is built and its fields are set by name, and a field that cannot be
                    // found is simply left unset. CreateDelegate needs the method to match
                    // Console.ConCommandDelegate; a mismatch throws, and the catch below then ends
                    // the pass.
                    object concommand = System.Activator.CreateInstance(nested);
                    nested.GetField("flags")?.SetValue(concommand, attribute.flags);
                    nested.GetField("helpText")?.SetValue(concommand, attribute.helpText);
                    nested.GetField("action")?.SetValue(concommand, System.Delegate.CreateDelegate(typeof(Console.ConCommandDelegate), method));
                    catalog[attribute.commandName.ToLowerInvariant()] = concommand;
                    added++;
                }
                // The count covers only new entries and leaves out the skipped names.
                Log.Info($"the Six Paths rival: {added} lab commands in the console");
            }
            catch (System.Exception error)
            {
                Log.Warning($"the Six Paths rival: his lab commands: {error.Message}");
            }
        }

        /// <summary>
        /// Makes a buff through Content without an icon and hides it. The stacks argument decides
        /// whether the buff holds a count or is only on or off.
        /// </summary>
        private static BuffDef Hidden(string name, Color color, bool stacks)
        {
            BuffDef def = Content.CreateAndAddBuff(name, null, color, stacks, false);
            def.isHidden = true;
            return def;
        }

        /// <summary>
        /// The None check keeps bodies whose own index is None from matching while bodyIndex has
        /// not been resolved yet.
        /// </summary>
        public static bool IsBoss(CharacterBody body)
        {
            return body && body.bodyIndex != BodyIndex.None && body.bodyIndex == bodyIndex;
        }

        /// <summary>
        /// Checks the buff only and not the body type, so callers pair it with IsBoss where that
        /// matters.
        /// </summary>
        public static bool IsKurama(CharacterBody body)
        {
            return body && kuramaBuff && body.HasBuff(kuramaBuff);
        }

        /// <summary>A shared buff on the boss, server only.</summary>
        internal static void Set(CharacterBody body, BuffDef buff, bool on)
        {
            // Does nothing on clients or when the buff or body is missing. The buff is added only
            // if it is absent, so it never gets a second stack. Stats are marked dirty on every
            // call, so OnGetStatCoefficients runs again.
            if (!NetworkServer.active || !buff || !body) return;
            if (on && !body.HasBuff(buff)) body.AddBuff(buff);
            else if (!on && body.HasBuff(buff)) body.RemoveBuff(buff);
            body.MarkAllStatsDirty();
        }

        /// <summary>A shared counted buff on the boss, server only: the broken orbs, the shadows up.</summary>
        internal static void Count(CharacterBody body, BuffDef buff, int count)
        {
            // Writes the count only when it differs, and a negative count is clamped to zero. For
            // example, Count(body, orbsBuff, 3) leaves exactly three stacks whatever was there
            // before.
            if (NetworkServer.active && buff && body && body.GetBuffCount(buff) != count)
            {
                body.SetBuffCount(buff.buffIndex, Mathf.Max(0, count));
            }
        }

        private static void CreateBody(GameObject narutoBodyPrefab)
        {
            // Everything below changes this clone only, and the player's body prefab is left as it
            // was.
            bodyPrefab = PrefabAPI.InstantiateClone(narutoBodyPrefab, BODY, true);

            // the player-only parts off the copy: forms, ogi and the voice
            System.Type[] wrong = { typeof(FormController), typeof(OgiController), typeof(NarutoVoice) };
            // DestroyImmediate removes the player-only components at once, so nothing later in
            // this method finds them on the prefab.
            foreach (System.Type type in wrong)
            {
                Component part = bodyPrefab.GetComponent(type);
                if (part) Object.DestroyImmediate(part);
            }
            // With generic skills cleared, skill slots emptied and the passive off, the boss has
            // no skills of its own, and its attacks come from the entity states registered in
            // AddStates.
            Skills.ClearGenericSkills(bodyPrefab);

            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            skillLocator.passiveSkill.enabled = false;
            skillLocator.primary = skillLocator.secondary = skillLocator.special = skillLocator.utility = null;

            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = TOKEN + "NAME";
            body.subtitleNameToken = TOKEN + "SUBTITLE";
            // Only health and damage grow with level. Regen is zero, and armor and move speed are
            // flat.
            body.baseMaxHealth = SixPathsBossValues.maxHealth;
            body.levelMaxHealth = SixPathsBossValues.levelHealth;
            body.baseRegen = 0f;
            body.levelRegen = 0f;
            body.baseArmor = SixPathsBossValues.armor;
            body.levelArmor = 0f;
            body.baseDamage = SixPathsBossValues.damage;
            body.levelDamage = SixPathsBossValues.levelDamage;
            body.baseMoveSpeed = SixPathsBossValues.moveSpeed;
            body.levelMoveSpeed = 0f;
            body.baseJumpCount = 1;
            body.isChampion = true;
            // The Golem hull makes the AI path as a large body, which fits the scaled capsule
            // below.
            body.hullClassification = HullClassification.Golem;
            body.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes | CharacterBody.BodyFlags.IgnoreFallDamage;
            body.preferredPodPrefab = null;
            // The body's preferred initial state and the Body machine's initial state both point
            // at SpBossEntrance, so it always starts with the entrance.
            body.preferredInitialStateType = new EntityStates.SerializableEntityStateType(typeof(SpBossEntrance));

            // the model up, the body's children and the character controller's capsule with it
            ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            // The same factor scales the model, the local offsets of the body's direct children
            // and the capsule's radius, height and offset. With a factor of 3, a child at (0, 1,
            // 0) moves to (0, 3, 0), which keeps it in step with the bigger model.
            if (modelLocator && modelLocator.modelTransform) modelLocator.modelTransform.localScale *= SixPathsBossValues.scale;
            foreach (Transform child in bodyPrefab.transform) child.localPosition *= SixPathsBossValues.scale;
            KinematicCharacterController.KinematicCharacterMotor motor = bodyPrefab.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (motor && motor.Capsule) motor.SetCapsuleDimensions(motor.CurrentCapsuleRadius * SixPathsBossValues.scale, motor.CurrentCapsuleHeight * SixPathsBossValues.scale, motor.CurrentCapsuleYOffset * SixPathsBossValues.scale);
            // and a heavy mass: knockback barely moves him
            CharacterMotor charMotor = bodyPrefab.GetComponent<CharacterMotor>();
            if (charMotor) charMotor.mass = SixPathsBossValues.mass;

            // no hit stun, stun or freeze
            SetStateOnHurt hurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            // Turning these flags off means hits, stuns and freezes never interrupt his states.
            if (hurt)
            {
                hurt.canBeHitStunned = false;
                hurt.canBeStunned = false;
                hurt.canBeFrozen = false;
            }

            // FindByCustomName assumes the cloned body still has a state machine named Body. Its
            // main state becomes SpBossMain, and death runs SpBossDeath.
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(bodyPrefab, "Body");
            machine.initialStateType = new EntityStates.SerializableEntityStateType(typeof(SpBossEntrance));
            machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(SpBossMain));
            bodyPrefab.GetComponent<CharacterDeathBehavior>().deathState = new EntityStates.SerializableEntityStateType(typeof(SpBossDeath));
            // Kurama's tails' own hurtboxes (SpKuramaTails)
            SpKuramaTails.AddHurtBoxes(bodyPrefab);

            // two faces: the transition into Kurama and his own name and subtitle after it
            KizunaRivalBoss rivalFaces = bodyPrefab.AddComponent<KizunaRivalBoss>();
            // These values tell KizunaRivalBoss which state plays the change into phase two, which
            // name, subtitle and health it uses afterwards, and the 16 used as its longest change
            // time.
            rivalFaces.transitionState = new EntityStates.SerializableEntityStateType(typeof(SpBossWake));
            rivalFaces.phaseTwoNameToken = TOKEN + "KURAMA_NAME";
            rivalFaces.phaseTwoSubtitleToken = TOKEN + "KURAMA_SUBTITLE";
            rivalFaces.phaseTwoHealth = SixPathsBossValues.kuramaHealth;
            rivalFaces.longestChange = 16f;

            bodyPrefab.AddComponent<SpBossGuard>();
            bodyPrefab.AddComponent<SixPathsBossBrain>();
            bodyPrefab.AddComponent<SixPathsBossLook>();
            bodyPrefab.AddComponent<SpKuramaTails>();
            // DeathRewards is added only if the clone lacks it, because Rewards reads it in Start.
            if (!bodyPrefab.GetComponent<DeathRewards>()) bodyPrefab.AddComponent<DeathRewards>();
            bodyPrefab.AddComponent<Rewards>();

            Content.AddCharacterBodyPrefab(bodyPrefab);
        }

        private static void CreateMaster()
        {
            // The master is built around bodyPrefab, so CreateBody must have run already.
            masterPrefab = Prefabs.CreateBlankMasterPrefab(bodyPrefab, MASTER);
            BaseAI baseAI = masterPrefab.GetComponent<BaseAI>();
            // Quick aim damping, a high aim turn speed and full vision let him track a target
            // anywhere on the stage.
            baseAI.aimVectorDampTime = 0.1f;
            baseAI.aimVectorMaxSpeed = 360f;
            baseAI.fullVision = true;
            baseAI.neverRetaliateFriendlies = true;

            // the brain drives the states; these drivers only keep him close to his target
            AISkillDriver hold = masterPrefab.AddComponent<AISkillDriver>();
            hold.customName = "Hold Close";
            hold.skillSlot = SkillSlot.None;
            hold.requireSkillReady = false;
            hold.minDistance = 0f;
            hold.maxDistance = 8f;
            hold.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            hold.movementType = AISkillDriver.MovementType.Stop;
            hold.aimType = AISkillDriver.AimType.AtMoveTarget;
            hold.moveInputScale = 1f;

            AISkillDriver chase = masterPrefab.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.skillSlot = SkillSlot.None;
            chase.requireSkillReady = false;
            chase.minDistance = 0f;
            chase.maxDistance = float.PositiveInfinity;
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            // Chase needs no line of sight and has no upper distance, so it catches every case
            // that Hold Close does not.
            chase.activationRequiresTargetLoS = false;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.aimType = AISkillDriver.AimType.AtMoveTarget;
            chase.moveInputScale = 1f;
        }

        private static void AddStates()
        {
            // Every state that the boss's machines or the brain can enter is registered with
            // Content here, so a new state has to be added to this list too.
            System.Type[] states = { typeof(SpBossMain), typeof(SpBossEntrance), typeof(SpBossCombo), typeof(SpBossLeap), typeof(SpBossRest),
                typeof(SpBossDeath), typeof(SpBossWake), typeof(SpBossOrbRain), typeof(SpBossLava),
                typeof(SpBossArms), typeof(SpBossFlash), typeof(SpBossSphere), typeof(SpBossFallen),
                typeof(SpKurClaws), typeof(SpKurLeap), typeof(SpKurRoar), typeof(SpKurBarrage), typeof(SpKurTailsBall), typeof(SpKurClones), typeof(SpKurSpent), typeof(SpKurStagger),
                typeof(SpKurSweep), typeof(SpKurShuriken) };
            foreach (System.Type type in states)
            {
                Content.AddEntityState(type);
            }
        }

        /// <summary>
        /// As Kurama the boss gains armor and damage.
        /// </summary>
        private static void OnGetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Both checks are needed: the Kurama buff only counts on the boss body. The armor is
            // added flat, and the damage is added as a bonus multiplier.
            if (!IsBoss(sender) || !IsKurama(sender)) return;
            args.armorAdd += SixPathsBossValues.kuramaArmor;
            args.damageMultAdd += SixPathsBossValues.kuramaDamage;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // This runs after damage has landed on the server. The attacker body may be null, for
            // example for environmental damage, and is passed on as it is.
            if (report == null || !IsBoss(report.victimBody)) return;
            SixPathsBossBrain brain = report.victimBody.GetComponent<SixPathsBossBrain>();
            if (brain) brain.Hurted(report.attackerBody, report.damageDealt);
            SpKuramaTails tails = report.victimBody.GetComponent<SpKuramaTails>();
            if (tails) tails.Struck(report);
        }

        /// <summary>
        /// Stays None until the load callback in Init finds the body in the catalog.
        /// </summary>
        private static BodyIndex bodyIndex = BodyIndex.None;

        // the boss drop table and a gold and XP award of 200 x difficulty
        private class Rewards : MonoBehaviour
        {
            private const float cost = 1000f;
            private const float share = 0.20f;
            /// <summary>
            /// Runs once when the body starts, on the server only, so the reward uses the
            /// difficulty at spawn time. For example, a coefficient of 2.5 gives 200 × 2.5 = 500
            /// gold and 500 experience, and the uint cast drops fractions, so 246.8 becomes 246.
            /// </summary>
            private void Start()
            {
                DeathRewards deathRewards = GetComponent<DeathRewards>();
                if (!NetworkServer.active || !deathRewards || !Run.instance) return;
                uint reward = (uint)Mathf.Max(1f, 200f * Run.instance.compensatedDifficultyCoefficient);
                deathRewards.goldReward = reward;
                deathRewards.expReward = reward;
                deathRewards.bossDropTable = SixPathsItems.dropTable;
            }
        }

        private static void AddTokens()
        {
            // English entries come first, followed by the same keys for both Spanish locales.
            // Proper names are kept unchanged in both.
            Modules.Language.Add(TOKEN + "NAME", "Naruto Uzumaki");
            Modules.Language.Add(TOKEN + "SUBTITLE", "Six Paths Sage Mode");
            Modules.Language.Add(TOKEN + "KURAMA_NAME", "Kurama");
            Modules.Language.Add(TOKEN + "KURAMA_SUBTITLE", "The Nine-Tailed Fox");
            Modules.Language.Add(TOKEN + "ORB_NAME", "Truth-Seeking Orb");
            Modules.Language.Add(TOKEN + "CLONE_NAME", "Shadow Kurama");

            foreach (string language in new[] { "es-419", "es-ES" })
            {
                Modules.Language.Add(TOKEN + "NAME", "Naruto Uzumaki", language);
                Modules.Language.Add(TOKEN + "SUBTITLE", "Modo Sabio de los Seis Caminos", language);
                Modules.Language.Add(TOKEN + "KURAMA_NAME", "Kurama", language);
                Modules.Language.Add(TOKEN + "KURAMA_SUBTITLE", "El Zorro de Nueve Colas", language);
                Modules.Language.Add(TOKEN + "ORB_NAME", "Esfera de la Verdad", language);
                Modules.Language.Add(TOKEN + "CLONE_NAME", "Kurama de sombra", language);
            }
        }

        // dev console
        [ConCommand(commandName = "spboss_pattern", flags = ConVarFlags.ExecuteOnServer, helpText = "Six Paths boss dev: spboss_pattern <OrbRain|Lava|Arms|Flash|Sphere|Leap|Roar|Barrage|TailsBall|Clones|Sweep|Shuriken> = the rival's next pattern")]
        private static void CCPattern(ConCommandArgs args)
        {
            // The pattern name is parsed without regard to case. When no argument is given or the
            // name is unknown, the valid names are printed and nothing changes.
            if (args.Count == 0 || !System.Enum.TryParse(args[0], true, out SixPathsBossBrain.Pattern pattern))
            {
                Debug.Log("[NarutoSixPaths] spboss_pattern <" + string.Join("|", System.Enum.GetNames(typeof(SixPathsBossBrain.Pattern))) + ">");
                return;
            }
            // The pattern is stored in a static field on the brain type, not on one boss.
            SixPathsBossBrain.forced = pattern;
            Debug.Log("[NarutoSixPaths] the rival's next pattern: " + pattern);
        }

        [ConCommand(commandName = "spboss_tails", flags = ConVarFlags.ExecuteOnServer, helpText = "Six Paths boss dev: spboss_tails <n> = Kurama's tails lit now")]
        private static void CCTails(ConCommandArgs args)
        {
            // With no argument, nine tails are lit, and every live boss body with SpKuramaTails
            // gets the same number.
            int lit = args.Count > 0 ? args.GetArgInt(0) : 9;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                SpKuramaTails tails = IsBoss(body) ? body.GetComponent<SpKuramaTails>() : null;
                if (tails) tails.Light(lit);
            }
            Debug.Log("[NarutoSixPaths] Kurama's tails: " + lit);
        }

        [ConCommand(commandName = "spboss_tailhit", flags = ConVarFlags.ExecuteOnServer, helpText = "Six Paths boss dev: spboss_tailhit [share] = a blow on giant Kurama's tails from the first player, that share of its bar (0.02 by default)")]
        private static void CCTailHit(ConCommandArgs args)
        {
            // The damage is a share of fullHealth, 0.02 by default. On 50000 health that is 1000,
            // sent through a tail hurtbox with the first player's body as attacker when one
            // exists. A boss with no tail hurtbox returned by AnyTail is skipped.
            float share = args.Count > 0 ? args.GetArgFloat(0) : 0.02f;
            CharacterBody attacker = PlayerCharacterMasterController.instances.Count > 0 && PlayerCharacterMasterController.instances[0].master ?
                PlayerCharacterMasterController.instances[0].master.GetBody() : null;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                SpKuramaTails tails = IsBoss(body) ? body.GetComponent<SpKuramaTails>() : null;
                HurtBox box = tails ? tails.AnyTail() : null;
                if (!box || !body.healthComponent) continue;
                body.healthComponent.TakeDamage(new DamageInfo { attacker = attacker ? attacker.gameObject : null, damage = body.healthComponent.fullHealth * share,
                    position = box.transform.position, procCoefficient = 1f, inflictedHurtbox = box, damageType = DamageType.Generic });
                Debug.Log($"[NarutoSixPaths] a blow on Kurama's tails: {share}");
            }
        }

        [ConCommand(commandName = "spboss_tailspots", flags = ConVarFlags.None, helpText = "Six Paths boss dev: spboss_tailspots = where giant Kurama's hurtboxes are now (its tails', its body's), their size, on or off")]
        private static void CCTailSpots(ConCommandArgs args)
        {
            // This command has no server flag, so it reports the hurtboxes as they are on the
            // machine that runs it, including inactive ones.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                Transform model = IsBoss(body) && body.modelLocator ? body.modelLocator.modelTransform : null;
                if (!model) continue;
                foreach (HurtBox box in model.GetComponentsInChildren<HurtBox>(true))
                {
                    if (box.name != "SpKuramaTailHurtBox" && box.name != "SpKuramaBodyHurtBox") continue;
                    SphereCollider sphere = box.GetComponent<SphereCollider>();
                    // The world radius is the collider radius times the x part of lossyScale, so a
                    // radius of 0.5 under a scale of 6 prints 3.0. A box counts as on only when
                    // both the box and its collider are enabled.
                    float radius = sphere ? sphere.radius * box.transform.lossyScale.x : 0f;
                    Debug.Log($"[NarutoSixPaths] {box.name} at {box.transform.position:0.0} r {radius:0.0} {(box.enabled && sphere && sphere.enabled ? "on" : "off")}");
                }
            }
        }

        [ConCommand(commandName = "spboss_orbs", flags = ConVarFlags.ExecuteOnServer, helpText = "Six Paths boss dev: spboss_orbs [n] = n of his sphere's orbs (or the shadow Kurama's hearts) broken now, all if no n")]
        private static void CCOrbs(ConCommandArgs args)
        {
            // With no argument the limit is 99, meaning all of them. Each live orb takes twice its
            // full combined health with armor bypassed, so one hit is enough to break it.
            int count = args.Count > 0 ? args.GetArgInt(0) : 99;
            int broken = 0;
            foreach (SpSphereOrb orb in Object.FindObjectsOfType<SpSphereOrb>())
            {
                if (broken >= count) break;
                HealthComponent health = orb ? orb.GetComponent<HealthComponent>() : null;
                if (!health || !health.alive) continue;
                health.TakeDamage(new DamageInfo { damage = health.fullCombinedHealth * 2f, position = orb.transform.position,
                    procCoefficient = 0f, damageType = DamageType.BypassArmor | DamageType.ClayGoo });
                broken++;
            }
            Debug.Log($"[NarutoSixPaths] orbs broken: {broken}");
        }

        [ConCommand(commandName = "spboss_hurt", flags = ConVarFlags.ExecuteOnServer, helpText = "Six Paths boss dev: spboss_hurt <share> = the rival loses that share of his bar (0.05 = 5%), as a blow")]
        private static void CCHurt(ConCommandArgs args)
        {
            // The share is taken from fullCombinedHealth, shields included, so 0.05 of 40000 is
            // 2000. Because it goes through TakeDamage, SpBossGuard can still reject it under the
            // sphere or raise it while he is down.
            float share = args.Count > 0 ? args.GetArgFloat(0) : 0.05f;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!IsBoss(body) || !body.healthComponent) continue;
                body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullCombinedHealth * share,
                    position = body.corePosition, procCoefficient = 0f, damageType = DamageType.BypassArmor });
            }
            Debug.Log($"[NarutoSixPaths] the rival hurt by {share}");
        }
    }

    /// <summary>
    /// While his sphere is up all incoming damage is rejected; while he is down he takes more,
    /// and the rival's pace is boosted.
    /// </summary>
    public class SpBossGuard : MonoBehaviour, IOnIncomingDamageServerReceiver
    {
        /// <summary>
        /// Both references are cached once in Awake and then read on every tick and every hit.
        /// </summary>
        private CharacterBody body;
        private KizunaMod.KizunaRivalBoss rival;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            rival = GetComponent<KizunaMod.KizunaRivalBoss>();
        }

        private void FixedUpdate()
        {
            // Server only: the rival's pace is 2.5 while the down buff is on and goes back to 1
            // once it is off.
            if (NetworkServer.active && rival)
                rival.paceBoost = body && SixPathsBoss.downBuff && body.HasBuff(SixPathsBoss.downBuff) ? 2.5f : 1f;
        }

        public void OnIncomingDamageServer(DamageInfo info)
        {
            // Hits that are already rejected are left alone.
            if (info == null || info.rejected || !body) return;
            if (SixPathsBoss.sphereBuff && body.HasBuff(SixPathsBoss.sphereBuff))
            {
                // The sphere is checked first, so while it is up no damage gets through even if he
                // is also down.
                info.rejected = true;
                return;
            }
            // down: half again as much damage, as Kurama a little less
            if (SixPathsBoss.downBuff && body.HasBuff(SixPathsBoss.downBuff)) info.damage *= SixPathsBoss.IsKurama(body) ? 1.3f : 1.5f;
        }
    }

    /// <summary>
    /// Kurama out or not: while the buff is on (or a caller asked for it a beat early) the
    /// Kurama renderers come up, his worn parts and orbs go away, the model grows, the tails'
    /// hurtboxes turn on, KuramaLook shows and the awakening effect plays once.
    /// </summary>
    public class SixPathsBossLook : MonoBehaviour
    {
        /// <summary>
        /// modelScale is read once in Start and is the base for every resize, so switching the form
        /// on and off repeatedly never compounds the scale.
        /// </summary>
        private CharacterBody body;
        private Transform model;
        private Animator animator;
        private Vector3 modelScale;
        private bool shown;

        /// <summary>How long a ShowNow call holds the look before the buff decides again.</summary>
        private const float headStart = 1.5f;
        /// <summary>
        /// A value of -1 means no ShowNow window is open.
        /// </summary>
        private float showUntil = -1f;
        private float hideUntil = -1f;
        /// <summary>His worn parts hidden while Kurama is out.</summary>
        private readonly List<GameObject> wornParts = new List<GameObject>();

        /// <summary>Shows or hides Kurama now, for a short while, ahead of the buff.</summary>
        public static void ShowNow(GameObject bodyObject, bool on)
        {
            // Opening one window closes the other. ShowNow(body, true) at time 10 keeps Kurama
            // shown until 11.5 even before the buff arrives.
            SixPathsBossLook look = bodyObject ? bodyObject.GetComponent<SixPathsBossLook>() : null;
            if (!look) return;
            if (on) { look.showUntil = Time.time + headStart; look.hideUntil = -1f; }
            else { look.hideUntil = Time.time + headStart; look.showUntil = -1f; }
            look.Refresh();
        }

        /// <summary>Whether Kurama is out now.</summary>
        public static bool Shown(GameObject bodyObject)
        {
            // Reports the last applied state, not the buff.
            SixPathsBossLook look = bodyObject ? bodyObject.GetComponent<SixPathsBossLook>() : null;
            return look && look.shown;
        }

        private void Start()
        {
            body = GetComponent<CharacterBody>();
            model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (model)
            {
                animator = model.GetComponent<Animator>();
                modelScale = model.localScale;
                KuramaTailStream stream = model.GetComponent<KuramaTailStream>();
                // alwaysLow is set on the model's tail stream, if it has one, for the boss's whole
                // life.
                if (stream) stream.alwaysLow = true;
            }
        }

        private void Update()
        {
            // Update runs on every machine and not only the server, so each client derives the
            // look from the buff it receives. The animator's Kurama float follows the shown state.
            Refresh();
            if (animator) animator.SetFloat("Kurama", shown ? 1f : 0f);
        }

        private void Refresh()
        {
            if (!body || !model) return;
            // the buff, or a ShowNow beat still running
            bool buffOn = SixPathsBoss.IsKurama(body);
            // A window is dropped once the buff agrees with it. Trace ShowNow(false) while the
            // buff is on: hideUntil stays, and the form stays hidden until it runs out, after
            // which the buff shows it again. If the buff goes off first, the window is cleared and
            // the form stays hidden.
            if (buffOn) showUntil = -1f; else hideUntil = -1f;
            bool on = (buffOn || Time.time < showUntil) && !(Time.time < hideUntil);
            // Show runs only on a change, so the effect plays and the worn parts are saved once
            // per switch.
            if (on != shown) Show(on);
        }

        private void Show(bool on)
        {
            shown = on;
            // Without a ChildLocator, the renderers and worn parts are not touched, but the orbs,
            // scale, tail hurtboxes and KuramaLook still switch.
            ChildLocator locator = model.GetComponent<ChildLocator>();
            if (locator)
            {
                // Kurama's renderers on or off
                foreach (string name in KuramaContent.renderers)
                {
                    Transform t = locator.FindChild(name);
                    if (t) t.gameObject.SetActive(on);
                }
                // his active worn parts off while Kurama is out, back on after
                if (on)
                {
                    // Only parts that are active at that moment are recorded, so switching back
                    // restores exactly those parts and not slots the skin had off.
                    wornParts.Clear();
                    foreach (string slot in NarutoSkins.all)
                    {
                        Transform part = locator.FindChild(slot);
                        if (!part || !part.gameObject.activeSelf) continue;
                        wornParts.Add(part.gameObject);
                        part.gameObject.SetActive(false);
                    }
                }
                else
                {
                    // Destroyed parts are skipped, and the list is emptied after restoring.
                    foreach (GameObject part in wornParts) if (part) part.SetActive(true);
                    wornParts.Clear();
                }
            }
            Components.OrbsVisual.Away(gameObject, on);
            // The scale is always computed from the stored base and never from the current scale.
            model.localScale = on ? modelScale * SixPathsBossValues.kuramaScale : modelScale;
            // his tails' hurtboxes with him (SpKuramaTails)
            SpKuramaTails.EnableHurtBoxes(model, on);
            KuramaLook.Show(body, model, on);
            // the awakening effect on the way out
            if (on && NarutoAssets.awakenEffect) EffectManager.SpawnEffect(NarutoAssets.awakenEffect, new EffectData { origin = body.corePosition, scale = 8f }, false);
        }
    }
}
