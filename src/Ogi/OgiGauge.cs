using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Ogi
{
    // Banked charge, kept on the master so it outlives the body.
    public class OgiGauge : MonoBehaviour
    {
        public float value;

        // The master's gauge, created on first use. Null away from a server.
        public static OgiGauge Of(CharacterBody body)
        {
            CharacterMaster master = body ? body.master : null;
            // Server only. Clients get null and read the charge from the gauge buff instead.
            if (!master || !NetworkServer.active) return null;
            OgiGauge gauge = master.GetComponent<OgiGauge>();
            return gauge ? gauge : master.gameObject.AddComponent<OgiGauge>();
        }

        // Mastery speeds the fill here, at the gain.
        public static void Add(CharacterBody body, float amount)
        {
            OgiGauge gauge = Of(body);
            OgiDefinition definition = OgiController.DefinitionOf(body);
            // Zero or negative amounts are ignored; the gauge only fills through here.
            if (!gauge || definition == null || amount <= 0f) return;
            // Example: 10 points at mastery level 20 add 10 * 1.25 = 12.5, clamped at gaugeMax.
            gauge.value = Mathf.Clamp(gauge.value + amount * OgiMastery.GainScale(body), 0f, definition.gaugeMax);
        }

        // Empties the gauge and returns what it held.
        public static float SpendAll(CharacterBody body)
        {
            OgiGauge gauge = Of(body);
            if (!gauge) return 0f;
            // Returns the fractional value, not the floored buff count.
            float spent = gauge.value;
            gauge.value = 0f;
            return spent;
        }
    }
}
