/*
 * Checks that starting the world loads all four plug-ins, found by their BepInEx GUIDs, that the
 * music plug-in's Audio folder sits beside its assembly, and that an unknown command or a bad wait
 * argument prints the usage text.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace Jarl.Tests
{
    public class AnfitrionTests
    {
        [Fact]
        public void ArrancaElMundoYCargaLosCuatroPlugins()
        {
            using var juego = new Juego();
            var guids = UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>().Select(p => p.Info.Metadata.GUID).ToList();
            Assert.Contains("modder.ArregloOpenKeep", guids);
            Assert.Contains("norvenex.EstandartesDelJarl", guids);
            Assert.Contains("norvenex.MusicaDelJarl", guids);
            Assert.Contains("norvenex.AjustesDelJarl", guids);
            var musica = UnityEngine.Object.FindObjectsOfType<MusicaDelJarl.Plugin>().Single();
            Assert.True(Directory.Exists(Path.Combine(Path.GetDirectoryName(musica.Info.Location), "Audio")));
            Assert.Contains("Uso:", juego.Ejecutar("foo"));
            Assert.Contains("Uso:", juego.Ejecutar("wait x"));
        }
    }
}
