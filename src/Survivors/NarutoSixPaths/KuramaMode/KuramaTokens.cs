/*
 * Registers Kurama Mode's tooltip text under keys built from Prefix, each in English and in two
 * Spanish locales. Init builds every string by concatenation from KuramaStaticValues, so the text
 * shows those values as they are when Init runs and does not follow later changes. Fractions go
 * through Pct to become percentages. Values already stored as percentages, counts and seconds are
 * formatted directly.
 */
using UnityEngine;
using NarutoSixPathsMod.Modules;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.KuramaMode
{
    // Kurama's tooltips, in their own bank.
    public static class KuramaTokens
    {
        /// <summary>
        /// Every key is this prefix plus a suffix such as NAME or PRIMARY_DESCRIPTION, so each
        /// skill needs a matching _NAME and _DESCRIPTION suffix.
        /// </summary>
        public const string Prefix = "QUANENIA_NARUTOSIXPATHS_KURAMA_";

        /// <summary>
        /// Registers one key three times: the English text with no language code given, then the
        /// same Spanish text for es-419 and for es-ES, so both Spanish locales share one
        /// translation. Calling it twice with the same key repeats all three registrations.
        /// </summary>
        static void Add(string key, string english, string spanish)
        {
            Language.Add(Prefix + key, english);
            string[] es = new[]
            {
                "es-419",
                "es-ES"
            };
            for (int i = 0; i < es.Length; i++)
            {
                Language.Add(Prefix + key, spanish, es[i]);
            }
        }

        /// <summary>
        /// Turns a fraction into a whole percentage: 2.4 gives "240%", 0.5 gives "50%". Values that
        /// are already in percent must not go through here, or they are shown a hundred times too
        /// large.
        /// </summary>
        static string Pct(float value)
        {
            return (value * 100f).ToString("0") + "%";
        }

        public static void Init()
        {
            // The special's damage range is printed as fixed numbers with a bare "%" appended, not
            // through Pct, so 1600 shows as "1600%" and does not follow KuramaStaticValues.
            // RoundToInt of these whole constants leaves them unchanged.
            int chakraLow = Mathf.RoundToInt(1600f);
            int chakraHigh = Mathf.RoundToInt(3200f);

            Add("NAME", "Kurama Mode", "Modo Kurama");
            // enterThreshold and drainPerSecond get a bare "%" and so are read as already in
            // percent, where 50 shows "50%". roarDamage, moveSpeedBonus and tailDamageBonus go
            // through Pct as fractions. armor, roarRadius and exhaustedDuration are rounded to
            // whole numbers. The English and Spanish texts insert the same values in the same
            // order, so a change to one should be made to the other.
            Add("DESCRIPTION",
                "Instead of the Ōgi. From <style=cIsUtility>" + KuramaStaticValues.enterThreshold.ToString("0") + "%</style> of the gauge, <style=cIsDamage>Kurama</style> rises round you (Storm's own) with you inside, and <style=cIsDamage>roars</style>: <style=cIsDamage>" + Pct(KuramaStaticValues.roarDamage) + "</style> in " + KuramaStaticValues.roarRadius.ToString("0") + " m, stunning. Its own four skills, <style=cIsHealing>+" + KuramaStaticValues.armor.ToString("0") + " armor</style> and <style=cIsUtility>+" + Pct(KuramaStaticValues.moveSpeedBonus) + " speed</style>; it climbs walls. The gauge drains <style=cIsUtility>" + KuramaStaticValues.drainPerSecond.ToString("0") + "%</style> a second. <style=cIsUtility>Nine Tails</style>: its hits light its tails (up to 9), and its special spends them all, <style=cIsDamage>+" + Pct(KuramaStaticValues.tailDamageBonus) + " damage</style> each. Turn back early: what's left becomes <style=cIsDamage>tailed beasts' chakra</style>. Run dry: Kurama is spent and your <style=cIsDamage>Truth-Seeking Orbs</style> rest " + KuramaStaticValues.exhaustedDuration.ToString("0") + " s.",
                "En lugar del Ōgi. Desde el <style=cIsUtility>" + KuramaStaticValues.enterThreshold.ToString("0") + "%</style> de la barra, <style=cIsDamage>Kurama</style> se alza a tu alrededor (el del Storm), contigo dentro, y <style=cIsDamage>ruge</style>: <style=cIsDamage>" + Pct(KuramaStaticValues.roarDamage) + "</style> en " + KuramaStaticValues.roarRadius.ToString("0") + " m, aturdiendo. Sus propias cuatro habilidades, <style=cIsHealing>+" + KuramaStaticValues.armor.ToString("0") + " de armadura</style> y <style=cIsUtility>+" + Pct(KuramaStaticValues.moveSpeedBonus) + " de velocidad</style>; escala paredes. La barra baja un <style=cIsUtility>" + KuramaStaticValues.drainPerSecond.ToString("0") + "%</style> por segundo. <style=cIsUtility>Nueve colas</style>: sus golpes encienden sus colas (hasta 9) y su especial las gasta todas, <style=cIsDamage>+" + Pct(KuramaStaticValues.tailDamageBonus) + " de daño</style> cada una. Si vuelves antes, lo que queda se hace <style=cIsDamage>chakra de los bijū</style>. Si se agota, Kurama queda exhausto y tus <style=cIsDamage>Gudōdama</style> descansan " + KuramaStaticValues.exhaustedDuration.ToString("0") + " s.");
            // Highlighted parts are wrapped in <style=...> tags that open and close in pairs; both
            // languages use the same tags around the same figures.
            Add("PRIMARY_NAME", "Kyūbi's Claws", "Zarpazos del Kyūbi");
            // clawDamage is read as [step][hit]: step 0 shows one hit, step 1 three and step 2
            // two, so the inner arrays need at least that many entries or Init fails on an
            // out-of-range index. finisherRadius is rounded to whole metres.
            Add("PRIMARY_DESCRIPTION",
                "Storm's own chain: a swipe <style=cIsDamage>" + Pct(KuramaStaticValues.clawDamage[0][0]) + "</style>, a double swipe and the slam of its chakra hand <style=cIsDamage>" + Pct(KuramaStaticValues.clawDamage[1][0]) + "+" + Pct(KuramaStaticValues.clawDamage[1][1]) + "+" + Pct(KuramaStaticValues.clawDamage[1][2]) + "</style>, a sweep and a spin all round <style=cIsDamage>" + Pct(KuramaStaticValues.clawDamage[2][0]) + "+" + Pct(KuramaStaticValues.clawDamage[2][1]) + "</style>; then it <style=cIsUtility>leaps</style> and fires a <style=cIsDamage>Bijūdama</style> down ahead: <style=cIsDamage>" + Pct(KuramaStaticValues.finisherDamage) + "</style> in " + KuramaStaticValues.finisherRadius.ToString("0") + " m, stunning.",
                "La cadena del Storm: un zarpazo <style=cIsDamage>" + Pct(KuramaStaticValues.clawDamage[0][0]) + "</style>, un doble zarpazo y el golpe de su mano de chakra <style=cIsDamage>" + Pct(KuramaStaticValues.clawDamage[1][0]) + "+" + Pct(KuramaStaticValues.clawDamage[1][1]) + "+" + Pct(KuramaStaticValues.clawDamage[1][2]) + "</style>, un barrido y un giro a su alrededor <style=cIsDamage>" + Pct(KuramaStaticValues.clawDamage[2][0]) + "+" + Pct(KuramaStaticValues.clawDamage[2][1]) + "</style>; y <style=cIsUtility>salta</style> para disparar una <style=cIsDamage>Bijūdama</style> al suelo delante: <style=cIsDamage>" + Pct(KuramaStaticValues.finisherDamage) + "</style> en " + KuramaStaticValues.finisherRadius.ToString("0") + " m, aturdiendo.");
            Add("SECONDARY_NAME", "Tailed Beast Rasen-Shuriken", "Rasen-Shuriken de los bijū");
            // shurikenTicks is concatenated without a format, so it prints in its default form: 8
            // gives "8×". The tick damage, pull radius and final burst shown here are the same
            // values the BARRAGE text repeats.
            Add("SECONDARY_DESCRIPTION",
                "Kurama raises a paw, a great Rasen-Shuriken forms over it and it hurls it at the crosshair. Where it touches it grinds <style=cIsDamage>" + KuramaStaticValues.shurikenTicks + "×" + Pct(KuramaStaticValues.shurikenTickDamage) + "</style>, dragging everything within " + KuramaStaticValues.shurikenRadius.ToString("0") + " m into it, then bursts: <style=cIsDamage>" + Pct(KuramaStaticValues.shurikenFinalDamage) + "</style> in " + KuramaStaticValues.shurikenFinalRadius.ToString("0") + " m, <style=cIsDamage>igniting</style>.",
                "Kurama alza una zarpa, se forma sobre ella un gran Rasen-Shuriken y lo lanza a la mira. Donde toca muele <style=cIsDamage>" + KuramaStaticValues.shurikenTicks + "×" + Pct(KuramaStaticValues.shurikenTickDamage) + "</style>, arrastrando todo lo que hay a " + KuramaStaticValues.shurikenRadius.ToString("0") + " m, y estalla: <style=cIsDamage>" + Pct(KuramaStaticValues.shurikenFinalDamage) + "</style> en " + KuramaStaticValues.shurikenFinalRadius.ToString("0") + " m, <style=cIsDamage>quemando</style>.");
            Add("UTILITY_NAME", "Tailed Beast Charge", "Embestida del bijū");
            // The "0.0" format keeps one decimal for the charge time, so 2 shows "2.0". It follows
            // the current culture, so the separator can be a comma. The other figures are rounded
            // to whole numbers.
            Add("UTILITY_DESCRIPTION",
                "Kurama charges on all fours where you aim (you steer it) for " + KuramaStaticValues.chargeDuration.ToString("0.0") + " s: every enemy it runs into takes <style=cIsDamage>" + Pct(KuramaStaticValues.chargeDamage) + "</style>, tossed up and <style=cIsUtility>stunned</style>. It ends (or press again) slamming its paw down: <style=cIsDamage>" + Pct(KuramaStaticValues.slamDamage) + "</style> in " + KuramaStaticValues.slamRadius.ToString("0") + " m, stunning.",
                "Kurama embiste a cuatro patas hacia donde apuntas (lo diriges tú) durante " + KuramaStaticValues.chargeDuration.ToString("0.0") + " s: cada enemigo que arrolla recibe <style=cIsDamage>" + Pct(KuramaStaticValues.chargeDamage) + "</style>, sale despedido y queda <style=cIsUtility>aturdido</style>. Termina (o vuelve a pulsar) con un pisotón de su zarpa: <style=cIsDamage>" + Pct(KuramaStaticValues.slamDamage) + "</style> en " + KuramaStaticValues.slamRadius.ToString("0") + " m, aturdiendo.");
            Add("SPECIAL_NAME", "Bijūdama", "Bijūdama");
            // The damage range uses the fixed chakraLow and chakraHigh. The longest charge and the
            // smallest and largest radii come from KuramaStaticValues, with the charge to one
            // decimal and the radii to whole metres.
            Add("SPECIAL_DESCRIPTION",
                "Hold: the ball gathers at Kurama's jaws, growing for up to " + KuramaStaticValues.ballMaxCharge.ToString("0.0") + " s (it moves slowly meanwhile). Release: it flies straight along your aim and bursts where it touches anything: <style=cIsDamage>" + chakraLow + "%</style> to <style=cIsDamage>" + chakraHigh + "%</style> in " + KuramaStaticValues.ballRadiusMin.ToString("0") + " to " + KuramaStaticValues.ballRadiusMax.ToString("0") + " m, stunning. It spends every lit tail: <style=cIsDamage>+" + Pct(KuramaStaticValues.tailDamageBonus) + " damage</style> each. In the air it <style=cIsUtility>springs up</style> and fires it down at the crosshair at once.",
                "Mantén: la esfera se forma en las fauces de Kurama y crece hasta " + KuramaStaticValues.ballMaxCharge.ToString("0.0") + " s (mientras se mueve despacio). Suelta: vuela recta hacia donde apuntas y estalla donde toca algo: <style=cIsDamage>" + chakraLow + "%</style> a <style=cIsDamage>" + chakraHigh + "%</style> en " + KuramaStaticValues.ballRadiusMin.ToString("0") + " a " + KuramaStaticValues.ballRadiusMax.ToString("0") + " m, aturdiendo. Gasta todas las colas encendidas: <style=cIsDamage>+" + Pct(KuramaStaticValues.tailDamageBonus) + " de daño</style> cada una. En el aire <style=cIsUtility>salta</style> y la dispara al instante hacia la mira.");
            // The tap count of 3 is written into both texts rather than read from a value. The
            // hold half repeats the SECONDARY shuriken figures.
            Add("BARRAGE_NAME", "Bijūdama Barrage / Rasen-Shuriken", "Ráfaga de Bijūdama / Rasen-Shuriken");
            Add("BARRAGE_DESCRIPTION",
                "Tap: <style=cIsDamage>3</style> small Bijūdama from its jaws in a row at the crosshair, <style=cIsDamage>" + Pct(KuramaStaticValues.barrageDamage) + "</style> each in " + KuramaStaticValues.barrageRadius.ToString("0") + " m, <style=cIsUtility>stunning</style>. Hold: a great <style=cIsDamage>Tailed Beast Rasen-Shuriken</style> forms over its paw and is hurled: it grinds <style=cIsDamage>" + KuramaStaticValues.shurikenTicks + "×" + Pct(KuramaStaticValues.shurikenTickDamage) + "</style>, dragging everything within " + KuramaStaticValues.shurikenRadius.ToString("0") + " m in, then bursts for <style=cIsDamage>" + Pct(KuramaStaticValues.shurikenFinalDamage) + "</style> in " + KuramaStaticValues.shurikenFinalRadius.ToString("0") + " m.",
                "Pulsa: <style=cIsDamage>3</style> Bijūdama pequeñas seguidas desde sus fauces hacia la mira, <style=cIsDamage>" + Pct(KuramaStaticValues.barrageDamage) + "</style> cada una en " + KuramaStaticValues.barrageRadius.ToString("0") + " m, <style=cIsUtility>aturdiendo</style>. Mantén: sobre su zarpa se forma un gran <style=cIsDamage>Rasen-Shuriken de los bijū</style> y lo lanza: muele <style=cIsDamage>" + KuramaStaticValues.shurikenTicks + "×" + Pct(KuramaStaticValues.shurikenTickDamage) + "</style>, arrastrando todo lo que hay a " + KuramaStaticValues.shurikenRadius.ToString("0") + " m, y estalla con <style=cIsDamage>" + Pct(KuramaStaticValues.shurikenFinalDamage) + "</style> en " + KuramaStaticValues.shurikenFinalRadius.ToString("0") + " m.");
            Add("POUNCE_NAME", "Fox Pounce", "Zarpazo del zorro");
            // pounceCharges is concatenated raw as the charge count. The two hit values share one
            // radius.
            Add("POUNCE_DESCRIPTION",
                "The Road to Boruto Kurama's lunge: it springs where you aim clawing twice, <style=cIsDamage>" + Pct(KuramaStaticValues.pounceDamage) + "</style> and <style=cIsDamage>" + Pct(KuramaStaticValues.pounceSecondDamage) + "</style> in " + KuramaStaticValues.pounceRadius.ToString("0") + " m, the second throwing up and <style=cIsUtility>stunning</style>. <style=cIsUtility>" + KuramaStaticValues.pounceCharges + " charges</style>.",
                "La embestida del Kurama de Road to Boruto: salta hacia donde apuntas con dos zarpazos, <style=cIsDamage>" + Pct(KuramaStaticValues.pounceDamage) + "</style> y <style=cIsDamage>" + Pct(KuramaStaticValues.pounceSecondDamage) + "</style> en " + KuramaStaticValues.pounceRadius.ToString("0") + " m, el segundo lanza por los aires y <style=cIsUtility>aturde</style>. <style=cIsUtility>" + KuramaStaticValues.pounceCharges + " cargas</style>.");
            Add("CLONES_NAME", "Three Kurama Bijūdama", "Bijūdama de los tres Kurama");
            // clonesTicks and clonesTickDamage describe each beam. The tail bonus is the same
            // tailDamageBonus shown under DESCRIPTION and SPECIAL_DESCRIPTION.
            Add("CLONES_DESCRIPTION",
                "The Road to Boruto Kurama's finisher: two <style=cIsUtility>shadow clones</style> of Kurama appear beside it and the three fire <style=cIsDamage>Bijūdama beams</style> at the crosshair (they follow it): <style=cIsDamage>" + KuramaStaticValues.clonesTicks + "×" + Pct(KuramaStaticValues.clonesTickDamage) + "</style> each beam, then a burst <style=cIsDamage>" + Pct(KuramaStaticValues.clonesFinalDamage) + "</style> in " + KuramaStaticValues.clonesFinalRadius.ToString("0") + " m, stunning. It spends every lit tail: <style=cIsDamage>+" + Pct(KuramaStaticValues.tailDamageBonus) + " damage</style> each.",
                "El remate del Kurama de Road to Boruto: dos <style=cIsUtility>clones de sombra</style> de Kurama aparecen a su lado y los tres disparan <style=cIsDamage>rayos de Bijūdama</style> hacia la mira (la siguen): <style=cIsDamage>" + KuramaStaticValues.clonesTicks + "×" + Pct(KuramaStaticValues.clonesTickDamage) + "</style> cada rayo, y un estallido de <style=cIsDamage>" + Pct(KuramaStaticValues.clonesFinalDamage) + "</style> en " + KuramaStaticValues.clonesFinalRadius.ToString("0") + " m que aturde. Gasta todas las colas encendidas: <style=cIsDamage>+" + Pct(KuramaStaticValues.tailDamageBonus) + " de daño</style> cada una.");
        }
    }
}
