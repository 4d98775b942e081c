/*
 * Tests the AjustesDelJarl plug-in through Juego, which starts the world in a fresh config folder
 * and returns what each command prints. Settings are changed by writing the plug-in's .cfg file,
 * either before the first start through the Juego constructor's callback or before Reiniciar.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace Jarl.Tests
{
    public class AjustesDelJarlTests
    {
        /// <summary>
        /// Every hint line starts with this prefix, so finding it or not in the hover text tells
        /// whether a hint was shown.
        /// </summary>
        private const string Azul = "<size=80%><color=#9fd0ff>";

        /// <summary>
        /// Overwrites the config file named after the plug-in's GUID in the test's folder; it is
        /// only read at the next start.
        /// </summary>
        private static void Cfg(string carpeta, string texto) =>
            File.WriteAllText(Path.Combine(carpeta, "norvenex.AjustesDelJarl.cfg"), texto);

        [Fact]
        public void FermentadorMasRapidoYConMasPociones()
        {
            using var juego = new Juego();
            string s = juego.Ejecutar("place fermenter", "show");
            Assert.Contains("m_fermentationDuration = 1200 s", s);
            Assert.Contains("MeadBaseHealthMinor -> MeadHealthMinor x12", s);
            // The prefab keeps its own values: a second fermenter is not scaled twice.
            Assert.Contains("m_fermentationDuration = 1200 s", juego.Ejecutar("place fermenter", "show"));

            // Velocidad 4 halves the default duration, from 1200 s to 600 s, and multiplier 1
            // halves the default yield, from x12 to x6.
            Cfg(juego.Config, "[Fermentador]\nVelocidad = 4\nMultiplicadorPociones = 1\n");
            juego.Reiniciar();
            s = juego.Ejecutar("place fermenter", "show");
            Assert.Contains("m_fermentationDuration = 600 s", s);
            Assert.Contains("MeadBaseHealthMinor -> MeadHealthMinor x6", s);
        }

        [Fact]
        public void PistasBajoElTextoDeLaMira()
        {
            using var juego = new Juego();
            string archivo = Path.Combine(juego.Config, "AjustesDelJarl.pistas.txt");
            Assert.True(File.Exists(archivo));

            string s = juego.Ejecutar("place smelter", "look");
            Assert.Contains("Fundidor", s);
            // Continuation lines of the hover text are indented by six spaces; removing that
            // indent lets the hint be matched as one line ending in a newline.
            Assert.Contains(Azul + "[N] Solo acepta un tipo de mineral (vuelve a pulsar para cambiar)\n", s.Replace("\n      ", "\n"));

            // Keys ignore case and a later one wins; the prefab name goes before the piece name,
            // then the component's type name.
            File.AppendAllText(archivo, "\n# comentario = no\n=sin clave\nsin igual\npiece_smelter = por pieza\n" +
                "SMELTER = uno|dos\npiece_fermenter = por pieza del fermentador\nCharacter = por componente\n");
            juego.Reiniciar();
            Assert.Contains("Pistas cargadas: 16", juego.Log);
            // The smelter gets the SMELTER value rather than piece_smelter, and the '|' in it
            // splits the hint into two indented lines.
            Assert.Contains(Azul + "uno\n      dos</color>", juego.Ejecutar("place smelter", "look"));
            Assert.Contains(Azul + "por pieza del fermentador", juego.Ejecutar("place fermenter", "look"));
            // A tamed Boar gets the value keyed by its Character component's type name.
            Assert.Contains(Azul + "por componente", juego.Ejecutar("place Boar", "tame", "look"));
        }

        [Fact]
        public void CriaturasSoloConPistaSiEstanDomesticadas()
        {
            using var juego = new Juego();
            Assert.DoesNotContain(Azul, juego.Ejecutar("place Wolf", "look"));
            Assert.Contains(Azul + "Silla, alforjas o barda", juego.Ejecutar("place Wolf", "tame", "look"));
        }

        [Fact]
        public void SinPistasSiMostrarEsFalso()
        {
            // The file is written before the first start, so the plug-in reads Mostrar = false
            // from the beginning.
            using var juego = new Juego(c => Cfg(c, "[Pistas]\nMostrar = false\n"));
            Assert.DoesNotContain(Azul, juego.Ejecutar("place smelter", "look"));
        }

        [Fact]
        public void QuitaElPrefijoDeMonsterDB()
        {
            using var juego = new Juego();
            Assert.Contains("[MonsterDB]", juego.Ejecutar("place Wolf", "tame", "look"));
            // The MonsterDB patch is only removed after some seconds of game time, so the first
            // look still carries the prefix.
            Assert.Contains("Quitado el parche de MonsterDB sobre el texto de las criaturas", juego.Ejecutar("wait 3"));
            string s = juego.Ejecutar("look");
            Assert.Contains("Lobo ( Domesticado )", s);
            Assert.Contains(Azul + "Silla", s);
        }

        [Fact]
        public void DejaElPrefijoSiNoSePideRestaurar()
        {
            using var juego = new Juego(c => Cfg(c, "[Compatibilidad]\nRestaurarTextoDeAnimales = false\n"));
            juego.Ejecutar("wait 20");
            // After 20 s with restoring turned off, exactly one prefix is still patched on
            // Character.GetHoverText.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "GetHoverText")).Prefixes);
            Assert.Contains("[MonsterDB]", juego.Ejecutar("place Wolf", "look"));
        }
    }
}
