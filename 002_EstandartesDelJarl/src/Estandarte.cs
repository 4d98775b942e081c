/*
 * Component on a banner piece that shows a chosen design, shape and size, stored under three keys
 * in the piece's network data. Awake records the original renderers and the cloth anchor. Revisar
 * reads the shared values, runs again from Update at intervals, and calls Aplicar only when the
 * values differ from what is shown. Aplicar either restores the original look for the default
 * combination or hides it and builds a simulated cloth from a cached mesh. Interact advances one
 * value, writes it and applies it at once.
 */
using HarmonyLib;
using UnityEngine;

namespace EstandartesDelJarl
{
    public class Estandarte : MonoBehaviour, Hoverable, Interactable
    {
        private const string ClaveEmblema = "ej_emblema";
        private const string ClaveForma = "ej_forma";
        private const string ClaveTam = "ej_tam";

        private ZNetView nview;
        private Piece piece;
        private string propio;
        private Vector3 anclaje;
        private bool ejeZ;
        private GameObject tela;
        private readonly System.Collections.Generic.List<Renderer> originales = new System.Collections.Generic.List<Renderer>();
        private string emblema;
        /// <summary>
        /// -1 never matches a clamped value, so the first Revisar always applies.
        /// </summary>
        private int forma = -1, tam = -1;
        private float proxima;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            piece = GetComponent<Piece>();
            propio = Utils.GetPrefabName(gameObject);
            InfoTela t = InfoTela.Buscar(gameObject);
            if (t != null) { anclaje = t.arriba; ejeZ = t.ejeZ; }
            // Collected in Awake, before Aplicar adds anything, inactive renderers included, so
            // only the prefab's own renderers get switched.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) originales.Add(r);
            Revisar();
        }

        private bool Valido() { return nview != null && nview.IsValid() && nview.GetZDO() != null; }

        // Recoge lo que los demás jugadores hayan cambiado en la plancha
        private void Update()
        {
            if (Time.time < proxima) return;
            // The next check comes 0.5 to 0.8 seconds later; the random part spreads many banners
            // over different frames.
            proxima = Time.time + 0.5f + Random.value * 0.3f;
            Revisar();
        }

        private void Revisar()
        {
            // Without valid network data, the own design with the first shape and size is used,
            // which gives the plain look.
            string e = propio;
            int f = 0, s = 0;
            if (Valido())
            {
                ZDO z = nview.GetZDO();
                e = z.GetString(ClaveEmblema, propio);
                // Clamping stops stored values that are out of range from indexing past the
                // arrays.
                f = Mathf.Clamp(z.GetInt(ClaveForma, 0), 0, Formas.Ciclo.Length - 1);
                s = Mathf.Clamp(z.GetInt(ClaveTam, 0), 0, Tamanos.Lista.Length - 1);
            }
            if (e == emblema && f == forma && s == tam) return;
            // Errors are logged, not thrown. The values are recorded before the work starts, so
            // the same combination is not retried.
            try { Aplicar(e, f, s); } catch (System.Exception ex) { Plugin.Log.LogWarning("Estandarte " + propio + ": " + ex.Message); }
        }

        private void Aplicar(string e, int f, int s)
        {
            emblema = e;
            forma = f;
            tam = s;
            // The default shape and size with the prefab's own design show the game's banner
            // unchanged.
            bool plano = f == 0 && s == 0 && e == propio;

            foreach (Renderer r in originales) if (r != null) r.enabled = plano;

            if (plano)
            {
                Plugin.QuitarPartes(transform);
                tela = null;
                return;
            }

            // LeerBase runs before AnchoBase and AltoBase are read.
            Plugin.LeerBase();
            Forma fo = Formas.Ciclo[f];
            Tamano ta = Tamanos.Lista[s];
            // Example: a base of 1, aspW 1.5 and fw 1 give ancho 1.5.
            float ancho = Plugin.AnchoBase * fo.aspW * ta.fw;
            float alto = Plugin.AltoBase * fo.aspH * ta.fh;

            Plugin.Partes(transform, anclaje, ejeZ, fo, ta);

            // The old cloth is destroyed before a new one is made, so this class keeps at most one
            // per banner.
            if (tela != null) Object.Destroy(tela);

            Emblema em = Emblemas.Buscar(e);
            tela = new GameObject("EJ_tela");
            tela.layer = Plugin.CapaTela;
            tela.transform.SetParent(transform, false);
            tela.transform.localPosition = anclaje;
            // When the banner is measured along Z, the cloth is turned 90 degrees about Y so that
            // its width follows that axis.
            tela.transform.localRotation = ejeZ ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity;

            // The mesh and material are shared, not per banner, so editing them would change every
            // banner that uses them.
            Mesh me = Mallas.Obtener(fo, s, ancho, alto, em);

            SkinnedMeshRenderer smr = tela.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = me;
            smr.sharedMaterial = em != null && em.mat != null ? em.mat : Plugin.MatBase;
            // La tela se mueve fuera de su caja original; se agranda la caja para
            // que no se recorte al ondear
            smr.localBounds = new Bounds(me.bounds.center, me.bounds.size + Vector3.one * Mathf.Max(ancho, alto));

            Cloth cloth = tela.AddComponent<Cloth>();
            cloth.stretchingStiffness = Plugin.cStretch;
            cloth.bendingStiffness = Plugin.cBend;
            cloth.damping = Plugin.cDamp;
            cloth.worldVelocityScale = Plugin.cWorldVel;
            cloth.worldAccelerationScale = Plugin.cWorldAcc;
            cloth.friction = Plugin.cFriction;
            cloth.sleepThreshold = Plugin.cSleep;
            cloth.useGravity = Plugin.cGravity;
            cloth.useTethers = Plugin.cTethers;

            // La franja de arriba queda fija; el resto se mueve libremente
            Vector3[] vs = cloth.vertices;
            if (vs != null && vs.Length > 0)
            {
                // franjaFija viene en fracción de la altura
                float borde = -fo.franjaFija * alto - 0.001f;
                ClothSkinningCoefficient[] cs = new ClothSkinningCoefficient[vs.Length];
                for (int i = 0; i < vs.Length; i++)
                {
                    // A maxDistance of 0 holds a vertex in place, and float.MaxValue lets it move.
                    // The 0.001 margin keeps a row that lies exactly on the limit pinned. Example:
                    // franjaFija 0.1 and alto 2 give -0.201, so points down to y = -0.2 stay
                    // fixed.
                    cs[i].maxDistance = vs[i].y >= borde ? 0f : float.MaxValue;
                    cs[i].collisionSphereDistance = float.MaxValue;
                }
                cloth.coefficients = cs;
            }

            if (Plugin.hayViento)
            {
                GlobalWind wind = tela.AddComponent<GlobalWind>();
                wind.m_multiplier = Plugin.wMult;
                wind.m_clothRandomAccelerationFactor = Plugin.wRandom;
                wind.m_checkPlayerShelter = Plugin.wShelter;
                wind.m_smoothUpdate = Plugin.wSmooth;
                wind.m_alignToWindDirection = false;
                wind.m_particleVelocity = false;
                wind.m_particleForce = false;
                wind.m_particleEmission = false;
            }
        }

        // Cartel que aparece al señalar el estandarte
        public string GetHoverText()
        {
            // Without valid network data, no hover text is shown.
            if (!Valido()) return "";
            bool es = Plugin.Espanol();
            Emblema em = Emblemas.Buscar(emblema);
            // Clamped because forma and tam are -1 until the first apply.
            Forma fo = Formas.Ciclo[Mathf.Clamp(forma, 0, Formas.Ciclo.Length - 1)];
            Tamano ta = Tamanos.Lista[Mathf.Clamp(tam, 0, Tamanos.Lista.Length - 1)];
            string txt = (piece != null ? piece.m_name : "") + "\n" +
                (es ? "Dibujo: " : "Design: ") + "<color=orange>" + (em != null ? em.mostrar : "-") + "</color>\n" +
                (es ? "Forma: " : "Shape: ") + "<color=orange>" + (es ? fo.es : fo.en) + "</color>   " +
                (es ? "Tamaño: " : "Size: ") + "<color=orange>" + (es ? ta.es : ta.en) + "</color>\n" +
                "[<color=yellow><b>$KEY_Use</b></color>] " + (es ? "Cambiar dibujo" : "Change design") + "\n" +
                "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + (es ? "Cambiar forma" : "Change shape") + "\n" +
                "[<color=yellow><b>Alt + $KEY_Use</b></color>] " + (es ? "Cambiar tamaño" : "Change size");
            // Localize fills in the key names and the piece's name.
            return Localization.instance.Localize(txt);
        }

        public string GetHoverName()
        {
            return piece != null ? Localization.instance.Localize(piece.m_name) : "";
        }

        // Cambia lo que se pulsa: el dibujo, la forma o el tamaño
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !Valido()) return false;
            // Without access inside a protected area, the use is consumed and nothing changes.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;

            // Left or Right Alt picks size and is checked first; the game's alternate use picks
            // shape; a plain use picks the design.
            bool tecla = ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
            // Ownership is claimed before any value is written.
            if (!nview.IsOwner()) nview.ClaimOwnership();

            ZDO z = nview.GetZDO();
            if (tecla)
            {
                // Max(0, ...) treats the unset -1 as 0. Example: with three sizes, size 2 wraps to
                // 0.
                z.Set(ClaveTam, (Mathf.Max(0, tam) + 1) % Tamanos.Lista.Length);
            }
            else if (alt)
            {
                z.Set(ClaveForma, (Mathf.Max(0, forma) + 1) % Formas.Ciclo.Length);
            }
            else
            {
                System.Collections.Generic.List<Emblema> lista = Emblemas.Lista();
                if (lista.Count == 0) return false;
                int i = Emblemas.Indice(emblema);
                // A design missing from the list gives -1, so the cycle restarts at the first
                // design.
                i = (i + 1) % lista.Count;
                z.Set(ClaveEmblema, lista[i].nombre);
            }
            // Applied at once instead of waiting for the next check.
            Revisar();
            return true;
        }

        public float GetHoverOffset() { return 0f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
