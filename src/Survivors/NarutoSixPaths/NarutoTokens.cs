/*
 * Registers the survivor's display text as localization tokens through Language.Add from the mod's
 * Modules namespace. Init runs AddEnglish and then AddSpanish, and both build the same 21 keys
 * from one shared prefix, so every key given English text is also given Spanish text. Skill
 * numbers are written as literals inside interpolated strings, and P turns damage coefficients
 * into percents. The Spanish strings are stored once for each code in spanishLanguages.
 */
using NarutoSixPathsMod.Modules;
using System;
using System.Linq;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoTokens
    {
        /// <summary>
        /// Each code here receives the same Spanish strings in AddSpanish's loop, so adding another
        /// Spanish-speaking code needs only a new entry.
        /// </summary>
        private static readonly string[] spanishLanguages = new[] { "es-419", "es-ES" };
        /// <summary>
        /// Per-blow damage coefficients of the primary combo. Only the smallest and largest are
        /// read, giving the range in the primary description (1 becomes 100, 3.5 becomes 350).
        /// Changing a blow alters the text only if it moves the minimum or the maximum.
        /// </summary>
        private static readonly float[] taijutsuBlows = new[] { 1f, 1.5f, 1.1f, 1.6f, 2.6f, 1.3f, 3.5f };

        // Coefficients shown as whole percents
        private static string P(float coefficient) => (100f * coefficient).ToString("0");

        /// <summary>
        /// This is the single entry point, and it needs no arguments or prior state because both
        /// methods it calls build everything from literals.
        /// </summary>
        public static void Init()
        {
            AddEnglish();
            AddSpanish();
        }

        private static void AddEnglish()
        {
            // This must equal the prefix in AddSpanish, because the two languages line up only by
            // producing identical keys.
            string prefix = "QUANENIA_NARUTOSIXPATHS_";
            // Environment.NewLine depends on the platform running the game, so each blank line
            // between tips is a CRLF or LF pair accordingly.
            string nl = Environment.NewLine;

            // The layout is a one-line summary, then a color tag, then one tip per paragraph, each
            // followed by a blank line. The {50f:0} threshold renders as 50 and has to agree with
            // the 50 in OGI_DESCRIPTION.
            string description = "Naruto at his peak: the Sage of Six Paths' power, and the nine tailed beasts' chakra with it."
                                 + "<color=#CCD3E0>" + nl + nl
                                 + "< ! > The hits of your skills shoot Truth-Seeking Orbs that home on enemies; each one that lands makes the next ones and your special stronger (the ×N)." + nl + nl
                                 + "< ! > Hold Jump to fly." + nl + nl
                                 + "< ! > The Rasen-Shuriken stays grinding where it lands and pulls everything in: throw it into a crowd, then your special on top." + nl + nl
                                 + "< ! > Chakra control: hold Jump against a wall to run on it." + nl + nl
                                 + $"< ! > Fighting fills the Ogi (X, from {50f:0}%): Kurama's avatar throws two giant Rasen-Shuriken. The fuller the gauge, the harder." + nl + nl;

            Language.Add(prefix + "NAME", "Naruto (Six Paths)");
            Language.Add(prefix + "DESCRIPTION", description);
            Language.Add(prefix + "SUBTITLE", "Reincarnation of Asura");
            Language.Add(prefix + "LORE", "The Sage of Six Paths gave him the Sun's half of his power, and the nine tailed beasts each a share of their chakra. With them he stood beside Sasuke against a goddess, and then against Sasuke himself.");
            Language.Add(prefix + "OUTRO_FLAVOR", "..and so he left, one step closer to the Hokage's seat.");
            Language.Add(prefix + "OUTRO_FAILURE", "..and so he vanished, his promise unkept.");
            Language.Add(prefix + "SKIN_FINAL_NAME", "Final Fight");
            Language.Add(prefix + "PASSIVE_NAME", "Truth-Seeking Orbs");
            // Plain ints such as {3} print as written. {3.5f:0.#} gives 3.5 using the current
            // culture's decimal separator, not the target language's. P gives 120 for 1.2, 3 per
            // point for 0.03 and 300 for the 3 cap.
            Language.Add(prefix + "PASSIVE_DESCRIPTION", $"Every {3} hits of your skills, 1 to {3} <style=cIsDamage>orbs</style> home on nearby enemies: <style=cIsDamage>{P(1.2f)}%</style> in {3.5f:0.#}m. "
                                                       + $"Each one that lands is a point of <style=cIsDamage>Biju chakra</style> ({40f:0}s, no limit): <style=cIsDamage>+{P(0.03f)}%</style> to the orbs and your special (up to +{P(3f)}%). "
                                                       + "<style=cIsUtility>Flight</style>: hold Jump to fly.");
            Language.Add(prefix + "PRIMARY_TAIJUTSU_NAME", "Six Paths Taijutsu");
            // Min and Max of taijutsuBlows give 100 and 350, so the text reads 100% to 350%.
            // P(3.3f) adds the 330% dive fist.
            Language.Add(prefix + "PRIMARY_TAIJUTSU_DESCRIPTION", "<style=cIsUtility>Agile.</style> The staff and arms of chakra: <style=cIsDamage>" + P(taijutsuBlows.Min()) + "%</style> to <style=cIsDamage>" + P(taijutsuBlows.Max()) + "%</style>. "
                                                                + $"In the air, looking down, both arms join in one fist: <style=cIsDamage>{P(3.3f)}%</style> in {5f:0}m.");
            Language.Add(prefix + "SECONDARY_SHURIKEN_NAME", "Lava Release: Rasen-Shuriken");
            // This renders as 6x60% for the grinding ticks and 250% for the burst. The format 0.#
            // keeps at most one optional decimal, so 1.5 shows as 1.5 while a whole 2 would show
            // as 2.
            Language.Add(prefix + "SECONDARY_SHURIKEN_DESCRIPTION", $"It <style=cIsUtility>stays grinding</style> where it lands for {1.5f:0.#}s: <style=cIsDamage>{6}x{P(0.6f)}%</style>, "
                                                                  + $"<style=cIsUtility>pulling in</style> everything within {7f:0}m, then bursts for <style=cIsDamage>{P(2.5f)}%</style>, <style=cIsDamage>igniting</style>. {2} charges.");
            Language.Add(prefix + "UTILITY_GRIP_NAME", "Kurama's Arms");
            // The format 0 gives 60 and 13 for the range and radius, 0.# gives 2.5 for the hold
            // time, and P(3.2f) gives 320.
            Language.Add(prefix + "UTILITY_GRIP_DESCRIPTION", $"Two arms of chakra close where you aim (up to {60f:0}m): every enemy within {13f:0}m is <style=cIsUtility>dragged together</style>, held {2.5f:0.#}s, "
                                                            + $"and takes <style=cIsDamage>{P(3.2f)}%</style> and a <style=cIsDamage>stun</style>. Bosses are held where they are.");
            Language.Add(prefix + "UTILITY_DASH_NAME", "Golden Flash");
            // The dash reads 18m and 150%, and the {2} charge count is a literal that is also
            // repeated in the Spanish text.
            Language.Add(prefix + "UTILITY_DASH_DESCRIPTION", $"Flash {18f:0}m like yellow lightning: <style=cIsDamage>{P(1.5f)}%</style> to every enemy you cross. {2} charges.");
            Language.Add(prefix + "SPECIAL_BARRAGE_NAME", "Super Tailed Beast Rasen-Shuriken");
            // P(2.2f) shows 220, and P(0.15f) shows 15 per earlier hit. P(0.03f) shows 3 per Biju
            // chakra point, the same per-point value as in PASSIVE_DESCRIPTION.
            Language.Add(prefix + "SPECIAL_BARRAGE_DESCRIPTION", $"You and your clones throw <style=cIsDamage>{9} Rasen-Shuriken</style> that home on the enemy at your crosshair: "
                                                               + $"<style=cIsDamage>{P(2.2f)}%</style> in {6f:0}m, <style=cIsDamage>stunning</style>, "
                                                               + $"<style=cIsDamage>+{P(0.15f)}%</style> for each one that hit it before. <style=cIsDamage>+{P(0.03f)}%</style> a point of Biju chakra.");
            Language.Add(prefix + "OGI_NAME", "Ogi: Six Paths Ultra-Big Ball Rasen-Shuriken");
            // The damage range P(6f)-P(22f) renders as 600-2200 and the radius as 14-22. The 50
            // threshold repeats the one in the description tip.
            Language.Add(prefix + "OGI_DESCRIPTION", $"From <style=cIsUtility>{50f:0}%</style>, spends the whole gauge. "
                                                   + $"<style=cIsDamage>Kurama's avatar</style> forms two giant Rasen-Shuriken ({1.2f:0.#}s, <style=cIsUtility>+{100f:0} armor</style>) "
                                                   + $"and throws them where you aim: <style=cIsDamage>{P(6f)}-{P(22f)}%</style> each in {14f:0}-{22f:0}m, <style=cIsDamage>stunning</style>. "
                                                   + "The fuller the gauge, the harder.");
        }

        private static void AddSpanish()
        {
            // This has the same prefix as AddEnglish, so both methods write to the same keys.
            string prefix = "QUANENIA_NARUTOSIXPATHS_";
            string nl = Environment.NewLine;

            // Built once outside the loop and shared by every code in spanishLanguages.
            string description = "Naruto en su cúspide: el poder del Sabio de los Seis Caminos, y con él el chakra de los nueve bijū."
                                 + "<color=#CCD3E0>" + nl + nl
                                 + "< ! > Los golpes de tus habilidades disparan Gudōdama que persiguen a los enemigos; cada una que acierta hace más fuertes las siguientes y tu especial (el ×N)." + nl + nl
                                 + "< ! > Mantén Salto para volar." + nl + nl
                                 + "< ! > El Rasen-Shuriken se queda triturando donde cae y lo arrastra todo: lánzalo a un grupo y, encima, tu especial." + nl + nl
                                 + "< ! > Control del chakra: mantén Salto contra una pared para correr por ella." + nl + nl
                                 + $"< ! > Pelear llena el Ōgi (X, desde el {50f:0} %): el avatar de Kurama lanza dos Rasen-Shuriken gigantes. Cuanta más barra, más fuertes." + nl + nl;

            // Each key is written once per code, with the code passed as the third argument,
            // whereas the English calls use the two-argument form.
            foreach (string language in spanishLanguages)
            {
                Language.Add(prefix + "NAME", "Naruto (Seis Caminos)", language);
                Language.Add(prefix + "DESCRIPTION", description, language);
                Language.Add(prefix + "SUBTITLE", "Reencarnación de Asura", language);
                Language.Add(prefix + "LORE", "El Sabio de los Seis Caminos le dio la mitad solar de su poder, y los nueve bijū una parte de su chakra cada uno. Con ellos luchó junto a Sasuke contra una diosa, y después contra el propio Sasuke.", language);
                Language.Add(prefix + "OUTRO_FLAVOR", "..y así se marchó, un paso más cerca del asiento del Hokage.", language);
                Language.Add(prefix + "OUTRO_FAILURE", "..y así desapareció, con su promesa sin cumplir.", language);
                Language.Add(prefix + "SKIN_FINAL_NAME", "Combate final", language);
                Language.Add(prefix + "PASSIVE_NAME", "Gudōdama", language);
                // This uses the same literals and P conversions as the English passive text.
                // Nothing ties the two together, so a changed value has to be edited in both
                // methods.
                Language.Add(prefix + "PASSIVE_DESCRIPTION", $"Cada {3} golpes de tus habilidades, de 1 a {3} <style=cIsDamage>esferas</style> persiguen a enemigos cercanos: <style=cIsDamage>{P(1.2f)}%</style> en {3.5f:0.#} m. "
                                                           + $"Cada una que acierta es un punto de <style=cIsDamage>chakra de bijū</style> ({40f:0} s, sin límite): <style=cIsDamage>+{P(0.03f)}%</style> a las esferas y a tu especial (hasta +{P(3f)}%). "
                                                           + "<style=cIsUtility>Vuelo</style>: mantén Salto para volar.", language);
                Language.Add(prefix + "PRIMARY_TAIJUTSU_NAME", "Taijutsu de los Seis Caminos", language);
                // This reads the same taijutsuBlows range as the English text, so both show 100%
                // to 350%.
                Language.Add(prefix + "PRIMARY_TAIJUTSU_DESCRIPTION", "<style=cIsUtility>Ágil.</style> El bastón y los brazos de chakra: de <style=cIsDamage>" + P(taijutsuBlows.Min()) + "%</style> a <style=cIsDamage>" + P(taijutsuBlows.Max()) + "%</style>. "
                                                                    + $"En el aire, mirando abajo, los dos brazos se unen en un puño: <style=cIsDamage>{P(3.3f)}%</style> en {5f:0} m.", language);
                Language.Add(prefix + "SECONDARY_SHURIKEN_NAME", "Yōton: Rasen-Shuriken", language);
                // This is a single string, unlike the split English one, but it carries the same
                // values: 6x60%, a 7 m pull, a 250% burst and 2 charges.
                Language.Add(prefix + "SECONDARY_SHURIKEN_DESCRIPTION", $"Se queda <style=cIsUtility>triturando</style> donde cae {1.5f:0.#} s: <style=cIsDamage>{6}x{P(0.6f)}%</style> que <style=cIsUtility>arrastran</style> todo a {7f:0} m, y estalla con <style=cIsDamage>{P(2.5f)}%</style> que <style=cIsDamage>prende fuego</style>. {2} cargas.", language);
                Language.Add(prefix + "UTILITY_GRIP_NAME", "Brazos de Kurama", language);
                Language.Add(prefix + "UTILITY_GRIP_DESCRIPTION", $"Dos brazos de chakra se cierran donde apuntas (hasta {60f:0} m): los enemigos a {13f:0} m son <style=cIsUtility>arrastrados juntos</style>, sujetos {2.5f:0.#} s, "
                                                                + $"y reciben <style=cIsDamage>{P(3.2f)}%</style> y <style=cIsDamage>aturdimiento</style>. A los jefes los sujetan donde están.", language);
                Language.Add(prefix + "UTILITY_DASH_NAME", "Destello dorado", language);
                Language.Add(prefix + "UTILITY_DASH_DESCRIPTION", $"Cruzas {18f:0} m como un rayo amarillo: <style=cIsDamage>{P(1.5f)}%</style> a cada enemigo que cruzas. {2} cargas.", language);
                Language.Add(prefix + "SPECIAL_BARRAGE_NAME", "Chō Bijū Rasen-Shuriken", language);
                // The numbers match SPECIAL_BARRAGE_DESCRIPTION in English: 9 shuriken, 220%, 6 m,
                // +15% per earlier hit and +3% per point.
                Language.Add(prefix + "SPECIAL_BARRAGE_DESCRIPTION", $"Tú y tus clones lanzáis <style=cIsDamage>{9} Rasen-Shuriken</style> que persiguen al enemigo de tu mira: "
                                                                   + $"<style=cIsDamage>{P(2.2f)}%</style> en {6f:0} m, <style=cIsDamage>aturden</style>, "
                                                                   + $"<style=cIsDamage>+{P(0.15f)}%</style> por cada uno que le dio antes. <style=cIsDamage>+{P(0.03f)}%</style> por punto de chakra de bijū.", language);
                Language.Add(prefix + "OGI_NAME", "Ōgi: Rikudō Chō Ōdama Rasen-Shuriken", language);
                // The same 50, 1.2 s, 100 armor, 600-2200% and 14-22 m as the English Ogi text.
                // Only the separators and the units' spacing differ.
                Language.Add(prefix + "OGI_DESCRIPTION", $"Desde el <style=cIsUtility>{50f:0}%</style>, gasta toda la barra. "
                                                       + $"El <style=cIsDamage>avatar de Kurama</style> forma dos Rasen-Shuriken gigantes ({1.2f:0.#} s, <style=cIsUtility>+{100f:0} de armadura</style>) "
                                                       + $"y los lanza a donde apuntas: <style=cIsDamage>{P(6f)}-{P(22f)}%</style> cada uno en {14f:0}-{22f:0} m, <style=cIsDamage>aturden</style>. "
                                                       + "Cuanta más barra, más fuertes.", language);
            }
        }
    }
}
