/*
 * Turns damage dealt by an Ogi body and its minions into run-long mastery levels on the server.
 * OnServerDamageDealt credits the owning body's master, Gain turns experience into levels, and
 * FixedUpdate copies the level onto the body as buff stacks. Readers such as the stat hook, gauge
 * gain and HUD text go through Level, which reads that buff, so clients see the same level. Init
 * has to create the buff before the hooks or FixedUpdate use it.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Ogi
{
    // Run-long mastery, kept on the master. A share of the damage an Ogi body (or its minions) deals becomes experience;
    // each level raises the whole kit's damage and speeds the gauge's fill. The level reaches the body as a hidden buff.
    public class OgiMastery : MonoBehaviour
    {
        /// <summary>
        /// With these values, reaching level 40 takes 63,500 experience in total and gives +160%
        /// damage and +50% gauge gain; level times gainPerLevel reaches maxGainBonus exactly at 40.
        /// </summary>
        public const int maxLevel = 40;
        public const float damageShare = 0.05f;
        public const float levelBase = 125f;
        public const float levelStep = 75f;
        public const float damagePerLevel = 0.04f;
        public const float gainPerLevel = 0.0125f;
        public const float maxGainBonus = 0.5f;
        public static BuffDef levelBuff;

        public float experience;
        public int level;
        CharacterMaster master;

        public static void Init()
        {
            // Named from the namespace with the dots removed, plus "Mastery"; hidden so it stays
            // off the buff bar.
            levelBuff = Modules.Content.CreateAndAddBuff(typeof(OgiMastery).Namespace.Replace(".", "") + "Mastery", null, Color.white, true, false);
            levelBuff.isHidden = true;
        }

        public static void AddHooks()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
        }

        static void OnGetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (OgiController.DefinitionOf(sender) == null) return;
            // Added to the damage multiplier: level 10 adds 0.4.
            args.damageMultAdd += Level(sender) * damagePerLevel;
        }

        /// <summary>
        /// Reads the buff, not the component, so it also works on clients; 0 while levelBuff is
        /// unset.
        /// </summary>
        public static int Level(CharacterBody body) => body && levelBuff ? body.GetBuffCount(levelBuff) : 0;
        public static float DamageScale(CharacterBody body) => 1f + Level(body) * damagePerLevel;
        /// <summary>
        /// Example: level 8 gives 1.1; from level 40 on the bonus stays at 0.5.
        /// </summary>
        public static float GainScale(CharacterBody body) => 1f + Mathf.Min(maxGainBonus, Level(body) * gainPerLevel);

        // Experience needed to leave the given level.
        public static float Needed(int level) => levelBase + levelStep * level;

        // The master's mastery, created on first use. Null away from a server.
        public static OgiMastery Of(CharacterBody body)
        {
            CharacterMaster master = body ? body.master : null;
            if (!master || !NetworkServer.active) return null;
            OgiMastery mastery = master.GetComponent<OgiMastery>();
            if (!mastery)
            {
                mastery = master.gameObject.AddComponent<OgiMastery>();
                // Cached here; FixedUpdate also looks it up if unset.
                mastery.master = master;
            }
            return mastery;
        }

        // The Ogi body credited for an attacker: the attacker itself, or the owner of a minion.
        static CharacterBody Owner(CharacterBody attacker)
        {
            if (!attacker) return null;
            if (OgiController.DefinitionOf(attacker) != null) return attacker;
            CharacterMaster master = attacker.master;
            // Only one step of ownership is followed, and the owner's current body must itself be
            // an Ogi body.
            CharacterMaster owner = master && master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            CharacterBody ownerBody = owner ? owner.GetBody() : null;
            return OgiController.DefinitionOf(ownerBody) == null ? null : ownerBody;
        }

        static void OnServerDamageDealt(DamageReport report)
        {
            if (!NetworkServer.active || report == null || report.damageDealt <= 0f || !report.victim) return;
            CharacterBody owner = Owner(report.attackerBody);
            // Self-damage earns nothing, including a minion hitting its own owner.
            if (!owner || owner == report.victimBody || report.attackerBody == report.victimBody) return;
            OgiMastery mastery = Of(owner);
            // Overkill is capped at the victim's full combined health: 3000 damage to a
            // 1000-health victim gives 1000 × 0.05 = 50 experience.
            if (mastery) mastery.Gain(Mathf.Min(report.damageDealt, report.victim.fullCombinedHealth) * damageShare);
        }

        // A reward: whole levels at once, experience toward the next one kept.
        public static void AddLevels(CharacterBody body, int levels)
        {
            OgiMastery mastery = Of(body);
            // Negative counts lower the level; the result stays within 0 to maxLevel and
            // experience is left as it was.
            if (mastery) mastery.level = Mathf.Clamp(mastery.level + levels, 0, maxLevel);
        }

        void Gain(float amount)
        {
            // At maxLevel further experience is ignored.
            if (level >= maxLevel) return;
            experience += amount;
            // One large gain can cross several levels: level 0 with 400 experience spends 125,
            // then 200, ending at level 2 with 75 left.
            while (level < maxLevel && experience >= Needed(level))
            {
                experience -= Needed(level);
                level++;
            }
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!master) master = GetComponent<CharacterMaster>();
            CharacterBody body = master ? master.GetBody() : null;
            // Only while the master's current body is an Ogi body; the level itself lives on the
            // master across respawns.
            if (OgiController.DefinitionOf(body) == null) return;
            // Set only when the stack count differs from the level.
            if (body.GetBuffCount(levelBuff) != level) body.SetBuffCount(levelBuff.buffIndex, level);
        }

        public static string HudSuffix(CharacterBody body)
        {
            int level = Level(body);
            // Level 3 gives "  Lv3", which the HUD appends to the key label.
            return level <= 0 ? "" : "  Lv" + level.ToString();
        }

        public static string Tooltip(CharacterBody body, OgiDefinition definition, string descriptionToken = null)
        {
            int level = Level(body);
            // A language name starting with "es" gets the Spanish line; every other name gets the
            // English one.
            bool spanish = RoR2.Language.currentLanguageName != null && RoR2.Language.currentLanguageName.StartsWith("es");
            string description = RoR2.Language.GetString(descriptionToken ?? definition.descriptionToken);
            // Level 8 gives 32 here and 10 for the gain.
            int damage = Mathf.RoundToInt(100f * (DamageScale(body) - 1f));
            int gain = Mathf.RoundToInt(100f * (GainScale(body) - 1f));
            string line = spanish
                ? string.Format("<style=cIsUtility>Maestría {0}/{1}</style>: <style=cIsDamage>+{2}% de daño</style> en todo tu kit y la barra se llena un {3}% más rápido. Sube con el daño que haces en la partida.", level, maxLevel, damage, gain)
                : string.Format("<style=cIsUtility>Mastery {0}/{1}</style>: <style=cIsDamage>+{2}% damage</style> in your whole kit and the gauge fills {3}% faster. It grows with the damage you deal this run.", level, maxLevel, damage, gain);
            return description + "\n\n" + line;
        }
    }
}
