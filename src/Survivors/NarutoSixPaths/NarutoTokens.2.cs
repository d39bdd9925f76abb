/*
 * Builds the survivor's display strings (name, body description, lore, outros, skin name, and the
 * name and description of each skill) and passes each to Language.Add under keys that share one
 * prefix, once for English and once per Spanish locale. Init runs AddEnglish and then AddSpanish.
 * Each of them assembles the body description from fixed hint paragraphs and fills the skill
 * descriptions by interpolating numbers from NarutoStaticValues, so tuning changes reach the text
 * without edits here. Pc turns a coefficient into a whole percent, and taijutsuBlows gathers the
 * primary's blow coefficients so its text can show the lowest and the highest.
 */
using System;
using System.Linq;
using NarutoSixPathsMod.Modules;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths;

public static class NarutoTokens {
    /// <summary>
    /// The only public entry point; every string this class produces is passed to Language.Add
    /// during this one call.
    /// </summary>
    public static void Init() {
        AddEnglish();
        AddSpanish();
    }

    /// <summary>
    /// AddSpanish adds its whole set once per code listed here, so another Spanish locale needs
    /// only a new entry.
    /// </summary>
    private static readonly string[] spanishLanguages = { "es-419", "es-ES" };

    private static void AddEnglish() {
        // Every key is this prefix plus a suffix. AddSpanish repeats the same literal, and the two
        // must match for the Spanish strings to share keys with the English ones.
        string P = "QUANENIA_NARUTOSIXPATHS_";

        // The color tag opened here wraps every hint appended after it. Each hint ends in two
        // Environment.NewLine values to leave a blank line before the next, and NewLine is "\r\n"
        // or "\n" depending on the platform.
        string desc = "Naruto at his peak: the Sage of Six Paths' power, and the nine tailed beasts' chakra with it.<color=#CCD3E0>" + Environment.NewLine + Environment.NewLine;
        desc += "< ! > The hits of your skills shoot Truth-Seeking Orbs that home on enemies; each one that lands makes the next ones and your special stronger (the ×N)." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > Hold Jump to fly." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > The Rasen-Shuriken stays grinding where it lands and pulls everything in: throw it into a crowd, then your special on top." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > Chakra control: hold Jump against a wall to run on it." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > Fighting fills the Ogi (X, from 25%): Kurama's avatar throws two giant Rasen-Shuriken. The fuller the gauge, the harder." + Environment.NewLine + Environment.NewLine;

        Language.Add(P + "NAME", "Naruto (Six Paths)");
        Language.Add(P + "DESCRIPTION", desc);
        Language.Add(P + "SUBTITLE", "Reincarnation of Asura");
        Language.Add(P + "LORE", "The Sage of Six Paths gave him the Sun's half of his power, and the nine tailed beasts each a share of their chakra. With them he stood beside Sasuke against a goddess, and then against Sasuke himself.");
        Language.Add(P + "OUTRO_FLAVOR", "..and so he left, one step closer to the Hokage's seat.");
        Language.Add(P + "OUTRO_FAILURE", "..and so he vanished, his promise unkept.");
        Language.Add(P + "SKIN_FINAL_NAME", "Final Fight");

        Language.Add(P + "PASSIVE_NAME", "Truth-Seeking Orbs");
        // With the current values, orbHits 3 and orbVolleyMax 3 give "Every 3 hits ... 1 to 3
        // orbs". Pc(1.2) gives "120%", orbRadius 3.5 under "0.#" gives "3.5m", bijuuLifetime 40
        // under "0" gives "40s", and Pc(0.03) gives "+3%". Interpolation formats with the current
        // culture, so a culture that uses a decimal comma prints "3,5m".
        Language.Add(P + "PASSIVE_DESCRIPTION", $"Every {NarutoStaticValues.orbHits} hits of your skills, 1 to {NarutoStaticValues.orbVolleyMax} " +
                                               $"<style=cIsDamage>orbs</style> home on nearby enemies: <style=cIsDamage>{Pc(NarutoStaticValues.orbDamageCoefficient)}%</style> in {NarutoStaticValues.orbRadius:0.#}m. " +
                                               $"Each one that lands is a point of <style=cIsDamage>Biju chakra</style> ({NarutoStaticValues.bijuuLifetime:0}s, no limit): <style=cIsDamage>+{Pc(NarutoStaticValues.bijuuBonus)}%</style> to the orbs and your special. " +
                                               "<style=cIsUtility>Flight</style>: hold Jump to fly.");

        Language.Add(P + "PRIMARY_TAIJUTSU_NAME", "Six Paths Taijutsu");
        // taijutsuBlows.Min() and Max() are 1.0 and 3.5, so the range reads "100% to 350%"; the
        // dive part reads "330% in 5m".
        Language.Add(P + "PRIMARY_TAIJUTSU_DESCRIPTION", "<style=cIsUtility>Agile.</style> The staff and arms of chakra: <style=cIsDamage>" + Pc(taijutsuBlows.Min()) + "%</style> to <style=cIsDamage>" + Pc(taijutsuBlows.Max()) + "%</style>. " +
                                                        $"In the air, looking down, both arms join in one fist: <style=cIsDamage>{Pc(NarutoStaticValues.diveDamageCoefficient)}%</style> in {NarutoStaticValues.diveRadius:0}m.");

        Language.Add(P + "SECONDARY_SHURIKEN_NAME", "Lava Release: Rasen-Shuriken");
        // With the current values this reads "1.5s: 6x60%", "within 7m", "250%" and "2 charges".
        // The grind time uses "0.#", so a whole number of seconds loses its decimal.
        Language.Add(P + "SECONDARY_SHURIKEN_DESCRIPTION", $"It <style=cIsUtility>stays grinding</style> where it lands for {NarutoStaticValues.shurikenGrindDuration:0.#}s: <style=cIsDamage>{NarutoStaticValues.shurikenTicks}x{Pc(NarutoStaticValues.shurikenTickDamageCoefficient)}%</style>, " +
                                                          $"<style=cIsUtility>pulling in</style> everything within {NarutoStaticValues.shurikenRadius:0}m, " +
                                                          $"then bursts for <style=cIsDamage>{Pc(NarutoStaticValues.shurikenFinalDamageCoefficient)}%</style>, <style=cIsDamage>igniting</style>. {NarutoStaticValues.shurikenCharges} charges.");

        Language.Add(P + "UTILITY_GRIP_NAME", "Kurama's Arms");
        // Range and radius print without decimals ("60m", "13m"), the hold time with "0.#"
        // ("2.5s"), and the damage through Pc ("320%").
        Language.Add(P + "UTILITY_GRIP_DESCRIPTION", $"Two arms of chakra close where you aim (up to {NarutoStaticValues.gripRange:0}m): every enemy within {NarutoStaticValues.gripRadius:0}m is <style=cIsUtility>dragged together</style>, held {NarutoStaticValues.gripHoldTime:0.#}s, and takes <style=cIsDamage>{Pc(NarutoStaticValues.gripDamageCoefficient)}%</style> and a <style=cIsDamage>stun</style>. Bosses are held where they are.");

        Language.Add(P + "UTILITY_DASH_NAME", "Golden Flash");
        Language.Add(P + "UTILITY_DASH_DESCRIPTION", $"Flash {NarutoStaticValues.dashDistance:0}m like yellow lightning: <style=cIsDamage>{Pc(NarutoStaticValues.dashDamageCoefficient)}%</style> to every enemy you cross. {NarutoStaticValues.dashCharges} charges.");

        Language.Add(P + "SPECIAL_BARRAGE_NAME", "Super Tailed Beast Rasen-Shuriken");
        // Reads "9 Rasen-Shuriken", "220% in 6m", "+15%" and "+3%". bijuuBonus is the same
        // constant the passive text shows, so both texts change together.
        Language.Add(P + "SPECIAL_BARRAGE_DESCRIPTION", $"You and your clones throw <style=cIsDamage>{NarutoStaticValues.barrageCount} Rasen-Shuriken</style> that home on the enemy at your crosshair: <style=cIsDamage>{Pc(NarutoStaticValues.barrageDamageCoefficient)}%</style> in {NarutoStaticValues.barrageRadius:0}m, <style=cIsDamage>stunning</style>, " +
                                                        $"<style=cIsDamage>+{Pc(NarutoStaticValues.barrageSameTargetBonus)}%</style> for each one that hit it before. <style=cIsDamage>+{Pc(NarutoStaticValues.bijuuBonus)}%</style> a point of Biju chakra.");

        Language.Add(P + "OGI_NAME", "Ogi: Six Paths Ultra-Big Ball Rasen-Shuriken");
        // castThreshold is printed as a bare number with "%" after it ("From 50%"). The damage
        // bounds go through Pc ("600-2200%"), while the radius bounds print as they are
        // ("14-22m").
        Language.Add(P + "OGI_DESCRIPTION", $"From <style=cIsUtility>{NarutoStaticValues.castThreshold:0}%</style>, spends the whole gauge. <style=cIsDamage>Kurama's avatar</style> forms two giant Rasen-Shuriken ({NarutoStaticValues.ashuraChargeDuration:0.#}s, <style=cIsUtility>+{NarutoStaticValues.ashuraArmor:0} armor</style>) and throws them where you aim: " +
                                             $"<style=cIsDamage>{Pc(NarutoStaticValues.ashuraDamageMin)}-{Pc(NarutoStaticValues.ashuraDamageMax)}%</style> each in {NarutoStaticValues.ashuraRadiusMin:0}-{NarutoStaticValues.ashuraRadiusMax:0}m, <style=cIsDamage>stunning</style>. The fuller the gauge, the harder.");
    }

    /// <summary>
    /// Mirrors AddEnglish key for key but also passes a language code; a key added to AddEnglish
    /// needs a matching line here to get Spanish text.
    /// </summary>
    private static void AddSpanish() {
        string P = "QUANENIA_NARUTOSIXPATHS_";

        string desc = "Naruto en su cúspide: el poder del Sabio de los Seis Caminos, y con él el chakra de los nueve bijū.<color=#CCD3E0>" + Environment.NewLine + Environment.NewLine;
        desc += "< ! > Los golpes de tus habilidades disparan Gudōdama que persiguen a los enemigos; cada una que acierta hace más fuertes las siguientes y tu especial (el ×N)." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > Mantén Salto para volar." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > El Rasen-Shuriken se queda triturando donde cae y lo arrastra todo: lánzalo a un grupo y, encima, tu especial." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > Control del chakra: mantén Salto contra una pared para correr por ella." + Environment.NewLine + Environment.NewLine;
        desc += "< ! > Pelear llena el Ōgi (X, desde el 25 %): el avatar de Kurama lanza dos Rasen-Shuriken gigantes. Cuanta más barra, más fuertes." + Environment.NewLine + Environment.NewLine;

        // Every key goes to Language.Add once per code in spanishLanguages, and the desc built
        // above is shared by each pass.
        foreach (string language in spanishLanguages) {
            Language.Add(P + "NAME", "Naruto (Seis Caminos)", language);
            Language.Add(P + "DESCRIPTION", desc, language);
            Language.Add(P + "SUBTITLE", "Reencarnación de Asura", language);
            Language.Add(P + "LORE", "El Sabio de los Seis Caminos le dio la mitad solar de su poder, y los nueve bijū una parte de su chakra cada uno. Con ellos luchó junto a Sasuke contra una diosa, y después contra el propio Sasuke.", language);
            Language.Add(P + "OUTRO_FLAVOR", "..y así se marchó, un paso más cerca del asiento del Hokage.", language);
            Language.Add(P + "OUTRO_FAILURE", "..y así desapareció, con su promesa sin cumplir.", language);
            Language.Add(P + "SKIN_FINAL_NAME", "Combate final", language);

            Language.Add(P + "PASSIVE_NAME", "Gudōdama", language);
            // The numbers are formatted with the thread's current culture, not with the language
            // the string is stored under, so both Spanish entries and the English one use the same
            // decimal separator.
            Language.Add(P + "PASSIVE_DESCRIPTION", $"Cada {NarutoStaticValues.orbHits} golpes de tus habilidades, de 1 a {NarutoStaticValues.orbVolleyMax} " +
                                                   $"<style=cIsDamage>esferas</style> persiguen a enemigos cercanos: <style=cIsDamage>{Pc(NarutoStaticValues.orbDamageCoefficient)}%</style> en {NarutoStaticValues.orbRadius:0.#} m. " +
                                                   $"Cada una que acierta es un punto de <style=cIsDamage>chakra de bijū</style> ({NarutoStaticValues.bijuuLifetime:0} s, sin límite): <style=cIsDamage>+{Pc(NarutoStaticValues.bijuuBonus)}%</style> a las esferas y a tu especial. " +
                                                   "<style=cIsUtility>Vuelo</style>: mantén Salto para volar.", language);

            Language.Add(P + "PRIMARY_TAIJUTSU_NAME", "Taijutsu de los Seis Caminos", language);
            // Uses the same Min and Max of taijutsuBlows as the English line, so both ranges move
            // together.
            Language.Add(P + "PRIMARY_TAIJUTSU_DESCRIPTION", "<style=cIsUtility>Ágil.</style> El bastón y los brazos de chakra: de <style=cIsDamage>" + Pc(taijutsuBlows.Min()) + "%</style> a <style=cIsDamage>" + Pc(taijutsuBlows.Max()) + "%</style>. " +
                                                            $"En el aire, mirando abajo, los dos brazos se unen en un puño: <style=cIsDamage>{Pc(NarutoStaticValues.diveDamageCoefficient)}%</style> en {NarutoStaticValues.diveRadius:0} m.", language);

            Language.Add(P + "SECONDARY_SHURIKEN_NAME", "Yōton: Rasen-Shuriken", language);
            Language.Add(P + "SECONDARY_SHURIKEN_DESCRIPTION", $"Se queda <style=cIsUtility>triturando</style> donde cae {NarutoStaticValues.shurikenGrindDuration:0.#} s: <style=cIsDamage>{NarutoStaticValues.shurikenTicks}x{Pc(NarutoStaticValues.shurikenTickDamageCoefficient)}%</style> que <style=cIsUtility>arrastran</style> todo a {NarutoStaticValues.shurikenRadius:0} m, " +
                                                              $"y estalla con <style=cIsDamage>{Pc(NarutoStaticValues.shurikenFinalDamageCoefficient)}%</style> que <style=cIsDamage>prende fuego</style>. {NarutoStaticValues.shurikenCharges} cargas.", language);

            Language.Add(P + "UTILITY_GRIP_NAME", "Brazos de Kurama", language);
            Language.Add(P + "UTILITY_GRIP_DESCRIPTION", $"Dos brazos de chakra se cierran donde apuntas (hasta {NarutoStaticValues.gripRange:0} m): los enemigos a {NarutoStaticValues.gripRadius:0} m son <style=cIsUtility>arrastrados juntos</style>, sujetos {NarutoStaticValues.gripHoldTime:0.#} s, y reciben <style=cIsDamage>{Pc(NarutoStaticValues.gripDamageCoefficient)}%</style> y <style=cIsDamage>aturdimiento</style>. A los jefes los sujetan donde están.", language);

            Language.Add(P + "UTILITY_DASH_NAME", "Destello dorado", language);
            Language.Add(P + "UTILITY_DASH_DESCRIPTION", $"Cruzas {NarutoStaticValues.dashDistance:0} m como un rayo amarillo: <style=cIsDamage>{Pc(NarutoStaticValues.dashDamageCoefficient)}%</style> a cada enemigo que cruzas. {NarutoStaticValues.dashCharges} cargas.", language);

            Language.Add(P + "SPECIAL_BARRAGE_NAME", "Chō Bijū Rasen-Shuriken", language);
            Language.Add(P + "SPECIAL_BARRAGE_DESCRIPTION", $"Tú y tus clones lanzáis <style=cIsDamage>{NarutoStaticValues.barrageCount} Rasen-Shuriken</style> que persiguen al enemigo de tu mira: <style=cIsDamage>{Pc(NarutoStaticValues.barrageDamageCoefficient)}%</style> en {NarutoStaticValues.barrageRadius:0} m, <style=cIsDamage>aturden</style>, " +
                                                            $"<style=cIsDamage>+{Pc(NarutoStaticValues.barrageSameTargetBonus)}%</style> por cada uno que le dio antes. <style=cIsDamage>+{Pc(NarutoStaticValues.bijuuBonus)}%</style> por punto de chakra de bijū.", language);

            Language.Add(P + "OGI_NAME", "Ōgi: Rikudō Chō Ōdama Rasen-Shuriken", language);
            Language.Add(P + "OGI_DESCRIPTION", $"Desde el <style=cIsUtility>{NarutoStaticValues.castThreshold:0}%</style>, gasta toda la barra. El <style=cIsDamage>avatar de Kurama</style> forma dos Rasen-Shuriken gigantes ({NarutoStaticValues.ashuraChargeDuration:0.#} s, <style=cIsUtility>+{NarutoStaticValues.ashuraArmor:0} de armadura</style>) y los lanza a donde apuntas: " +
                                                 $"<style=cIsDamage>{Pc(NarutoStaticValues.ashuraDamageMin)}-{Pc(NarutoStaticValues.ashuraDamageMax)}%</style> cada uno en {NarutoStaticValues.ashuraRadiusMin:0}-{NarutoStaticValues.ashuraRadiusMax:0} m, <style=cIsDamage>aturden</style>. Cuanta más barra, más fuertes.", language);
        }
    }

    /// <summary>
    /// Scales a coefficient to a percent and formats it with no decimals, rounding any fraction:
    /// 2.2 gives "220" and 0.03 gives "3".
    /// </summary>
    private static string Pc(float coefficient) => (100f * coefficient).ToString("0");

    /// <summary>
    /// Holds the primary's seven ground blows and is read only for its lowest and highest values;
    /// the air-combo and dive coefficients are left out. As a static field initializer, it is
    /// filled before any method here first reads it, even though it is declared last.
    /// </summary>
    private static readonly float[] taijutsuBlows = {
        NarutoStaticValues.thrustDamageCoefficient,
        NarutoStaticValues.swingDamageCoefficient,
        NarutoStaticValues.leapSwingDamageCoefficient,
        NarutoStaticValues.leapBlowDamageCoefficient,
        NarutoStaticValues.armPunchDamageCoefficient,
        NarutoStaticValues.armBlowDamageCoefficient,
        NarutoStaticValues.finisherDamageCoefficient,
    };
}
