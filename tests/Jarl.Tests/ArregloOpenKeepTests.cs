/*
 * Checks that ArregloOpenKeep unpatches two OpenKeep postfixes on ConnectPanel.Update after some
 * seconds and keeps the third running.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Jarl.Tests
{
    public class ArregloOpenKeepTests
    {
        /// <summary>
        /// Sorted full names of the types that own postfixes on ConnectPanel.Update, so the
        /// comparison does not depend on patch order.
        /// </summary>
        private static string[] Duenos() =>
            Harmony.GetPatchInfo(AccessTools.Method(typeof(ConnectPanel), "Update")).Postfixes
                .Select(p => p.PatchMethod.DeclaringType.FullName).OrderBy(n => n).ToArray();

        [Fact]
        public void QuitaLosParchesRotosYDejaElSano()
        {
            using var juego = new Juego();
            Assert.Equal(3, Duenos().Length);

            string log = juego.Ejecutar("wait 3");

            Assert.Contains("Quitado parche roto de OpenKeep: BlueprintRenameKeyPatch.Postfix", log);
            Assert.Contains("Quitado parche roto de OpenKeep: ShelfHooks.Postfix", log);
            Assert.Equal(new[] { "ServerClock.ClockHooks" }, Duenos());
            int antes = ServerClock.ClockPlugin.Ticks;
            Assert.DoesNotContain("Unity Log", juego.Ejecutar("wait 1"));
            // One waited second still adds 50 ticks, so the kept postfix goes on running.
            Assert.Equal(antes + 50, ServerClock.ClockPlugin.Ticks);
        }
    }
}
