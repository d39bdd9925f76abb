// Working replacement for KizunaMod (the maker's other mod, not to be had here): the bonds' combos.
// Each bond plays from one combo that both partners read: its length, reach, finisher damage and
// the named cues (seconds from the start) and values its parts ask for.
using System.Collections.Generic;
using System.Globalization;

namespace KizunaMod.Bonds
{
    public class KizunaCombo
    {
        public readonly string bond;
        public float duration;
        public float radius;
        public float damage;
        public readonly Dictionary<string, float> values = new Dictionary<string, float>();

        public float this[string key] => values[key];

        // values: "name number name number ..."
        public KizunaCombo(string bond, float duration, float radius, float damage, string values)
        {
            this.bond = bond;
            this.duration = duration;
            this.radius = radius;
            this.damage = damage;
            string[] words = values.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < words.Length; i += 2)
            {
                this.values[words[i]] = float.Parse(words[i + 1], CultureInfo.InvariantCulture);
            }
        }
    }

    public static class KizunaBonds
    {
        public static readonly Dictionary<string, KizunaCombo> combos = new Dictionary<string, KizunaCombo>();

        static void Add(KizunaCombo combo) => combos[combo.bond] = combo;

        static KizunaBonds()
        {
            Add(new KizunaCombo("IndraAshura", 5.6f, 14f, 20f,
                "call 0.3 rise 0.6 charge 1.6 loose 2.2 impact 2.9 grindInterval 0.3 burst 4.4 standSide 5 standDistance 10 " +
                "giantSide 6 giantBack 6 giantScale 1.6 shurikenRadius 7 shurikenDamage 6 grindDamage 1.5"));
            Add(new KizunaCombo("NineBeasts", 5.6f, 12f, 18f,
                "clones 0.5 nine 1.4 leap 2 diveStep 0.25 dive 0.5 impact 4.5 hoverHeight 8 fan 7 standSide 4 standDistance 9 " +
                "strikeRing 3 strikeRadius 4 shurikenDamage 2.5"));
            Add(new KizunaCombo("KuramaKumite", 5.8f, 12f, 20f,
                "gather 0.3 arms 0.9 blow1 1.7 blow2 2.3 blow3 2.9 landDelay 0.25 hammer 3.6 slam 4.6 hover 1.5 sixSide 5 sixBack 8 " +
                "sageSide -5 sageStand 8 raise 6 handSize 2.2 handGap 2 handRadius 5 handDamage 5"));
            Add(new KizunaCombo("WindAndFire", 5.2f, 12f, 16f,
                "throw 0.5 release 1.1 vortex 1.6 ignite 3 burst 4.4 windTicks 5 fireTicks 5 vortexHeight 3 vortexRadius 8 " +
                "windDamage 1.2 fireDamage 1.8 standSide 5 standDistance 9"));
            Add(new KizunaCombo("Eclipse", 5.8f, 13f, 20f,
                "rise 0.4 riseTime 0.8 orbs 1.3 ignite 2 close 2.2 dark 4 burst 4.6 ticks 6 hoverHeight 7 sunHeight 6 ringRadius 9 " +
                "darkRadius 3 spin 90 tickDamage 1.2 standSide 5 standDistance 9"));
            Add(new KizunaCombo("YinYang", 5.2f, 12f, 20f,
                "form 0.3 yin 0.6 vanish 1.3 appear 1.7 throw 1.9 meet 2.6 merge 3.8 burst 4.4 ticks 6 sixSide 4 minatoSide -4 " +
                "halfSide 0.5 halfLift 2.5 halfHeight 3 yinLift 0.5 diveHeight 12 circle 2.5 spin 240 standDistance 8 tickRadius 7 tickDamage 1.4"));
            Add(new KizunaCombo("TruthReflected", 5f, 12f, 18f,
                "orbs 0.5 enterTime 0.4 enterStep 0.04 rain 1.3 rainStep 0.08 copies 2 mirrors 9 mirrorRing 7 mirrorHeight 4 " +
                "rainFlight 0.35 gather 3.2 slam 4.2 gatherHeight 6 orbRadius 3 orbDamage 0.8 narutoSide 5 standDistance 8"));
            Add(new KizunaCombo("TruthCleaver", 4.6f, 12f, 22f,
                "orbs 0.5 hitLead 0.5 hitStep 0.15 forge 3 impact 3.7 placeHeight 1 placeRing 5 orbRadius 3 orbDamage 1 " +
                "narutoSide 5 standDistance 8"));
        }
    }
}
