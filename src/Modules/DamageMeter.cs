/*
 * Server-side damage accounting for one survivor: each positive hit by him or one of his minions
 * gets a source label and is added to a running tally for the stage, keyed by the owner's master
 * network id. If the victim is a boss or champion, the hit also goes into a separate tally for
 * that boss and player. A boss's tallies are logged and dropped when it dies. Stage tallies are
 * logged when the stage completes, and then both tables are cleared. Write finds the master again
 * by id at log time and appends his current stats, the run state and a per-source breakdown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NarutoSixPathsMod.Ogi;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Modules
{
    public static class DamageMeter
    {
        /// <summary>
        /// damage summed for one player over a stage or one boss fight, with a running total per
        /// source label
        /// </summary>
        private class Tally
        {
            public float total;
            public float startTime = -1;
            public float lastTime;
            public readonly Dictionary<string, float> bySource = new();
            /// <summary>
            /// the victim fields are only filled for boss tallies; stage tallies leave them at
            /// their defaults
            /// </summary>
            public string victimName;
            public int victimLevel;
            public float victimHealth;

            public void Add(string source, float amount, float time)
            {
                // -1 means no hit yet, so the span runs from the first hit to the last rather than
                // from the start of the stage
                if (startTime < 0) startTime = time;
                lastTime = time;
                total += amount;
                // a new source leaves previous at 0, so the first entry stores the amount itself
                bySource.TryGetValue(source, out var previous);
                bySource[source] = previous + amount;
            }
        }

        /// <summary>
        /// set by Init, which is also where the handlers get subscribed, so it is in place before
        /// any event reaches them
        /// </summary>
        private static System.Func<CharacterBody, bool> isHim;
        private static string label;

        // per player tags for sources the damage info alone doesn't identify, filled by the controller mods
        public static System.Func<DamageInfo, string> tag;

        // extra per-run note (eg the gauge) appended to the stage's results
        public static System.Func<string> stageNote;

        /// <summary>
        /// stage totals per player master id, emptied when a stage completes or the run is
        /// destroyed
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, Tally> stage = new();
        /// <summary>
        /// keyed by the boss's health component and then by player id, so two players hitting one
        /// boss get separate tallies
        /// </summary>
        private static readonly Dictionary<HealthComponent, Dictionary<NetworkInstanceId, Tally>> bosses = new();

        public static void Init(string survivorLabel, System.Func<CharacterBody, bool> isSurvivor)
        {
            label = survivorLabel;
            isHim = isSurvivor;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            Stage.onServerStageComplete += OnStageComplete;
            // clearing here keeps an abandoned run's tallies out of the next run's reports
            Run.onRunDestroyGlobal += _ =>
            {
                stage.Clear();
                bosses.Clear();
            };
        }

        /// <summary>
        /// the run stopwatch when a run exists, otherwise Unity time; tallies only use differences
        /// between these values
        /// </summary>
        private static float Now => Run.instance ? Run.instance.GetRunStopwatch() : Time.time;

        // the owner's body when the attacker is him or one of his minions
        private static CharacterBody Owner(CharacterBody attacker, out bool minion)
        {
            // cleared first so every early return reports "not a minion"
            minion = false;
            if (!attacker) return null;
            if (isHim(attacker)) return attacker;
            // a drone owned by him returns his body with minion true; one owned by anyone else, or
            // with no owner, returns null
            var ownerMaster = attacker.master && attacker.master.minionOwnership
                ? attacker.master.minionOwnership.ownerMaster : null;
            var ownerBody = ownerMaster ? ownerMaster.GetBody() : null;
            if (!ownerBody || !isHim(ownerBody)) return null;
            minion = true;
            return ownerBody;
        }

        /// <summary>
        /// the checks run in a fixed order, so the first match wins: a hit flagged both Primary and
        /// Secondary counts as M1, and an engine DoT type wins over a controller tag
        /// </summary>
        private static string Source(DamageReport report, CharacterBody owner, bool minion)
        {
            if (minion) return "Minions";
            var info = report.damageInfo;

            if (report.dotType != DotController.DotIndex.None) return "DoT " + report.dotType;
            var explicitTag = tag?.Invoke(info);
            if (explicitTag != null) return explicitTag;

            // damage-over-time hits with no status attributed to them:
            // they'd otherwise land in the catch-all below
            var source = info.damageType.damageSource;
            if ((info.damageType.damageType & DamageType.DoT) != 0
                || (source & DamageSource.DOT) != 0)
                return "DoT (own)";

            if ((source & DamageSource.Primary) != 0) return "M1";
            if ((source & DamageSource.Secondary) != 0) return "M2";
            if ((source & DamageSource.Utility) != 0) return "Utility";
            if ((source & DamageSource.Special) != 0) return "Special";
            if ((source & DamageSource.Equipment) != 0) return "Equipment";
            // any bit set in the proc chain means the hit came through an item proc
            if (!info.procChainMask.Equals(default(ProcChainMask))) return "Items/other";
            if (info.damageColorIndex == DamageColorIndex.Item) return "Items/other";

            // no damage source, no color: name whatever inflicted it, or guess from the active state
            if (info.inflictor && info.inflictor != owner.gameObject)
                return "Untagged " + Clean(info.inflictor.name);

            return Guess(owner);
        }

        private static string Clean(string name)
        {
            // strips Unity's instance suffix, e.g. "Foo(Clone)" becomes "Foo"
            return name.Replace("(Clone)", "").Trim();
        }

        // the active body state tells which skill it probably was
        private static string Guess(CharacterBody owner)
        {
            // returns the slot of the first skill whose state machine is running that skill's own
            // activation state type
            var locator = owner.skillLocator;
            if (locator)
                foreach (var skill in locator.allSkills)
                {
                    var machine = skill ? skill.stateMachine : null;
                    if (!machine || machine.state == null || !skill.skillDef) continue;
                    if (skill.skillDef.activationState.stateType != machine.state.GetType()) continue;
                    switch (locator.FindSkillSlot(skill))
                    {
                        case SkillSlot.Special: return "Special";
                        case SkillSlot.Utility: return "Utility";
                        case SkillSlot.Secondary: return "M2";
                        case SkillSlot.Primary: return "M1";
                        // the skill matched but sits in no known slot, so the state's type name is
                        // reported instead
                        default: return "Untagged " + machine.state.GetType().Name;
                    }
                }

            // no skill matched: falls back to the state running on the "Body" machine, or "?"
            var bodyMachine = EntityStateMachine.FindByCustomName(owner.gameObject, "Body");
            return "Untagged " + (bodyMachine && bodyMachine.state != null ? bodyMachine.state.GetType().Name : "?");
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // only the server tallies, and only hits that did damage to an existing victim
            if (!NetworkServer.active || report == null || report.damageInfo == null
                || report.damageDealt <= 0 || !report.victim) return;

            var owner = Owner(report.attackerBody, out var minion);
            // self-damage is skipped, and so is an owner without a master, since the master's id
            // is the key
            if (!owner || owner == report.victimBody || !owner.master) return;

            var id = owner.master.netId;
            var source = Source(report, owner, minion);
            var time = Now;

            if (!stage.TryGetValue(id, out var tally)) stage[id] = tally = new Tally();
            tally.Add(source, report.damageDealt, time);

            var victim = report.victimBody;
            // boss victims are tracked on top of the stage total, so the same hit counts in both
            if (victim && (victim.isBoss || victim.isChampion))
            {
                // name, level and full health are captured at this player's first hit on the boss
                // and are not updated later
                if (!bosses.TryGetValue(report.victim, out var perFighter)) bosses[report.victim] = perFighter = new();
                if (!perFighter.TryGetValue(id, out var fight))
                    perFighter[id] = fight = new Tally
                    {
                        victimName = Util.GetBestBodyName(victim.gameObject),
                        victimLevel = Mathf.RoundToInt(victim.level),
                        victimHealth = report.victim.fullCombinedHealth,
                    };
                fight.Add(source, report.damageDealt, time);
            }
        }

        private static void OnCharacterDeath(DamageReport report)
        {
            if (!NetworkServer.active || report == null || !report.victim) return;
            if (!bosses.TryGetValue(report.victim, out var perFighter)) return;
            // removed before logging; a boss that is still alive at stage end is dropped without a
            // report
            bosses.Remove(report.victim);
            foreach (var pair in perFighter) Write("boss " + pair.Value.victimName + " (lv " + pair.Value.victimLevel + ", " + Mathf.RoundToInt(pair.Value.victimHealth) + " HP)", pair.Key, pair.Value);
        }

        private static void OnStageComplete(Stage completed)
        {
            var stageName = completed && completed.sceneDef ? completed.sceneDef.baseSceneName : "?";
            foreach (var pair in stage) Write("stage " + stageName, pair.Key, pair.Value);
            // the note is only logged when a controller has set the hook
            if (stageNote != null) Log.Info("[DamageMeter] " + label + " stage " + stageName + ":" + stageNote());
            stage.Clear();
            // any boss fights that are unfinished are discarded along with the stage totals
            bosses.Clear();
        }

        private static void Write(string what, NetworkInstanceId id, Tally tally)
        {
            // if the master can no longer be found, the line keeps its totals but loses the "his
            // lv" stats
            var playerObject = NetworkServer.FindLocalObject(id);
            var master = playerObject ? playerObject.GetComponent<CharacterMaster>() : null;
            var body = master ? master.GetBody() : null;
            // hits at 10.0 s and 14.0 s totalling 1200 give a 4.0 s span and 300/s; a single hit
            // of 500 gets the 0.1 s floor and reads 5000/s
            var span = Mathf.Max(0.1f, tally.lastTime - tally.startTime);

            var line = new StringBuilder();
            line.Append("[DamageMeter] ").Append(label).Append(" vs ").Append(what)
                .Append(": ").Append(Mathf.RoundToInt(tally.total)).Append(" dmg in ")
                .Append(span.ToString("0.0")).Append(" s = ")
                .Append(Mathf.RoundToInt(tally.total / span)).Append("/s");

            if (body)
            {
                line.Append(" | his lv ").Append(Mathf.RoundToInt(body.level))
                    .Append(", damage ").Append(body.damage.ToString("0.0"))
                    .Append(" (M1 100% = ").Append(body.damage.ToString("0")).Append(")")
                    .Append(", attack speed ").Append(body.attackSpeed.ToString("0.00"))
                    .Append(", crit ").Append(body.crit.ToString("0")).Append("%")
                    .Append(", items ").Append(master.inventory ? master.inventory.itemAcquisitionOrder.Count : 0);
                // the ogi figures are added only for bodies that have an ogi definition
                if (OgiController.DefinitionOf(body) != null)
                    line.Append(", ogi mastery ").Append(OgiMastery.Level(body))
                        .Append(", gauge ").Append(OgiController.Gauge(body));
            }

            if (Run.instance)
            {
                var difficulty = DifficultyCatalog.GetDifficultyDef(Run.instance.selectedDifficulty);
                // stageClearCount counts finished stages, so +1 gives the current stage number
                // starting at 1
                line.Append(", ").Append(difficulty != null ? Language.GetString(difficulty.nameToken) : "?")
                    .Append(", stage ").Append(Run.instance.stageClearCount + 1)
                    .Append(", run ").Append((Run.instance.GetRunStopwatch() / 60f).ToString("0.0")).Append(" min");
            }

            // sources are listed largest first; the share divides by at least 1, so a zero total
            // still gives a number
            foreach (var entry in tally.bySource.OrderByDescending(pair => pair.Value))
                line.Append("\n    ").Append(entry.Key).Append(": ")
                    .Append(Mathf.RoundToInt(entry.Value)).Append(" (")
                    .Append((100f * entry.Value / Mathf.Max(1f, tally.total)).ToString("0")).Append("%, ")
                    .Append(Mathf.RoundToInt(entry.Value / span)).Append("/s)");

            Log.Info(line.ToString());
        }
    }
}
