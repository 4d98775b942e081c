/*
 * Tests the Estandarte component that EstandartesDelJarl puts on banner pieces. Use changes the
 * design, use alt the shape and the alternate key the size; each is stored in the piece's ZDO and
 * drawn by EJ_ children built on the banner. It also checks that a foreign ward blocks changes,
 * that another player's change is redrawn after a wait, which pieces get the component, and how
 * designs fit the cloth UVs.
 */
using System.Linq;
using EstandartesDelJarl;
using UnityEngine;
using Xunit;

namespace Jarl.Tests
{
    public class EstandartesDelJarlTests
    {
        private static ZDO Datos(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Null when the banner has no EJ_tela child, as with the game's own banner.
        /// </summary>
        private static string Tela(GameObject go) => go.transform.Find("EJ_tela")?.GetComponent<SkinnedMeshRenderer>().sharedMesh.name;

        [Fact]
        public void CambiaDibujoFormaYTamano()
        {
            using var juego = new Juego();
            juego.Ejecutar("place piece_banner01");
            GameObject b = juego.Señalado;
            Assert.NotNull(b.GetComponent<Estandarte>());
            Assert.Contains("Forma: <color=orange>Original</color>   Tamaño: <color=orange>Normal</color>", juego.Ejecutar("look"));

            Assert.Contains("Bandera base: 1.18 x 2.97 m, madera wood_pole", juego.Ejecutar("use"));
            Assert.Equal("piece_banner02", Datos(b).GetString("ej_emblema"));
            Transform tela = b.transform.Find("EJ_tela");
            Cloth cloth = tela.GetComponent<Cloth>();
            // The built cloth has 144 vertices, 9 of them pinned by a maxDistance of 0, and the
            // game's cloth renderer is hidden.
            Assert.Equal(144, cloth.vertices.Length);
            Assert.Equal(9, cloth.coefficients.Count(c => c.maxDistance == 0f));
            Assert.False(b.transform.Find("cloth").GetComponent<Renderer>().enabled);

            // Six shape presses go through the five new shapes and back to the original; "-" would
            // mark a press that left no EJ_tela.
            var formas = Enumerable.Range(0, 6).Select(_ => { juego.Ejecutar("use alt"); return Tela(b) ?? "-"; }).ToArray();
            Assert.Equal(new[] { "EJ_largo", "EJ_banderin", "EJ_golondrina", "EJ_gonfalon", "EJ_blason", "EJ_original" }, formas);
            Assert.Equal(0.74f, b.transform.Find("EJ_vara").localScale.y, 2);
            juego.Ejecutar("use altkey");
            Assert.Equal(1, Datos(b).GetInt("ej_tam"));
            Assert.Equal(1.33f, b.transform.Find("EJ_vara").localScale.y, 2);
            // The size press doubles the cloth: 5.94 m is twice the 2.97 m base height printed on
            // the first use.
            Assert.Equal(5.94f, b.transform.Find("EJ_tela").GetComponent<SkinnedMeshRenderer>().sharedMesh.bounds.size.y, 2);

            // Back to the banner's own design, shape and size: the game's banner again.
            juego.Ejecutar("use altkey", "use altkey", "use");
            // Restoring all three settings removes every EJ_ child and enables every renderer
            // again, inactive ones included.
            Assert.DoesNotContain(Enumerable.Range(0, b.transform.childCount), i => b.transform.GetChild(i).name.StartsWith("EJ_"));
            Assert.All(b.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));

            Assert.Contains("Design: <color=orange>", juego.Ejecutar("lang English", "look"));
        }

        [Fact]
        public void UnaGuardaAjenaNoDejaCambiarlo()
        {
            using var juego = new Juego();
            juego.Ejecutar("place piece_banner01", "ward on");
            Assert.Contains("Usado: True", juego.Ejecutar("use"));
            // The use is reported as handled, but the ward leaves the ZDO value and the cloth
            // untouched.
            Assert.Equal("", Datos(juego.Señalado).GetString("ej_emblema"));
            Assert.Null(juego.Señalado.transform.Find("EJ_tela"));
        }

        [Fact]
        public void SeRehaceSoloCuandoOtroJugadorLoCambia()
        {
            using var juego = new Juego();
            // The set command writes ej_forma outside the banner's own use, as another player's
            // change would; the cloth appears only after a second of game time.
            juego.Ejecutar("place piece_banner02", "set ej_forma 2");
            Assert.Null(Tela(juego.Señalado));
            juego.Ejecutar("wait 1");
            Assert.Equal("EJ_banderin", Tela(juego.Señalado));
            // Our own use takes the piece's ownership back before writing.
            juego.Ejecutar("use alt");
            Assert.True(juego.Señalado.GetComponent<ZNetView>().IsOwner());
            // Shape 2 is EJ_banderin, so the next shape press stores 3.
            Assert.Equal(3, Datos(juego.Señalado).GetInt("ej_forma"));
        }

        /// <summary>A banner piece with an interaction of its own.</summary>
        private class Cartel : MonoBehaviour, Interactable
        {
            public bool Interact(Humanoid user, bool hold, bool alt) => true;
            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        }

        [Fact]
        public void SoloBanderasSinInteraccionPropia()
        {
            using var juego = new Juego();
            juego.Ejecutar("place smelter");
            Assert.Null(juego.Señalado.GetComponent<Estandarte>());

            var g = new GameObject("piece_banner_cartel");
            // Kept inactive until its components and the copied banner cloth are all in place; its
            // own Interactable keeps Estandarte off even though the name starts with piece_banner.
            g.SetActive(false);
            g.AddComponent<ZNetView>();
            g.AddComponent<Cartel>();
            g.AddComponent<Piece>();
            Object.Instantiate(ZNetScene.instance.GetPrefab("piece_banner01").transform.Find("cloth").gameObject).transform.SetParent(g.transform, false);
            g.SetActive(true);
            Assert.Null(g.GetComponent<Estandarte>());
        }

        [Fact]
        public void ElDibujoSeAjustaALasUVsDeLaTela()
        {
            using var juego = new Juego();
            Emblema e = Emblemas.Buscar("piece_banner02");
            // Design coefficients fitted to the cloth's UVs, compared within 1e-3 by Cerca.
            Assert.Equal(new[] { 0.5f, 0f, 0f, 0.25f }, e.cu, new Cerca());
            Assert.Equal(new[] { 0f, 0f, -0.5f, 1f }, e.cv, new Cerca());
            Assert.Equal(new[] { -0.5f, 0f, 0f, 1f }, e.col[0], new Cerca());
            Assert.Null(Emblemas.Buscar("piece_banner01").col);
            // The list holds exactly these two designs, in this order.
            Assert.Equal(new[] { "piece_banner01", "piece_banner02" }, Emblemas.Lista().Select(x => x.nombre));
        }

        private class Cerca : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => System.Math.Abs(a - b) < 1e-3f;
            /// <summary>
            /// A constant hash puts every float in one bucket, leaving the tolerant Equals to
            /// decide.
            /// </summary>
            public int GetHashCode(float f) => 0;
        }
    }
}
