/*
 * Turns banner pieces into configurable standards: a Harmony postfix on Piece.Awake attaches an
 * Estandarte component to each banner-like piece that has no interaction of its own. LeerBase
 * reads the vanilla banner prefab once to capture the cloth size, the cloth and wood materials and
 * the layers. Partes then uses these values to build the pole, a collision box and, for some
 * outlines, a vertical mast as named children, and QuitarPartes removes those children by name.
 * Forma describes an outline as a width function and an edge function over a unit rectangle,
 * Formas builds the outline list and the shape-key cycle, and Tamanos holds the size factors.
 * InfoTela finds a prefab's cloth as its largest thin renderer, and Emblema maps cloth coordinates
 * to texture UVs and tint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EstandartesDelJarl
{
    [BepInPlugin(GUID, "EstandartesDelJarl", VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "norvenex.EstandartesDelJarl";
        public const string VERSION = "1.0.0";
        /// <summary>
        /// Set in Awake; the patch's catch block writes warnings through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Defaults that apply until LeerBase has read the real prefab; after that each is at least
        /// 0.3 m.
        /// </summary>
        internal static float AnchoBase = 1.18f;
        internal static float AltoBase = 2.97f;
        internal static Material MatBase;
        internal static Material MatMadera;
        internal static int CapaTela;
        /// <summary>
        /// Layer of the first collider found in the prefab, inactive ones included; stays 0 if
        /// there is none.
        /// </summary>
        internal static int CapaColision;
        /// <summary>
        /// Set only once the prefab is found, so calls made before the scene exists are retried
        /// later.
        /// </summary>
        private static bool baseLeida = false;

        // Controles de la física de la tela y del viento
        internal static float cStretch = 1f, cBend = 0.5f, cDamp = 0.1f, cWorldVel = 0.5f,
            cWorldAcc = 1f, cFriction = 0.5f, cSleep = 0.1f;
        internal static bool cGravity = true, cTethers = true;
        internal static float wMult = 1f, wRandom = 0.5f;
        internal static bool wShelter = true, wSmooth = true, hayViento = true;

        private void Awake()
        {
            Log = Logger;
            // Passing the nested Parches type patches only the methods declared there.
            new Harmony(GUID).CreateClassProcessor(typeof(Parches)).Patch();
            Log.LogInfo("Estandartes del Jarl: E = dibujo, Shift+E = forma, Alt+E = tamaño en cualquier bandera");
        }

        /// <summary>
        /// Can be called repeatedly: once it succeeds, every later call returns at once. It needs
        /// ZNetScene to be loaded.
        /// </summary>
        internal static void LeerBase()
        {
            if (baseLeida || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_banner01");
            if (prefab == null) return;
            baseLeida = true;
            var cols = prefab.GetComponentsInChildren<Collider>(true);
            // Only the first collider in hierarchy order sets the layer.
            if (cols.Length > 0) CapaColision = cols[0].gameObject.layer;
            var info = InfoTela.Buscar(prefab);
            if (info != null)
            {
                MatBase = info.mat;
                CapaTela = info.r.gameObject.layer;
                // A cloth measured as 0.2 m wide is treated as 0.3 m, which keeps the later size
                // products away from zero.
                AnchoBase = Mathf.Max(0.3f, info.ancho);
                AltoBase = Mathf.Max(0.3f, info.alto);
            }
            // la madera del palo: el primer material que no sea la tela ni la nieve
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The wood is the first remaining renderer in child order, after skipping the
                // cloth and any material whose name contains "snow" in any case.
                if (mr.sharedMaterial == null) continue;
                if (info != null && mr == info.r) continue;
                if (mr.sharedMaterial.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                MatMadera = mr.sharedMaterial;
                break;
            }
            Log.LogInfo("Bandera base: " + AnchoBase.ToString("0.00") + " x " + AltoBase.ToString("0.00") +
                " m, madera " + (MatMadera != null ? MatMadera.name : "ninguna"));
        }

        // ¿Es esto una bandera? Detecta por el prefab y por su tela: así pilla banderas de mods
        // que no se llaman piece_banner01 (compatibilidad con otros mods)
        private static readonly Dictionary<string, bool> esBandera = new Dictionary<string, bool>();
        /// <summary>
        /// The result is cached by prefab name, so every instance of a prefab gets the answer
        /// computed for the first instance seen.
        /// </summary>
        internal static bool EsBandera(GameObject go)
        {
            string nombre = Utils.GetPrefabName(go);
            bool si;
            if (esBandera.TryGetValue(nombre, out si)) return si;
            // Short-circuit evaluation means the mesh scan in Buscar runs only for names that
            // contain "banner".
            si = nombre.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0 && InfoTela.Buscar(go) != null;
            esBandera[nombre] = si;
            return si;
        }

        [HarmonyPatch]
        private static class Parches
        {
            /// <summary>
            /// Runs after every Piece.Awake, so each placed or loaded piece is checked once when it
            /// wakes.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Piece), "Awake")]
            private static void PieceAwake(Piece __instance)
            {
                // Only the message is logged, and the exception never reaches the game's own
                // Awake.
                try
                {
                    GameObject go = __instance.gameObject;
                    // Keeps the component from being added twice to the same object.
                    if (go.GetComponent<Estandarte>() != null) return;
                    if (!EsBandera(go)) return;
                    // las banderas interactivas se dejan a su propio código
                    if (go.GetComponent<Interactable>() != null || go.GetComponent<Hoverable>() != null) return;
                    go.AddComponent<Estandarte>();
                }
                catch (Exception e) { Plugin.Log.LogWarning("Estandarte: " + e.Message); }
            }
        }

        // ------------------------------------------------------------------
        // La pica: vara + paravela, sólidos simples
        // ------------------------------------------------------------------
        internal static void Partes(Transform raiz, Vector3 anclaje, bool ejeZ, Forma fo, Tamano ta)
        {
            // Cloth width in metres: base width × outline aspect × size factor; base 1.18 with
            // "largo" (0.8) at "grande" (2) gives 1.888.
            float anchoTela = AnchoBase * fo.aspW * ta.fw;
            // Cloth height, built the same way: 2.97 × 2.2 × 2 = 13.068 for "largo" at "grande".
            float altoTela = AltoBase * fo.aspH * ta.fh;
            // Widest point of the outline; for "vela" the sample at y = 0.5 gives 1.12, so the
            // pole and box grow to match the bulge.
            float anchoMaximo = fo.AnchoMaximo();

            // vara
            Transform vara = raiz.Find("EJ_vara");
            // Children are found by name, so repeated calls only move and rescale the existing
            // pieces.
            if (vara == null)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                g.name = "EJ_vara";
                // DestroyImmediate removes the primitive's own collider at once, so the pole is
                // not solid; collision comes from the box below.
                UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
                g.layer = CapaColision;
                // Passing false keeps the values as local ones, which the lines below set.
                g.transform.SetParent(raiz, false);
                if (MatMadera != null) g.GetComponent<MeshRenderer>().sharedMaterial = MatMadera;
                vara = g.transform;
            }
            vara.localPosition = anclaje + Vector3.up * 0.03f;
            // The cylinder primitive runs along its local Y axis; these rotations lay it flat
            // along Z or along X to match the cloth.
            vara.localRotation = ejeZ ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.Euler(0f, 0f, 90f);
            // Thickness grows with the square root of the size factor: 0.07 at normal, about 0.099
            // at large and 0.121 at huge.
            float diam = 0.07f * Mathf.Max(1f, Mathf.Sqrt(ta.fw));
            // The primitive is 2 units tall, so Y scale is half the length. Length is cloth width
            // × widest point + 0.3 m; at the defaults that is 1.48 m, a scale of 0.74.
            vara.localScale = new Vector3(diam, (anchoTela * anchoMaximo + 0.3f) / 2f, diam);

            // colisión: una caja fina en la paravela
            Transform col = raiz.Find("EJ_colision");
            if (col == null)
            {
                GameObject g = new GameObject("EJ_colision");
                g.layer = CapaColision;
                g.transform.SetParent(raiz, false);
                g.AddComponent<BoxCollider>();
                col = g.transform;
            }
            // Together with the box height altoTela + 0.2, this centre makes the box run from
            // altoTela below the anchor to 0.2 above it.
            col.localPosition = anclaje + Vector3.down * (altoTela / 2f - 0.1f);
            BoxCollider box = col.GetComponent<BoxCollider>();
            // Depth grows with the outline's bulge, so "vela" adds 0.12 × width to the 0.15 m
            // base. The horizontal span matches the pole length without its overhang.
            float fondo = 0.15f + fo.abombado * anchoTela, largo = anchoTela * anchoMaximo;
            // X and Z swap so that the span always follows the pole's axis.
            if (box != null) box.size = ejeZ ? new Vector3(fondo, altoTela + 0.2f, largo)
                                             : new Vector3(largo, altoTela + 0.2f, fondo);

            // mástil: poste vertical (estandarte de cruz)
            Transform mast = raiz.Find("EJ_mastil");
            // Only outlines with poste set get a mast; for any other outline an existing mast is
            // destroyed.
            if (fo.poste)
            {
                // Unlike the pole, the mast keeps the collider that comes with the primitive.
                if (mast == null)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    g.name = "EJ_mastil";
                    g.layer = CapaColision;
                    g.transform.SetParent(raiz, false);
                    if (MatMadera != null) g.GetComponent<MeshRenderer>().sharedMaterial = MatMadera;
                    mast = g.transform;
                }
                // The mast runs from 0.3 m above the anchor to 1.4 m below the cloth's bottom; for
                // "cruz" at normal size (altoTela = 4.158) it is 5.858 m long, a Y scale of 2.929.
                float techo = anclaje.y + 0.3f, suelo = anclaje.y - altoTela - 1.4f;
                // Offset 0.06 m sideways across the pole's axis.
                Vector3 lado = (ejeZ ? Vector3.right : Vector3.forward) * -0.06f;
                mast.localPosition = new Vector3(anclaje.x, (techo + suelo) / 2f, anclaje.z) + lado;
                float grosor = 0.09f * Mathf.Max(1f, Mathf.Sqrt(ta.fw));
                mast.localScale = new Vector3(grosor, (techo - suelo) / 2f, grosor);
            }
            else if (mast != null) UnityEngine.Object.Destroy(mast.gameObject);
        }

        /// <summary>
        /// Also removes EJ_tela, which Partes never creates. Destroy takes effect at the end of the
        /// frame, so Find still returns these children until then.
        /// </summary>
        internal static void QuitarPartes(Transform raiz)
        {
            string[] todas = { "EJ_vara", "EJ_colision", "EJ_mastil", "EJ_tela" };
            for (int i = 0; i < todas.Length; i++)
            {
                Transform t = raiz.Find(todas[i]);
                if (t != null) UnityEngine.Object.Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// False when no localization instance exists; any exception while reading the language
        /// makes Spanish the fallback.
        /// </summary>
        internal static bool Espanol()
        {
            try { return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Spanish"; }
            catch { return true; }
        }
    }

    // ----------------------------------------------------------------------
    // Una forma de bandera: un rectángulo lógico recortado por una función.
    //   borde(u)   -> máximo de y que queda dentro, en la columna u (0..1)
    //   anchura(y) -> multiplicador de ancho a la altura y (0..1)
    // ----------------------------------------------------------------------
    public class Forma
    {
        /// <summary>
        /// id is the key that Formas.Ciclo looks up; es/en and descEs/descEn are the display name
        /// and description in each language.
        /// </summary>
        public string id, es, en, descEs, descEn;
        /// <summary>
        /// Multiplied into the base width and height in Partes.
        /// </summary>
        public float aspW = 1f, aspH = 1.4f;
        public float franjaFija = 0.02f;
        public float abombado = 0f;        // combado (velas)
        public bool poste = false;         // lleva un mástil vertical
        public int columnas = 8;
        /// <summary>
        /// Defaults keep the whole rectangle at full width, so an outline that sets neither
        /// function stays a plain rectangle.
        /// </summary>
        public Func<float, float> borde = u => 1f;
        public Func<float, float> anchura = y => 1f;

        /// <summary>
        /// Samples the width function at 41 evenly spaced heights, both ends included, with a floor
        /// of 0.01; peaks between samples are missed.
        /// </summary>
        public float AnchoMaximo()
        {
            float max = 0.01f;
            for (int i = 0; i <= 40; i++) max = Mathf.Max(max, anchura(i / 40f));
            return max;
        }
        /// <summary>
        /// x is measured from the centre line. Dividing by the local width maps x onto a column u;
        /// for "banderin" at y = 0.5 the width is 0.515, so x = 0.2 gives u ≈ 0.888, which is
        /// inside.
        /// </summary>
        public bool Dentro(float x, float y)   // x en -0.5..0.5, y en 0..1
        {
            if (y < 0f || y > 1f) return false;
            // The 0.001 floor keeps the division finite where the width reaches zero.
            float a = Mathf.Max(0.001f, anchura(y));
            float u = x / a + 0.5f;
            if (u < 0f || u > 1f) return false;
            return y <= borde(u);
        }
    }

    public static class Formas
    {
        // un pico: bordes rectos y una punta afilada
        private static float Picos(float u, int n, float[] alt, float afilado)
        {
            // The 0.9999 clamp keeps the segment index at n − 1 or less when u = 1.
            float t = Mathf.Clamp(u, 0f, 0.9999f) * n;
            int i = Mathf.FloorToInt(t);
            // A triangle wave that is 0 at each segment's ends and 1 at its middle: with n = 3 and
            // u = 0.5, t = 1.5, i = 1 and tri = 1.
            float tri = 1f - Mathf.Abs(2f * (t - i) - 1f);
            // Heights repeat through the array via the modulo, so a shorter array cycles.
            float escala = alt != null ? alt[i % alt.Length] : 1f;
            // An exponent above 1 narrows each peak into a sharper point.
            return Mathf.Pow(tri, afilado) * escala;
        }
        // una onda redondeada
        private static float Redondo(float u, int n, float[] alt)
        {
            float t = Mathf.Clamp(u, 0f, 0.9999f) * n;
            int i = Mathf.FloorToInt(t);
            float s = 2f * (t - i) - 1f;
            float escala = alt != null ? alt[i % alt.Length] : 1f;
            // A half circle across each segment, where s runs from −1 to 1 and the value peaks at
            // its centre.
            return Mathf.Sqrt(Mathf.Max(0f, 1f - s * s)) * escala;
        }
        // la dentellada pseudoaleatoria del desgarrado
        private static readonly float[] Rotos =
            { 0.95f, 0.78f, 1f, 0.7f, 0.88f, 0.74f, 0.97f, 0.8f, 0.92f, 0.72f, 1f };
        private static float Desgarro(float u)
        {
            // Spreads u across the 10 gaps between the 11 table values.
            float t = Mathf.Clamp01(u) * (Rotos.Length - 1);
            // At u = 1, t = 10 is capped to index 9 with f = 1, so i + 1 stays in range and the
            // result is the last value, 1.
            int i = Mathf.Min(Mathf.FloorToInt(t), Rotos.Length - 2);
            float f = t - i;
            // Interpolates between neighbours, then cuts a notch of up to 0.12 at each gap's
            // middle: u = 0.05 gives 0.865 − 0.12 = 0.745.
            float z = Mathf.Lerp(Rotos[i], Rotos[i + 1], f) - 0.12f * (1f - Mathf.Abs(2f * f - 1f));
            return Mathf.Clamp(z, 0.55f, 1f);
        }

        /// <summary>
        /// Static initialisers run in text order, so Lista exists before Ciclo looks up its six
        /// ids; First throws if any id is missing.
        /// </summary>
        public static readonly Forma[] Lista = Construir();
        // el ciclo de la tecla de forma
        public static readonly Forma[] Ciclo = new[] { "original", "largo", "banderin", "golondrina", "gonfalon", "blason" }
            .Select(id => Lista.First(x => x.id == id)).ToArray();

        /// <summary>
        /// The order of the Add calls sets the order of Lista.
        /// </summary>
        private static Forma[] Construir()
        {
            var l = new List<Forma>();
            Forma f;

            f = F("original", "Original", "Original", 1f, 1f, 8, "La forma de siempre.", "The usual shape.");
            // Edge height 1 at the centre falls to 0.85 at both sides.
            f.borde = u => 1f - 0.15f * Mathf.Abs(2f * u - 1f); l.Add(f);

            f = F("largo", "Estandarte largo", "Long standard", 0.8f, 2.2f, 6,
                "Una tira altísima de tela para fachadas y murallas.", "A towering strip of cloth for facades and walls.");
            l.Add(f);

            f = F("banderin", "Banderín", "Pennant", 0.9f, 1.6f, 8,
                "Largo y en punta; baila con el viento en lo alto de las torres.", "Long and pointed; it dances in the wind atop towers.");
            // Width narrows linearly from full at the top to the 0.03 floor at the tip.
            f.anchura = y => Mathf.Max(0.03f, 1f - 0.97f * y); l.Add(f);

            f = F("golondrina", "Cola de golondrina", "Swallowtail", 1f, 1.3f, 12,
                "Bandera de guerra con la cola partida en dos puntas.", "A war flag with a tail split into two points.");
            // The centre edge drops to 0.62, which leaves the two tail points at the sides.
            f.borde = u => 1f - 0.38f * (1f - Mathf.Abs(2f * u - 1f)); l.Add(f);

            f = F("gallardete", "Gallardete", "Streamer", 0.35f, 2.6f, 4,
                "Tira finísima y larga, como las de los barcos de guerra.", "A long, thin streamer, like those of warships.");
            // Width reaches 0.1 at y = 1, so the 0.08 floor is never hit inside 0..1.
            f.anchura = y => Mathf.Max(0.08f, 1f - 0.9f * y); l.Add(f);

            f = F("llama", "Llama", "Flame", 1f, 1.35f, 16,
                "El borde arde en lenguas de fuego de Muspelheim.", "Its edge burns in tongues of Muspelheim's fire.");
            // Four sharpened flames with cycling heights; the edge varies between 0.6 and 1.
            f.borde = u => 0.6f + 0.4f * Picos(u, 4, new[] { 0.8f, 1f, 0.9f, 0.72f }, 1.7f); l.Add(f);

            f = F("gonfalon", "Gonfalón", "Gonfalon", 1f, 1.5f, 12,
                "Cuelga vertical con tres puntas: digno del gran salón del jarl.", "Hangs vertically with three points: worthy of the jarl's great hall.");
            // Three straight-sided points whose valleys sit at 0.72.
            f.borde = u => 0.72f + 0.28f * Picos(u, 3, null, 1f); l.Add(f);

            f = F("blason", "Blasón", "Shield banner", 1f, 1.25f, 10,
                "Termina en punta redondeada, como un escudo de armas.", "Ends in a rounded point, like a coat of arms.");
            // Full width down to halfway, then an elliptical taper: 0.866 at y = 0.75, and the
            // 0.03 floor at the tip.
            f.anchura = y => y < 0.5f ? 1f : Mathf.Max(0.03f, Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((y - 0.5f) / 0.5f, 2f)))); l.Add(f);

            f = F("real", "Estandarte real", "Royal standard", 1f, 1.5f, 10,
                "Su base en V señala dónde se sienta el rey.", "Its V-shaped base marks where the king sits.");
            // A shallow V: 1 at the centre, 0.78 at the sides.
            f.borde = u => 1f - 0.22f * Mathf.Abs(2f * u - 1f); l.Add(f);

            f = F("tapiz", "Tapiz", "Tapestry", 1.5f, 1.7f, 48,
                "Gran paño con flecos para vestir las paredes del salón.", "A great fringed cloth to dress the hall's walls.");
            // Twelve small teeth between 0.94 and 1 form the fringe.
            f.borde = u => 0.94f + 0.06f * Picos(u, 12, null, 1f); l.Add(f);

            f = F("medialuna", "Media luna", "Crescent", 1f, 1.2f, 12,
                "Base redondeada, elegante como la luna sobre el fiordo.", "A rounded base, elegant as the moon over the fjord.");
            // A half-circle edge: 0.78 at the sides rising to 1 at the centre.
            f.borde = u => 0.78f + 0.22f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(2f * u - 1f, 2f))); l.Add(f);

            f = F("dragon", "Cola de dragón", "Dragon tail", 1f, 1.6f, 20,
                "Puntas desiguales como las garras de Nidhogg.", "Uneven points like the claws of Nidhogg.");
            // Five sharpened points with uneven heights, varying between 0.55 and 1.
            f.borde = u => 0.55f + 0.45f * Picos(u, 5, new[] { 0.7f, 0.95f, 0.6f, 1f, 0.75f }, 1.4f); l.Add(f);

            f = F("hacha", "Hacha", "Axe", 1f, 1.2f, 12,
                "Se ensancha y se curva como la hoja de un hacha danesa.", "It widens and curves like the blade of a Dane axe.");
            // Narrow top (0.65) widening to full width at the bottom.
            f.anchura = y => 0.65f + 0.35f * Mathf.Pow(y, 1.5f);
            // The edge is lowest at the centre (0.84) and curves up to 1 at both sides.
            f.borde = u => 0.84f + 0.16f * Mathf.Pow(2f * u - 1f, 2f); l.Add(f);

            f = F("desgarrado", "Desgarrado", "Battle-torn", 1f, 1.4f, 30,
                "Rasgado por mil batallas; aún ondea.", "Torn by a thousand battles; still it flies.");
            f.borde = u => Desgarro(u); l.Add(f);

            f = F("cuervo", "Cuervo de Odín", "Odin's raven", 1.2f, 1.3f, 28,
                "Puntas como plumas: las alas de Hugin y Munin.", "Feather-like points: the wings of Huginn and Muninn.");
            // Seven rounded feathers whose peaks fall away from the centre.
            f.borde = u =>
            {
                int n = 7;
                // Feather index; the Min keeps u = 1 inside the last feather.
                int k = Mathf.Min(n - 1, Mathf.FloorToInt(Mathf.Clamp01(u) * n));
                float c = (k + 0.5f) / n;
                // The centre feather (k = 3, c = 0.5) peaks at 1; the outer ones (c ≈ 0.071 or
                // 0.929) peak at about 0.614.
                float maximo = 1f - 0.45f * Mathf.Abs(2f * c - 1f);
                // The one-element array means every segment of Redondo uses this feather's peak.
                return 0.55f + 0.45f * Redondo(u, n, new[] { maximo });
            };
            l.Add(f);

            f = F("guirnalda", "Guirnalda", "Bunting", 3f, 0.55f, 28,
                "Una cuerda de banderines para fiestas y campamentos.", "A string of little flags for feasts and camps.");
            // Seven triangles that drop to 0.1 between flags.
            f.borde = u => 0.1f + 0.9f * Picos(u, 7, null, 1f);
            f.franjaFija = 0.09f; l.Add(f);

            f = F("cruz", "Estandarte de cruz", "Cross standard", 0.9f, 1.4f, 10,
                "Cuelga de un travesaño sobre un mástil: el estandarte de la hueste.", "Hangs from a crossbar on a pole: the standard of the host.");
            f.borde = u => 0.85f + 0.15f * Picos(u, 2, null, 1f);
            // poste makes Partes add the vertical mast.
            f.poste = true; l.Add(f);

            f = F("vela", "Vela-estandarte", "Sail standard", 1.6f, 1.3f, 12,
                "Ancha y abombada, para la proa de los barcos.", "Wide and billowing, for the prow of ships.");
            // Width bulges 12% at mid-height.
            f.anchura = y => 1f + 0.12f * Mathf.Sin(Mathf.PI * y);
            f.borde = u => 0.9f + 0.1f * Mathf.Sin(Mathf.PI * u);
            // abombado deepens the collision box in Partes.
            f.abombado = 0.12f; l.Add(f);

            return l.ToArray();
        }
        /// <summary>
        /// Sets only the listed fields; all the others keep the class defaults.
        /// </summary>
        private static Forma F(string id, string es, string en, float w, float h, int cols, string descEs, string descEn)
        {
            return new Forma { id = id, es = es, en = en, aspW = w, aspH = h, columnas = cols, descEs = descEs, descEn = descEn };
        }
    }

    public class Tamano
    {
        public string id, es, en;
        /// <summary>
        /// Width and height factors for Partes; fw also thickens the pole and mast through its
        /// square root.
        /// </summary>
        public float fw, fh;
        public int pips;
        public Tamano(string id, string es, string en, float fw, float fh, int pips)
        { this.id = id; this.es = es; this.en = en; this.fw = fw; this.fh = fh; this.pips = pips; }
    }
    public static class Tamanos
    {
        /// <summary>
        /// Linear scale factors of 1, 2 and 3 on both axes.
        /// </summary>
        public static readonly Tamano[] Lista = new[]
        {
            new Tamano("normal", "Normal", "Normal", 1f, 1f, 0),
            new Tamano("grande", "Grande", "Large", 2f, 2f, 1),
            new Tamano("enorme", "Enorme", "Huge", 3f, 3f, 2)
        };
    }

    // ----------------------------------------------------------------------
    // Un dibujo de la tela.
    // ----------------------------------------------------------------------
    public class Emblema
    {
        public string nombre;
        public string mostrar;
        public Material mat;
        // coeficientes: [0]*x + [1]*|x-0.5| + [2]*y + [3]
        public float[] cu = { 1f, 0f, 0f, 0f };    // cu, en UVs de bandera
        public float[] cv = { 0f, 0f, -1f, 1f };   // cv: de abajo a arriba
        public float[][] col = null;               // filtro RGBA sobre la textura

        /// <summary>
        /// A linear map plus a fold term on |x − 0.5|, which lets one row mirror the two halves of
        /// the cloth.
        /// </summary>
        public static float Eval(float[] c, float x, float y)
        {
            return c[0] * x + c[1] * Mathf.Abs(x - 0.5f) + c[2] * y + c[3];
        }
        public Vector2 UV(float x, float y)
        {
            // With the default rows, u = x and v = 1 − y, so y = 0 maps to v = 1.
            return new Vector2(Eval(cu, x, y), Eval(cv, x, y));
        }
        public Color Color(float x, float y)
        {
            // Without a filter the tint is white. With one, col needs four rows of four
            // coefficients, and each channel is clamped to 0..1.
            if (col == null) return UnityEngine.Color.white;
            return new Color(Mathf.Clamp01(Eval(col[0], x, y)), Mathf.Clamp01(Eval(col[1], x, y)),
                             Mathf.Clamp01(Eval(col[2], x, y)), Mathf.Clamp01(Eval(col[3], x, y)));
        }
    }

    // ----------------------------------------------------------------------
    // Elegir la tela de una bandera: la pieza plana más grande.
    // ----------------------------------------------------------------------
    public class InfoTela
    {
        public Renderer r;
        public Mesh m;
        public Material mat;
        /// <summary>
        /// −1 means the whole renderer; Buscar sets it only when more than one submesh has a
        /// material.
        /// </summary>
        public int sub = -1;      // submalla de la tela si el modelo tiene varias
        public bool ejeZ;         // true si el largo va a lo largo de Z
        public float ancho, alto;
        public Vector3 arriba;    // punto arriba del todo

        /// <summary>
        /// Scans every renderer, inactive ones included. A renderer becomes the new best when it is
        /// thin and taller than the best so far, starting from 0.05 m; ties keep the earlier one.
        /// </summary>
        public static InfoTela Buscar(GameObject p)
        {
            Transform raiz = p.transform;
            InfoTela mejor = null; float minimo = 0.05f;
            foreach (var rend in p.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null || rend.sharedMaterial == null) continue;
                Mesh malla = null;
                var sk = rend as SkinnedMeshRenderer;
                // Skinned renderers keep their mesh on the renderer itself; the others keep it on
                // a MeshFilter.
                if (sk != null) malla = sk.sharedMesh;
                else { var mf = rend.GetComponent<MeshFilter>(); if (mf != null) malla = mf.sharedMesh; }
                if (malla == null) continue;
                // caja envolvente en espacio de la pieza
                Bounds b = malla.bounds;
                Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), mx = -mn;
                for (int i = 0; i < 8; i++)
                {
                    // The low three bits of i pick the sign on each axis: i = 5 (101) is +x, −y,
                    // +z.
                    Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Going through world space expresses each corner in the root's space, so
                    // nested transforms are included.
                    Vector3 q = raiz.InverseTransformPoint(rend.transform.TransformPoint(c));
                    mn = Vector3.Min(mn, q); mx = Vector3.Max(mx, q);
                }
                Vector3 t = mx - mn;
                // The longer horizontal side is taken as the cloth's length.
                bool ejeZ = t.z > t.x;
                // For t = (1.2, 3, 0.05): length 1.2, thickness 0.05, and alto = min(1.2, 3) =
                // 1.2, which passes the 0.6 × 1.2 thinness test.
                float largo = ejeZ ? t.z : t.x, grosor = ejeZ ? t.x : t.z, alto = Mathf.Min(largo, t.y);
                // tela: plana y la mayor hasta ahora
                if (grosor > 0.6f * alto || alto <= minimo) continue;
                minimo = alto;
                mejor = new InfoTela();
                mejor.r = rend; mejor.m = malla; mejor.ejeZ = ejeZ;
                // Unlike the test value, the stored height is the full vertical extent.
                mejor.ancho = largo; mejor.alto = t.y;
                // Top centre of the bounding box.
                mejor.arriba = new Vector3((mn.x + mx.x) / 2f, mx.y, (mn.z + mx.z) / 2f);
                mejor.mat = rend.sharedMaterial;
                // si hay varias submallas, la tela es la de más índices entre las
                // que tienen material
                var mats = rend.sharedMaterials;
                if (mats.Length > 1 && malla.subMeshCount > 1)
                {
                    int mejorSub = 0; uint cuentaMejor = 0;
                    for (int i = 0; i < Mathf.Min(mats.Length, malla.subMeshCount); i++)
                    {
                        // Strict comparison against a counter that starts at 0 means a submesh
                        // with no indices is never picked; if none qualifies, submesh 0 is used.
                        if (malla.GetIndexCount(i) > cuentaMejor && mats[i] != null)
                        { cuentaMejor = malla.GetIndexCount(i); mejorSub = i; }
                    }
                    mejor.sub = mejorSub;
                    mejor.mat = mats[mejorSub];
                }
            }
            return mejor;
        }
    }
}
