using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Ogi
{
    /// <summary>
    /// Per-survivor settings. They are registered through OgiController.Register and looked up by
    /// body name.
    /// </summary>
    public class OgiDefinition
    {
        public string bodyName;

        // Mirrors the gauge kept on the owner's CharacterMaster (see OgiGauge) as a buff count,
        // which the HUD reads.
        public BuffDef gaugeBuff;

        /// <summary>
        /// The gauge runs from 0 to gaugeMax, and the buff count is its floor.
        /// </summary>
        public float gaugeMax = 100f;
        /// <summary>
        /// This is compared with the buff count, not the raw gauge.
        /// </summary>
        public float castThreshold = 50f;
        public float powerFloor = 25f;      // cast pays only past this: below it power is 0

        public ConfigEntry<KeyboardShortcut> key;
        /// <summary>
        /// Called on every cast, so each cast gets a fresh state.
        /// </summary>
        public System.Func<EntityState> castState;
        public InterruptPriority priority = InterruptPriority.Skill;
        /// <summary>
        /// Custom name of the EntityStateMachine that receives the cast. If no machine has this
        /// name, nothing is cast.
        /// </summary>
        public string machineName = "Weapon";

        public string nameToken, descriptionToken;
        public Sprite icon;
        public Color color = Color.white;
    }

    // Implemented by cast states: another key press while one holds the machine calls Again().
    public interface IOgiState
    {
        void Again();
    }

    // Lives on the CharacterMaster and is only added on the server.
    public class OgiGauge : MonoBehaviour
    {
        public float value;

        /// <summary>
        /// Creates the component on first use. On clients it returns null, so Add, Lend and
        /// SpendAll do nothing there.
        /// </summary>
        public static OgiGauge Of(CharacterBody body)
        {
            CharacterMaster master = body ? body.master : null;
            if (!master || !NetworkServer.active) return null;
            OgiGauge gauge = master.GetComponent<OgiGauge>();
            return gauge ? gauge : master.gameObject.AddComponent<OgiGauge>();
        }

        /// <summary>
        /// Gain is scaled by OgiMastery.GainScale and clamped to 0..gaugeMax. Non-positive amounts
        /// are ignored, and there is no gain while transformed.
        /// </summary>
        public static void Add(CharacterBody body, float amount)
        {
            OgiGauge gauge = Of(body);
            OgiDefinition d = OgiController.DefinitionOf(body);
            if (!gauge || d == null || amount <= 0) return;
            if (Forms.FormController.Transformed(body)) return;
            gauge.value = Mathf.Clamp(gauge.value + amount * OgiMastery.GainScale(body), 0f, d.gaugeMax);
        }

        // Adds a share of the full gauge.
        public static void Lend(CharacterBody body, float share)
        {
            OgiGauge gauge = Of(body);
            OgiDefinition d = OgiController.DefinitionOf(body);
            if (!gauge || d == null || share <= 0) return;
            if (Forms.FormController.Transformed(body)) return;
            // A share of 0.25 with gaugeMax 100 adds 25. Unlike Add, this is not scaled by
            // mastery.
            gauge.value = Mathf.Min(gauge.value + d.gaugeMax * share, d.gaugeMax);
        }

        /// <summary>
        /// Returns the value from before the reset. FormUnlock is told even when the amount spent
        /// is 0.
        /// </summary>
        public static float SpendAll(CharacterBody body)
        {
            OgiGauge gauge = Of(body);
            if (!gauge) return 0;
            float spent = gauge.value;
            gauge.value = 0;
            OgiDefinition d = OgiController.DefinitionOf(body);
            if (d != null) Forms.FormUnlock.OnOgiCast(body, spent, d.gaugeMax);
            return spent;
        }
    }
}
