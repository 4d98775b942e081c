using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;

// The stand-in world, the patches and the plug-ins' statics are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jarl.Tests
{
    /// <summary>Starts the world and the plug-ins as the example does, in a new config folder,
    /// and runs its commands with the console captured.</summary>
    public sealed class Juego : IDisposable
    {
        public readonly string Config = Path.Combine(Path.GetTempPath(), "jarl-" + Guid.NewGuid().ToString("N"));
        private readonly TextWriter antes = Console.Out;
        private readonly StringWriter salida = new StringWriter();
        public Anfitrion Anfitrion { get; private set; }

        public Juego(Action<string> prepararConfig = null)
        {
            Directory.CreateDirectory(Config);
            prepararConfig?.Invoke(Config);
            Console.SetOut(salida);
            Reiniciar();
        }

        /// <summary>A new start of the game with the same config folder.</summary>
        public void Reiniciar()
        {
            // The hints live in a static dictionary, new at each start of a real game.
            ((IDictionary)typeof(AjustesDelJarl.Plugin).GetField("pistas", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            Anfitrion = Anfitrion.Iniciar(Config);
        }

        public string Log => salida.ToString();

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Ejecutar(params string[] lineas)
        {
            int desde = salida.GetStringBuilder().Length;
            foreach (string l in lineas) Anfitrion.Ejecutar(l);
            return salida.ToString().Substring(desde);
        }

        public GameObject Señalado => Anfitrion.Jugador.GetHoverObject();

        public void Dispose()
        {
            Console.SetOut(antes);
            Directory.Delete(Config, true);
        }
    }
}
