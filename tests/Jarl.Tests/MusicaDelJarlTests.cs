/*
 * Tests MusicaDelJarl through the console: a raid plays a horn, a scream chosen for it and then
 * looping raid music, a blood moon plays its own loop, and the game's music is muted while either
 * plays. The plug-in's sources are found by name; the first holds effect shots and the rest are
 * music tracks that hand over near a clip's end or fade across when the music changes. It also
 * covers loop-range parsing and skipping an unreadable audio file.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Jarl.Tests
{
    public class MusicaDelJarlTests
    {
        /// <summary>
        /// Every source the plug-in creates carries its GUID as name; Efectos and Pistas take the
        /// first one as the effects source.
        /// </summary>
        private static AudioSource[] Fuentes() => Object.FindObjectsOfType<AudioSource>().Where(a => a.name == "norvenex.MusicaDelJarl").ToArray();
        private static AudioSource Efectos() => Fuentes()[0];
        private static AudioSource[] Pistas() => Fuentes().Skip(1).ToArray();
        /// <summary>
        /// The game's music source: its volume is 0 while the plug-in's music plays and 1 again
        /// afterwards.
        /// </summary>
        private static AudioSource DelJuego() => Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "_MusicMan");

        [Fact]
        public void AsaltoConCuernoGritoYMusica()
        {
            using var juego = new Juego();
            // Audio loads during the first second of game time, so each test waits before raising
            // a raid or a moon.
            Assert.Contains("Audios cargados: cuerno=True asalto=True luna=True gritos=", juego.Ejecutar("wait 1"));
            Assert.Contains("Música: Nada -> Asalto (foresttrolls)", juego.Ejecutar("raid foresttrolls Troll", "wait 1"));
            Assert.Equal(new[] { "asalto/cuerno.ogg (1)" }, Efectos().disparos);
            Assert.Equal(0f, DelJuego().volume);
            Assert.Equal("Ambient", Efectos().outputAudioMixerGroup.name);
            Assert.All(Pistas(), p => Assert.Equal("Music", p.outputAudioMixerGroup.name));

            // The scream follows the horn by a few seconds and is chosen as trolls for this raid.
            Assert.Contains("Asalto 'foresttrolls': grito trolls", juego.Ejecutar("wait 3.2"));
            Assert.Equal("asalto/gritos/trolls.ogg (1)", Efectos().disparos.Last());
            AudioSource musica = Pistas().Single(p => p.isPlaying);
            Assert.Equal("asalto/musica.ogg", musica.clip.name);

            // Near the clip's end the other source takes over from the loop start.
            juego.Ejecutar("wait 16.5");
            Assert.Equal(2, Pistas().Count(p => p.isPlaying));
            // The second track started from the loop start and has already played for part of a
            // second, hence a range rather than an exact time.
            Assert.InRange(Pistas().Single(p => p != musica).time, 8f, 9f);
            juego.Ejecutar("wait 40");
            Assert.Contains(Pistas(), p => p.isPlaying);

            // After raid off and 5 s every track has stopped and the game's music is back at full
            // volume.
            Assert.Contains("Música: Asalto -> Nada", juego.Ejecutar("raid off", "wait 5"));
            Assert.DoesNotContain(Pistas(), p => p.isPlaying);
            Assert.Equal(1f, DelJuego().volume);
        }

        [Fact]
        public void ElGritoSaleDeLasCriaturasDelNombreODelBioma()
        {
            using var juego = new Juego();
            juego.Ejecutar("wait 1");
            Assert.Contains("grito selva_negra", juego.Ejecutar("raid army_greydwarfs Troll Greydwarf Greydwarf", "wait 5"));
            Efectos().disparos.Clear();
            Assert.Contains("grito praderas", juego.Ejecutar("raid army_eikthyr Troll", "wait 5"));
            Assert.Equal(new[] { "asalto/cuerno.ogg (1)" }, Efectos().disparos);
            // The raid named otro has no creatures and gets the scream of the Swamp biome set just
            // before it.
            Assert.Contains("grito pantano", juego.Ejecutar("biome Swamp", "raid otro", "wait 5"));
            Assert.Contains("grito montana", juego.Ejecutar("raid otro_mas", "biome Mountain", "raid lobos Wolf Wolf Troll", "wait 5"));
        }

        [Fact]
        public void LunaDeSangre()
        {
            using var juego = new Juego();
            juego.Ejecutar("wait 1");
            Assert.Contains("Música: Nada -> Luna", juego.Ejecutar("moon on", "wait 1"));
            AudioSource luna = Pistas().Single(p => p.isPlaying);
            Assert.Equal("lunasangre/musica.ogg", luna.clip.name);
            // The moon music starts from the clip's beginning, within its first second.
            Assert.InRange(luna.time, 0f, 1f);
            Assert.Empty(Efectos().disparos);
            juego.Ejecutar("wait 72");
            // After 72 s the other track is running between 60 s and 61 s, its loop start plus
            // part of a second.
            Assert.InRange(Pistas().Single(p => p != luna).time, 60f, 61f);

            Assert.Contains("Música: Luna -> Asalto (foresttrolls)", juego.Ejecutar("raid foresttrolls Troll", "wait 5"));
            Assert.Contains("Música: Asalto -> Luna", juego.Ejecutar("raid off", "wait 1"));
            // The raid music fades out on its own track while the moon music fades in.
            Assert.Contains(Pistas(), p => p.isPlaying && p.clip.name == "asalto/musica.ogg");
            Assert.Contains(Pistas(), p => p.isPlaying && p.clip.name == "lunasangre/musica.ogg");
            // Player death silences the moon music, and the music returns once dead is turned off.
            Assert.Contains("Música: Luna -> Nada", juego.Ejecutar("dead on", "wait 5"));
            Assert.DoesNotContain(Pistas(), p => p.isPlaying);
            Assert.Contains("Música: Nada -> Luna", juego.Ejecutar("dead off", "wait 1"));
            Assert.Contains("Música: Luna -> Nada", juego.Ejecutar("moon off", "wait 1"));
        }

        [Theory]
        [InlineData("60-0", 60f, 0f)]
        [InlineData("7.5-12", 7.5f, 12f)]
        [InlineData("x-5", 0f, 5f)]
        [InlineData("", 0f, 0f)]
        public void TramoDelBucle(string texto, float ini, float fin)
        {
            // An unreadable part gives 0 while the other part still parses, as with "x-5"; an
            // empty text gives 0 for both.
            var tramo = typeof(MusicaDelJarl.Plugin).GetMethod("Tramo", BindingFlags.Static | BindingFlags.NonPublic);
            // Invoke writes Tramo's two out parameters back into this array, so the results are
            // read from args[1] and args[2].
            object[] args = { texto, null, null };
            tramo.Invoke(null, args);
            Assert.Equal((ini, fin), ((float)args[1], (float)args[2]));
        }

        [Fact]
        public void UnArchivoQueNoEsOggNoImpideLosDemas()
        {
            string roto = Path.Combine(Path.GetDirectoryName(typeof(MusicaDelJarl.Plugin).Assembly.Location), "Audio", "asalto", "gritos", "roto.ogg");
            // The bad file goes into the plug-in's real Audio folder before the start and is
            // deleted in finally; tests never run in parallel here, so no other test loads it.
            File.WriteAllText(roto, "esto no es ogg");
            try
            {
                using var juego = new Juego();
                string log = juego.Ejecutar("wait 1");
                Assert.Contains("No pude cargar asalto/gritos/roto.ogg", log);
                Assert.Contains("Audios cargados: cuerno=True asalto=True luna=True gritos=", log);
                // Counts the comma-separated scream names after gritos= on that log line: eight
                // stay loaded beside the failed file.
                Assert.Equal(8, log.Split("gritos=")[1].Split('\n')[0].Trim().Split(',').Length);
            }
            finally { File.Delete(roto); }
        }
    }
}
