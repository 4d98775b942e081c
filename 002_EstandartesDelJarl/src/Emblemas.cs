/*
 * Builds the list of designs a banner can show from the scene's prefabs. A prefab is taken when
 * its name contains "banner", it has a Piece component and InfoTela.Buscar finds a cloth material
 * on it. For each design it fits, by least squares, how the texture coordinates vary across the
 * width and height of that banner's cloth, and fits each vertex colour channel too when the mesh
 * has colours. It stores four coefficients per value in the Emblema. Lista caches the result in a
 * static field, and Indice and Buscar look designs up by prefab name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EstandartesDelJarl
{
    // Lista de dibujos disponibles: los estandartes del juego
    public static class Emblemas
    {
        /// <summary>
        /// Cached list. Any call rebuilds it while it is null or empty, so a call made before the
        /// scene is loaded does not keep an empty result.
        /// </summary>
        static List<Emblema> lista;

        public static List<Emblema> Lista()
        {
            if (lista != null && lista.Count > 0) return lista;
            lista = new List<Emblema>();

            if (ZNetScene.instance != null)
            {
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    try
                    {
                        // Names starting with EJ_ are left out; that is the same prefix this code
                        // gives to the meshes and objects it creates.
                        if (go == null || go.name.StartsWith("EJ_")) continue;
                        if (go.name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        Piece piece = go.GetComponent<Piece>();
                        if (piece == null) continue;
                        InfoTela it = InfoTela.Buscar(go);
                        if (it == null || it.mat == null) continue;

                        Emblema em = new Emblema();
                        em.nombre = go.name;
                        em.mostrar = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                        em.mat = it.mat;
                        // Ajustar catches its own errors, so the design is still added when the
                        // fit fails or returns early.
                        Ajustar(em, go.transform, it);
                        lista.Add(em);
                    }
                    catch (Exception e)
                    {
                        // A prefab that throws is logged and skipped, and the scan carries on with
                        // the rest.
                        Plugin.Log.LogWarning("Emblema " + (go != null ? go.name : "?") + ": " + e.Message);
                    }
                }
                // Names starting with piece_banner come first, then the rest, each group in
                // ordinal name order. The same set of prefabs therefore always gives the same
                // cycle order.
                lista = lista.OrderBy(e => e.nombre.StartsWith("piece_banner") ? 0 : 1).ThenBy(e => e.nombre, StringComparer.Ordinal).ToList();
                Plugin.Log.LogInfo("Emblemas disponibles: " + lista.Count);
            }

            // With no design found, a single fallback built on Plugin.MatBase is returned in a new
            // list. It is not cached, so the next call scans again.
            if (lista.Count == 0 && Plugin.MatBase != null)
            {
                Emblema em = new Emblema();
                em.nombre = "piece_banner01";
                em.mostrar = "Estandarte";
                em.mat = Plugin.MatBase;
                return new List<Emblema>(new Emblema[] { em });
            }
            return lista;
        }

        public static int Indice(string n)
        {
            List<Emblema> l = Lista();
            for (int i = 0; i < l.Count; i++) if (l[i].nombre == n) return i;
            return -1;
        }

        public static Emblema Buscar(string n)
        {
            List<Emblema> l = Lista();
            int i = Indice(n);
            // An unknown name gives the first design, and an empty list gives null.
            return i < 0 ? (l.Count > 0 ? l[0] : null) : l[i];
        }

        // Mide cómo se reparte el dibujo (U,V) sobre la tela del estandarte y
        // calcula por mínimos cuadrados una corrección por coordenada, para que
        // el dibujo quede en su sitio en la tela propia
        private static void Ajustar(Emblema e, Transform raiz, InfoTela t)
        {
            Mesh m = t.m;
            string id = "Emblema " + e.nombre + ": " + (e.mat ? e.mat.name + "/" + e.mat.shader.name : "?") + ", malla " + m.name + " legible=" + m.isReadable;
            try
            {
                // Sobre mallas que no se pueden leer no se puede medir nada
                if (!m.isReadable) { Plugin.Log.LogInfo(id + " (dibujo completo)"); return; }

                Vector3[] vs = m.vertices;
                Vector2[] uv = m.uv;
                Color[] cs = m.colors;
                if (vs == null || uv == null || vs.Length < 3 || uv.Length != vs.Length) { Plugin.Log.LogInfo(id + " sin UV"); return; }
                bool coloresOk = cs != null && cs.Length == vs.Length;

                List<int> idx = new List<int>();
                // With a known submesh, only the vertices that its triangles use are measured.
                if (t.sub >= 0) idx.AddRange(m.GetTriangles(t.sub).Distinct());
                else for (int i = 0; i < vs.Length; i++) idx.Add(i);

                // Coordenadas en el plano ancho-alto del estandarte
                float[] hs = new float[vs.Length];
                float[] ys = new float[vs.Length];
                foreach (int i in idx)
                {
                    // Each vertex goes from renderer space to world space and then into the prefab
                    // root's space, so the fit uses the banner's own axes. Only the entries listed
                    // in idx are filled.
                    Vector3 p = raiz.InverseTransformPoint(t.r.transform.TransformPoint(vs[i]));
                    hs[i] = t.ejeZ ? p.z : p.x;
                    ys[i] = p.y;
                }

                // Si la tela tiene dos caras, se mide solo con la que tiene más vértices
                Vector3[] nr = m.normals;
                if (nr != null && nr.Length == vs.Length)
                {
                    List<int> sobre = new List<int>(), bajo = new List<int>();
                    foreach (int i in idx)
                    {
                        Vector3 n = raiz.InverseTransformDirection(t.r.transform.TransformDirection(nr[i]));
                        // The normal's component across the cloth plane decides the side: X when
                        // the width runs along Z, Z otherwise.
                        float direccion = t.ejeZ ? n.x : n.z;
                        if (direccion >= 0) sobre.Add(i); else bajo.Add(i);
                    }
                    // Both sides need at least four vertices, otherwise every vertex stays in. On
                    // a tie the positive side is kept.
                    if (sobre.Count >= 4 && bajo.Count >= 4)
                    {
                        idx = sobre.Count >= bajo.Count ? sobre : bajo;
                        id += " (una cara)";
                    }
                }

                // Ajuste repetido hasta tres veces: en cada pasada se descartan los
                // vértices cuyo error supera tres veces la mediana
                double[] ru = null, rv = null; float h0 = 0, h1 = 1, y0 = 0, y1 = 1;
                for (int pasada = 0; pasada < 3; pasada++)
                {
                    h0 = float.MaxValue; h1 = float.MinValue; y0 = float.MaxValue; y1 = float.MinValue;
                    foreach (int i in idx)
                    {
                        h0 = Mathf.Min(h0, hs[i]); h1 = Mathf.Max(h1, hs[i]);
                        y0 = Mathf.Min(y0, ys[i]); y1 = Mathf.Max(y1, ys[i]);
                    }
                    // A span under 0.01 in either direction leaves nothing to fit, and the method
                    // returns without coefficients.
                    if (h1 - h0 < 0.01f || y1 - y0 < 0.01f) return;
                    ru = Ajuste(idx, hs, ys, h0, h1, y0, y1, i => uv[i].x);
                    rv = Ajuste(idx, hs, ys, h0, h1, y0, y1, i => uv[i].y);
                    if (ru == null || rv == null) return;
                    List<float> errs = new List<float>();
                    foreach (int i in idx) errs.Add(Error(ru, rv, i, hs, ys, h0, h1, y0, y1, uv));
                    List<float> ord = errs.OrderBy(x => x).ToList();
                    // The cut is three times the median error (the upper middle element for an
                    // even count), never below 0.03 in UV units. Example: a median of 0.004 gives
                    // 0.012, so the floor of 0.03 applies; a median of 0.02 gives 0.06.
                    float corte = Mathf.Max(0.03f, 3f * ord[ord.Count / 2]);
                    List<int> nuevo = new List<int>();
                    for (int i = 0; i < idx.Count; i++) if (errs[i] <= corte) nuevo.Add(idx[i]);
                    // The loop stops when no vertex is dropped or when fewer than six would
                    // remain. In the second case the previous set is kept.
                    if (nuevo.Count == idx.Count || nuevo.Count < 6) break;
                    idx = nuevo;
                }

                // The coefficients are stored as floats in the term order of Base.
                e.cu = F(ru);
                e.cv = F(rv);

                // Muestra de puntos en el registro para dos estandartes de referencia
                if (e.nombre == "piece_banner01" || e.nombre == "piece_banner03")
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder("Muestra " + e.nombre + " (x y -> u v):");
                    // The logged points use the fit's normalisation: x runs from 0 at the smallest
                    // width coordinate to 1 at the largest, and y runs from 0 at the top to 1 at
                    // the bottom.
                    foreach (int i in idx.Take(80)) sb.Append(" [" + ((hs[i] - h0) / (h1 - h0)).ToString("0.00") + " " + ((y1 - ys[i]) / (y1 - y0)).ToString("0.00") + " -> " + uv[i].x.ToString("0.000") + " " + uv[i].y.ToString("0.000") + "]");
                    Plugin.Log.LogInfo(sb.ToString());
                }

                // Si la malla lleva colores, se ajusta también cada canal
                if (coloresOk)
                {
                    e.col = new float[4][];
                    for (int c = 0; c < 4; c++)
                    {
                        // Ajuste calls the lambda before c changes, so each fit reads its own
                        // channel.
                        double[] rc = Ajuste(idx, hs, ys, h0, h1, y0, y1, i => c == 0 ? cs[i].r : c == 1 ? cs[i].g : c == 2 ? cs[i].b : cs[i].a);
                        // A channel that cannot be solved gets {0,0,0,1}, which through Base is
                        // the constant 1.
                        e.col[c] = rc != null ? F(rc) : new float[] { 0f, 0f, 0f, 1f };
                    }
                }
                Plugin.Log.LogInfo(id + " u=[" + string.Join(" ", e.cu.Select(x => x.ToString("0.00")).ToArray()) + "] v=[" + string.Join(" ", e.cv.Select(x => x.ToString("0.00")).ToArray()) + "] colores=" + coloresOk + " vertices=" + idx.Count);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(id + " error: " + ex.Message);
            }
        }

        private static float[] F(double[] d) { return new float[] { (float)d[0], (float)d[1], (float)d[2], (float)d[3] }; }

        // Base del ajuste: lineal en x e y, más un término |x - 0.5|
        private static double[] Base(double x, double y) { return new double[] { x, Math.Abs(x - 0.5), y, 1 }; }

        // Mínimos cuadrados de una coordenada sobre esa base. Si el sistema no
        // tiene solución con el término |x - 0.5|, lo repite sin él
        private static double[] Ajuste(List<int> idx, float[] hs, float[] ys, float h0, float h1, float y0, float y1, Func<int, float> val)
        {
            // h0 and h1 are the width bounds, and y0 and y1 are the height bounds. A sums the outer
            // product of the basis vector with itself, and b sums the basis vector times the
            // target value.
            for (int pasada = 0; pasada < 2; pasada++)
            {
                // The |x - 0.5| term lets a value that rises to the middle and falls back be
                // fitted: u = 1 - 2|x - 0.5| gives 0, 1, 0 at x = 0, 0.5, 1. If the points sit
                // only at x = 0 and x = 1, that term equals a constant, the system is singular and
                // the second pass drops it.
                bool mixto = pasada == 0;
                double[,] A = new double[4, 4];
                double[] b = new double[4];
                foreach (int i in idx)
                {
                    // Example: width bounds of -0.5 and 0.5 and a vertex at 0.25 give a = 0.75.
                    double a = (hs[i] - h0) / (h1 - h0);
                    double v = (y1 - ys[i]) / (y1 - y0);
                    double[] fb = Base(a, v);
                    if (!mixto) fb[1] = 0;
                    double t = val(i);
                    for (int p = 0; p < 4; p++)
                    {
                        b[p] += fb[p] * t;
                        for (int q = 0; q < 4; q++) A[p, q] += fb[p] * fb[q];
                    }
                }
                // In the second pass the |x - 0.5| row and column are all zero. Putting 1 on that
                // diagonal and 0 in b keeps the matrix solvable and forces that coefficient to 0.
                if (!mixto) { A[1, 1] = 1; b[1] = 0; }
                double[] s = Resolver(A, b);
                if (s != null) return s;
            }
            return null;
        }

        // Diferencia entre la coordenada que da esa base sobre un punto y la que
        // tiene en la malla
        private static float Error(double[] ru, double[] rv, int i, float[] hs, float[] ys, float h0, float h1, float y0, float y1, Vector2[] uv)
        {
            double[] fb = Base((hs[i] - h0) / (h1 - h0), (y1 - ys[i]) / (y1 - y0));
            double du = -uv[i].x, dv = -uv[i].y;
            for (int c = 0; c < 4; c++) { du += ru[c] * fb[c]; dv += rv[c] * fb[c]; }
            // Example: a predicted (0.52, 0.30) against a mesh value of (0.50, 0.30) gives an
            // error of 0.02.
            return (float)Math.Sqrt(du * du + dv * dv);
        }

        /// <summary>
        /// Solves A x = b by Gauss-Jordan elimination with partial pivoting, working on copies so
        /// the caller's arrays stay as they were. A pivot whose absolute value is below 1e-7
        /// returns null.
        /// </summary>
        private static double[] Resolver(double[,] A0, double[] b0)
        {
            int n = b0.Length;
            double[,] A = (double[,])A0.Clone();
            double[] b = (double[])b0.Clone();
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(A[r, c]) > Math.Abs(A[piv, c])) piv = r;
                if (Math.Abs(A[piv, c]) < 1e-7) return null;
                for (int k = 0; k < n; k++) { double t = A[c, k]; A[c, k] = A[piv, k]; A[piv, k] = t; }
                { double t = b[c]; b[c] = b[piv]; b[piv] = t; }
                for (int r = 0; r < n; r++)
                {
                    if (r == c) continue;
                    double f = A[r, c] / A[c, c];
                    for (int k = 0; k < n; k++) A[r, k] -= f * A[c, k];
                    b[r] -= f * b[c];
                }
            }
            double[] x = new double[n];
            // After elimination A is diagonal, so each unknown is its b entry divided by the
            // diagonal.
            for (int r = 0; r < n; r++) x[r] = b[r] / A[r, r];
            return x;
        }
    }
}
